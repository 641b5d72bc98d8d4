using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Host.Window;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Runtime.Host;

/// <summary>The Repaints menu: recolour crash and a few other models with a chosen set of colours.</summary>
public static class Repaints
{
    // A byte triple (0..255) for one colour.
    public readonly record struct Rgb(byte R, byte G, byte B);

    /// <summary>A named colour set, picked from the Repaints menu.</summary>
    public sealed record Paint(string Key, Rgb Fur, Rgb Muzzle, Rgb Jeans, Rgb Shoes);

    /// <summary>
    /// Each paint's Key doubles as its config key and its menu label key; at most one is on at a
    /// time (see Set).
    /// </summary>
    public static readonly Paint[] All =
    [
        new("mod.paint.gold",   C(240, 178, 40),   C(250, 236, 205), C(92, 44, 150),   C(240, 240, 244)),
        new("mod.paint.arctic", C(228, 242, 255),  C(186, 204, 228), C(26, 38, 100),   C(40, 196, 235)),
        new("mod.paint.shadow", C(112, 86, 156),   C(188, 178, 206), C(30, 30, 38),    C(236, 40, 140)),
        new("mod.paint.toxic",  C(132, 222, 44),   C(232, 246, 172), C(104, 42, 156),  C(252, 142, 24)),
        new("mod.paint.sakura", C(244, 128, 176),  C(252, 232, 224), C(228, 228, 238), C(136, 64, 190)),
        new("mod.paint.nsane",  C(240, 112, 24),   C(240, 196, 160), C(52, 94, 178),   C(214, 30, 40)),
    ];

    private static Rgb C(byte r, byte g, byte b) => new(r, g, b);

    public static bool On(Paint p) => ConfigManager.View.GetBool(p.Key);

    public static void Set(Paint paint, bool on)
    {
        // exclusive, like the costumes: taking one off restores the original colours
        if (on)
        {
            // Turning one paint on clears the others and every skin, so Active never has two
            // candidates; turning it off clears only itself.
            foreach (var c in All) if (c != paint) ConfigManager.View.SetBool(c.Key, false);
            foreach (var s in Skins.All) ConfigManager.View.SetBool(s.Key, false);
        }
        ConfigManager.View.SetBool(paint.Key, on);
        // Saved on every toggle, so the choice survives a restart.
        ConfigManager.SaveView(PanelManager.Panels);
        Console.WriteLine($"[paint] {paint.Key} {(on ? "on" : "off")}");
    }

    public static void TurnAllOff() { foreach (var p in All) ConfigManager.View.SetBool(p.Key, false); }

    /// <summary>
    /// A skin wins over any paint: while a skin is on, no paint is active and the tables go back to
    /// the game's own colours.
    /// </summary>
    private static Paint? Active =>
        Skins.All.Any(Skins.On) ? null : All.FirstOrDefault(On);

    // ---- painting ----------------------------------------------------------
    //
    // where crash's main model lives, and the others worth repainting
    private const uint CrModelEid = 0x4CD82055;
    /// <summary>
    /// These names go through Eid to give the entity ids searched for in RAM.
    /// </summary>
    private static readonly string[] OtherModels = ["WiBcG", "CgtbG", "Cgt0G", "Cgb0G", "Cda0G", "Cdf0G"];

    // what each slot of crash's colour table is: fur, muzzle, jeans, shoes - or trim, left alone
    private const string Materials = "FFSKKFHKKKKKFFJFKFFSFJSHJJFJFKKFSKJFJKJFJKFKKJFKKKFFFFFKFSFFFFJKHFKJFJJKFKKKKFFHKFKJKKKFJK";
    /// <summary>
    /// The brightness of each material's original colour: a slot's brightness divided by this gives
    /// the factor the paint colour is shaded by, so the game's own lighting carries over.
    /// </summary>
    private static readonly float BaseFur = Luma(185f, 36f, 0f), BaseMuzzle = Luma(162f, 92f, 92f), BaseJeans = Luma(0f, 75f, 185f), BaseShoes = Luma(145f, 0f, 0f);
    private static float Luma(float r, float g, float b) => .299f * r + .587f * g + .114f * b;

    // Every model to repaint has a colour table; crash's comes with its slot map.
    private static readonly Table[] Tables =
    [
        new Table { Eid = CrModelEid, Materials = Materials },
        .. OtherModels.Select(n => new Table { Eid = Eid(n) }),
    ];

