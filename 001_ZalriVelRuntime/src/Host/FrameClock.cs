using System.Diagnostics;

namespace ZalriVel.Runtime.Host;

/// <summary>The host's clock.</summary>
public static class FrameClock
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>Milliseconds since the program started.</summary>
    public static double Now => Clock.Elapsed.TotalMilliseconds;
}
