using ZalriVel.Runtime.Context;
using ZalriVel.Runtime.Dispatch;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Runtime.Interrupts;

/// <summary>
/// Interrupt delivery between the host and a recompiled game.
///
/// A game is written to be interrupted. Recompiled, it checks for pending
/// interrupts at a boundary instead, where the runtime drains what the host
/// raised.
///
/// This is the transport, and it is deliberately dumb:
/// - CONTEXT-FREE. The host never names what an interrupt is for, only the
///   channel it arrived on.
/// - COUNTED, not flagged. Two vblanks are two pending requests, up to
///   MaxPending per channel.
/// </summary>
public static class InterruptController
{
    public const int MaxPending = 4;
    public const int Channels = 16;
    /// <summary>
    /// _pending mirrors the sum of the channel counts, so Poll can test one int. It is updated in a
    /// second step, so it can briefly differ from that sum.
    /// </summary>
    private static readonly int[] _pendingByChannel = new int[Channels];
    private static int _pending;
    private static bool _masked;
    [ThreadStatic]
    private static bool _delivering;

    /// <summary>Interrupt events the host has said happened, across all channels.</summary>
    public static int Pending => Volatile.Read(ref _pending);

    /// <summary>True while the program has interrupts masked.</summary>
    public static bool Masked => _masked;

    /// <summary>
    /// True while the calling thread is running a game handler.
    /// </summary>
    public static bool Delivering => _delivering;

    // Called from whichever host thread received the event. Deliberately
    // does NOT deliver; it only counts. The cap is kept with a
    // compare-exchange loop, so two raisers cannot both pass the test and
    // overshoot it.
    public static void Raise(int irq = 0)
    {
        // irq must be 0..Channels-1; anything else throws from the array index.
        ref int slot = ref _pendingByChannel[irq];
        int seen = Volatile.Read(ref slot);
        // A channel already at MaxPending drops the request silently, so a fifth vblank before a
        // drain is lost.
        while (seen < MaxPending)
        {
            int previous = Interlocked.CompareExchange(ref slot, (seen) + 1, (seen));
            if (previous != (seen)) { seen = previous; continue; }
            Interlocked.Increment(ref _pending);
            return;
        }
    }

    /// <summary>Masks interrupts and returns whether they were enabled
    /// before.</summary>
    public static bool EnterCritical()
    {
        // Masking is not counted: one ExitCritical unmasks however many EnterCritical calls came
        // before.
        bool wasEnabled = !_masked;
        _masked = true;
        return wasEnabled;
    }

    public static void ExitCritical()
    {
        _masked = false;
    }

    /// <summary>
    /// Takes everything pending on a channel for delivery. Returns 0 while
    /// masked or while this thread is already running a handler.
    /// </summary>
    public static int Drain(int irq = 0)
    {
        if (_masked) return 0;         // gate 1 - BIOS-level mask.
        if (_delivering) return 0;     // gate 2 - a handler is already running.
        // Exchange takes the count and zeroes it in one step, so a concurrent Raise lands either
        // in this batch or the next.
        int taken = Interlocked.Exchange(ref _pendingByChannel[irq], 0);
        if (taken != 0)
            Interlocked.Add(ref _pending, -taken);
        return taken;
    }

    /// <summary>
    /// Marks the calling thread as running a handler until the returned
    /// scope is disposed.
    /// </summary>
    public static IDisposable BeginDelivery() => new DeliveryScope();

    private sealed class DeliveryScope : IDisposable
    {
        public DeliveryScope() => _delivering = true;
        public void Dispose() => _delivering = false;
    }

    /// <summary>
    /// _delivering is per thread, so Reset clears it only for the calling thread.
    /// </summary>
    public static void Reset()
    {
        for (int i = 0; i < Channels; i++)
            Volatile.Write(ref _pendingByChannel[i], 0);
        Volatile.Write(ref _pending, 0);
        _masked = false;
        _delivering = false;
    }
}
