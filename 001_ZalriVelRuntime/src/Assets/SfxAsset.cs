namespace ZalriVel.Runtime.Assets;
/// <summary>A sound effect sample declared by a script: where it is loaded from, how it plays,
/// and a delegate that produces its container bytes on demand.</summary>
public sealed class SfxAsset
{
    /// <summary>The sample's 64-bit identity.</summary>
    public ulong Hash;
    /// <summary>Path this sample loads from.</summary>
    public string FileName = "";
    /// <summary>Sample rate the data was authored against.</summary>
    public int BaseRate;
    /// <summary>Whether the sample loops; null when not declared.</summary>
    public bool? Loop;
    /// <summary>Playback volume multiplier.</summary>
    public float Gain = 1f;
    /// <summary>False plays the sample at its own rate regardless of any pitch factor.</summary>
    public bool PitchFollow = true;
    /// <summary>Free-form annotation.</summary>
    public string? Note;
    /// <summary>Pack that defines this sample.</summary>
    public string PackId = "";
    /// <summary>Produces the container bytes on demand, so samples are only read when they are used.</summary>
    public Func<byte[]?> Open = () => null;
}
