/*
 * Gathers counters and rolling plots for the interpolation path. Per-frame rings keep 600 samples
 * and per-second rate rings keep 120. BeginFrame snapshots the triangle totals so EndFrame can
 * derive that frame's warped share. EndFrame also records the present interval and turns count
 * deltas into per-second rates once at least a second has passed. Reset zeroes the counters and
 * rings but leaves the Last*, Live*, Shown* and frame snapshot fields as they are.
 */
using System.Runtime.CompilerServices;

namespace ZalriVel.Runtime.Interp;

// Diagnostics for the interpolation path.  Counters and plots only; the
// UI reads it without changing behaviour.  600 is 10 seconds of 60 Hz
// samples.
internal sealed class InterpStats
{
    public const int Samples = 600;
    /// <summary>
    /// 120 one-second samples, so the rate rings span two minutes.
    /// </summary>
    public const int Seconds = 120;
    public readonly InterpRing FrameWeight  = new(Samples);
    public readonly InterpRing FrameMs      = new(Samples);
    public readonly InterpRing FrameWarped  = new(Samples);
    public readonly InterpRing PairVblanks  = new(Samples);
    public readonly InterpRing PairDelay    = new(Samples);
    public readonly InterpRing PairGroups     = new(Samples);
    public readonly InterpRing PairIdMatched  = new(Samples);
    public readonly InterpRing PairHeuristic  = new(Samples);
    public readonly InterpRing PairRejected   = new(Samples);
    public readonly InterpRing PairCameraOnly = new(Samples);
    public readonly InterpRing PairCameraCuts = new(Samples);
    public readonly InterpRing PublishedRate     = new(Seconds);
    public readonly InterpRing InterpolatedRate  = new(Seconds);
    public readonly InterpRing PresentRate       = new(Seconds);
    /// <summary>
    /// One slot per InterpSkip value. Skip indexes it by the enum's integer value, which only fits
    /// while the values run contiguously from 0.
    /// </summary>
    public readonly long[]  SkipReasons = new long[Enum.GetValues<InterpSkip>().Length];
    public long Published, PublishedEmpty, SwapPublished, Acquired, Skipped;
    public long Settles, Readbacks, Resyncs, Remaps, Unmapped;
    public long Interpolated, Endpoints, Presented;
    public int  LiveX, LiveY, ShownX, ShownY;
    public InterpSkip LastSkip;
    public int LastTris, LastGroups, LastIdMatched, LastHeuristicMatched,
               LastRejected, LastCameraOnly, LastCameraJumps;
    public int LastPrimIds, LastPrimsPaired, LastPrimsTracked, LastPrimsSpatial, LastPrimsRejected;
    public long TrisWarped, TrisUngrouped, TrisInvalidPose, TrisPlaceFailed;
    public long PrimsBlended;
    /// <summary>
    /// Triangle totals taken by BeginFrame and subtracted in EndFrame to isolate one frame.
    /// </summary>
    long _frameTris, _frameWarped;
    /// <summary>
    /// Zero means no earlier present or rate window yet.
    /// </summary>
    double _lastPresentMs, _lastSecondMs;
    long _secondPublished, _secondInterpolated, _secondPresented;
    public void Reset()
    {
        Published = PublishedEmpty = SwapPublished = Acquired = Skipped = 0;
        Settles = Readbacks = Resyncs = Interpolated = Endpoints = Remaps = Unmapped = Presented = 0;
        TrisWarped = TrisUngrouped = TrisInvalidPose = TrisPlaceFailed = PrimsBlended = 0;
        Array.Clear(SkipReasons);
        _lastPresentMs = _lastSecondMs = 0;
        _secondPublished = _secondInterpolated = _secondPresented = 0;
        foreach (var ring in new[] {
            FrameWeight, FrameMs, FrameWarped, PairVblanks, PairDelay,
            PairGroups, PairIdMatched, PairHeuristic, PairRejected,
            PairCameraOnly, PairCameraCuts,
            PublishedRate, InterpolatedRate, PresentRate })
        {
            ring.Clear();
        }
    }
    public void BeginFrame()
    {
        // Sums all four triangle outcome counters, so the frame total counts every triangle
        // whatever its fate.
        _frameTris = TrisWarped + TrisUngrouped + TrisInvalidPose + TrisPlaceFailed;
        _frameWarped = TrisWarped;
    }
    public void EndFrame(double nowMs, float weight)
    {
        Presented++;
        FrameWeight.Add(weight);
        // The first frame after Reset has no interval, so FrameMs runs one sample behind
        // FrameWeight.
        if (_lastPresentMs > 0) FrameMs.Add((float)(nowMs - _lastPresentMs));
        _lastPresentMs = nowMs;
        var total = TrisWarped + TrisUngrouped + TrisInvalidPose + TrisPlaceFailed - _frameTris;
        // For example, 300 triangles this frame with 240 warped records 80. A frame with no
        // triangles records 0 instead of dividing by zero.
        FrameWarped.Add(total > 0 ? 100f * (TrisWarped - _frameWarped) / total : 0f);
        // The first EndFrame only opens the rate window and records no rate.
        if (_lastSecondMs <= 0)
        {
            _lastSecondMs = nowMs;
            _secondPublished = Published;
            _secondInterpolated = Interpolated;
            _secondPresented = Presented;
            return;
        }
        // Rates divide by the real elapsed time. For example, 90 more presents over 1500 ms
        // records 60 per second.
        var elapsed = (nowMs - _lastSecondMs) / 1000.0;
        if (elapsed < 1) return;
        PublishedRate.Add((float)((Published - _secondPublished) / elapsed));
        InterpolatedRate.Add((float)((Interpolated - _secondInterpolated) / elapsed));
        PresentRate.Add((float)((Presented - _secondPresented) / elapsed));
        _lastSecondMs = nowMs;
        _secondPublished = Published;
        _secondInterpolated = Interpolated;
        _secondPresented = Presented;
    }
    /// <summary>
    /// Pushes the Last* match counts, which must be set before the call. LastCameraJumps feeds
    /// PairCameraCuts.
    /// </summary>
    public void Matching()
    {
        PairGroups.Add(LastGroups);
        PairIdMatched.Add(LastIdMatched);
        PairHeuristic.Add(LastHeuristicMatched);
        PairRejected.Add(LastRejected);
        PairCameraOnly.Add(LastCameraOnly);
        PairCameraCuts.Add(LastCameraJumps);
    }
    public void Skip(InterpSkip reason)
    {
        LastSkip = reason;
        SkipReasons[(int)reason]++;
    }
    /// <summary>
    /// The delay is narrowed to float for the ring.
    /// </summary>
    public void Pair(int vblanks, double delay)
    {
        PairVblanks.Add(vblanks);
        PairDelay.Add((float)delay);
    }
}
