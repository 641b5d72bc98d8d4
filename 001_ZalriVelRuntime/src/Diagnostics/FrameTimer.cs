using System.Diagnostics;
using System.Globalization;
using System.Runtime;
using ZalriVel.Runtime.Cdrom;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Runtime.Diagnostics;

// Measures the worst host stall per wall-clock window.
//
//   PERF=1     frame-to-frame timing -- the game's framerate and any hitch
//              on a PRESENTING frame.
//   STALL_STACK=1 guest progress -- a low-rate sample taken while the guest
//              has stopped completing frames. It runs by itself: this is how
//              a hitch is DIAGNOSED instead of re-run at a loss.
public static class FrameTimer {
    public static readonly bool On;
    public static readonly bool StallOn;
    private static readonly bool Active;
    private static readonly double WindowSec;
    private static readonly double HitchMs;
    private static readonly double TicksToMs;
    private static readonly List<double> _frameMs;
    private static readonly List<double> _renderMs;
    private static long _renderStart, _frameStart, _windowStart;
    private static bool _started;

    // Cumulative counters (since boot); WINDOW = delta since last snapshot.
    private static long _sleepCount, _sleepTicks, _sleepMaxTicks;
    private static long _waivedCount;
    private static long _flushCount, _flushStateChange, _flushVertCap;
    private static long _pSleepCount, _pSleepTicks, _pFlushCount;
    private static long _pJitMethods;   // methods RyuJIT has compiled in this process so far
    private static double _pJitMs;      // total JIT time so far

    private static double _windowSleptMs, _windowJitMs;
    private static long _windowSleeps, _windowFlushes, _windowJitMethods;

    // What the window's hitches were made of
    private static long _windowHitches;

    // Logic frames vs presents, in the same window. A logic frame whose
    // present is withheld renders nothing new -- the fade/dip/crossfade is
    // re-showing the previous frame's interpolated mix -- and the perceived
    // effect rate is min(logic, present).
    private static long _swapCount, _drawCount, _pSwapCount;
    private static long _windowSwaps, _windowStalePresents, _drawTotal;

    // Stall sampling. A frozen screen still presents every 16 ms, so "how long
    // since the last present" says NOTHING about it -- VBlanks are not presents.
    // Only a stale stretch LONGER THAN ANY INTERVAL IN THE MIDDLE OF A GAME is a
    // stall worth a stack.
    //
    // Sampling happens inside that stretch, not after it: the stretch's END is
    // the recontinue flush, which has a fresh guest stack all of its own.
    private static long _processStart;
    private static long _staleRun;
    private static long _stallStartTicks, _stallStartDraws;
    private static bool _stallFired;
    private static int _stallSampleCount;
    private static int _presentsSinceSample;
    private static int _stallEpisode;

    private static readonly int StallAfter;    // ~stale presents before a stall is declared
    private static readonly int StallSamples;  // how many samples to take once one is
    private static readonly int StallEvery;    // a sample every N stale presents
    private static readonly int StallFrames;   // stack depth printed per sample

    /// <summary>
    /// Every knob is read once, at type initialisation. A missing, unparsable or non-positive value
    /// falls back to its default: 1 s window, 33 ms hitch, stall after 180 stale presents, 12
    /// samples, one every 60 presents, 48 stack frames.
    /// </summary>
    static FrameTimer() {
        On = Environment.GetEnvironmentVariable("PERF") == "1";
        StallOn = Environment.GetEnvironmentVariable("STALL_STACK") == "1";
        Active = On || StallOn;
        WindowSec = double.TryParse(Environment.GetEnvironmentVariable("PERF_EVERY"), out var every) && every > 0 ? every : 1.0;
        HitchMs = double.TryParse(Environment.GetEnvironmentVariable("PERF_HITCH"), out var hitch) && hitch > 0 ? hitch : 33.0;
        // For example, a Stopwatch.Frequency of 10,000,000 gives 0.0001 ms per tick.
        TicksToMs = 1000.0 / Stopwatch.Frequency;
        _frameMs = new List<double>(4096);
        _renderMs = new List<double>(4096);
        StallAfter = int.TryParse(Environment.GetEnvironmentVariable("STALL_AFTER"), out var after) && after > 0 ? after : 180;
        StallSamples = int.TryParse(Environment.GetEnvironmentVariable("STALL_SAMPLES"), out var samples) && samples > 0 ? samples : 12;
        StallEvery = int.TryParse(Environment.GetEnvironmentVariable("STALL_EVERY"), out var everyN) && everyN > 0 ? everyN : 60;
        StallFrames = int.TryParse(Environment.GetEnvironmentVariable("STALL_FRAMES"), out var depth) && depth > 0 ? depth : 48;
        // MEMPEEK is parsed as hex. An unparsable value leaves 0, and 0 turns peeking off, so
        // address 0 itself can never be peeked.
        MemPeek = uint.TryParse(Environment.GetEnvironmentVariable("MEMPEEK"),
            NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var peek) ? peek : 0;
    }

