namespace ZalriVel.Runtime.Assets.Sfx;
/// <summary>A sample the sound chip played while samples were collected.</summary>
public sealed class SeenSample
{
    /// <summary>The sample's 64-bit identity: the hash of its ADPCM data.</summary>
    public ulong Hash;
    /// <summary>Its SPU ADPCM blocks, up to the block that ends it.</summary>
    public byte[] Adpcm = Array.Empty<byte>();
    /// <summary>The rate it was first played at, in Hz.</summary>
    public int NaturalRate;
    /// <summary>Its last block jumps back to a loop point.</summary>
    public bool Loops;
    /// <summary>When it was first heard, in milliseconds of the host's clock.</summary>
    public double FirstSeen;
    /// <summary>How often it was played.</summary>
    public int Hits;
    /// <summary>One pass through its blocks, 28 samples each, at its natural rate.</summary>
    public double Seconds => NaturalRate > 0 ? Adpcm.Length / 16 * 28.0 / NaturalRate : 0;
}
