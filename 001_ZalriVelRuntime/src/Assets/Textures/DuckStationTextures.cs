using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Hashing;
using System.Runtime.InteropServices;
using StbImageSharp;

namespace ZalriVel.Runtime.Assets.Textures;

/// Texture replacements dumped by DuckStation. Each file is named after the page rectangle and
/// palette it replaces, and a draw whose VRAM hashes the same is drawn with that file instead.
public static class DuckStationTextures
{
    /// <summary>
    /// These values index the first dimension of the cell table, so they must stay 0, 1 and 2.
    /// </summary>
    private const int ModeP4 = 0, ModeP8 = 1, ModeC16 = 2;

    /// Files are grouped by the 16x16 cell their rectangle covers, so a draw looks at only the
    /// groups that could contain its tile.
    private const int CellSize = 16, Cells = 16;

    /// Decoded replacements that may be held at once. When the folder outgrows this, everything
    /// loaded is released and whatever the next scene needs is read again.
    const long MemoryBudget = 1536L << 20;

    static readonly object _gate = new();
    static List<RectGroup>[][] _cells;
    static Task _indexTask;
    /// <summary>
    /// Keyed with the page origin as well, because the same rectangle on another page reads other
    /// VRAM.
    /// </summary>
    static readonly Dictionary<(RectGroup, int, int), RectHashEntry> RectHashes = new();
    static readonly Dictionary<long, DrawEntry> Draws = new();
    static readonly List<Name> Loaded = new();
    static long _loadedBytes;
    /// <summary>
    /// Bumped by every eviction, so decodes started before it throw their result away.
    /// </summary>
    static int _generation;

    public static int Generation => Volatile.Read(ref _generation);

    public static string Folder => Path.Combine(AppContext.BaseDirectory, "replacements");

    public static bool Active
    {
        get
        {
            if (!Config.DisplayOptions.HdTextures.Value)
                return false;
            EnsureIndex();
            return true;
        }
    }

    static bool _hooked;

    static void EnsureIndex()
    {
        // Unlocked first check; the lock below makes sure only one index task starts.
        if (_indexTask != null)
            return;
        lock (_gate)
        {
            if (_indexTask != null)
                return;
            // The toggle is subscribed once, however many times the index is rebuilt.
            if (!_hooked)
            {
                _hooked = true;
                Config.DisplayOptions.HdTextures.Changed += on =>
                {
                    if (!on)
                        Evict("disabled");
                };
            }
            // Built off-thread; until _cells is set, TryResolve finds nothing.
            _indexTask = Task.Run(BuildIndex);
        }
    }

