namespace ZalriVel.Runtime.Assets.Xa;
/// <summary>A streamed track a pack replaces: its manifest entry, and a delegate that reads its
/// audio file on demand.</summary>
public sealed class XaAsset
{
    /// <summary>Pack that supplies this track.</summary>
    public string PackId = "";
    /// <summary>The file, volume, loop and extend options.</summary>
    public XaEntryDto Entry = new();
    /// <summary>Produces the audio file's bytes on demand.</summary>
    public Func<byte[]?> Open = () => null;
}
