namespace ZalriVel.Runtime.Hle;

/// <summary>
/// Sizes the emulator's display to a playing FMV while the movie owns the
/// screen, and back again when it ends. Stationed by the platform layer,
/// which owns the display window and the video plugin's present path.
/// </summary>
public static class FmvDisplay
{
    /// <summary>
    /// The native display row where the FMV's own picture begins. Stationed
    /// by the platform layer, which owns the display window; null when unset.
    /// </summary>
    public static Func<int>? RowOffset { get; set; }

    /// <summary>How long a cutscene keeps counting as playing after its last frame.</summary>
    private const long ActiveMs = 500;

    private static int _frameW, _frameH;
    /// <summary>
    /// Starting this far in the past keeps Playing false until the first frame. Subtracting it from
    /// the tick count cannot overflow, whereas long.MinValue would wrap to a negative gap.
    /// </summary>
    private static long _lastFrameMs = long.MinValue / 4;
    private static long Now => Environment.TickCount64;

    /// <summary>
    /// Records the frame the engine last uploaded, and marks that a cutscene
    /// owns the window. Called by the bridge from the game's own play path,
    /// so the signal is the cutscene, not speculation after it.
    /// </summary>
    public static void NoteFrame(int width, int height)
    {
        // Out-of-range sizes are dropped without refreshing the playing time.
        if (width is < 64 or > 1024 || height is < 32 or > 512) return;
        _frameW = width;
        _frameH = height;
        _lastFrameMs = Now;
    }

    /// <summary>True while a cutscene has delivered a frame recently.</summary>
    public static bool Playing => Now - _lastFrameMs <= ActiveMs;

    /// <summary>
    /// Where the FMV's picture should go: rows at [y..y+height) of the
    /// display's own output, and the frame's own width. False when no
    /// cutscene is playing, so callers keep their usual framing.
    /// </summary>
    public static bool TryGetVideoRows(int dispY, int h, out int vy, out int vh, out int frameW)
    {
        vy = vh = frameW = 0;
        if (!Playing) return false;
        int frameH = _frameH;
        int width = _frameW;
        if (frameH <= 0 || frameH >= h) return false;        // unknown, or fills the screen anyway
        vh = frameH;
        // The runtime's own offset: where the FMV's picture actually starts in
        // the emulator's rows. Centring on the display otherwise agrees only
        // when the FMV fills the display window natively, which it need not.
        int offset = -1;
        // A throwing or absent callback counts as unset, falling back to centring.
        try { offset = RowOffset?.Invoke() ?? -1; } catch { offset = -1; }
        // The stationed offset is used only when it is non-negative and the frame fits below it.
        // Otherwise the frame is centred: h=240, frameH=176 gives dispY+32.
        vy = dispY + (offset >= 0 && offset + frameH <= h ? offset : (h - frameH) / 2);
        frameW = width;
        return true;
    }
}
