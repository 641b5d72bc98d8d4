namespace ZalriVel.Runtime.Host;

/// <summary>
/// The sound device: a plain stand-in (README). The game's sound chip and the output device are
/// not here, so nothing is played.
/// </summary>
public static class Audio
{
    private static double _previewEnd;

    /// <summary>Silences the game's sound.</summary>
    public static bool Muted { get; set; }

    /// <summary>Plays a clip of interleaved samples over the game's sound, replacing any other
    /// preview. The stand-in plays nothing and counts the clip's length.</summary>
    public static void Preview(short[] pcm, int channels, int rate) =>
        Volatile.Write(ref _previewEnd, FrameClock.Now + pcm.Length / Math.Max(1, channels) * 1000.0 / rate);

    public static void StopPreview() => Volatile.Write(ref _previewEnd, 0);

    /// <summary>Whether a preview is still playing.</summary>
    public static bool PreviewPlaying => FrameClock.Now < Volatile.Read(ref _previewEnd);
}