    /// Every file as a rectangle it could replace. No pixel is decoded until a draw needs it, so
    /// this stays quick for large sets.
    static void BuildIndex()
    {
        var cells = new List<RectGroup>[3][];
        for (int m = 0; m < 3; m++)
        {
            cells[m] = new List<RectGroup>[Cells * Cells];
            for (int i = 0; i < cells[m].Length; i++)
                cells[m][i] = new List<RectGroup>();
        }
        // Mode is part of the key, so the same rectangle in P4 and P8 forms two groups.
        var groups = new Dictionary<(int, int, int, int, int), RectGroup>();
        int found = 0, names = 0, odd = 0;
        var sw = Stopwatch.StartNew();
        try
        {
            if (Directory.Exists(Folder))
            {
                // Files may sit in subfolders.
                foreach (var file in Directory.EnumerateFiles(Folder, "texpage-*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext is not (".png" or ".jpg" or ".jpeg" or ".webp"))
                        continue;
                    names++;
                    if (!TryParse(Path.GetFileNameWithoutExtension(file),
                        out int mode, out bool semi, out ulong src, out ulong pal,
                        out int x, out int y, out int w, out int h, out int pmin, out int pmax))
                    {
                        odd++;
                        continue;
                    }
                    var key = (mode, x, y, w, h);
                    if (!groups.TryGetValue(key, out var group))
                    {
                        group = new RectGroup { Mode = mode, X = x, Y = y, W = w, H = h, Area = (long)w * h };
                        groups[key] = group;
                    }
                    if (!group.ByHash.TryGetValue(src, out var list))
                        group.ByHash[src] = list = new List<Name>();
                    list.Add(new Name { Mode = mode, Semi = semi, PalHash = pal, PalMin = pmin, PalMax = pmax, Path = file });
                    found++;
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[hd-textures] cannot read '{Folder}': {ex.Message}");
        }
        // Bucket each rectangle under every cell of the page it touches, smallest first so the
        // tightest cover wins when several overlap.
        foreach (var g in groups.Values)
        {
            // The end uses W - 1 so a rectangle ending on a cell edge stays out of the next cell:
            // X=16, W=16 gives cells 1 to 1.
            int cx0 = Math.Clamp(g.X / CellSize, 0, Cells - 1), cx1 = Math.Clamp((g.X + g.W - 1) / CellSize, 0, Cells - 1);
            int cy0 = Math.Clamp(g.Y / CellSize, 0, Cells - 1), cy1 = Math.Clamp((g.Y + g.H - 1) / CellSize, 0, Cells - 1);
            for (int cy = cy0; cy <= cy1; cy++)
                for (int cx = cx0; cx <= cx1; cx++)
                    cells[g.Mode][cy * Cells + cx].Add(g);
        }
        // Find returns the first hit in a bucket, so ascending area makes the smallest cover win.
        foreach (var modes in cells)
            foreach (var bucket in modes)
                bucket.Sort((a, b) => a.Area.CompareTo(b.Area));
        lock (_gate)
            _cells = cells;
        Console.WriteLine($"[hd-textures] {found} textures ({groups.Count} areas) from {names} files in {sw.ElapsedMilliseconds} ms" +
                          (odd > 0 ? $", {odd} names not understood" : ""));
    }

    /// `texpage-<mode>-<hash>-<pal hash>-<page w>x<page h>-<x>-<y>-<w>x<h>-P<min>-<max>`, with the
    /// mode `P4`, `P8` or `C16` and an `ST` before it for semi-transparent pixels. The hashes are
    /// 64-bit hex. A 16-bit page carries no palette hash and no palette range.
    static bool TryParse(string title, out int mode, out bool semi, out ulong src, out ulong pal,
                         out int x, out int y, out int w, out int h, out int pmin, out int pmax)
    {
        mode = 0;
        semi = false;
        src = pal = 0;
        x = y = w = h = pmin = pmax = 0;
        var p = title.Split('-');
        // Seven parts is the shortest valid name, a 16-bit one; paletted names need ten.
        if (p.Length < 7 || p[0] != "texpage")
            return false;
        switch (p[1])
        {
            case "P4": mode = ModeP4; break;
            case "P8": mode = ModeP8; break;
            case "C16": mode = ModeC16; break;
            case "STP4": mode = ModeP4; semi = true; break;
            case "STP8": mode = ModeP8; semi = true; break;
            case "STC16": mode = ModeC16; semi = true; break;
            default: return false;
        }
        int i = 2;
        if (!ParseHash(p[i++], out src))
            return false;
        // A 16-bit page has no CLUT, so the file name carries none.
        if (mode != ModeC16)
        {
            // The palette hash and the two range parts bring a paletted name to at least ten
            // parts.
            if (p.Length < 10 || !ParseHash(p[i++], out pal))
                return false;
        }
        // The page size is only checked, not kept.
        if (!ParseSize(p[i++], out int dim, out int tall) || dim <= 0 || tall <= 0)
            return false;
        if (!ParseInt(p[i++], out x) || !ParseInt(p[i++], out y))
            return false;
        if (!ParseSize(p[i++], out w, out h) || w <= 0 || h <= 0)
            return false;
        // The rectangle must lie inside the 256x256 texel page.
        if (x < 0 || y < 0 || x + w > 256 || y + h > 256)
            return false;
        if (mode != ModeC16)
        {
            // Entries the rectangle reads out of the CLUT.
            if (i + 1 >= p.Length || p[i].Length < 2 || p[i][0] != 'P')
                return false;
            if (!ParseInt(p[i].Substring(1), out pmin) || !ParseInt(p[i + 1], out pmax))
                return false;
            // P4 palettes have 16 entries, P8 palettes 256.
            int most = mode == ModeP4 ? 15 : 255;
            if (pmin < 0 || pmax > most || pmin > pmax)
                return false;
        }
        return true;
    }

    /// <summary>
    /// One hasher per thread, since XxHash3 holds state between Append calls.
    /// </summary>
    [ThreadStatic] static XxHash3 _hasher;

    static XxHash3 Hasher => _hasher ??= new XxHash3();

    /// The rectangle's bytes, row by row.
    static bool HashVram(ushort[] vram, int left, int top, int words, int rows, out ulong hash)
    {
        hash = 0;
        // VRAM is 512 rows of 1024 16-bit words.
        if (words <= 0 || rows <= 0 || left < 0 || top < 0 || top + rows > 512)
            return false;
        if ((top + rows - 1) * 1024 + left + words > vram.Length)
            return false;
        var hasher = Hasher;
        hasher.Reset();
        for (int r = 0; r < rows; r++)
            hasher.Append(MemoryMarshal.AsBytes(vram.AsSpan((top + r) * 1024 + left, words)));
        hash = hasher.GetCurrentHashAsUInt64();
        return true;
    }

    static ulong HashEntries(ushort[] vram, int start, int count)
        => XxHash3.HashToUInt64(MemoryMarshal.AsBytes(vram.AsSpan(start, count)));

    /// Texels per VRAM word, as a shift: four for 4-bit, two for 8-bit, one for 16-bit.
    static int Shift(int mode) => mode switch
    {
        ModeP4 => 2,
        ModeP8 => 1,
        _ => 0,
    };

    /// <summary>
    /// Texel columns become VRAM words: a P4 rectangle at X=8, W=16 on pageX=64 spans words 66 to
    /// 70, width 4. The end rounds up, so a partly covered last word is included.
    /// </summary>
    static (int X, int W) VramSpan(RectGroup g, int pageX)
    {
        int shift = Shift(g.Mode);
        int x0 = pageX + (g.X >> shift);
        int x1 = pageX + ((g.X + g.W + (1 << shift) - 1) >> shift);
        return (x0, x1 - x0);
    }

    /// A rectangle's hash is kept until the tracker's generation for its VRAM area changes, so an
    /// unchanged rectangle is not read again.
    static bool RectHash(ushort[] vram, RectGroup g, int pageX, int pageY, out ulong hash, out int generation)
    {
        var (x0, w) = VramSpan(g, pageX);
        int row = pageY + g.Y;
        // Math.Max keeps the tracker query at least one word wide.
        generation = VramTracker.Generation(x0, row, Math.Max(1, w), g.H);
        var key = (g, pageX, pageY);
        if (!RectHashes.TryGetValue(key, out var entry))
        {
            // Cleared wholesale rather than trimmed; entries are simply rehashed on next use.
            if (RectHashes.Count > 200000)
                RectHashes.Clear();
            // Generation - 1 never equals generation, so a new entry is always hashed on first
            // use.
            RectHashes[key] = entry = new RectHashEntry { Generation = generation - 1 };
        }
        if (entry.Generation != generation)
        {
            entry.Generation = generation;
            entry.Valid = HashVram(vram, x0, row, w, g.H, out entry.Hash);
        }
        hash = entry.Hash;
        return entry.Valid;
    }

    static bool PaletteMatches(ushort[] vram, Name n, int clut)
    {
        if (n.Mode == ModeC16)
            return true;
        // CLUT x is in 16-word steps in the low 6 bits, the row in the next 9: clut=65 starts at
        // word 1040.
        int start = (clut & 63) * 16 + ((clut >> 6) & 511) * 1024;
        int index = n.Mode == ModeP4 ? 15 : 255;
        if (n.PalMin == 0 && n.PalMax == index)
        {
            // Whole CLUT, capped at the end of its VRAM row.
            int count = n.Mode == ModeP4 ? 16 : Math.Min(256, 1024 - (clut & 63) * 16);
            return HashEntries(vram, start, count) == n.PalHash;
        }
        // Only the range the rectangle reads is hashed, tried at its own offset and at the
        // start of the CLUT.
        if ((clut & 63) * 16 + n.PalMax >= 1024)
            return false;
        int count2 = n.PalMax - n.PalMin + 1;
        if (HashEntries(vram, start + n.PalMin, count2) == n.PalHash)
            return true;
        // With PalMin 0 both tries would hash the same words, so the second is skipped.
        return n.PalMin > 0 && HashEntries(vram, start, count2) == n.PalHash;
    }

    /// The loaded replacement for a textured draw, if any, with the page rectangle it covers.
    /// Matches are remembered per draw until the VRAM under the draw or its match changes.
    public static bool TryResolve(Gpu gpu, int tpage, int clut, int u0, int v0, int w, int h, out ResolvedTexture result)
    {
        result = default;
        var cells = _cells;
        if (cells == null || w <= 0 || h <= 0 || u0 < 0 || v0 < 0 || u0 + w > 256 || v0 + h > 256)
            return false;
        // Bits 7-8 of tpage give the depth; 2 and 3 both count as 16-bit.
        int mode = ((tpage >> 7) & 3) switch
        {
            0 => ModeP4,
            1 => ModeP8,
            _ => ModeC16,
        };
        // Pages sit at 64-word steps across and at row 0 or 256.
        int pageX = (tpage & 15) * 64;
        int pageY = ((tpage >> 4) & 1) * 256;
        var tile = TextureTile.Describe(tpage, clut, u0, v0, w, h);
        // While the tracker marks the tile as written by the GPU, no replacement is used.
        if (VramTracker.IsGpuDirty(tile.VramX, tile.VramY, tile.VramW, tile.H))
            return false;
        int generation = VramTracker.Generation(tile.VramX, tile.VramY, tile.VramW, tile.H);
        // The CLUT's generation is folded in, so a palette upload also forces a new lookup.
        if (mode != ModeC16)
            generation = generation * 31 + VramTracker.Generation(tile.ClutX, tile.ClutY, tile.ClutCount, 1);
        // Packed into 58 bits: tpage 9, clut 15, u0 and v0 8 each, w and h 9 each, since 256 needs
        // 9 bits.
        long key = (tpage & 511) | (long)(clut & 32767) << 9 | (long)(u0 & 255) << 24 | (long)(v0 & 255) << 32
                   | (long)(w & 511) << 40 | (long)(h & 511) << 49;
        Name match;
        RectGroup group;
        lock (_gate)
        {
            if (!Draws.TryGetValue(key, out var entry))
            {
                if (Draws.Count > 65536)
                    Draws.Clear();
                // Generation - 1 forces a lookup the first time this draw is seen.
                Draws[key] = entry = new DrawEntry { Generation = generation - 1 };
            }
            bool stale = entry.Generation != generation;
            // The matched rectangle can be wider than the draw, so a change outside the draw also
            // forces a new lookup.
            if (!stale && entry.Group != null)
            {
                var (x0, span) = VramSpan(entry.Group, pageX);
                stale = VramTracker.Generation(x0, pageY + entry.Group.Y, Math.Max(1, span), entry.Group.H) != entry.GroupGeneration;
            }
            if (stale)
            {
                entry.Generation = generation;
                // Done under the lock because RectHashes and Name.Matched are shared between
                // callers.
                entry.Match = Find(gpu.Vram, cells[mode], mode, pageX, pageY, clut, u0, v0, w, h,
                    out entry.Group, out entry.GroupGeneration);
            }
            match = entry.Match;
            group = entry.Group;
        }
        if (match == null || group == null)
            return false;
        // Outside the lock; Load returns null until the decode is done, so the original texture is
        // drawn meanwhile.
        var tex = Load(match);
        if (tex == null)
            return false;
        result.Texture = tex;
        // The rectangle of the whole matched group, not just the draw.
        result.Rect = TextureTile.Describe(tpage, clut, group.X, group.Y, group.W, group.H);
        result.Hit = true;
        return true;
    }

    /// The smallest dumped rectangle that covers the draw and whose pixels and palette hash as
    /// the file name says.
    static Name Find(ushort[] vram, List<RectGroup>[] cells, int mode, int pageX, int pageY,
                     int clut, int u0, int v0, int w, int h,
                     out RectGroup group, out int groupGeneration)
    {
        group = null;
        groupGeneration = 0;
        // Only the cell holding the draw's top-left corner is searched; every covering rectangle
        // was bucketed there too.
        foreach (var g in cells[v0 / CellSize * Cells + u0 / CellSize])
        {
            if (g.X > u0 || g.Y > v0 || g.X + g.W < u0 + w || g.Y + g.H < v0 + h)
                continue;
            if (!RectHash(vram, g, pageX, pageY, out ulong src, out int generation))
                continue;
            if (!g.ByHash.TryGetValue(src, out var names))
                continue;
            // Names are tried in enumeration order; the first whose palette matches wins.
            foreach (var n in names)
            {
                if (!PaletteMatches(vram, n, clut))
                    continue;
                group = g;
                groupGeneration = generation;
                if (!n.Matched)
                {
                    n.Matched = true;
                    // Logs the first five matches and then every 250th.
                    int total = Interlocked.Increment(ref _matchedNames);
                    if (total <= 5 || total % 250 == 0)
                        Console.WriteLine($"[hd-textures] {total} textures matched (latest: {Path.GetFileName(n.Path)})");
                }
                return n;
            }
        }
        return null;
    }

    static int _matchedNames;

    /// Decoding is off the draw path: the first draw using a file asks for it and skips until it
    /// is in.
    static ReplacementTexture Load(Name n)
    {
        // State: 0 not loaded, 1 decoding, 2 ready, 3 failed and never retried.
        switch (Volatile.Read(ref n.State))
        {
            case 2: return n.Texture;
            case 1:
            case 3: return null;
        }
        // Only the caller that moves 0 to 1 starts a decode, so each file is decoded once at a
        // time.
        if (Interlocked.CompareExchange(ref n.State, 1, 0) != 0)
            return null;
        int generation = Generation;
        Task.Run(() =>
        {
            try
            {
                var image = ImageResult.FromMemory(File.ReadAllBytes(n.Path), ColorComponents.RedGreenBlueAlpha);
                if (image.Width <= 0 || image.Height <= 0)
                    throw new InvalidDataException("empty image");
                FixAlpha(image.Data, n.Semi);
                var tex = new ReplacementTexture
                {
                    Width = image.Width,
                    Height = image.Height,
                    Rgba = image.Data,
                    Mode = TextureMode.Rgba,
                    Filter = TextureFilter.Linear,
                };
                bool trim;
                lock (_gate)
                {
                    // An eviction happened during the decode; the image is dropped and state reset
                    // so a later draw asks again.
                    if (generation != Generation)
                    {
                        n.State = 0;
                        return;
                    }
                    n.Texture = tex;
                    Loaded.Add(n);
                    _loadedBytes += tex.Rgba.Length;
                    trim = _loadedBytes > MemoryBudget;
                    // Written last, so a reader that sees 2 also sees Texture.
                    Volatile.Write(ref n.State, 2);
                }
                // Whatever the next scene needs gets read again, it is all still on disk.
                if (trim)
                    Evict("memory budget reached");
            }
            catch (Exception ex)
            {
                Volatile.Write(ref n.State, 3);
                Console.Error.WriteLine($"[hd-textures] cannot load '{Path.GetFileName(n.Path)}': {ex.Message}");
            }
        });
        return null;
    }

    /// Snaps alpha to fully clear or opaque, and for semi-transparent files also to half.
    static void FixAlpha(byte[] rgba, bool semi)
    {
        for (int i = 3; i < rgba.Length; i += 4)
        {
            byte a = rgba[i];
            // Semi-transparent: below 64 clear, below 192 half, else opaque; otherwise below 128
            // clear.
            rgba[i] = semi
                ? (a < 64 ? (byte)0 : a < 192 ? (byte)128 : (byte)255)
                : (a < 128 ? (byte)0 : (byte)255);
        }
    }

    static void Evict(string reason)
    {
        int count;
        long bytes;
        lock (_gate)
        {
            count = Loaded.Count;
            bytes = _loadedBytes;
            foreach (var n in Loaded)
            {
                n.Texture = null;
                // Back to 0, so the next draw that matches reloads it.
                Volatile.Write(ref n.State, 0);
            }
            Loaded.Clear();
            _loadedBytes = 0;
            Interlocked.Increment(ref _generation);
        }
        if (count > 0)
            Console.WriteLine($"[hd-textures] released {count} textures ({bytes >> 20} MB): {reason}");
    }

    internal static bool ParseHash(string s, out ulong v)
        => ulong.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) && s.Length == 16;
    internal static bool ParseInt(string s, out int v)
        => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v);
    internal static bool ParseSize(string s, out int a, out int b)
    {
        a = b = 0;
        int k = s.IndexOf('x');
        // k > 0 rejects a size starting with 'x'.
        return k > 0 && ParseInt(s[..k], out a) && ParseInt(s[(k + 1)..], out b);
    }

    /// Replacements for one rectangle, keyed by the source pixels they replace.
    sealed class RectGroup
    {
        public int Mode, X, Y, W, H;
        /// <summary>
        /// Held as long because W times H is the sort key.
        /// </summary>
        public long Area;
        public readonly Dictionary<ulong, List<Name>> ByHash = new();
    }

    sealed class Name
    {
        /// <summary>
        /// State follows the codes read in Load.
        /// </summary>
        public int Mode, State;
        public bool Semi, Matched;
        public ulong PalHash;
        public int PalMin, PalMax;
        public string Path = "";
        public ReplacementTexture Texture;
    }

    sealed class RectHashEntry
    {
        public int Generation;
        public ulong Hash;
        public bool Valid;
    }

    sealed class DrawEntry
    {
        public int Generation;
        public Name Match;
        /// <summary>
        /// Null when the last lookup found no match.
        /// </summary>
        public RectGroup Group;
        public int GroupGeneration;
    }
}
