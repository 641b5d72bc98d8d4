using System.Diagnostics;

namespace ZalriVel.Runtime.Host;

/// <summary>The host's clock.</summary>
public static class FrameClock
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    private static long _count;

    /// <summary>The vblanks the game side has counted.</summary>
    public static long Count => Interlocked.Read(ref _count);

    /// <summary>Counts one vblank.</summary>
    internal static void CountVBlank() => Interlocked.Increment(ref _count);

    /// <summary>Milliseconds since the program started.</summary>
    public static double Now => Clock.Elapsed.TotalMilliseconds;
}