    private sealed class Table
    {
        public uint Eid;
        /// <summary>
        /// The colour table itself starts at the address read from Entry + 24 and ends at the one
        /// read from Entry + 28.
        /// </summary>
        public uint Entry;                  // address of the buffer header; 0 until we find it
        public uint At;                     // the colour table's address when we last looked
        public byte[]? Original;            // the table as the game made it
        public byte[]? Painted;             // what we last wrote
        public string? Materials;
        public Paint? By;                // which paint we wrote it with
    }

    private static byte[]? _crashOriginal;

    /// <summary>
    /// _lastScan starts far in the past so the first Apply scans RAM at once.
    /// </summary>
    private static long _lastVBlank = -1, _lastScan = -1000;
    private static readonly Dictionary<(int x, int y), (ushort[] src, ushort[] dst, Paint by)> _cluts = new();

    /// <summary>Whether this colour table is crash's own: his orange and blue where they belong.</summary>
    private static bool LooksLikeCrash(byte[] c)
    {
        // Checks slot 0 and slot 21 (bytes 84..86), four bytes per slot; these are the fur and
        // jeans colours that BaseFur and BaseJeans are taken from.
        return c[0] == 185 && c[1] == 36 && c[2] == 0
            && c[84] == 0 && c[85] == 75 && c[86] == 185;
    }

    /// <summary>VBlank hook: write the painted colours, and keep them there until the game lets go of them.</summary>
    public static void Apply(IMemory m)
    {
        long now = FrameClock.Count;
        // With frames counted from 0 and _lastVBlank at -1, the first call runs; after that at
        // most one pass per four frames.
        if (now - _lastVBlank < 4) return;           // only every fourth frame
        _lastVBlank = now;

        // only while the game state is between 2 and 60
        uint state = m.ReadU32(0x80060ABC);
        if (state < 2 || state > 60) return;

        var kit = Active;
        // After a paint is taken off, this keeps running until every table and CLUT has been put
        // back, then stops touching memory.
        if (kit == null && Tables.All(t => t.Painted == null) && _cluts.Count == 0) return;   // nothing of ours on screen: leave the game's colours alone

        try
        {
            // find any we haven't yet, then once in a while to see a replaced entity
            FindModels(m);

            uint textures = 0;
            foreach (var t in Tables)
            {
                uint tex = PaintTable(m, t, kit);
                // Crash's table returns the end of his model, where his texture entries begin;
                // that address feeds PaintCluts.
                if (t.Eid == CrModelEid) textures = tex;
            }
            // the cluts too: the table colours the vertices, the cluts colour the textures
            if (kit is null) RestoreCluts();
            else if (textures != 0) PaintCluts(m, textures, kit);
        }
        catch (Exception e) { Console.WriteLine($"[paint] skipped after an error: {e.Message}"); }
    }

    private static uint PaintTable(IMemory m, Table t, Paint? paint)
    {
        if (t.Entry == 0) return 0;
        uint buf = t.Entry + 16;
        uint endTable = m.ReadU32(buf + 8), endModel = m.ReadU32(buf + 12);
        int n = (int)(endModel - endTable);
        // Four bytes per slot: crash's table must have exactly one slot per Materials character
        // (90 slots, 360 bytes); anything else is taken as not his model and left alone.
        if (n <= 0 || n > 512 || (t.Materials != null && n != t.Materials.Length * 4)) return 0;

        var live = new byte[n];
        for (int i = 0; i < live.Length; i++) live[i] = m.ReadU8(endTable + (uint)i);
        // Our colours count as still there only if the table is at the same address and unchanged;
        // if the game reloaded or moved it, live holds the game's colours again.
        bool painted = t.Painted != null && t.At == endTable && live.AsSpan().SequenceEqual(t.Painted);

        if (paint == null)                          // back to the game's own
        {
            // Only written back when the table still holds our paint, so a table the game has
            // since replaced isn't overwritten with stale colours.
            if (painted) Write(m, endTable, t.Original!);
            t.Painted = null; t.By = null;
            return endModel;
        }
        if (paint == t.By && painted) return endModel;          // done already

        // start from the game's own colours, not from our last paint
        byte[] source = painted ? t.Original! : live;
        if (t.Eid == CrModelEid)
        {
            if (!LooksLikeCrash(source)) return 0;              // not crash's body this time
            // Kept from the first match only; later models are mapped against these colours.
            _crashOriginal ??= source;                          // the original crash colours, kept for reference
        }
        else
        {
            // Other models are mapped against crash's colours, so they wait until his table has
            // been seen.
            if (_crashOriginal == null) return 0;               // crash's own colours aren't known yet
            if (t.Materials == null || t.Materials.Length * 4 != source.Length)
                t.Materials = MaterialsLike(source);
        }
        t.Original = source;

        t.Painted = Recolour(source, paint, t.Materials!);
        t.At = endTable; t.By = paint;
        Write(m, endTable, t.Painted);
        return endModel;
    }

