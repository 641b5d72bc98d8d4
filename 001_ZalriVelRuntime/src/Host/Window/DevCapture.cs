using Silk.NET.OpenGL;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>
/// Development aid: with CRASH3_CAPTURE set to a directory, a frame is captured at each listed
/// time, followed by a burst of the following frames, and written as BMPs together with RAM and
/// VRAM dumps. CRASH3_CAPTURE_AT lists the times in seconds and CRASH3_CAPTURE_BURST the frames
/// per burst.
/// </summary>
public static class DevCapture
{
    static readonly string? Folder = Environment.GetEnvironmentVariable("CRASH3_CAPTURE");
    /// <summary>
    /// A malformed entry makes double.Parse throw when the class is first used. Times are expected
    /// in ascending order, since only the next one is checked.
    /// </summary>
    static readonly double[] Times = (Environment.GetEnvironmentVariable("CRASH3_CAPTURE_AT") ?? "60,75,90").Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(double.Parse).ToArray();
    static readonly int Burst = int.TryParse(Environment.GetEnvironmentVariable("CRASH3_CAPTURE_BURST"), out var b) ? b : 8;
    /// <summary>
    /// The minimum gap between burst frames, 1/120 s, so a burst samples at display rate.
    /// </summary>
    const double Spacing = 1.0 / 120;
    static double _last;
    static readonly List<byte[]> _frames = new();
    static readonly bool RamEvery = Environment.GetEnvironmentVariable("CRASH3_CAPTURE_RAMALL") == "1";
    static readonly List<(long Vsync, byte[] Ram)> _rams = new();
    static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    static int _next = 0, _inBurst = -1;
    /// <summary>True from the first captured frame until its burst has been written.</summary>
    public static bool Bursting => _inBurst >= 0;
    public static double Now => Clock.Elapsed.TotalMilliseconds;

    public static unsafe void AfterRender(GL gl, int w, int h)
    {
        if (Folder == null || w <= 0 || h <= 0) return;
        // A burst starts on the first frame after the next listed time; the frames after it follow
        // the spacing rule.
        if (_inBurst < 0)
        {
            if (_next >= Times.Length || Clock.Elapsed.TotalSeconds < Times[_next]) return;
            _inBurst = 0;
        }
        else if (Clock.Elapsed.TotalSeconds - _last < Spacing) return;   // burst runs at display rate, not game rate
        _last = Clock.Elapsed.TotalSeconds;
        // Four bytes per pixel; for example 640x480 gives 1,228,800 bytes per frame.
        var px = new byte[w * h * 4];
        fixed (byte* p = px)
            gl.ReadPixels(0, 0, (uint)w, (uint)h, PixelFormat.Bgra, PixelType.UnsignedByte, p);
        _frames.Add(px);
        // RAM is read in the same burst and not written until the burst ends, so that writing
        // it does not add a frame to the loop under test.
        if (RamEvery && Runtime.Mem is ZalriVel.Runtime.Memory.PSMemory pm) _rams.Add((FrameClock.Count, pm.Ram.ToArray()));
        Console.WriteLine($"[capture] t={Clock.Elapsed.TotalMilliseconds:0.0} frame {_inBurst}");
        // Frames are only held in memory until the burst is complete; all file writes happen after
        // the last frame, so disk I/O does not disturb the frames being captured.
        if (++_inBurst < Burst) return;
        Directory.CreateDirectory(Folder);
        if (Runtime.Mem is ZalriVel.Runtime.Memory.PSMemory mem)
            File.WriteAllBytes(Path.Combine(Folder, $"t{Times[_next]:0}_ram.bin"), mem.Ram.ToArray());
        if (Runtime.Gpu is { } gpu)
            File.WriteAllBytes(Path.Combine(Folder, $"t{Times[_next]:0}_vram.bin"),
                System.Runtime.InteropServices.MemoryMarshal.AsBytes(gpu.Vram.AsSpan()).ToArray());
        for (int i = 0; i < _frames.Count; i++)
            WriteBmp(Path.Combine(Folder, $"t{Times[_next]:0}_{i}.bmp"), _frames[i], w, h);
        _frames.Clear();
        for (int i = 0; i < _rams.Count; i++)
            File.WriteAllBytes(Path.Combine(Folder, $"t{Times[_next]:0}_{i}_v{_rams[i].Vsync}_ram.bin"), _rams[i].Ram);
        _rams.Clear();
        // Ends the burst and moves to the next time; once every time is used, nothing more is
        // captured.
        _inBurst = -1;
        _next++;
    }

    static void WriteBmp(string path, byte[] bgra, int w, int h)
    {
        using var bw = new BinaryWriter(File.Create(path));
        // 54 is the 14-byte file header plus the 40-byte info header, so pixel data starts right
        // after the headers.
        int fileSize = 54 + bgra.Length;
        // BITMAPFILEHEADER: "BM", file size, two reserved words, offset of pixel data.
        bw.Write((byte)'B'); bw.Write((byte)'M');
        bw.Write(fileSize); bw.Write(0); bw.Write(54);
        // BITMAPINFOHEADER: size 40, width, height (negative = top-down), planes 1, 32 bits,
        // uncompressed, image size. Rows are already BGRA with stride 4*w.
        bw.Write(40); bw.Write(w); bw.Write(h);
        bw.Write((short)1); bw.Write((short)32);
        // 2835 pixels per metre is about 72 DPI; the field is informational.
        bw.Write(0); bw.Write(bgra.Length); bw.Write(2835); bw.Write(2835);
        bw.Write(0); bw.Write(0);
        bw.Write(bgra);
    }
}
