namespace ZalriVel.Runtime.Assets;

/// Which edges of a replacement overhang its rectangle, so the extra size goes past those edges
/// instead of stretching the image.
[Flags]
public enum TextureExpand : byte
{
    /// <summary>
    /// Bit values so sides combine with |.
    /// </summary>
    None = 0,
    Left = 1,
    Right = 2,
    Top = 4,
    Bottom = 8,
}
