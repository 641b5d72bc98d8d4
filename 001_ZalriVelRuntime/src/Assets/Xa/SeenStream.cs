namespace ZalriVel.Runtime.Assets.Xa;
/// <summary>A streamed track heard while streams were collected: a file and channel of the disc's
/// XA audio, from the sector it started at.</summary>
public sealed class SeenStream
{
    public byte File;
    public byte Channel;
    public int StartLba;
    /// <summary>The longest stretch of it heard.</summary>
    public double Seconds;
    /// <summary>How often it was started.</summary>
    public int Hits;
    /// <summary>When it was last started, in milliseconds of the host's clock.</summary>
    public double LastSeen;
}