    public static void BeginRender() {
        if (!Active) return;
        _renderStart = Stopwatch.GetTimestamp();
    }

    public static void EndRender() {
        if (!Active) return;
        long end = Stopwatch.GetTimestamp();
        double renderMs = (end - _renderStart) * TicksToMs;

        if (!_started) {
            // First completed frame: discard it (GL/shader warmup) and start the clock here.
            _started = true;
            _frameStart = end;
            _windowStart = end;
            _processStart = end;
            // Snapshotting here keeps the first measured frame's deltas from including every
            // sleep, flush and JIT compilation since boot.
            SnapshotCounters();
            return;
        }

        // Present-to-present wall time, so it includes the render. The "emu" figure below is this
        // minus the render time.
        double frameMs = (end - _frameStart) * TicksToMs;
        _frameStart = end;
        _frameMs.Add(frameMs);
        _renderMs.Add(renderMs);

        long dSleep  = _sleepCount - _pSleepCount;
        double dSlept = (_sleepTicks - _pSleepTicks) * TicksToMs;   // time PACED FOR, not lost
        long dFlush  = _flushCount - _pFlushCount;
        // JitInfo counts are process-wide, so compilation done on other threads lands in this
        // frame's delta too.
        long dJit    = JitInfo.GetCompiledMethodCount() - _pJitMethods;
        double dJitMs = JitInfo.GetCompilationTime().TotalMilliseconds - _pJitMs;

        // Zero swaps since the last present means this present shows nothing new, so it is stale.
        // Several swaps per present are possible when logic outruns presentation.
        long dSwap = _swapCount - _pSwapCount;
        if (dSwap == 0) _windowStalePresents++;
        _windowSwaps += dSwap;

        // Taken right after the deltas, so the next frame's deltas start at this present.
        SnapshotCounters();

        // Sleeps and flushes are only counted under PERF. With STALL_STACK alone those deltas stay
        // 0, while swaps and draws are still counted because they depend on Active.
        if (StallOn) {
            TrackStall(dSwap == 0, end);
        }
        MaybePeek(end);

        _windowSleeps += dSleep;
        _windowSleptMs += dSlept;
        _windowFlushes += dFlush;
        _windowJitMethods += dJit;
        _windowJitMs += dJitMs;

        // Hitches are counted whenever Active, but printed only under PERF.
        if (frameMs >= HitchMs) {
            _windowHitches++;
            if (On) {
                // Only a hitch makes its host work worth saying: "sleep 2ms" on a
                // 30 ms frame is not an explanation.
                Console.Error.WriteLine(
                    $"[perf] HITCH frame={frameMs:F1}ms render={renderMs:F1} emu={frameMs - renderMs:F1} | " +
                    $"slept={dSlept:F1}ms x{dSleep} | jit={dJitMs:F1}ms x{dJit} methods " +
                    $"| flush={dFlush}");
            }
        }

        // The window closes on the first present at or past WindowSec, so it always runs a little
        // long. DumpWindow divides by the measured span, not by WindowSec.
        if ((end - _windowStart) * TicksToMs >= WindowSec * 1000) {
            DumpWindow(end);
        }
    }

    private static void SnapshotCounters() {
        _pSleepCount = _sleepCount;
        _pSleepTicks = _sleepTicks;
        _pFlushCount = _flushCount;
        _pSwapCount = _swapCount;
        _pJitMethods = JitInfo.GetCompiledMethodCount();
        _pJitMs = JitInfo.GetCompilationTime().TotalMilliseconds;
    }

