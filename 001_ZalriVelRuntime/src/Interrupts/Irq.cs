using System.Runtime.CompilerServices;
using ZalriVel.Runtime.Context;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Runtime.Interrupts;

/// <summary>
/// Where pending interrupts are delivered: at the boundaries where the
/// recompiled game polls for them, on the thread that owns the game.
/// </summary>
public static class Irq
{
    public const int VBlank = 0;
    public const int CdRom = 2;

    /// <summary>Called once per drained interrupt, with the channel it
    /// arrived on.</summary>
    public static Action<int>? Deliver;

    /// <summary>
    /// Called once before the Deliver callbacks run, from the same boundary.
    /// </summary>
    public static Action? PumpHost;

    /// <summary>
    /// Consumes everything that has been pending since the last boundary:
    /// drains every channel and, if anything was there, calls PumpHost once
    /// and then Deliver once per drained request, with delivery marked as
    /// running so a poll from inside a handler takes nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Poll(CpuContext c, IMemory m)
    {
        // This is the cheap check on every poll. Channels are drained only when the total is
        // non-zero.
        if (InterruptController.Pending == 0) return;
        Service();
    }

    private static void Service()
    {
        Span<int> channels = stackalloc int[InterruptController.Channels];
        bool any = false;
        // All channels are drained before any handler runs. Requests raised during delivery stay
        // pending for the next boundary.
        for (int ch = 0; ch < InterruptController.Channels; ch++) { channels[ch] = InterruptController.Drain(ch); if (channels[ch] != 0) any = true; }
        if (!any) return;
        using (InterruptController.BeginDelivery()) {
            PumpHost?.Invoke();
            // Delivery follows channel order, so vblank (0) comes before CD-ROM (2), and each
            // channel is delivered once per counted request.
            for (int ch = 0; ch < InterruptController.Channels; ch++)
                for (int i = 0; i < channels[ch]; i++) Deliver?.Invoke(ch);
        }
    }

    public static void Reset() { Deliver = null; PumpHost = null; }
}
