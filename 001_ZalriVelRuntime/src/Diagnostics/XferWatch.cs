using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalriVel.Runtime.Diagnostics;

// Watches the transfer struct's REMAINING counter and records every change to it
// in a small ring.
//
// Gated on STALL_STACK, like the stall sampler.
public static class XferWatch {
    /// <summary>
    /// XFER_WATCH overrides the address as hex. An unparsable value or 0 keeps the default.
    /// </summary>
    public static readonly bool On = Environment.GetEnvironmentVariable("STALL_STACK") == "1";

    // Default: phys 0x9C474, the transfer struct's REMAINING field (+0x14).
    public static readonly uint Addr =
        uint.TryParse(Environment.GetEnvironmentVariable("XFER_WATCH"),
            NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var w) && w != 0
                ? w : 0x0009C474;

    private const int Ring = 48;
    private static readonly (long Seq, uint Old, uint New)[] _ring = new (long, uint, uint)[Ring];
    private static int _pos;
    private static long _seq;

    // Re-armed whenever a LARGER value is written -- i.e. a fresh
    // "remaining = N" -- so the shortfall is measured for ONE transfer, not lifetime.
    private static uint _armed;
    private static long _decrementsSinceArm;
    private static long _armCount, _totalDecrements, _oddWrites;

    public static void Note(uint oldVal, uint newVal) {
        if (oldVal == newVal) return;
        // The pre-increment starts Seq at 1, so Report can treat Seq 0 as an empty slot.
        _ring[_pos] = (++_seq, oldVal, newVal);
        _pos = (_pos + 1) % Ring;

        // Arithmetic is unsigned: with oldVal 0, oldVal - 1 is 0xFFFFFFFF. The guard sends that
        // write to the arm branch instead of counting it as a decrement.
        if (newVal == oldVal - 1 && oldVal != 0) {
            // A real decrement -- the expected shape, which fires repeatedly.
            _decrementsSinceArm++;
            _totalDecrements++;
        }
        else if (newVal > oldVal) {
            // A FRESH value being armed.
            _armed = newVal;
            _decrementsSinceArm = 0;
            _armCount++;
        }
        else _oddWrites++;  // any other write shape
    }

    public static string Report() {
        var s = new StringBuilder();
        // For example, armed 8 after 5 decrements gives a shortfall of 3. Before any arm the field
        // reads 0 minus the decrement count.
        s.Append($"addr=0x{Addr:X8} armed={_armed} decrementsSinceArm={_decrementsSinceArm} shortfall={_armed - _decrementsSinceArm} | arms={_armCount} totalDecrements={_totalDecrements} oddWrites={_oddWrites}");

        // Oldest surviving first; only the most RECENT window is kept (48
        // transitions). A transition seen earlier is gone.
        var rows = new List<(long Seq, uint Old, uint New)>();
        // Starting at _pos walks oldest to newest once the ring has wrapped. Before that, empty
        // slots are skipped by Seq 0.
        for (int i = 0; i < Ring; i++) {
            var r = _ring[(_pos + i) % Ring];
            if (r.Seq != 0) rows.Add(r);
        }
        s.Append($"\n  last {rows.Count} transitions, oldest first:");
        foreach (var (seq, old, nv) in rows) {
            var kind = nv == old - 1 && old != 0 ? "dec" : nv > old ? "*** ARM ***" : "odd";
            s.Append($"\n    #{seq} {old:X8} -> {nv:X8}  {kind}");
        }
        return s.ToString();
    }
}
