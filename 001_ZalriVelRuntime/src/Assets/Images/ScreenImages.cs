using System;
using System.Runtime.InteropServices;
using ZalriVel.Runtime.Diagnostics;
using ZalriVel.Runtime.Emulator;
using ZalriVel.Runtime.Hle;

namespace ZalriVel.Runtime.Assets.Images;

// A full-screen image: a backdrop, a cutscene, a title. The game sends it as a
// stack of rectangles, each directly beneath the last. They are put back
// together here, the whole image is hashed, and if the asset pack holds a
// replacement for that hash it is written over the original in VRAM.
public static class ScreenImages
{
    public static int Replaced { get; private set; }

    private static readonly object _gate = new();

    private const int MinWidth = 256;
    private const int MinHeight = 64;
    private const int MaxPixels = 512 * 1024;
    private static ushort[] _pixels = Array.Empty<ushort>();
    private static int _x, _y, _w, _h;
    private static bool _open;

    // Invoked with the finished image before a replacement is looked up: the
    // hook is how the toolchain records what a build actually sent through
    // this path.
    public static Action<ulong, int, int, ushort[]>? Completed;

    public static void Note(int x, int y, int w, int h, ReadOnlySpan<ushort> px)
    {
        if (w <= 0 || h <= 0)
            return;
        lock (_gate)
        {
            // A rectangle exactly beneath the last, same x and width. Anything
            // else is a new screen.
            if (!_open || x != _x || w != _w || y != _y + _h)
            {
                Finish();
                Start(x, y, w);
            }
            // Height so far plus this strip, times the width; e.g. 320 wide with 200 rows held and
            // 40 more needs 76,800 pixels.
            int pixels = (_h + h) * _w;
            // A stack past the cap is closed as its own image, and this strip starts a new one.
            if (pixels > MaxPixels)
            {
                Finish();
                Start(x, y, w);
                pixels = h * _w;
            }
            if (_pixels.Length < pixels)
                Array.Resize(ref _pixels, Math.Max(pixels, 4096));
            // A short source span leaves the rest of the strip's rows holding stale pixels rather
            // than failing the copy.
            px[..Math.Min(px.Length, w * h)]
                .CopyTo(_pixels.AsSpan(_h * _w));
            _h += h;
        }
    }

    // End of frame: the screen is done.
    public static void Flush()
    {
        lock (_gate)
            Finish();
    }

    private static void Start(int x, int y, int w)
    {
        _x = x;
        _y = y;
        _w = w;
        _h = 0;
        _open = true;
    }

    private static void Finish()
    {
        if (!_open)
            return;
        // Closing first means a screen is finished once, even if a replacement is refused.
        _open = false;
        int w = _w, h = _h;
        // Small rectangles are not full-screen images and are neither hashed nor reported.
        if (w < MinWidth || h < MinHeight)
            return;
        var band = _pixels.AsSpan(0, w * h);
        ulong hash = AssetHash.ScreenImage(
            MemoryMarshal.AsBytes<ushort>(band));
        // A copy is handed out because the buffer is reused by the next screen.
        Completed?.Invoke(hash, w, h, band.ToArray());
        var entry = AssetReplacerManager.Instance.ResolveImage(hash);
        if (entry == null)
            return;
        var replacement = AssetReplacerManager.Instance.LoadTexture(entry);
        if (replacement == null || replacement.Width <= 0 || replacement.Height <= 0)
            return;
        // The backend writes the rows without scaling; a replacement that does
        // not fit the rectangle at render scale is refused and the original stays.
        if (GpuHle.Backend?.WriteVramImage(
                _x, _y, w, h, replacement.Rgba, replacement.Width, replacement.Height) == true)
        {
            Replaced++;
            Log.Gpu($"screen image {hash:x16} replaced with {replacement.Width}x{replacement.Height} from the pack");
        }
        else
        {
            Log.Gpu($"screen image {hash:x16}: {replacement.Width}x{replacement.Height} is not {w}x{h} at render scale, keeping the original");
        }
    }
}