    // ---- Sleep taxes. Every place that stalls the host while the game is live ---
    public static void NoteSleep(long ticks) {
        if (!On) return;
        _sleepCount++;
        _sleepTicks += ticks;
        if (ticks > _sleepMaxTicks) _sleepMaxTicks = ticks;
    }
    public static void NoteThrottleWaived() {
        if (!On) return;
        _waivedCount++;
    }
    public static void NoteFlush(bool stateChange) {
        if (!On) return;
        _flushCount++;
        if (stateChange) _flushStateChange++; else _flushVertCap++;
    }

    public static void NoteBufferSwap() {
        if (!Active) return;
        _swapCount++;
    }

    public static void NoteDraw() {
        if (!Active) return;
        _drawCount++;
        _drawTotal++;
    }

    private static void DumpWindow(long now) {
        // For example, 61 presents over a measured 1.02 s gives 59.8 fps rather than 61.
        double windowSec = (now - _windowStart) * TicksToMs / 1000.0;
        _windowStart = now;

        // With STALL_STACK alone nothing is printed here, but the window counters below are still
        // cleared.
        if (On && _frameMs.Count > 0) {
            double[] f = _frameMs.ToArray();
            Array.Sort(f);
            double[] r = _renderMs.ToArray();
            Array.Sort(r);
            // Frame and render times are sorted independently, so "emu p50" is a difference of two
            // medians, not the median of per-frame differences.
            double p50f = Pct(f, 50), p50r = Pct(r, 50);

            // For example, 30 swaps and 60 presents in 1 s read as logic 30 vs present 60, with 30
            // stale presents (50%).
            double logicFps = _windowSwaps / windowSec;
            double presentFps = _frameMs.Count / windowSec;
            double pctStale = _frameMs.Count > 0
                ? 100.0 * _windowStalePresents / _frameMs.Count : 0;
            // The draws-per-logic-frame figure falls back to 0 when no swap happened, to avoid
            // dividing by zero.
            Console.Error.WriteLine(
                $"[perf] GUEST logic={logicFps:F1}fps vs present={presentFps:F1}fps" +
                $" | stale presents={_windowStalePresents} ({pctStale:F0}%)" +
                $" | draws={_drawCount} ({(_windowSwaps > 0 ? (double)_drawCount / _windowSwaps : 0):F0}/logic frame)");

            Console.Error.WriteLine(
                $"[perf] fps={_frameMs.Count / windowSec:F1} " +
                $"frame p50={p50f:F1} p95={Pct(f, 95):F1} p99={Pct(f, 99):F1} max={f[^1]:F1} " +
                $"| render p50={p50r:F2} p95={Pct(r, 95):F2} p99={Pct(r, 99):F2} max={r[^1]:F2} " +
                $"| emu p50={(p50f - p50r):F1} (ms)");

            // Max sleep, waived and the state/vertcap flush split are per-window, because they are
            // cleared below. Sleep and flush counts are deltas taken against the snapshots.
            Console.Error.WriteLine(
                $"[perf]   hitches={_windowHitches} | sleep x{_windowSleeps} total={_windowSleptMs:F1}ms max={_sleepMaxTicks * TicksToMs:F1}ms " +
                $"| waived={_waivedCount} | jit={_windowJitMs:F1}ms x{_windowJitMethods} methods " +
                $"| flush={_windowFlushes} (state={_flushStateChange} vertcap={_flushVertCap})");

            if (Mdec.Decodes > 0) {
                Console.Error.WriteLine($"[mdec] {Mdec.StatsLine()}");
                Console.Error.WriteLine($"[mdec] {Dma.MdecOutLine()}");
                Console.Error.WriteLine($"[mdec] {CdController.ChunkLine()}");

                if (RingWatch.On)
                    Console.Error.WriteLine($"[mdec] {RingWatch.Line()}");
            }
        }

        // _drawTotal is never cleared, because the stall sampler measures draws across window
        // boundaries.
        _frameMs.Clear();
        _renderMs.Clear();
        _windowSleeps = 0;
        _windowSleptMs = 0;
        _windowFlushes = 0;
        _windowHitches = 0;
        _windowJitMethods = 0;
        _windowJitMs = 0;
        _windowSwaps = 0;
        _windowStalePresents = 0;
        _drawCount = 0;
        _sleepMaxTicks = 0;
        _waivedCount = 0;
        _flushStateChange = 0;
        _flushVertCap = 0;
    }

