namespace ZalriVel.Runtime.Assets;

/// What a replacement image holds.
public enum TextureMode : byte
{
    /// <summary>
    /// Rgba is zero, so an unset mode means a plain image.
    /// </summary>
    Rgba,
    /// <summary>Each pixel's red channel is an index into the game's own palette.</summary>
    Indexed,
}
