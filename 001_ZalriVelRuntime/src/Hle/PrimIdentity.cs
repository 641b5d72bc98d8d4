namespace ZalriVel.Runtime.Hle;
/// <summary>
/// Resolves a primitive's duplicate copy to a single identity. A pair names a primary and a
/// secondary address range of the same length; an address inside the secondary range resolves to
/// the same offset in the primary. Pairs not renewed within a few frames are dropped.
/// </summary>
public static class PrimIdentity
{
    struct Pair { public uint Primary, Secondary, Length; public int Seen; }
    const int KeepFrames = 2;
    static readonly List<Pair> Pairs = new();
    static int _frame;

    public static bool Any => Pairs.Count > 0;

    public static void Alias(uint primary, uint secondary, uint length)
    {
        primary &= 0x1FFFFFFF; secondary &= 0x1FFFFFFF;
        if (length == 0 || primary == secondary) return;
        for (int i = 0; i < Pairs.Count; i++)
        {
            var p = Pairs[i];
            // A renewed pair refreshes Seen and takes the newest length.
            if (p.Primary == primary && p.Secondary == secondary) { p.Length = length; p.Seen = _frame; Pairs[i] = p; return; }
        }
        Pairs.Add(new Pair { Primary = primary, Secondary = secondary, Length = length, Seen = _frame });
    }

    public static bool TryResolve(uint address, out uint id)
    {
        address &= 0x1FFFFFFF;
        foreach (var p in Pairs)
        {
            // Unsigned subtraction makes this a single range check. The primary range is tested
            // first, so a primary address resolves to itself. The first matching pair wins.
            if (address - p.Primary < p.Length) { id = address; return true; }
            // With primary 0x1000, secondary 0x2000 and length 0x100, address 0x2010 resolves to
            // 0x1010.
            if (address - p.Secondary < p.Length) { id = p.Primary + (address - p.Secondary); return true; }
        }
        id = 0; return false;
    }

    public static void EndFrame()
    {
        _frame++;
        // A pair last seen at frame f survives until the EndFrame that makes _frame equal f + 3.
        Pairs.RemoveAll(pair => _frame - pair.Seen > KeepFrames);
    }

    public static void Clear() => Pairs.Clear();
}
