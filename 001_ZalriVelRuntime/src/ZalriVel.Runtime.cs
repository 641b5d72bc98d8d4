/*
 * Shares GPU replay and flush progress counters across threads. Describe reads them together into
 * one diagnostic line.
 */
using System.Threading;

namespace ZalriVel.Runtime;
/// <summary>
/// Diagnostic-only GPU command cursor.
/// </summary>
public static class GpuWorkDiagnostics
{
    public static volatile int ReplayIndex;
    public static volatile int ReplayCount;
    public static volatile string ReplayOperation = "idle";
    public static long FlushStarted;
    public static long FlushCompleted;

    public static string Describe()
    {
        // Interlocked.Read gives atomic 64-bit reads of the flush counters, which cannot be marked
        // volatile.
        return $"replay={ReplayIndex}/{ReplayCount} op={ReplayOperation} flushStarted={Interlocked.Read(in FlushStarted)} flushCompleted={Interlocked.Read(in FlushCompleted)}";
    }
}
