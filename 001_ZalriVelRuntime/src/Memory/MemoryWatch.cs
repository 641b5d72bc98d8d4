using System.Globalization;

namespace ZalriVel.Runtime.Memory;

/// <summary>
/// Finds the writer of a psx address, from the outside.
///
/// Setting GT2_WATCH_ADDRESS=80087f60 (a PSX address - kuseg, kseg0 and
/// kseg1 all mean the same RAM, so 0x00087f60 works just as well) prints
/// the writes to that memory, with the recompiled frames on the host stack:
/// which function wrote it, which called that, and so on. GT2_WATCH_SPAN
/// widens it to more than one byte, for a buffer. One report is printed per
/// distinct stack, at most 24 of them.
///
/// It hooks every write in RamMemory and costs nothing when the variable
/// is not set.
///
/// Set GT2_WATCH_ARM to any value and the watch starts disarmed: it then
/// reports nothing until something calls Arm().
/// </summary>
public static class MemoryWatch
{
    /// <summary>
    /// The 0x prefix is optional and the digits are hex. Blank or unparseable text gives 0, and an
    /// address of 0 leaves that watch off, so address 0 itself cannot be watched.
    /// </summary>
    private static uint Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        text = text.Trim();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text[2..];
        return uint.TryParse(text, NumberStyles.HexNumber, null, out var v) ? v : 0;
    }

    /// <summary>
    /// A missing, unparseable or non-positive span falls back to MostReportsDefault, which is 4
    /// bytes.
    /// </summary>
    private static int ParseSpan(string? text) =>
        int.TryParse(text, out var v) && v > 0 ? v : MostReportsDefault;

    /// <summary>
    /// Arms the write watch. Does nothing unless GT2_WATCH_ADDRESS is set,
    /// so the host can call it unconditionally.
    /// </summary>
    public static void Arm()
    {
        if (!Watching) return;
        _live = true;
        // Clearing the seen stacks and the counters lets a re-arm report the same writers again.
        _reported = 0; _hits = 0; _seen.Clear();
        Console.Error.WriteLine($"[watch] armed on 0x{Address:X8}");
    }

    public static bool Watching { get; }

    private static readonly uint Address;
    private static readonly int Span;

    // One line per distinct stack is enough to find the writer.
    private static bool _live;
    private static int _reported;
    private const int MostReports = 24;
    private static readonly HashSet<string> _seen = new();
    private static int _hits;
    private const int MostHits = 24;

    /// <summary>
    /// The mirror of the write watch: which recompiled code READS an
    /// address.
    ///
    ///   GT2_WATCH_READ        the address
    ///   GT2_WATCH_READ_SPAN   how many bytes from it (a buffer)
    ///   GT2_WATCH_READ_HITS   reads to report (24)
    ///   GT2_WATCH_READ_ARM    any value to arm later, with ArmReads
    /// </summary>
    public static readonly bool WatchingReads;

    private static readonly uint ReadAddress;
    private static readonly int ReadSpan;
    private static readonly int ReadMostHits;
    private static bool _readsLive;
    private static int _readHits;
    private static readonly HashSet<string> _readers;

    /// <summary>
    /// Arms the read watch - for a read that only matters after something
    /// else has happened. Does nothing unless GT2_WATCH_READ is set.
    /// </summary>
    public static void ArmReads()
    {
        if (!WatchingReads) return;
        _readsLive = true;
        _readHits = 0;
        _readers.Clear();
        Console.Error.WriteLine($"[read] armed on 0x{ReadAddress:X8} for 0x{ReadSpan:X} bytes");
    }

    public static void Read(uint phys, int size)
    {
        if (!WatchingReads || !_readsLive || _readHits > ReadMostHits) return;

        // Masking to 29 bits folds the segments onto one physical address: 0x80087f60 and
        // 0xA0087f60 both give 0x00087f60.
        uint segment = ReadAddress & 0x1FFFFFFF;
        // The test is done in long so segment + span cannot wrap. It passes when any byte of the
        // access falls in the range, e.g. a 4-byte read at 0x00087f5e against 0x00087f60 with the
        // default span.
        if ((long)phys + size <= segment || phys >= (long)segment + ReadSpan) return;

        // Every matching read counts, repeats from a known stack included. The message prints only
        // for the first read past the ceiling; after that the check at the top returns.
        if (++_readHits > ReadMostHits)
        {
            Console.Error.WriteLine($"[read] 0x{ReadAddress:X8} has been read {ReadMostHits} times - stopping");
            return;
        }

        var where = Frames();
        if (!_readers.Add(where)) return;
        Console.Error.WriteLine($"[read] {_readers.Count}. 0x{ReadAddress:X8} read ({size} bytes at 0x{phys:X8})" +
            $" by:{Environment.NewLine}{where}");
    }
    private const int MostReportsDefault = 4;

    static MemoryWatch()
    {
        Address = Parse(Environment.GetEnvironmentVariable("GT2_WATCH_ADDRESS"));
        Span = ParseSpan(Environment.GetEnvironmentVariable("GT2_WATCH_SPAN"));
        // The watch is live from the start unless the arm variable is set to something non-empty.
        _live = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GT2_WATCH_ARM"));
        Watching = Address != 0;

        ReadAddress = Parse(Environment.GetEnvironmentVariable("GT2_WATCH_READ"));
        ReadSpan = ParseSpan(Environment.GetEnvironmentVariable("GT2_WATCH_READ_SPAN"));
        WatchingReads = ReadAddress != 0;
        ReadMostHits = int.TryParse(Environment.GetEnvironmentVariable("GT2_WATCH_READ_HITS"),
            out var rh) && rh > 0 ? rh : MostHits;
        _readsLive = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GT2_WATCH_READ_ARM"));
        _readers = new();
    }

    /// <summary>
    /// Called from RamMemory's write paths, once per write, with the PSX
    /// physical address. Returns at once when the watch is off.
    /// </summary>
    public static void Wrote(uint phys, int size)
    {
        // Reports stop after MostReports distinct stacks. Only Arm resets this count.
        if (!Watching || !_live || _reported >= MostReports)
            return;

        uint segment = Address & 0x1FFFFFFF;
        if ((long)phys + size <= segment || phys >= (long)segment + Span) return;
        // Hits are counted before the stack is deduplicated, so one stack writing over and over
        // still reaches the ceiling. The equality below prints the warning only once.
        if (++_hits > MostHits)
        {
            // Past the ceiling nobody will read the reports, and every one
            // of these is a managed stack walk in the middle of the writer.
            if (_hits == MostHits + 1)
                Console.Error.WriteLine($"[watch] 0x{Address:X8} has been written {MostHits} times -" +
                    $" this is a buffer, not a field; watching stops here");
            return;
        }
        var where = Frames();
        // Only a stack not seen before is printed and counted as a report.
        if (!_seen.Add(where)) return;
        _reported++;
        Console.Error.WriteLine($"[watch] {_reported}. 0x{Address:X8} written ({size} bytes at 0x{phys:X8})" +
            $" by:{Environment.NewLine}{where}");
    }

    /// <summary>The recompiled frames on the host stack, innermost first,
    /// at most twelve of them.</summary>
    private static string Frames()
    {
        var frames = new List<string>();
        // Environment.StackTrace lists every host frame, runtime ones included. Only recompiled
        // frames are kept, cut to the text after the namespace marker and before the parameter
        // list.
        foreach (var line in Environment.StackTrace.Split(Environment.NewLine))
        {
            if (!line.Contains("Recompiled.GranTurismo2.", StringComparison.Ordinal))
                continue;
            const string Sentinel = "GranTurismo2.";
            int start = line.IndexOf(Sentinel, StringComparison.Ordinal) + Sentinel.Length;
            int end = line.IndexOf('(', start);
            frames.Add("[watch]     " + (end > start ? line[start..end] : line[start..]));
            if (frames.Count == 12) break;
        }
        return frames.Count == 0 ? "[watch]     nothing recompiled on the stack" : string.Join(Environment.NewLine, frames);
    }
}