    private static double Pct(double[] sorted, int pct) {
        if (sorted.Length == 0) return 0;
        // Nearest rank by rounding. For example, 60 samples at p95 gives Math.Round(0.95 * 59) =
        // Math.Round(56.05) = 56, the 57th smallest value. The clamp keeps any pct inside the
        // array.
        int i = (int)Math.Round(pct / 100.0 * (sorted.Length - 1));
        return sorted[Math.Clamp(i, 0, sorted.Length - 1)];
    }

    // ---- PERIODIC READ -------------------------------------------------------
    // Reads a physical address once a second and logs it continuously, so how a
    // value CHANGES is observable -- not just that it was read once. Must stay cheap.
    private static readonly uint MemPeek; // MEMPEEK=<hex>
    private static long _peekNext;

    /// <summary>
    /// Called only from EndRender, so the peek runs at most once per second of presents, and not at
    /// all while presents stop.
    /// </summary>
    private static void MaybePeek(long now) {
        if (MemPeek == 0) return;
        if (now < _peekNext) return;
        // The next deadline is measured from now rather than from the previous deadline, so the
        // period drifts by up to one frame.
        _peekNext = now + (long)(Stopwatch.Frequency * 1.0);
        var mem = Runtime.Mem;
        if (mem == null) return;
        try {
            uint v = mem.ReadU32(MemPeek);
            var sb = new System.Text.StringBuilder();
            sb.Append($"[peek] [{MemPeek:X8}]={v:X8}");
            // If the value looks like a RAM pointer, show the first bytes it
            // points at and the halfword there.
            const uint ramLo = 0x1000, ramHi = 0x200000;
            // Only values in the half-open range [0x1000, 0x200000) are followed as pointers.
            if (v >= ramLo && v < ramHi) {
                sb.Append(" ->");
                for (uint o = 0; o < 16; o++)
                    sb.Append($" {mem.ReadU8(v + o):X2}");
                sb.Append($"   magic={mem.ReadU16(v):X4} (want 0160)");
            } else {
                sb.Append("  (not a plausible RAM pointer)");
            }
            Console.Error.WriteLine(sb.ToString());
            Console.Error.Flush();
        } catch (Exception ex) {
            // A failed read is reported by exception type and swallowed, so a bad address never
            // breaks the frame loop.
            Console.Error.WriteLine($"[peek] failed: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Any present that carries a swap ends the episode: the run and sample counts reset and the
    /// read probe is disarmed. "RECOVERED" is printed only if the episode had already fired.
    /// </summary>
    private static void TrackStall(bool stale, long now) {
        if (!stale) {
            if (_stallFired) {
                Console.Error.WriteLine(
                    $"[stall] RECOVERED after {(now - _stallStartTicks) * TicksToMs / 1000.0:F1}s" +
                    $" and {_staleRun} stale presents -- episode #{_stallEpisode} was not the freeze. Re-armed.");
                Console.Error.Flush();
            }
            _stallFired = false;
            _staleRun = 0;
            _stallSampleCount = 0;
            _presentsSinceSample = 0;
            StallProbe.Disarm();
            return;
        }

        // With defaults, sample 1 is taken at the 180th consecutive stale present, and samples
        // 2..12 follow at 240, 300, ..., 840. At 60 presents/s that is 3 s in and then once a
        // second until 14 s.
        // The stall's time counts from its first stale present.
        if (++_staleRun == 1) _stallStartTicks = now;

        if (!_stallFired) {
            // Not one yet. A short stale stretch is an ordinary load or screen
            // transition and must not take a sample.
            if (_staleRun < StallAfter) return;

            _stallFired = true;
            _stallEpisode++;
            _stallStartDraws = _drawTotal;
            _presentsSinceSample = 0;
            SampleStall(now, first: true);
            return;
        }

        // Once all samples are taken, the episode stays fired and silent until a swap arrives.
        if (_stallSampleCount >= StallSamples) return;
        if (++_presentsSinceSample < StallEvery) return;
        _presentsSinceSample = 0;
        SampleStall(now, first: false);
    }

    // It IS a stall if the guest has stopped being driven along the frame path.
    // Each sample walks the ENTIRE guest call stack -- every frame, where it is --
    // and after the first also reports which addresses the guest is spinning on.
    private static void SampleStall(long now, bool first) {
        // Incremented first, so the lines read 1/N through N/N.
        _stallSampleCount++;

        // This captures only the current thread's stack. Guest functions appear only if they are
        // on the stack when EndRender runs.
        var t = new StackTrace(false);
        var frames = t.GetFrames();

        // The guest's own chain, from the top: innermost guest frame first.
        var chain = new List<string>();
        // Frames run innermost first. The chain keeps the first 16 methods named func_ and skips
        // the host frames between them.
        foreach (var f in frames) {
            var n = f.GetMethod()?.Name;
            if (n != null && n.StartsWith("func_", StringComparison.Ordinal)) {
                chain.Add(n);
                if (chain.Count >= 16) break;
            }
        }

        if (first) {
            Console.Error.WriteLine(
                $"[stall] ===== GUEST STOPPED at t={(now - _processStart) * TicksToMs / 1000.0:F1}s: no completed frame in" +
                $" {_staleRun} presents ({(now - _stallStartTicks) * TicksToMs / 1000.0:F1}s) -- episode #{_stallEpisode} =====");
            // If this chain is long-lived WHILE presents continue, the fault is in
            // the guest's loop CONDITION, not in the flush or the blend.
        }

        long drawsSpent = _drawTotal - _stallStartDraws;
        Console.Error.WriteLine(
            $"[stall] sample {_stallSampleCount}/{StallSamples} t={(now - _processStart) * TicksToMs / 1000.0:F1}s held={(now - _stallStartTicks) * TicksToMs / 1000.0:F1}s" +
            $" stalePresents={_staleRun} draws={drawsSpent} ({(_staleRun > 0 ? (double)drawsSpent / _staleRun : 0):F2}/present)" +
            $" irqDepth={Runtime.IrqDepth} lastBios={Bios.BiosA.LastBiosCallName}");

        Console.Error.WriteLine("[stall]   guest chain: " +
            (chain.Count > 0 ? string.Join(" < ", chain)
                             : "*** NONE -- the guest is not inside guest code; presentation is being driven by something else ***"));

        var cpu = Runtime.Cpu;
        if (cpu != null) {
            Console.Error.WriteLine(
                $"[stall]   regs S0={cpu.S0:X8} S1={cpu.S1:X8} S2={cpu.S2:X8} S3={cpu.S3:X8} " +
                $"S4={cpu.S4:X8} S5={cpu.S5:X8} S6={cpu.S6:X8} S7={cpu.S7:X8} | " +
                $"V0={cpu.V0:X8} V1={cpu.V1:X8} A0={cpu.A0:X8} A1={cpu.A1:X8} | " +
                $"GP={cpu.GP:X8} SP={cpu.SP:X8} RA={cpu.RA:X8}");
        }

        // The GATE the polling task is spinning on.
        var mem = Runtime.Mem;
        // Any read failure is logged with its message, and sampling continues with the next
        // section.
        if (mem != null && cpu != null) {
            try {
                uint gp = cpu.GP;
                uint q   = mem.ReadU32(gp + 0x14C);
                uint outst = mem.ReadU32(gp + 0x144);
                uint enb = mem.ReadU32(gp + 0x148);
                // Entries are 8 bytes each, with fn at +0 and arg at +4. For example, q = 3
                // selects base + 0x18.
                uint cb  = 0x000BB120u + (q << 3);
                Console.Error.WriteLine(
                    $"[stall]   gate outstanding[GP+144]={outst:X8} {(outst == 0 ? "READY" : "BUSY")}  " +
                    $"enable[GP+148]={enb:X8} {(enb == 0 ? "SERVICE-DISABLED" : "service-ok")}  " +
                    $"queued[GP+14C]={q:X8}  -> callback fn={mem.ReadU32(cb):X8} arg={mem.ReadU32(cb + 4):X8}");
            } catch (Exception ex) {
                Console.Error.WriteLine($"[stall]   gate read failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        Console.Error.WriteLine($"[stall]   dma {Dma.TallyLine()}");

        // Window-narrowed tally. EVERY sample, not just the first.
        Console.Error.WriteLine($"[stall]   dma {Dma.NarrowLine()}");

        // The transfer's own DECLARATION, once.
        if (first) {
            foreach (string dma in Dma.Ch3EnableLine().Split('\n'))
                Console.Error.WriteLine($"[stall]   en3 {dma}");
        }

        // Every channel-3 START the engine saw. First sample only: the ring is
        // overwritten continuously, so a later sample would print whatever happened
        // SINCE the stall, not before it.
        if (first) {
            foreach (string dma in Dma.Ch3RingLine().Split('\n'))
                Console.Error.WriteLine($"[stall]   ch3 {dma}");
        }

        Console.Error.WriteLine($"[stall]   irq {Interrupts.DeliveredLine()}");

        // The transfer-state struct -- the CPU-side mirror of the CD hardware, and
        // the ONLY statement of which path this libcd uses.
        var mem2 = Runtime.Mem;
        if (mem2 != null) {
            try {
                Console.Error.WriteLine(
                    $"[stall]   xfer ptr[+08]={mem2.ReadU32(0x0009C468u):X8} " +
                    $"step[+10]={mem2.ReadU32(0x0009C470u):X8} " +
                    $"REMAINING[+14]={mem2.ReadU32(0x0009C474u):X8} " +
                    $"done[+20]={mem2.ReadU32(0x0009C480u):X8} [+2C]={mem2.ReadU32(0x0009C48Cu):X8} [+34]={mem2.ReadU32(0x0009C494u):X8} " +
                    $"| busy[9C484]={mem2.ReadU32(0x0009C484u):X8} cb[9C4A0]={mem2.ReadU32(0x0009C4A0u):X8}");
                Console.Error.WriteLine(
                    $"[stall]   libcd gate[9C4A4]={mem2.ReadU32(0x0009C4A4u):X8} (0 = inline copy path, ch3 DMA completion NOT used)" +
                    $" | apiTbl[9C1FC]={mem2.ReadU32(0x0009C1FCu):X8}");
            } catch (Exception ex) {
                Console.Error.WriteLine($"[stall]   xfer read failed: {ex.GetType().Name}");
            }
        }

        // The recent transitions of the transfer struct's REMAINING counter.
        if (first && XferWatch.On) {
            foreach (string xw in XferWatch.Report().Split('\n'))
                Console.Error.WriteLine($"[stall]   xw {xw}");
        }

        // Whether the read is even running -- first sample only.
        if (first) {
            var cdShort = Runtime.Cd;
            if (cdShort != null) {
                try {
                    foreach (string rr in cdShort.ReadRunLine().Split('\n'))
                        Console.Error.WriteLine($"[stall]   run {rr}");
                } catch (Exception ex) {
                    Console.Error.WriteLine($"[stall]   run read failed: {ex.GetType().Name}");
                }
            }
        }

        // Arm the address recorder ON THE FIRST SAMPLE -- recording since boot
        // would be every boot address, the startup table included, and would
        // bury the few the frozen loop is actually spinning between.
        if (first) StallProbe.Arm();
        else {
            // Arm is only called on the first sample, so samples 2..N report reads gathered since
            // that first sample, not since the previous one.
            foreach (string rp in StallProbe.Report().Split('\n'))
                Console.Error.WriteLine($"[stall]   reads {rp}");
        }

        // For example, a 60-frame stack with StallFrames 48 prints [0]..[47] and then "12 more
        // frames".
        for (int i = 0; i < frames.Length; i++) {
            if (i >= StallFrames) {
                Console.Error.WriteLine($"[stall]   ... {frames.Length - StallFrames} more frames");
                break;
            }
            var m = frames[i].GetMethod();
            if (m != null)
                Console.Error.WriteLine($"[stall]   [{i,2}] {m.DeclaringType?.Name ?? "?"}.{m.Name}");
        }

        // CD state, with the command history on the FIRST sample only.
        var cd = Runtime.Cd;
        if (cd != null) {
            try {
                // The history depth is 40 commands on the first sample and 0 on every later one.
                foreach (string cl in cd.StallReport(dumpHistory: first ? 40 : 0).Split('\n'))
                    Console.Error.WriteLine($"[stall]   {cl}");
            } catch (Exception ex) {
                Console.Error.WriteLine($"[stall]   cd report failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
        Console.Error.Flush();
    }
}
