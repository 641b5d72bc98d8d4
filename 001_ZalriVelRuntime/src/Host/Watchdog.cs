using ZalriVel.Runtime.Context;
using ZalriVel.Runtime.Interp;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Runtime.Host;

/// <summary>
/// Background thread that reports when the game is stuck and where it was.
/// </summary>
public static class Watchdog
{
    /// <summary>
    /// Thresholds in milliseconds: a gap of 4 s counts as a stall, and a stall already reported is
    /// repeated only after 10 s.
    /// </summary>
    const double StallMs = 4000, RepeatMs = 10_000;
    static CpuContext? _cpu;
    static IMemory? _mem;
    static double _lastPollAt;
    static Thread? _thread;

    /// <summary>Set at each step of the presentation loop, so a hang pins which part of it stopped.</summary>
    static volatile string _phase = "start";
    /// <summary>When the presentation loop last made any progress.</summary>
    static double _beatAt;

    /// <summary>
    /// When a frame was last drawn. A game that keeps producing frames while nothing is
    /// drawn is a second, independent stall signature.
    /// </summary>
    static double _drewAt;
    /// <summary>
    /// Longer than StallMs, so a blank screen is reported only once it has lasted half again as
    /// long as a frame stall would.
    /// </summary>
    const double BlankMs = 6000;

    /// <summary>Called at every step of the present loop so a stall is attributable.</summary>
    public static void Beat(string phase) { _phase = phase; _beatAt = FrameClock.Now; }

    public static void Drew() => _drewAt = FrameClock.Now;

    /// <summary>
    /// Called from the game thread at each interrupt poll; the captured CPU and memory are what
    /// Report reads, so the watchdog only shows state as of the last poll.
    /// </summary>
    public static void Polled(CpuContext cpu, IMemory mem)
    {
        _cpu = cpu; _mem = mem; _lastPollAt = FrameClock.Now;
    }

