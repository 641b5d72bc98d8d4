namespace ZalriVel.Runtime.Host.Window;

/// <summary>
/// How regularly the window actually presents. Gaps far shorter or longer than one refresh
/// period are counted as doubled or late presents, the usual source of visible judder.
/// </summary>
public static class PresentStats
{
    static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    // _last starts at minus infinity, so the first gap is infinite and dropped.
    static double _last = double.NegativeInfinity, _min = double.MaxValue, _max, _sum;
    static int _count, _doubled, _late;

    public static void Mark() => Mark(Clock.Elapsed.TotalMilliseconds);

    /// <summary>Marks a present at <paramref name="now"/>, in milliseconds on the clock.</summary>
    internal static void Mark(double now)
    {
        double dt = now - _last;
        _last = now;
        // Gaps over 100 ms are dropped from every statistic, but _last is still updated so the
        // next gap is measured from this present.
        if (dt <= 0 || dt > 100) return;   // first frame or a startup stall
        _count++; _sum += dt; _min = Math.Min(_min, dt); _max = Math.Max(_max, dt);
        // Falls back to 16.7 ms, one 60 Hz period, when no refresh rate is known.
        double frame = Interp.Interp.RefreshRate > 0 ? 1000.0 / Interp.Interp.RefreshRate : 16.7;
        // At 60 Hz a gap under 8.35 ms counts as doubled and a gap over 25 ms as late.
        if (dt < frame * 0.5) _doubled++;          // a present followed by another immediately
        else if (dt > frame * 1.5) _late++;        // one vsync interval missed
    }

    /// <summary>Summarises the present gaps since the last call and resets the counters.</summary>
    public static string Report()
    {
        string s = _count == 0 ? "no presents" : $"gap min {_min:0.0} avg {_sum / _count:0.0} max {_max:0.0} ms, doubled {_doubled}, late {_late} of {_count}";
        // Clears the counters so each report covers only the time since the previous one.
        _count = _doubled = _late = 0; _sum = _max = 0; _min = double.MaxValue;
        return s;
    }
}