    /// <summary>
    /// Works out the slots of a table from its colours alone: each takes the material of the
    /// nearest of crash's original colours, or trim when none is close.
    /// </summary>
    private static string MaterialsLike(byte[] colours)
    {
        var named = _crashOriginal!;
        var materials = new char[colours.Length / 4];
        for (int i = 0; i < materials.Length; i++)
        {
            int best = -1, bestDist = int.MaxValue;
            for (int j = 0; j < Materials.Length; j++)
            {
                int dr = colours[4 * i] - named[4 * j], dg = colours[4 * i + 1] - named[4 * j + 1], db = colours[4 * i + 2] - named[4 * j + 2];
                int d = dr * dr + dg * dg + db * db;
                if (d < bestDist) { bestDist = d; best = j; }
            }
            // 576 is a distance of 24 squared, summed over r, g and b.
            materials[i] = bestDist <= 576 ? Materials[best] : 'K';   // further than any of crash's colours is a scheme of the model's own
        }
        return new string(materials);
    }

    private static uint Eid(string name)
    {
        uint h = 0;
        // Six bits per character, taken from its index in this 64-character alphabet; the result
        // is shifted once and its low bit set, so every id is odd. Five characters use 30 bits,
        // which then fill 31 bits.
        foreach (char c in name) h = (h << 6) | (uint)"0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ_!".IndexOf(c);
        return (h << 1) | 1;
    }

    private static void FindModels(IMemory m)
    {
        // Rescans when a found entry no longer holds its entity, when crash's model isn't found
        // yet, or every 120 frames; every Entry is cleared first so stale addresses never survive
        // a scan.
        if (Tables.All(t => t.Entry == 0 || IsTheirs(m, t)) && Tables[0].Entry != 0 && FrameClock.Count - _lastScan < 120) return;
        _lastScan = FrameClock.Count;
        foreach (var t in Tables) t.Entry = 0;

        var ram = ((PSMemory)m).Ram;
        // Scans the first 2 MiB of RAM as 32-bit words; a match at word i maps to KSEG0 address
        // 0x80000000 + 4i.
        var words = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(ram[..0x200000]);
        for (int i = 0; i + 4 < words.Length; i++)
        {
            if (words[i] == 0x0100FFFF && words[i + 2] == 2)
            {
                foreach (var t in Tables)
                {
                    if (words[i + 1] != t.Eid || words[i + 3] is not (5 or 6)) continue;
                    t.Entry = (uint)(0x80000000 + i * 4);
                }
            }
        }
    }

    /// <summary>The table's colours, each painted slot in the paint's colour at the brightness the game gave it.</summary>
    private static byte[] Recolour(byte[] original, Paint p, string materials)
    {
        var painted = (byte[])original.Clone();
        for (int i = 0; i < materials.Length; i++)
        {
            var (target, baseLuma) = materials[i] switch
            {
                'F' => (p.Fur,    BaseFur),
                'S' => (p.Muzzle, BaseMuzzle),
                'J' => (p.Jeans,  BaseJeans),
                'H' => (p.Shoes,  BaseShoes),
                _   => (default(Rgb), 0f),                 // trim: left alone
            };
            if (baseLuma == 0) continue;
            // A factor above 1 brightens the target colour; Shade keeps its hue when a channel
            // would pass 255.
            float f = Luma(original[4 * i], original[4 * i + 1], original[4 * i + 2]) / baseLuma;
            (painted[4 * i], painted[4 * i + 1], painted[4 * i + 2]) = Shade(target, f);
        }
        return painted;
    }

    /// <summary>
    /// Crash's orange also lives in the 16-colour CLUTs of his textures. Every CLUT whose colours are fur nuances gets their brightnesses on the paint's fur colour.
    /// </summary>
    private static void PaintCluts(IMemory m, uint textures, Paint p)
    {
        var gpu = Runtime.Gpu;
        if (gpu == null) return;
        var clutsHere = new HashSet<(int x, int y)>();
        // Reads 21 texture entries, 12 bytes apart, each with its CLUT attribute at offset 2.
        for (uint t = 0; t < 21; t++)
        {
            ushort cba = m.ReadU16(textures + 12 * t + 2);
            // CLUT attribute: x in units of 16 pixels in the low 6 bits, y in the bits above them.
            var place = ((cba & 0x3F) * 16, cba >> 6);
            if (!clutsHere.Add(place)) continue;
            var now = new ushort[16];
            for (int i = 0; i < 16; i++) now[i] = gpu.Vram[place.Item2 * 1024 + place.Item1 + i];
            // Already painted with this paint and unchanged since: nothing to do.
            if (_cluts.TryGetValue(place, out var mine) && mine.by == p && mine.dst.AsSpan().SequenceEqual(now)) continue;
            // When VRAM still holds our last upload, start again from the game's colours behind
            // it, not from our paint.
            var src = mine.dst != null && mine.dst.AsSpan().SequenceEqual(now) ? mine.src : now;
            if (!IsFur(src)) continue;
            var paints = new ushort[16];
            for (int i = 0; i < 16; i++) paints[i] = Remap555(src[i], p.Fur, BaseFur);
            // Stops the whole pass rather than upload while GP0 is busy; the remaining CLUTs are
            // tried on a later VBlank.
            if (!gpu.Gp0Idle) return;                       // GPU busy - next pass
            Upload(gpu, place, paints);
            _cluts[place] = (src, paints, p);
        }
    }

