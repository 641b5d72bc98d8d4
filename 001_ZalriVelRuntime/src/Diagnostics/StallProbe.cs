namespace ZalriVel.Runtime.Diagnostics;

// Records which physical addresses the guest reads between two stall samples, so
// the window the stalled writer is spinning through can be IDENTIFIED instead of
// guessed at. Armed ONLY after the first stall sample is taken -- recording from
// boot would just be every boot address, the startup-copied table included.
public static class StallProbe {
    // Set by Arm, cleared by Disarm.
    public static bool On;

    /// <summary>
    /// Slot = word index &amp; 4095, so addresses 16 KiB apart share a slot. For example, 0x1000
    /// and 0x5000 both land in slot 0x400.
    /// </summary>
    private const int Slots = 4096;    // power of two, direct-mapped
    private const uint Empty = 0xFFFFFFFF;
    private static readonly uint[] _addr = new uint[Slots];
    private static readonly long[] _count = new long[Slots];
    private static long _total;

    // Called on EVERY guest read while On. Keeping this to a bounded
    // table -- no allocation, no lock -- keeps the stalled game's timing
    // from being disturbed.
    public static void Note(uint phys) {
        int i = (int)((phys >> 2) & (Slots - 1));
        // A colliding address evicts the previous one and restarts its count. _total still counts
        // every read, so the listed percentages can sum to less than 100.
        if (_addr[i] != phys) { _addr[i] = phys; _count[i] = 0; }
        _count[i]++;
        _total++;
    }

    /// <summary>
    /// Slots are cleared before On is set, so no read is recorded against stale counts. Report
    /// skips a slot by its zero count, not by Empty.
    /// </summary>
    public static void Arm()    { Array.Fill(_addr, Empty); Array.Clear(_count); _total = 0; On = true; }
    public static void Disarm() { On = false; }

    // The `top` hottest distinct addresses as "addr readCount [pct]".
    public static string Report(int top = 8) {
        // A zero total also covers the case where Arm was never called.
        if (_total == 0) return "reads=0 -- nothing sampled yet";
        var entries = new List<int>();
        for (int i = 0; i < Slots; i++) if (_count[i] > 0) entries.Add(i);
        entries.Sort((a, b) => _count[b].CompareTo(_count[a]));

        var sb = new System.Text.StringBuilder($"reads={_total} over {entries.Count} distinct addresses; hottest:");
        for (int k = 0; k < entries.Count && k < top; k++)
            sb.Append($"\n  0x{_addr[entries[k]]:X8}  {_count[entries[k]],12} reads  {100.0 * _count[entries[k]] / _total:F1}%");
        return sb.ToString();
    }
}
