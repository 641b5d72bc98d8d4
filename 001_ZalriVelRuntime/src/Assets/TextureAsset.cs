namespace ZalriVel.Runtime.Assets;
/// <summary>A texture replacement a pack supplies, and a delegate that reads its image bytes on
/// demand.</summary>
public sealed class TextureAsset
{
    /// <summary>The image file, relative to its pack.</summary>
    public string FileName = "";
    /// <summary>Pack that supplies this image.</summary>
    public string PackId = "";
    /// <summary>Produces the image bytes on demand.</summary>
    public Func<byte[]?> Open = () => null;
}
