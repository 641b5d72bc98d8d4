namespace ZalriVel.Runtime.Interrupts;

/// <summary>
/// The simplest vblank source: a thread that raises at a steady clock.
///
/// It needs no per-game knowledge, which is what makes it a runtime source
/// rather than a game's own plugin. Waits out each period, and resyncs
/// rather than bursting after falling behind - two vblanks delivered back
/// to back is not two frames, it is one collapsed.
/// </summary>
public sealed class WallClockVBlankSource : IVBlankSource
{
    private readonly double _hz;
    private CancellationTokenSource? _cts;
    private Thread? _thread;

    public WallClockVBlankSource(double hz = 59.94) => _hz = hz;

    public void Start(Action raise)
    {
        // Stopping first keeps a single raising thread per source.
        Stop();
        var cts = new CancellationTokenSource();
        var token = cts.Token;
        // At the default 59.94 Hz the period is about 16.68 ms.
        var period = TimeSpan.FromSeconds(1.0 / _hz);
        var thread = new Thread(() =>
        {
            var next = DateTime.UtcNow + period;
            while (!token.IsCancellationRequested)
            {
                var remaining = next - DateTime.UtcNow;
                // WaitOne returns true only when cancelled, so Stop ends the wait at once rather
                // than after the period.
                if (remaining > TimeSpan.Zero && token.WaitHandle.WaitOne(remaining)) break;
                if (token.IsCancellationRequested) break;
                raise();
                next += period;
                var now = DateTime.UtcNow;
                // After a stall the schedule restarts from now, so at most one raise follows,
                // however many periods were missed.
                if (next < now) next = now + period;
            }
        }) { IsBackground = true, Name = "vblank" };
        _cts = cts;
        _thread = thread;
        thread.Start();
    }

    public void Stop()
    {
        var cts = _cts; var thread = _thread; _cts = null; _thread = null;
        if (cts is null) return;
        cts.Cancel();
        // Stop joins the thread, so calling it from inside raise would wait on itself forever.
        thread?.Join();
        cts.Dispose();
    }
}