    /// <summary>
    /// Repeated calls start no second thread. The thread is a background thread, so it never keeps
    /// the process alive.
    /// </summary>
    public static void Start()
    {
        if (_thread != null) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "Watchdog", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    static readonly bool Verbose = Environment.GetEnvironmentVariable("CRASH3_WATCH") == "1";

    /// <summary>
    /// Checks run in priority order once a second: present loop stuck, then frames without drawing,
    /// then no game frames. Each report branch continues, so at most one kind is reported per pass,
    /// and all three share one repeat timer.
    /// </summary>
    static void Run()
    {
        double lastReport = 0;
        int n = 0;
        while (true)
        {
            Thread.Sleep(1000);
            double lastFrameAt = FrameClock.LastFrameAt;
            double now = FrameClock.Now;
            // With verbose output on, a status line is printed every fifth pass, about every 5 s.
            if (Verbose && ++n % 5 == 0)
            {
                Console.WriteLine($"[watch] game frame {(now - lastFrameAt) / 1000:0.0}s ago, drawn {(now - _drewAt) / 1000:0.0}s ago, " +
                    $"poll {(now - _lastPollAt) / 1000:0.0}s ago, present '{_phase}' {(now - _beatAt) / 1000:0.0}s ago, " +
                    $"level 0x{DebugMode.CurrentLevel:X2}, vblanks {FrameClock.Count}, fps {FrameClock.Fps:0}/{FrameClock.PresentFps:0}, " +
                    $"ra {_cpu?.RA:X8}, {Interp.Interp.Backend?.DebugState()}");
            }
            // The present loop has stopped advancing.
            bool present = _beatAt > 0 && now - _beatAt >= StallMs;
            if (present)
            {
                // First report after 4 s, then every 10 s.
                if (lastReport == 0 || now - lastReport >= RepeatMs)
                {
                    lastReport = now;
                    Console.WriteLine($"[watchdog] present thread stuck for {(now - _beatAt) / 1000:0.0} s at step '{_phase}' " +
                        $"(game frames still arriving: {now - lastFrameAt < StallMs})");
                    Console.WriteLine("[watchdog] " + (Interp.Interp.Backend?.DebugState() ?? "no interp") +
                        "; gpu jobs: " + GpuJobs.DebugState());
                    // A report reads live game state from another thread, so a throw is logged
                    // rather than allowed to end the watchdog loop.
                    try { Report(now - lastFrameAt); }
                    catch (Exception e) { Console.WriteLine("[watchdog] report failed: " + e.Message); }
                    continue;
                }
            }
            // Game frames keep arriving but nothing has been drawn: sample the state three times.
            if (_drewAt > 0 && now - _drewAt >= BlankMs && now - lastFrameAt < StallMs)
            {
                if (lastReport == 0 || now - lastReport >= RepeatMs)
                {
                    lastReport = now;
                    Console.WriteLine($"[watchdog] game running but nothing drawn for {(now - _drewAt) / 1000:0.0} s; three samples:");
                    for (int s = 0; s < 3; s++)
                    {
                        try { Report(0); } catch (Exception e) { Console.WriteLine("[watchdog] report failed: " + e.Message); }
                        Thread.Sleep(300);
                    }
                }
                // The repeat timer is kept between blank reports, so they come every 10 s.
                continue;
            }
            // Game frames are fresh, none have arrived yet, or turbo is on: no stall. The repeat
            // timer is cleared only when the present loop is also healthy, so the next real hang
            // reports at once.
            if (lastFrameAt <= 0 || now - lastFrameAt < StallMs || Interrupts.Turbo)
            {
                // Kept while the present loop is stuck, so its 10 s repeat interval is not reset.
                if (!present) lastReport = 0;
                continue;
            }
            // Repeats every 10 s while the game stays hung.
            if (lastReport > 0 && now - lastReport < RepeatMs) continue;
            lastReport = now;
            try { Report(now - lastFrameAt); }
            catch (Exception e) { Console.WriteLine("[watchdog] report failed: " + e.Message); }
        }
    }

    static void Report(double stalledMs)
    {
        // A zero argument, as in the blank-screen samples, leaves out the no-frame line.
        if (stalledMs > 0)
            Console.WriteLine($"[watchdog] no game frame for {stalledMs / 1000:0.0} s " +
                $"(last interrupt poll {(FrameClock.Now - _lastPollAt) / 1000:0.0} s ago; " +
                $"if that keeps growing the game thread is stuck in code that never polls)");
        Console.WriteLine($"[watchdog] level=0x{DebugMode.CurrentLevel:X2} {DebugMode.NameOf(DebugMode.CurrentLevel)}");
        // Copied to locals because Polled may replace the fields while this runs.
        var cpu = _cpu; var mem = _mem;
        if (cpu != null && mem != null)
        {
            Console.WriteLine($"[watchdog] ra={cpu.RA:X8} sp={cpu.SP:X8} v0={cpu.V0:X8} a0={cpu.A0:X8} a1={cpu.A1:X8} " +
                $"s0={cpu.S0:X8} s1={cpu.S1:X8} gp={cpu.GP:X8}");
            // Return addresses on the stack are the shortest path to "who called this".
            var sb = new System.Text.StringBuilder();
            // Scans at most 1024 bytes, 256 words, upward from SP, stopping before 0x8020_0000 so
            // no read goes past that bound.
            for (uint i = 0; i < 1024 && cpu.SP + i < 0x8020_0000; i += 4)
            {
                uint w = mem.ReadU32(cpu.SP + i);
                // Only word-aligned values inside 0x8001_0000 to 0x8008_0000 are kept as likely
                // return addresses; each is printed with its byte offset from SP.
                if (w >= 0x8001_0000 && w < 0x8008_0000 && (w & 3) == 0) sb.Append($" {w:X8}@{i:X}");
            }
            Console.WriteLine($"[watchdog] code addresses on stack:{sb}");
        }
        Console.WriteLine("[watchdog] cd: " + Sdk.LibCd.DebugState());
        Console.WriteLine("[watchdog] irq: " + Interrupts.DebugState());
    }
}
