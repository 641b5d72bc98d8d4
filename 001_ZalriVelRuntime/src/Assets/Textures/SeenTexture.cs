namespace ZalriVel.Runtime.Assets.Textures;
/// <summary>A texture the game drew while textures were collected, as RGBA.</summary>
public sealed class SeenTexture
{
    /// <summary>Hash of the texture's pixel indices, the same in every color version.</summary>
    public ulong IndexHash;
    /// <summary>Hash of the palette it was drawn with.</summary>
    public ulong ClutHash;
    public int W, H;
    /// <summary>Bits per pixel in video memory: 4, 8 or 16.</summary>
    public int Bpp;
    /// <summary>A whole texture page rather than one image in it.</summary>
    public bool IsPage;
    /// <summary>Drawn into by the game itself, so its pixels change.</summary>
    public bool Dynamic;
    /// <summary>What the game was showing, or null.</summary>
    public string? Group;
    /// <summary>W * H RGBA pixels.</summary>
    public byte[] Thumb = Array.Empty<byte>();
    /// <summary>Its GL texture once the window has drawn it, else 0.</summary>
    public uint GlTex;
    /// <summary>When it was first seen, in milliseconds of the host's clock.</summary>
    public double FirstSeen;
}
