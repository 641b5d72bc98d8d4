using System;
using System.Runtime.CompilerServices;

namespace ZalriVel.Runtime.Diagnostics;

// Finds which code wrote a rectangle.
//
// Arm a range of offsets; the first store that lands inside it records the
// offset and the tail of the call ring, so the writer can be reported later.
// Only the first hit is kept until the mark is taken.
public static class WriteProbe
{
    private static uint _lo, _hi;
    private static uint[]? _callers;
    private static uint _hit;

    public static bool Active { get; private set; }

    public static void Arm(uint lo, uint hi)
    {
        // Clearing the callers drops any hit from an earlier window, so only stores after arming
        // are reported.
        _lo = lo; _hi = hi; _callers = null; Active = true;
    }

    /// <summary>
    /// Disarming leaves the range and any held hit in place; Note itself does not check Active.
    /// </summary>
    public static void Disarm() => Active = false;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Note(uint offset)
    {
        // A set caller list means a hit is already held, so later stores in range are ignored
        // until TryTake clears it; both bounds are inclusive.
        if (_callers != null || offset < _lo || offset > _hi)
            return;
        _hit = offset;
        _callers = CallRing.Tail(48);
    }

    // Drains the mark, so the caller reports each armed window once.
    public static bool TryTake(out uint offset, out uint[] callers)
    {
        var c = _callers;
        if (c == null) { offset = 0; callers = Array.Empty<uint>(); return false; }
        offset = _hit; callers = c; _callers = null; return true;
    }
}
