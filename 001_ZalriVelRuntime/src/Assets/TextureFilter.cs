namespace ZalriVel.Runtime.Assets;

/// How a replacement is sampled.
public enum TextureFilter : byte
{
    /// <summary>
    /// Auto is zero, so an unset filter means Auto.
    /// </summary>
    Auto,
    Nearest,
    Linear,
}
