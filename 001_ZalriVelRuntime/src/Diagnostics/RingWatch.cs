using System.Diagnostics;

namespace ZalriVel.Runtime.Diagnostics;

// Write-count telemetry for the CD file ring, with no per-write lock.
//
//   1. Counts writes to the ring's base window.
//   2. Catches the ring's END region being written at all (a stray pointer),
//      logging the guest chain of the first few such writes.
//   3. Tallies every value written to the resume slot.
public static class RingWatch {
    public const uint BaseLo = 0x0002472C;
    public const uint BaseHi = 0x0002482C;
    public const uint EndLo = 0x0003D72C;
    public const uint EndHi = 0x0003E72C;
    public const uint ResumeSlot = 0x0001DD2C;

    /// <summary>
    /// Read once, at type initialisation.
    /// </summary>
    public static readonly bool On = Environment.GetEnvironmentVariable("MOVRING") == "1";
    public static int VlcLogBudget = 40;

    private static int _logged;

    // Every distinct value written to the resume slot, with its count.
    private static readonly Dictionary<uint, long> _resumeVals = new();


    /// <summary>
    /// This resets the write counters and raises the log budget to 60. Recorded resume-slot values
    /// survive a rearm.
    /// </summary>
    public static void Rearm() {
        BaseWrites = 0;
        EndWrites = 0;
        _logged = 0;
        VlcLogBudget = 60;
    }

    public static void Note(uint phys, int width) => Note(phys, width, 0);

    public static void Note(uint phys, int width, uint value) {
        // A second distinct value here is a second writer.
        if (phys == ResumeSlot && width == 4) {
            // Only 4-byte writes to the slot are tallied. The tally runs before the window checks,
            // so such a write can also be counted as a window write.
            lock (_resumeVals) {
                _resumeVals.TryGetValue(value, out var c);
                _resumeVals[value] = c + 1;
            }
        }
        // Both windows are half-open [Lo, Hi), and a write is counted in at most one of them.
        if (phys >= BaseLo && phys < BaseHi) {
            BaseWrites++; return;
        }
        if (phys >= EndLo && phys < EndHi) {
            EndWrites++;
            // The stack walk is costly, so only the first ten end-region writes after boot or
            // Rearm are logged.
            if (_logged < 10) {
                _logged++;
                var frames = new StackTrace(false).GetFrames();
                var chain = new List<string>();
                foreach (var f in frames) {
                    var n = f.GetMethod()?.Name;
                    if (n != null && n.StartsWith("func_", StringComparison.Ordinal)) {
                        chain.Add(n);
                        if (chain.Count >= 6) break;
                    }
                }
                Console.Error.WriteLine($"[RING] write u{width * 8} to 0x{phys:X8} (end region) <- " + (chain.Count > 0 ? string.Join(" < ", chain) : "(none)"));
                Console.Error.Flush();
            }
        }
    }
    public static long BaseWrites, EndWrites;
    public static string Line() {
        string rsvals;
        lock (_resumeVals)
            rsvals = _resumeVals.Count == 0 ? "resumeSlot: never written"
                                            : "resumeSlot values: " + string.Join(" ", _resumeVals.Select(kv => $"0x{kv.Key:X5}x{kv.Value}"));

        return $"ring writes: base-window={BaseWrites} end-window={EndWrites} | {rsvals}" +
               (EndWrites == 0 ? "  (end region NEVER written)" : "");
    }
}
