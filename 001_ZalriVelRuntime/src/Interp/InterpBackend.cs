namespace ZalriVel.Runtime.Interp;

/// <summary>
/// Stand-in for the GPU renderer's interpolation backend (not rebuilt here): it draws no frames in
/// between and passes the game's real frames through, so its stats are the host's own measurements.
/// </summary>
internal sealed class InterpBackend
{
    private long _seen;

    public InterpStats Stats { get; } = new();

    /// <summary>The weight bar over the game image; nothing draws it without the renderer.</summary>
    public bool Marker { get; set; }

    /// <summary>Game frames per second, as last measured.</summary>
    public int SourceRate => (int)MathF.Round(Stats.PublishedRate.Last);

    /// <summary>Vblanks a game frame waits before it is shown: none, as no frame is held back to blend towards.</summary>
    public double Delay => 0d;

    /// <summary>The display frame time aimed at.</summary>
    public double PaceMs => 1000d / Interp.EffectiveTarget;

    /// <summary>
    /// One presented frame. The newest game frame since the last present is shown as it is,
    /// paired with the one shown before it; a present with no new frame holds the last.
    /// </summary>
    public void Present(long vblanks, double nowMs)
    {
        Stats.BeginFrame();
        long fresh = vblanks - _seen;
        if (fresh > 0)
        {
            _seen = vblanks;
            Stats.Published += fresh;
            Stats.Acquired++;
            Stats.Skipped += fresh - 1;
            Stats.Pair((int)fresh, Delay);
            Stats.Skip(fresh > 1 ? InterpSkip.Gap : InterpSkip.PassThrough);
        }
        else Stats.Endpoints++;
        Stats.EndFrame(nowMs, 1f);
    }
}