    /// <summary>Back to the game's own colours: where the VRAM is still as we left it, put back what was there.</summary>
    private static void RestoreCluts()
    {
        var gpu = Runtime.Gpu;
        if (gpu == null) return;
        foreach (var (place, (src, dst, _)) in _cluts)
        {
            bool ours = true;
            for (int i = 0; i < 16 && ours; i++) ours = gpu.Vram[place.Item2 * 1024 + place.Item1 + i] == dst[i];
            // A CLUT the game has since overwritten is left as it is and its record dropped; ours
            // is kept while GP0 is busy, and put back on a later pass.
            if (ours && !gpu.Gp0Idle) continue;
            if (ours) Upload(gpu, place, src);
            _cluts.Remove(place);
        }
    }

    /// <summary>A fur clut: at least 12 strongly warm colours.</summary>
    private static bool IsFur(ushort[] clut)
    {
        int warm = 0;
        foreach (var c in clut)
        {
            int r = c & 31, g = c >> 5 & 31, b = c >> 10 & 31;
            // Five-bit channels: red at least 24 of 31, green at most 60% of red, blue nearly
            // none.
            if (r >= 24 && g <= r * 0.6 && b <= 4) warm++;
        }
        return warm >= 12;
    }

    /// <summary>A fur clut's colour, with fur's brightness and target's hue - BGR555, mask bit kept, and black stays black.</summary>
    private static ushort Remap555(ushort c, Rgb target, float baseLuma)
    {
        // Colour 0000 is the see-through one and stays as it is.
        if ((c & 0x7FFF) == 0) return c;
        float r = (c & 31) * 8, g = (c >> 5 & 31) * 8, b = (c >> 10 & 31) * 8;
        var (rr, gg, bb) = Shade(target, Luma(r, g, b) / baseLuma);
        ushort mapped = (ushort)((rr >> 3) | (gg >> 3) << 5 | (bb >> 3) << 10 | (c & 0x8000));
        // A mapped colour of 0000 would turn see-through, so the lowest blue bit is set instead.
        return (mapped & 0x7FFF) == 0 ? (ushort)(mapped | 0x400) : mapped;       // never 0000 except the see-through one
    }

    /// <summary>One 16-pixel CLUT row to VRAM: GP0 $A0 with its destination.</summary>
    private static void Upload(Gpu gpu, (int x, int y) at, ushort[] px)
    {
        gpu.WriteGp0(0xA0000000);
        gpu.WriteGp0((uint)(at.y << 16 | at.x));
        // Size word: 16 pixels wide, 1 row high; the 16 pixels then follow two to a word.
        gpu.WriteGp0(16 | 1u << 16);
        for (int i = 0; i < 16; i += 2)
            gpu.WriteGp0((uint)(px[i] | px[i + 1] << 16));
    }

    /// <summary>The target colour at this brightness, without losing its hue where the total goes past 255.</summary>
    private static (byte r, byte g, byte b) Shade(Rgb target, float factor)
    {
        float r = target.R * factor, g = target.G * factor, b = target.B * factor;
        float peak = Math.Max(r, Math.Max(g, b));
        // Scales all three channels by the same amount so the largest is 255 and the ratios stay
        // the same.
        if (peak > 255f) { r *= 255f / peak; g *= 255f / peak; b *= 255f / peak; }
        return ((byte)r, (byte)g, (byte)b);
    }

    private static void Write(IMemory m, uint at, byte[] data)
    {
        for (int i = 0; i < data.Length; i++) m.WriteU8(at + (uint)i, data[i]);
    }

    private static bool IsTheirs(IMemory m, Table t)
    {
        return t.Entry != 0 && m.ReadU32(t.Entry) == 0x0100FFFF && m.ReadU32(t.Entry + 4) == t.Eid;
    }
}
