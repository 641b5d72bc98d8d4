namespace ZalriVel.Runtime.Assets.Decoders;

/// <summary>An audio file read as interleaved signed 16-bit frames.</summary>
public interface IPcmDecoder : IDisposable
{
    int Channels { get; }
    int SampleRate { get; }
    /// <summary>Frames in the file, or 0 when not known.</summary>
    long TotalFrames { get; }
    /// <summary>Reads up to <paramref name="frames"/> frames into <paramref name="buffer"/>;
    /// returns how many, 0 at the end.</summary>
    int ReadFrames(short[] buffer, int frames);
}
