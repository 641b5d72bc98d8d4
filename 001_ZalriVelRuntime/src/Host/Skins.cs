/*
 * Replaces the player character's model and animation frames in emulated RAM with data converted
 * from another character's model, which is read off the disc. Once per frame, Apply picks the
 * enabled skin and has Rig.Build decode the needed disc entries and prepare a retargeting on a
 * background task. Patch then scans the first 2 MB of RAM for entry headers and repoints model,
 * piece-model and animation item slots at converted copies placed above 2 MB. Each repointed
 * slot's original value is kept in _patched, so Restore can put it back when the skin changes or
 * is switched off. Converted bytes are cached by content hash in _store, and the rig's texture
 * uploads go to the GPU once the model is patched and the GPU is idle. Any exception latches
 * _failed, which stops all further patching.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using ZalriVel.Runtime.Cdrom;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Memory;
using ZalriVel.Runtime.Sdk;
using ZalriVel.Runtime.Host.Window;
namespace ZalriVel.Runtime.Host;

// Makes another character's model stand in for the player: the model entry and its
// animation frames are repointed at converted copies, and restored when switched off.
public static class Skins
{
    /// <summary>
    /// Positional arguments map to Key, Level, Model, Anim, Frame, CrashFrame and NormTop. NormTop
    /// is null here, so Prepare fits this skin at its own size, and Bones keeps its default of
    /// false, so the per-vertex retargeting is used instead of the skeleton.
    /// </summary>
    public static readonly Skin FakeCrash = new("mod.fake_crash", 11, "FC10G", "FC10V", 54, 20, null);
    /// <summary>
    /// Bones is true, so Rig.Build also loads the spin, trail and blur entries and calls
    /// PrepareBones; NormTop is read only by Prepare, which this skin does not use.
    /// </summary>
    public static readonly Skin Coco = new("mod.coco", 10, "Si10G", "Si10V", 0, 21, NormTop: 85f, Bones: true);
    /// <summary>
    /// Order matters: Active returns the first enabled skin in this array, so if the config held
    /// two enabled keys, Coco would be chosen.
    /// </summary>
    public static readonly Skin[] All = { Coco, FakeCrash };

    /// <summary>
    /// A key that was never written counts as off.
    /// </summary>
    public static bool On(Skin skin) => ConfigManager.View.GetBool(skin.Key, false);

    /// <summary>
    /// Skins are mutually exclusive: enabling one writes false to every other skin's key and turns
    /// all repaints off before persisting the choice, while disabling only clears this skin's key.
    /// RAM is not touched here; Apply sees the change on its next frame and restores or repatches.
    /// </summary>
    public static void Set(Skin skin, bool on)
    {
        foreach (var other in All) if (other != skin && on) ConfigManager.View.SetBool(other.Key, false);
        if (on) Repaints.TurnAllOff();
        ConfigManager.View.SetBool(skin.Key, on);
        ConfigManager.SaveView(PanelManager.Panels);
        Console.WriteLine($"[skins] {skin.Model} {(on ? "on" : "off")}");
    }

    /// <summary>
    /// Null when no skin is enabled, which makes Apply restore any patched slots and stop.
    /// </summary>
    static Skin? Active => All.FirstOrDefault(On);
    /// <summary>
    /// Works at most once per value of FrameClock.Count, so repeated calls within one frame return
    /// at once.
    /// </summary>
    public static void Apply(IMemory m)
    {
        var v = FrameClock.Count;
        if (v == _lastVBlank) return;
        // _lastVBlank is updated before the failure check, so a failed state costs only one
        // comparison per frame.
        _lastVBlank = v; if (_failed) return;

        try
        {
            Skin? skin = Active;
            // A switch of skin, including to none, puts back every remembered slot first and
            // empties _patched, so the new skin patches from the original pointers.
            if (skin != _patchedSkin && _patched.Count > 0) Restore(m);
            if (skin == null) return;
            // Converted data goes from ExtBase up to ExtEnd, which lies beyond an emulated RAM
            // smaller than 8 MB. Latching _failed means the message is printed once.
            if (Runtime.RamSize < 8u * 1024 * 1024) { _failed = true; Console.WriteLine("[skins] needs 8 MB of RAM; disabled"); return; }

            // While the value read into lvl is outside 2..60, nothing is patched this frame, but
            // slots already patched stay as they are.
            uint lvl = m.ReadU32(0x80060abcu);
            if (lvl is < 2 or > 60) return;

            // The rig is built on a thread; until it is ready the player is shown as recorded.
            Rig? rig;
            // Read under the lock the build task writes under.
            lock (_rigs) _rigs.TryGetValue(skin, out rig);
            // On first use of a skin, one build task is started and Apply returns; later frames
            // return while it runs, and the frame after it stores the rig under the lock patches.
            // A failed build sets _failed instead of storing a rig, so it is not retried.
            if (rig == null)
            {
                var building = _build;
                if (building != null && !building.IsCompleted) return;
                _build = Task.Run(() =>
                {
                    try { var built = Rig.Build(skin); lock (_rigs) _rigs[skin] = built; }
                    catch (Exception ex) { _failed = true; Console.WriteLine($"[skins] could not build the {skin.Model} rig: {ex}"); }
                });
                return;
            }
            // _patchedSkin is set before patching, so a later switch restores slots even if Patch
            // throws part way.
            _patchedSkin = skin;
            // Patch runs on every qualifying frame. The RAM scan picks up entries loaded since the
            // last frame, and the checks inside skip slots that already point at converted data.
            Patch(m, rig);
            // Textures are uploaded once the GPU is idle.
            if (_vramPending && Runtime.Gpu is { Gp0Idle: true })
            {
                // Cleared before sending, so the uploads go out once for each PatchModel call that
                // queued them.
                _vramPending = false;
                // Each upload is a GP0 copy-rectangle-to-VRAM command: the command word, then
                // y<<16|x, then h<<16|w, then the pixels packed two 16-bit values per word, low
                // half first. An odd count is padded with a zero high half; for example, w=3 and
                // h=1 give three pixels in two data words.
                foreach (var (x, y, w, h, words) in rig.VramUploads)
                {
                    Runtime.Gpu.WriteGp0(0xa000_0000);
                    Runtime.Gpu.WriteGp0((uint)((y << 16) | x));
                    Runtime.Gpu.WriteGp0((uint)((h << 16) | w));
                    for (var i = 0; i < words.Length; i += 2)
                        Runtime.Gpu.WriteGp0((uint)(words[i] | ((i + 1 < words.Length ? words[i + 1] : 0) << 16)));
                }
            }
        }
        catch (Exception ex)
        {
            // An error disables skins for the rest of the session and tries to put the original
            // pointers back; a second failure during that restore is ignored.
            _failed = true;
            Console.WriteLine($"[skins] disabled after an error: {ex}");
            try { Restore(m); } catch { }
        }
    }

    /// <summary>
    /// The entry id that Patch treats as the player's model.
    /// </summary>
    const uint CrModelEid = 0x4cd82055;
    /// <summary>
    /// A slot pointer inside [ExtBase, ExtEnd) is how the code recognises a slot it has already
    /// patched, both when skipping and when restoring.
    /// </summary>
    const uint ExtBase = 0x8020_0000, ExtEnd = 0x8080_0000;
    /// <summary>
    /// Sixty-four symbols, one per 6-bit field of an entry id. Entries uses them to turn ids into
    /// five-character names, the inverse of Eid.
    /// </summary>
    const string EidChars = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ_!";
    /// <summary>
    /// The background rig build, if one has been started; a new one starts only after it completes.
    /// </summary>
    static Task? _build;

    static Skin? _patchedSkin;
    /// <summary>
    /// _failed is a one-way latch. _vramPending is set by PatchModel when the rig has texture
    /// uploads waiting for the GPU.
    /// </summary>
    static bool _failed, _vramPending;
    /// <summary>
    /// Counts frames newly converted and stored (cache misses), for the log line.
    /// </summary>
    static int _converted;
    /// <summary>
    /// Built rigs by skin. The build task writes and Apply reads, both while locking this
    /// dictionary.
    /// </summary>
    static readonly Dictionary<Skin, Rig> _rigs = [];
    /// <summary>
    /// Starts at -1 so the first call always runs.
    /// </summary>
    static long _lastVBlank = -1;

    // Patched slots remember their original value; converted data lives in RAM above the
    // game's 2 MB, cached by content.
    static readonly Dictionary<uint, uint> _patched = [];   // slot -> the original value
    /// <summary>
    /// Converted blobs by content key: the RAM address they were written to and their bytes, kept
    /// so Store can rewrite them if RAM no longer matches.
    /// </summary>
    static readonly Dictionary<ulong, (uint ptr, byte[] bytes)> _store = [];
    /// <summary>
    /// Bump pointer of the allocator. It only moves up, and space is reused only through the _store
    /// cache.
    /// </summary>
    static uint _next = ExtBase;
    // The patched model's slots, shared with the spin and blur models.
    static uint[]? _modelSlots;
    /// <summary>
    /// Entry address of the patched player model, used by PatchPieceModel to check that the model
    /// is still patched.
    /// </summary>
    static uint _modelEntry;
    /// <summary>
    /// Animations already validated, keyed by entry address, entry id and rig id, each mapped to
    /// the piece index its frames belong to. A new rig or a moved entry is checked again.
    /// </summary>
    static readonly Dictionary<(uint, uint, ulong), int> _crashAnimations = [];

    /// <summary>
    /// Returns the RAM address of the data for key, calling make and writing its bytes only on a
    /// miss. On a hit, the stored bytes are compared with RAM word by word and rewritten if any
    /// word differs, so cached data is put back if that memory has changed since. A trailing
    /// partial word is not compared.
    /// </summary>
    static uint Store(IMemory m, ulong key, Func<byte[]> make)
    {
        if (_store.TryGetValue(key, out var hit))
        {
            for (var i = 0; i + 4 <= hit.bytes.Length; i += 4)
                if (m.ReadU32((uint)(hit.ptr + i)) != BitConverter.ToUInt32(hit.bytes, i)) { Write(m, hit.ptr, hit.bytes); break; }
            return hit.ptr;
        }
        var bytes = make(); var p = Alloc(bytes.Length); Write(m, p, bytes); _store[key] = (p, bytes); return p;
    }

    /// <summary>
    /// Rounds each allocation up to 16 bytes: 10 bytes take 16 and 17 take 32. The end check comes
    /// after the bump, so once full, every later call also throws and Apply's handler disables
    /// skins.
    /// </summary>
    static uint Alloc(int bytes) { var p = _next; _next += (uint)(bytes + 15 & ~15); if (_next > ExtEnd) throw new InvalidOperationException("extended RAM full"); return p; }

    /// <summary>
    /// Reads the first 2 MB of RAM as words, looking for the entry header word that Entries also
    /// checks on disc. The three words after it are the entry id, a kind, and a value used as the
    /// item count for models and the frame count for animations.
    /// </summary>
    static void Patch(IMemory m, Rig rig)
    {
        var before = _converted;
        var sw = Stopwatch.StartNew();
        ReadOnlySpan<byte> ram = ((PSMemory)m).Ram;
        ReadOnlySpan<uint> words = MemoryMarshal.Cast<byte, uint>(ram[..0x200000]);
        for (var i = 0; i + 8 < words.Length; i++)
        {
            if (words[i] != 0x0100ffff) continue;
            var eid = words[i + 1];
            var kind = words[i + 2];
            var flags = words[i + 3];
            // int.MinValue reinterpreted is 0x80000000, so the word at RAM offset 0x400 (i =
            // 0x100) gives entry address 0x80000400, the form the game's pointers use.
            var ptr = (uint)(int.MinValue + i * 4);
            // Models must have exactly 6 in the count word. Piece models are patched only when the
            // rig has bones, and animations with 1 to 511 frames go to PatchAnimation.
            if (kind == 2 && eid == CrModelEid && flags == 6) PatchModel(m, rig, ptr);
            else if (kind == 2 && flags == 6 && rig.HasPieces && Array.IndexOf(PieceModelEids, eid) >= 0) PatchPieceModel(m, ptr);
            else if (kind == 1 && flags > 0 && flags < 512) PatchAnimation(m, rig, ptr, eid, (int)flags);
        }
        if (_converted != before)
            Console.WriteLine($"[skins] converted {_converted - before} frames in {sw.ElapsedMilliseconds} ms ({_converted} total, {(_next - ExtBase) / 1024} KiB)");
    }
    /// <summary>
    /// Entry ids of the spin, trail and blur models, built from the same names Rig.Build loads for
    /// bone skins.
    /// </summary>
    static readonly uint[] PieceModelEids = [Eid("CgtbG"), Eid("Cgb0G"), Eid("WiBcG")];

    /// <summary>
    /// An entry's item pointers start 16 bytes after its header, one word each. The pointer to item
    /// n+1 also marks the end of item n, which is why an entry with count items has count+1
    /// pointers.
    /// </summary>
    static uint Slot(uint entry, int item) => entry + 16 + 4 * (uint)item;

    /// <summary>
    /// Replaces the player model entry's item pointers with pointers into one blob holding the
    /// skin's rebuilt items; this is skipped when slot 0 already points into the converted range.
    /// The blob is laid out like an entry's item area, with each item padded to 4 bytes and the end
    /// pointer written too, giving 7 slots for the 6 items ModelItems returns.
    /// </summary>
    static void PatchModel(IMemory m, Rig rig, uint entry)
    {
        if (m.ReadU32(Slot(entry, 0)) is >= ExtBase and < ExtEnd) return;
        var original = new uint[7];
        for (var i = 0; i < 7; i++) original[i] = m.ReadU32(Slot(entry, i));
        // ModelItems reads live header and texture data through the original pointers, so it must
        // run before any slot is overwritten.
        var items = rig.ModelItems(m, original);
        // Example: item lengths 10, 0 and 7 pad to 12, 0 and 8, giving a 20-byte blob and offsets
        // 0, 12, 12, 20.
        var blob = new byte[items.Sum(it => (it.Length + 3) & ~3)];
        var offsets = new int[items.Length + 1];
        for (var i = 0; i < items.Length; i++)
        {
            items[i].CopyTo(blob, offsets[i]);
            offsets[i + 1] = offsets[i] + ((items[i].Length + 3) & ~3);
        }
        // The key is the blob's content hash mixed with a constant, so patching the same model
        // again reuses the stored copy.
        var ptr = Store(m, Hash(blob) ^ 470020285804UL, () => blob);
        // Every fresh model patch queues the rig's VRAM uploads again for Apply to send.
        _vramPending = rig.VramUploads.Count > 0;
        uint p = ptr;
        for (var i = 0; i < items.Length; i++)
        {
            p = ptr + (uint)offsets[i];
            Remember(Slot(entry, i), original[i]);
            m.WriteU32(Slot(entry, i), p);
        }
        // The end pointer after the last item.
        p = ptr + (uint)offsets[items.Length];
        Remember(Slot(entry, items.Length), original[items.Length]);
        m.WriteU32(Slot(entry, items.Length), p);
        _modelEntry = entry;
        // Snapshot of the seven pointers just written, copied verbatim into the spin and blur
        // entries.
        _modelSlots = Enumerable.Range(0, 7).Select(i => m.ReadU32(Slot(entry, i))).ToArray();
        Console.WriteLine($"[skins] model patched at 0x{entry:X8}");
    }

    // The spin and blur models are pointed at the patched model's items.
    static void PatchPieceModel(IMemory m, uint entry)
    {
        // Acts only while the player model is patched and still holds the pointers recorded in
        // _modelSlots; an entry already pointing at them is left alone. The originals are
        // remembered, so Restore returns these entries too.
        if (_modelSlots == null || m.ReadU32(Slot(_modelEntry, 0)) != _modelSlots[0]) return;
        if (m.ReadU32(Slot(entry, 0)) == _modelSlots[0]) return;
        for (var i = 0; i < 7; i++)
        {
            Remember(Slot(entry, i), m.ReadU32(Slot(entry, i)));
            m.WriteU32(Slot(entry, i), _modelSlots[i]);
        }
        Console.WriteLine($"[skins] spin model patched at 0x{entry:X8}");
    }

    /// <summary>
    /// Packs characters into an id six bits each, first character highest, then shifts left and
    /// sets bit 0. Example: "00001" gives 1, then (1&lt;&lt;1)|1 = 3. A character outside the set
    /// makes IndexOf return -1, which sets every bit.
    /// </summary>
    static uint Eid(string name)
    {
        uint eid = 0;
        const string Set = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ_!";
        foreach (var c in name) eid = (eid << 6) | (uint)Set.IndexOf(c);
        return (eid << 1) | 1;
    }

    /// <summary>
    /// Checks once per (entry, id, rig) that the entry's frames belong to a piece the rig knows,
    /// then repoints each frame slot at a converted copy. Frame i's size is the distance from its
    /// pointer to the next slot's, so count+1 pointers are read.
    /// </summary>
    static void PatchAnimation(IMemory m, Rig rig, uint entry, uint eid, int count)
    {
        // An animation qualifies only if every frame has the size the piece's model implies.
        if (!_crashAnimations.TryGetValue((entry, eid, rig.Id), out var piece))
        {
            var books = new uint[count + 1];
            for (var i = 0; i <= count; i++) { books[i] = m.ReadU32(Slot(entry, i)); if (books[i] is < 0x8000_0000 or >= ExtBase) return; }
            // The vertex count stored 16 bytes into the first frame identifies the piece; a count
            // no piece matches means the animation is left alone.
            piece = rig.PieceOf((int)m.ReadU32(books[0] + 16));
            if (piece < 0) return;
            for (var i = 0; i < count; i++)
            {
                var with = (int)(books[i + 1] - books[i]);
                var without = rig.FrameBytes(m, books[i], piece);
                // Up to 4 bytes beyond the size FrameBytes computes are accepted; any other size
                // rejects the whole animation without caching it, so it is checked again on later
                // frames.
                if (with < without || with > without + 4) return;
            }
            _crashAnimations[(entry, eid, rig.Id)] = piece;
        }
        for (var i = 0; i < count; i++)
        {
            var slot = Slot(entry, i);
            var ptr = m.ReadU32(slot);
            if (ptr is >= ExtBase and < ExtEnd) continue;   // already pointing at our copy
            // A pointer below RAM or above the converted range ends the pass, and frames already
            // repointed stay patched.
            if (ptr is < 0x8000_0000 or >= ExtBase) return;
            var original = ReadFrame(m, ptr, rig.FrameBytes(m, ptr, piece));
            // The key mixes the frame's content hash with the rig id and the piece index shifted
            // to bit 40, so the same recorded frame converted for another skin or piece gets its
            // own copy.
            var key = Hash(original) ^ rig.Id ^ ((ulong)piece << 40);
            // Conversion is a generation's worth of work, so skip it on a cache hit.
            byte[]? converted = null;
            // On a cache hit, converted stays null, but Store does not call make then, so the null
            // is never written. A null from Convert stops the pass, leaving the remaining frames
            // original.
            if (!_store.ContainsKey(key) && (converted = rig.Convert(original, piece)) == null)
            {
                Console.WriteLine($"[skins] frame {i} of animation 0x{eid:X8} could not be converted"); return;
            }
            // _converted counts only frames whose bytes are newly stored.
            var p = Store(m, key, () => { _converted++; return converted!; });
            Remember(slot, ptr); m.WriteU32(slot, p);
        }
    }

    /// <summary>
    /// Originals inside the converted range are never recorded, so Restore never writes a converted
    /// pointer back. A slot patched again while still converted keeps its first recorded original.
    /// </summary>
    static void Remember(uint slot, uint original)
    {
        if (original is < ExtBase or >= ExtEnd) _patched[slot] = original;
    }

    /// <summary>
    /// Writes back only slots that still point into the converted range; a slot the game has since
    /// repointed keeps its new value. The map is emptied either way.
    /// </summary>
    static void Restore(IMemory m)
    {
        foreach (var (slot, original) in _patched)
            if (m.ReadU32(slot) is >= ExtBase and < ExtEnd) m.WriteU32(slot, original);
        _patched.Clear();
        Console.WriteLine("[skins] restored Crash");
    }

    /// <summary>
    /// Reads byte by byte through IMemory; the length comes from FrameBytes.
    /// </summary>
    static byte[] ReadFrame(IMemory m, uint at, int length)
    {
        var f = new byte[length];
        for (var i = 0; i < length; i++) f[i] = m.ReadU8(at + (uint)i);
        return f;
    }

    /// <summary>
    /// Writes whole words, then the 0 to 3 leftover bytes one at a time.
    /// </summary>
    static void Write(IMemory m, uint at, byte[] data)
    {
        int i = 0;
        for (; i + 4 <= data.Length; i += 4) m.WriteU32((uint)(at + i), BitConverter.ToUInt32(data, i));
        for (; i < data.Length; i++) m.WriteU8((uint)(at + i), data[i]);
    }

    /// <summary>
    /// An FNV-1a style 64-bit byte hash, with the length xored into bits 48 and up, so equal byte
    /// hashes of different lengths still give different keys.
    /// </summary>
    static ulong Hash(byte[] d) { ulong h = 14695981039346656037; foreach (var b in d) h = (h ^ b) * 1099511628211; return h ^ ((ulong)d.Length << 48); }

    // A frame: a header with the offset and counts, raw byte triples for the first vertices,
    // then a bit stream of signed deltas per position-table entry.
    static Vector3[] Decode(byte[] f, Model m)
    {
        // dx, dy and dz are per-axis offsets in 1/32 units added before scaling. Word 16 is the
        // total vertex count, word 20 a count of 40-byte records after the 28-byte header, and
        // word 24 the offset where the raw triples end.
        int dx = BitConverter.ToInt16(f, 0), dy = BitConverter.ToInt16(f, 2), dz = BitConverter.ToInt16(f, 4);
        int count = BitConverter.ToInt32(f, 16);
        int points = BitConverter.ToInt32(f, 20);
        int at = BitConverter.ToInt32(f, 24);
        // Three bytes per raw vertex between fake and at. Example: 0 records and at = 40 give fake
        // = 28 and 4 raw vertices.
        int fake = 28 + points * 40, deltas = (at - fake) / 3;
        // Every vertex after the raw ones comes from one position-table entry, so the header count
        // must equal the two together.
        if (count != deltas + m.Positions.Length) throw new InvalidDataException("vertex count mismatch");
        var raw = new (int x, int y, int z)[count];
        for (var i = 0; i < deltas; i++) raw[i] = (f[fake + 3 * i], f[fake + 3 * i + 1], f[fake + 3 * i + 2]);
        // The bit stream continues right after the raw triples, read from 32-bit little-endian
        // words, most significant bit first. Bit reads a whole word, so the frame needs spare
        // bytes past its end.
        int bit = deltas * 24;
        int Bit() { var b = (BitConverter.ToUInt32(f, fake + (bit >> 5) * 4) >> (31 - (bit & 31))) & 1; bit++; return (int)b; }
        // A set sign bit starts the value at -(2^n), so the n bits that follow give -2^n..-1; a
        // clear sign bit gives 0..2^n-1. Example: n=7 with sign 1 and bits 1001000 gives -128|72 =
        // -56.
        int Read(int n) { var v = Bit() == 1 ? SignTable[n] : 0; for (var i = 0; i < n; i++) v |= Bit() << (n - 1 - i); return v; }
        var px = 0; var py = 0; var pz = 0;
        for (var i = 0; i < m.Positions.Length; i++)
        {
            var p = m.Positions[i];
            // Each position word holds a 7-bit base that is doubled, two 8-bit bases, and three
            // 3-bit field widths. A width of 7 first resets its running coordinate to zero.
            var u = (int)((p >>> 25) & 0x7f) * 2;
            var v = (int)(p >>> 17) & 0xff;
            var w = (int)(p >>> 9) & 0xff;
            var a = (int)(p >>> 6) & 0x7;
            var b = (int)(p >>> 3) & 0x7;
            var c = p & 0x7;
            if (a == 7) px = 0; if (c == 7) py = 0; if (b == 7) pz = 0;
            // The widths are read in the order a, b, c, but the results land crosswise: nx with u
            // goes into px, ny with v into pz, and nz with w into py. All three wrap to one byte.
            var nx = Read(a); var ny = Read(b); var nz = Read((int)c);
            px = (px + nx + u) & 0xff; py = (py + nz + w) & 0xff; pz = (pz + ny + v) & 0xff;
            raw[deltas + i] = (px, py, pz);
        }
        var output = new Vector3[count];
        for (var i = 0; i < count; i++)
        {
            var (x, y, z) = raw[i];
            // The second stored slot feeds output Z and the third feeds output Y, so raw bytes are
            // in x, z, y order. Each axis adds its header offset over 32 and is scaled by the
            // model scale over 128. Example: x=100, dx=64, Scale[0]=256 gives (100+2)*2 = 204.
            output[i] = new((x + dx / 32f) * m.Scale[0] / 128, (z + dy / 32f) * m.Scale[1] / 128, (y + dz / 32f) * m.Scale[2] / 128);
        }
        return output;
    }

    /// <summary>
    /// Returns the rotation that best maps the listed vertices' rest positions onto their current
    /// ones after removing each set's centroid; the centroids are returned as ca (rest) and cb
    /// (current). A point is placed at Transform(p - ca, rotation) + cb. The 3x3 cross-covariance
    /// of the centred points is folded into the symmetric 4x4 matrix whose top eigenvector is that
    /// rotation.
    /// </summary>
    static Quaternion Kabsch(Vector3[] rest, Vector3[] cur, int[] idx, out Vector3 ca, out Vector3 cb)
    {
        ca = Vector3.Zero; cb = Vector3.Zero;
        foreach (var i in idx) { ca += rest[i]; cb += cur[i]; }
        ca /= idx.Length; cb /= idx.Length;
        double sxx = 0, sxy = 0, sxz = 0, syx = 0, syy = 0, syz = 0, szx = 0, szy = 0, szz = 0;
        foreach (var i in idx)
        {
            var p = rest[i] - ca; var q = cur[i] - cb;
            sxx += p.X * q.X; sxy += p.X * q.Y; sxz += p.X * q.Z;
            syx += p.Y * q.X; syy += p.Y * q.Y; syz += p.Y * q.Z;
            szx += p.Z * q.X; szy += p.Z * q.Y; szz += p.Z * q.Z;
        }
        var k = LargestEigenvector(new double[,]
        {
            { sxx + syy + szz, syz - szy, szx - sxz, sxy - syx },
            { syz - szy, sxx - syy - szz, sxy + syx, szx + sxz },
            { szx - sxz, sxy + syx, -sxx + syy - szz, syz + szy },
            { sxy - syx, szx + sxz, syz + szy, -sxx - syy + szz },
        });
        // The eigenvector's first component is the scalar part, so it goes into W, the
        // constructor's last argument.
        return Quaternion.Normalize(new Quaternion((float)k[1], (float)k[2], (float)k[3], (float)k[0]));
    }

    // Largest eigenvector of a symmetric 4x4 by Jacobi rotations; the optimal
    // unit quaternion is the eigenvector of the largest eigenvalue (Horn 1987).
    static double[] LargestEigenvector(double[,] a)
    {
        // v accumulates the rotations, so its columns end as eigenvectors while a's diagonal ends
        // as the eigenvalues.
        var v = new double[4, 4];
        for (var i = 0; i < 4; i++) v[i, i] = 1;
        // At most 30 sweeps over the six off-diagonal pairs, stopping early once their squared sum
        // is below 1e-18.
        for (var it = 0; it < 30; it++)
        {
            double off = 0;
            for (var i = 0; i < 4; i++) for (var j = i + 1; j < 4; j++) off += a[i, j] * a[i, j];
            if (off < 1e-18) break;
            for (var p = 0; p < 4; p++) for (var q = p + 1; q < 4; q++)
            {
                if (Math.Abs(a[p, q]) < 1e-30) continue;
                // Each rotation zeroes a[p,q]. t is the smaller root of t² + 2·tau·t − 1 = 0, and
                // since Math.Sign(0) is 0, equal diagonal entries (tau 0) are handled by forcing t
                // = 1, a 45-degree turn.
                var tau = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                var t = Math.Sign(tau) / (Math.Abs(tau) + Math.Sqrt(tau * tau + 1));
                if (tau == 0) t = 1;
                var c = 1 / Math.Sqrt(t * t + 1);
                var s = t * c;
                // The columns and then the rows of a are rotated, which keeps it symmetric, and
                // the same column rotation is applied to v.
                for (var i = 0; i < 4; i++)
                {
                    var gip = a[i, p]; var giq = a[i, q];
                    a[i, p] = c * gip - s * giq; a[i, q] = s * gip + c * giq;
                }
                for (var j = 0; j < 4; j++)
                {
                    var apj = a[p, j]; var aqj = a[q, j];
                    a[p, j] = c * apj - s * aqj; a[q, j] = s * apj + c * aqj;
                }
                for (var i = 0; i < 4; i++)
                {
                    var vip = v[i, p]; var viq = v[i, q];
                    v[i, p] = c * vip - s * viq; v[i, q] = s * vip + c * viq;
                }
            }
        }
        // Picks the eigenvector column whose diagonal entry is largest.
        var best = 0;
        for (var i = 1; i < 4; i++) if (a[i, i] > a[best, best]) best = i;
        return [v[0, best], v[1, best], v[2, best], v[3, best]];
    }

    // A rigidly moved body must come back out of the fit exactly.
    static void SelfTest()
    {
        // Seed 7 gives the same twelve points every run. The rotation and the shift (5, 6, 7) must
        // be recovered within 0.01 at each point, otherwise Rig.Build throws before any disc
        // reading.
        var rnd = new Random(7);
        var rest = Enumerable.Range(0, 12).Select(_ => new Vector3(rnd.Next(-100, 100), rnd.Next(-100, 100), rnd.Next(-100, 100))).ToArray();
        var q = Quaternion.Normalize(new Quaternion(0.3f, -0.5f, 0.2f, 0.8f));
        var cur = rest.Select(p => Vector3.Transform(p, q) + new Vector3(5, 6, 7)).ToArray();
        var r2 = Kabsch(rest, cur, Enumerable.Range(0, 12).ToArray(), out var ca, out var cb);
        foreach (var p in rest)
            if (Vector3.Distance(Vector3.Transform(p - ca, r2) + cb, Vector3.Transform(p, q) + new Vector3(5, 6, 7)) > 0.01f)
                throw new InvalidOperationException("rotation fit self-test failed");
    }

    // A skeleton: vertices are labelled into bones by height bands, every bone is fitted
    // rigidly, and the target's vertices follow a blend of their bones.
    sealed class BoneRig
    {
        /// <summary>
        /// The order fixes the indices used by Parent, by the weight arrays, and by Pose's head
        /// index 2. Hide comes last, so (int)B.Hide counts the real bones, and it labels vertices
        /// that follow no bone.
        /// </summary>
        enum B { Pelvis, Torso, Head, UarmL, FarmL, UarmR, FarmR, ThighL, ShinL, FootL, ThighR, ShinR, FootR, Hide }

        // Each bone's parent; the pelvis is the root.
        static readonly int[] Parent = { -1, 0, 1, 1, 3, 1, 5, 0, 7, 8, 0, 10, 11 };

        /// <summary>
        /// Thresholds in decoded model units: the heights of neck, arm top, lowest hand, elbow,
        /// waist, hip, knee and ankle; the minimum |x| of an arm; and a head extension behind the
        /// body (Z below TailZ and Y above TailY). Skin selects the target rules, under which extra
        /// pieces are hidden rather than made feet.
        /// </summary>
        public sealed record Rules(bool Skin, float Neck, float ArmTop, float ArmX, float HandLow,
                                   float Elbow, float Waist, float Hip, float Knee,
                                   float Ankle = 0, float TailZ = 0, float TailY = 0);
        /// <summary>
        /// CrashRules and SpinRules leave Ankle, TailZ and TailY at 0; Segment reads them only when
        /// Skin is true.
        /// </summary>
        public static readonly Rules CrashRules = new(false, 375, 405, 92, 110, 270, 255, 165, 110);
        public static readonly Rules SpinRules = new(false, 560, 590, 95, 200, 420, 350, 200, 110);
        public static readonly Rules CocoRules = new(true, 465, 450, 62, 170, 330, 300, 235, 125, 35, -70, 300);

        /// <summary>
        /// Positive x is the left side.
        /// </summary>
        static B Side(float x, B left, B right) => x > 0 ? left : right;
        /// <summary>
        /// Above Elbow is the upper arm; at or below it is the forearm.
        /// </summary>
        static B Arm(float x, float y, Rules r) => y > r.Elbow ? Side(x, B.UarmL, B.UarmR) : Side(x, B.FarmL, B.FarmR);

        /// <summary>
        /// Bands from the top: torso above Waist, pelvis above Hip, thighs above Knee, shins below;
        /// Ankle is not checked here. Example with CrashRules: y 200 is pelvis and y 150 is a
        /// thigh.
        /// </summary>
        static B Body(float x, float y, Rules r) => y > r.Waist ? B.Torso : y > r.Hip ? B.Pelvis : y > r.Knee ? Side(x, B.ThighL, B.ThighR) : Side(x, B.ShinL, B.ShinR);

        // Tiny or degenerate pieces are hidden; pieces apart from the main body are feet,
        // or hidden on a skin.
        static B[] Segment(Vector3[] rest, List<int>[] adj, Rules r)
        {
            // Labels vertices by connected piece. Pieces of at most two vertices, or with a
            // bounding box of at most 1 unit on every axis, are hidden. The largest piece is the
            // body; other pieces become feet by side, or are hidden under skin rules. On a skin
            // the head test comes before the arm box, while otherwise the arm box is tested first.
            var comp = Components(adj, rest.Length);
            var size = comp.GroupBy(c => c).ToDictionary(g => g.Key, g => g.Count());
            var smallestOf = comp.Distinct().ToDictionary(c => c, c =>
            {
                var pick = Enumerable.Range(0, rest.Length).Where(i => comp[i] == c).Select(i => rest[i]).ToArray();
                var e = pick.Aggregate(Vector3.Max) - pick.Aggregate(Vector3.Min);
                return Math.Max(e.X, Math.Max(e.Y, e.Z)) <= 1;
            });
            var body = size.MaxBy(kv => kv.Value).Key;
            var lab = new B[rest.Length];
            for (var i = 0; i < rest.Length; i++)
            {
                float x = rest[i].X, y = rest[i].Y;
                var c = comp[i];
                if (size[c] <= 2 || smallestOf[c]) lab[i] = B.Hide;
                else if (c != body) lab[i] = r.Skin ? B.Hide : Side(x, B.FootL, B.FootR);
                else if (r.Skin)
                {
                    if (y > r.Neck || (rest[i].Z < r.TailZ && y > r.TailY)) lab[i] = B.Head;
                    else if (y < r.Ankle) lab[i] = Side(x, B.FootL, B.FootR);
                    else if (MathF.Abs(x) > r.ArmX && y > r.HandLow && y < r.ArmTop) lab[i] = Arm(x, y, r);
                    else lab[i] = Body(x, y, r);
                }
                else if (MathF.Abs(x) > r.ArmX && y > r.HandLow && y < r.ArmTop) lab[i] = Arm(x, y, r);
                else if (y > r.Neck) lab[i] = B.Head;
                else lab[i] = Body(x, y, r);
            }
            return lab;
        }

        readonly Vector3[] _src;
        /// <summary>
        /// _srcStart[b] is the first index of source model b in _src, with one extra entry for the
        /// end.
        /// </summary>
        readonly int[] _srcStart;        // per source model
        readonly B[] _srcLabel;
        readonly Vector3?[] _js;         // joint centres, at the source
        readonly Vector3[] _tgt;
        readonly B[] _tgtLabel;
        /// <summary>
        /// One weight per bone plus Hide for each target vertex; the weights start one-hot and
        /// averaging keeps their sum at 1.
        /// </summary>
        readonly float[][] _w;           // per target vertex, per bone
        readonly Vector3?[] _jt;         // joint centres, at the target

        // The head's turn relative to the torso in the idle pose, undone when posing.
        Quaternion _headFix = Quaternion.Identity;
        /// <summary>
        /// Fits the torso and head of the player's idle frame against the rest pose and keeps the
        /// inverse of the head's turn relative to the torso. Pose applies it to the head's fit, so
        /// that idle turn is not passed to the skin. Only indices present in both arrays are used.
        /// </summary>
        public void CalibrateHead(Vector3[] idle)
        {
            Quaternion Turn(B b)
            {
                var keep = Enumerable.Range(0, Math.Min(idle.Length, _src.Length)).Where(i => _srcLabel[i] == b).ToArray();
                return Kabsch(_src, idle, keep, out _, out _);
            }
            _headFix = Quaternion.Inverse(Quaternion.Inverse(Turn(B.Torso)) * Turn(B.Head));
        }

        /// <summary>
        /// Concatenates the source models (for the spin rig, spin then trail) into one vertex
        /// array, labels each with the source rules, and shifts adjacency into the shared
        /// numbering. The target is labelled with its own rules, and the constructor throws unless
        /// every bone has a joint on the target.
        /// </summary>
        public BoneRig((Vector3[] verts, List<int>[] adj)[] source, Rules sourceRules,
                       Vector3[] target, List<int>[] targetAdj, Rules targetRules)
        {
            _srcStart = new int[source.Length + 1];
            for (var b = 0; b < source.Length; b++) _srcStart[b + 1] = _srcStart[b] + source[b].verts.Length;
            _src = source.SelectMany(s => s.verts).ToArray();
            var adj = new List<int>[_src.Length];
            _srcLabel = new B[_src.Length];
            for (var b = 0; b < source.Length; b++)
            {
                var lab = Segment(source[b].verts, source[b].adj, sourceRules);
                for (var i = 0; i < lab.Length; i++)
                {
                    _srcLabel[_srcStart[b] + i] = lab[i];
                    adj[_srcStart[b] + i] = source[b].adj[i].Select(k => k + _srcStart[b]).ToList();
                }
            }
            _js = Joints(_src, adj, _srcLabel);
            _tgt = target;
            _tgtLabel = Segment(target, targetAdj, targetRules);
            _jt = Joints(target, targetAdj, _tgtLabel);
            for (var b = 0; b < (int)B.Hide; b++)
                if (!_jt[b].HasValue) throw new InvalidDataException($"skin has no {(B)b} bone");

            // Per target vertex, per bone: its label, smoothed twice over its visible neighbours.
            _w = new float[target.Length][];
            for (var t = 0; t < target.Length; t++)
            {
                _w[t] = new float[(int)B.Hide + 1];
                _w[t][(int)_tgtLabel[t]] = 1f;
            }
            // Two passes that average each visible vertex's weights half and half with the mean of
            // its visible neighbours, all read from the previous pass. Example: a torso vertex
            // with one torso and one pelvis neighbour goes from torso 1 to torso 0.75 and pelvis
            // 0.25 after the first pass.
            for (var stage = 0; stage < 2; stage++)
            {
                var next = new float[target.Length][];
                for (var t = 0; t < target.Length; t++)
                {
                    next[t] = (float[])_w[t].Clone();
                    var nb = targetAdj[t].Where(k => _tgtLabel[k] != B.Hide).ToList();
                    // Hidden vertices, and those without visible neighbours, keep their weights.
                    if (_tgtLabel[t] == B.Hide || nb.Count == 0) continue;
                    for (var b = 0; b <= (int)B.Hide; b++)
                        next[t][b] = 0.5f * _w[t][b] + 0.5f * nb.Average(k => _w[k][b]);
                }
                _w = next;
            }
        }

        // A bone's joint is where its band meets its nearest present ancestor's band; failing
        // that, the midpoint of the closest pair between them. A root bone's is its centroid.
        static Vector3?[] Joints(Vector3[] v, List<int>[] adj, B[] lab)
        {
            // Missing ancestors are skipped up the Parent chain. A bone with no present ancestor
            // (the pelvis, or an orphan) takes its own centroid, and a bone with no vertices stays
            // null.
            var present = new HashSet<B>(lab);
            var c = new Vector3?[(int)B.Hide];
            for (var b = 0; b < (int)B.Hide; b++)
            {
                var mine = Enumerable.Range(0, v.Length).Where(i => (int)lab[i] == b).ToArray();
                if (mine.Length == 0) continue;
                var par = Parent[b];
                while (par >= 0 && !present.Contains((B)par)) par = Parent[par];
                if (par < 0) c[b] = mine.Aggregate(Vector3.Zero, (s, i) => s + v[i]) / mine.Length;
                else
                {
                    // The vertices on the border: this bone's vertices touching the ancestor band,
                    // plus the ancestor's vertices touching this bone.
                    var both = mine.Where(i => adj[i].Any(k => (int)lab[k] == par))
                        .Concat(Enumerable.Range(0, v.Length).Where(i => (int)lab[i] == par && adj[i].Any(k => (int)lab[k] == b)))
                        .ToArray();
                    if (both.Length > 0) c[b] = both.Aggregate(Vector3.Zero, (s, i) => s + v[i]) / both.Length;
                    else
                    {
                        // With no shared edge, every pair is searched for the closest one, and its
                        // midpoint is used.
                        var best = float.MaxValue;
                        foreach (var i in mine) for (var k = 0; k < v.Length; k++) if ((int)lab[k] == par)
                        {
                            var d = Vector3.DistanceSquared(v[i], v[k]);
                            if (d < best) { best = d; c[b] = (v[i] + v[k]) / 2; }
                        }
                    }
                }
            }
            return c;
        }

        /// <summary>
        /// frames holds one decoded frame per source model, null where absent; vertices beyond a
        /// source's slot are ignored. A bone gets its own rigid fit only when it has at least three
        /// present vertices and a source joint.
        /// </summary>
        public Vector3[] Pose(Vector3[][] frames)
        {
            var cur = new Vector3[_src.Length];
            var present = new bool[_src.Length];
            for (var b = 0; b < frames.Length; b++)
                if (frames[b] != null) for (var i = 0; i < frames[b].Length && _srcStart[b] + i < _srcStart[b + 1]; i++) { cur[_srcStart[b] + i] = frames[b][i]; present[_srcStart[b] + i] = true; }
            var rot = new Quaternion?[(int)B.Hide];
            var ca = new Vector3[(int)B.Hide]; var cb = new Vector3[(int)B.Hide];
            for (var b = 0; b < (int)B.Hide; b++)
            {
                var own = Enumerable.Range(0, _src.Length).Where(i => present[i] && (int)_srcLabel[i] == b).ToArray();
                if (own.Length >= 3 && _js[b].HasValue) rot[b] = Kabsch(_src, cur, own, out ca[b], out cb[b]);
            }
            // The head's fit carries the calibrated turn.
            if (rot[2] is { } rt) rot[2] = rt * _headFix;

            // A bone without a fit of its own takes its nearest fitted ancestor's rotation.
            Quaternion RotationOf(int b)
            {
                while (b >= 0 && rot[b] == null) b = Parent[b];
                // Identity when no ancestor has a fit.
                return b >= 0 ? rot[b]!.Value : Quaternion.Identity;
            }

            // Joint positions in the pose: fitted bones under an unfitted parent place their own
            // joint; the others hang from their parent's joint.
            var joint = new Vector3?[(int)B.Hide];
            // Bone index order lists every parent before its children, so joint[par] is ready when
            // read. A fitted bone under an unfitted parent moves its source joint with its own fit
            // and adds the rest offset from source joint to target joint. The others hang from the
            // parent's joint by the target bone vector turned by the parent's rotation, and a bone
            // that fits neither case stays null.
            for (var b = 0; b < (int)B.Hide; b++)
            {
                var par = Parent[b];
                if (rot[b] is { } r && (par < 0 || rot[par] == null))
                    joint[b] = Vector3.Transform(_js[b]!.Value - ca[b], r) + cb[b] + (_jt[b]!.Value - _js[b]!.Value);
                else if (par >= 0 && joint[par] is { } pj)
                    joint[b] = pj + Vector3.Transform(_jt[b]!.Value - _jt[par]!.Value, RotationOf(par));
            }

            var pose = new Vector3[_tgt.Length];
            var kept = new bool[_tgt.Length];
            // Each vertex is the weighted mean of its rest offset from each bone's target joint,
            // turned and moved with that bone. The result is kept only if more than half the
            // vertex's weight has a posed joint and the vertex is not hidden.
            for (var t = 0; t < _tgt.Length; t++)
            {
                var p = Vector3.Zero; var wt = 0f;
                for (var b = 0; b < (int)B.Hide; b++)
                {
                    float w = _w[t][b];
                    if (w == 0 || joint[b] == null) continue;
                    p += w * (Vector3.Transform(_tgt[t] - _jt[b]!.Value, RotationOf(b)) + joint[b]!.Value);
                    wt += w;
                }
                // Example: torso 0.75 and head 0.25 with the head joint null give wt 0.75, so the
                // vertex is kept at the torso's placement alone.
                if (wt > 0.5f && _tgtLabel[t] != B.Hide) { pose[t] = p / wt; kept[t] = true; }
            }
            var keep = Enumerable.Range(0, _tgt.Length).Where(i => kept[i]).ToArray();
            // With nothing kept, every vertex stays at the origin.
            if (keep.Length == 0) return pose;
            // Hidden and unweighted vertices take the position of the nearest kept vertex.
            int NearestKept(Vector3 p) => keep.MinBy(k => Vector3.DistanceSquared(_tgt[k], p));
            var hidden = Enumerable.Range(0, _tgt.Length).Where(i => _tgtLabel[i] == B.Hide).ToArray();
            if (hidden.Length > 0)
            {
                // All hidden vertices collapse onto one kept vertex, the one whose rest position
                // is nearest the hidden vertices' rest centroid.
                var at = pose[NearestKept(hidden.Aggregate(Vector3.Zero, (s, i) => s + _tgt[i]) / hidden.Length)];
                foreach (var i in hidden) pose[i] = at;
            }
            // Visible vertices that were not kept copy the pose of the kept vertex nearest their
            // rest position.
            for (var t = 0; t < _tgt.Length; t++) if (!kept[t] && _tgtLabel[t] != B.Hide) pose[t] = pose[NearestKept(_tgt[t])];
            // The first four vertices are copied from the recorded frame.
            var recorded = Array.FindIndex(frames, f => f != null);
            // The first four are copied verbatim from the first non-null frame.
            if (recorded >= 0) for (var i = 0; i < 4 && i < pose.Length; i++) pose[i] = frames[recorded]![i];
            return pose;
        }

        /// <summary>
        /// Labels each vertex with the lowest index in its connected piece by depth-first search,
        /// so an isolated vertex is its own piece. Example: edges 0-2 and 1-3 give labels 0, 1, 0,
        /// 1.
        /// </summary>
        static int[] Components(List<int>[] adj, int n)
        {
            var comp = Enumerable.Repeat(-1, n).ToArray();
            for (var s = 0; s < n; s++)
            {
                if (comp[s] >= 0) continue;
                var stack = new Stack<int>(new[] { s });
                comp[s] = s;
                while (stack.Count > 0)
                {
                    foreach (var k in adj[stack.Pop()])
                        if (comp[k] < 0) { comp[k] = s; stack.Push(k); }
                }
            }
            return comp;
        }
    }

    /// <summary>
    /// Key is the config key. Level is the level file searched first and the only one whose texture
    /// pages are read. Model and Anim name disc entries, and Frame and CrashFrame pick the rest
    /// frames in Anim and Cr20V. NormTop is Prepare's height percentile, and Bones selects the
    /// skeleton path.
    /// </summary>
    public sealed record Skin(string Key, int Level, string Model, string Anim, int Frame, int CrashFrame, float? NormTop, bool Bones = false);
    /// <summary>
    /// A model entry read from disc: its raw items, the per-axis scale from item 0, the count
    /// Special at 0x4c of item 0, item 1 as words from which triangles are derived, and item 5 as
    /// the per-vertex position table.
    /// </summary>
    sealed class Model
    {
        public byte[][] Items = [];
        public int[] Scale = new int[3];
        public int Special;
        public uint[] Structs = [], Positions = [];
        public List<(int, int, int)> Tris = [];

        public static Model Load(byte[][] items)
        {
            var m = new Model { Items = items };
            var mk = items[0];
            for (var i = 0; i < 3; i++) m.Scale[i] = BitConverter.ToInt32(mk, 4 * i);
            m.Special = BitConverter.ToInt32(mk, 0x4c);
            m.Structs = Words(items[1]); m.Positions = Words(items[5]);
            m.Tris = Triangles(m.Structs, m.Special);
            return m;
        }

        // A mesh vertex index in the decoded frame's numbering.
        public int FrameIndex(int v) => v + Special + 4;

        /// <summary>
        /// Trailing bytes that do not fill a word are dropped.
        /// </summary>
        static uint[] Words(byte[] b)
        {
            var w = new uint[b.Length / 4];
            for (var i = 0; i < w.Length; i++) w[i] = BitConverter.ToUInt32(b, 4 * i);
            return w;
        }

        /// <summary>
        /// Walks the words until 0xffffffff. Words with a zero high half are markers; the others
        /// carry a field in bits 16..23, a reuse flag in bit 26 and a two-bit op in bits 30..31.
        /// Without the flag, a word adds a new vertex, numbered from -special upward so that
        /// FrameIndex maps the first to frame index 4, and records it under its field unless the
        /// field is 87. With the flag it reuses the recorded vertex, and an unrecorded field
        /// throws.
        /// </summary>
        static List<(int, int, int)> Triangles(uint[] structs, int special)
        {
            var map = new Dictionary<int, int>();
            var spare = -special; var verts = new List<int>();
            var ops = new List<(bool sync, int v)>();
            foreach (var w in structs)
            {
                if (w == 0xffffffff) break;
                if ((w & 0xffff0000) == 0) { ops.Add((true, 0)); continue; }
                var v = (int)((w >> 16) & 255);
                if (((w >> 26) & 1) == 0) { if (v != 87) map[v] = spare; verts.Add(spare++); }
                else verts.Add(map[v]);
                ops.Add((false, (int)((w >> 30) & 3)));
            }
            var tris = new List<(int, int, int)>();
            // Op 0 closes a triangle from the last three vertices. Op 1 uses the last two and an
            // earlier one: prev if it is after last, else two before last. Op 2 adds the next
            // three when it is more than two ops past the previous accepted op 2 and enough
            // vertices remain. Markers are skipped without advancing k.
            var sync = -3; var prev = -1; var last = -1; var k = 0;
            for (var i = 0; i < ops.Count; i++)
            {
                if (ops[i].sync) continue;
                switch (ops[i].v)
                {
                    case 0: last = k; if (k >= 2) tris.Add((verts[k], verts[k - 1], verts[k - 2])); break;
                    case 1: { var p = prev > last ? prev : last - 2; if (k >= 1 && p >= 0) tris.Add((verts[k], verts[k - 1], verts[p])); break; }
                    case 2: if (i + 2 < ops.Count && sync + 2 < i && k + 2 < verts.Count) { sync = i; tris.Add((verts[k], verts[k + 1], verts[k + 2])); } prev = k; break;
                }
                k++;
            }
            return tris;
        }

        // Bits per frame in the position stream: a sign bit and the field widths per axis.
        public int FrameBits => Positions.Sum(p => 3 + (int)((p >> 6) & 7) + (int)((p >> 3) & 7) + (int)(p & 7));
    }

    // The decoder reads signed values as (-1 << n) plus n raw bits.
    static readonly int[] SignTable = [-1, -2, -4, -8, -16, -32, -64, -128];

    /// <summary>
    /// Everything prepared for one skin: the player's and the skin's models, their rest poses, the
    /// retargeting (weights for Prepare or bone rigs for PrepareBones), the texture placements and
    /// the VRAM uploads. It is built on a background task and then used by Apply.
    /// </summary>
    sealed class Rig
    {
        Model? _cr, _fc;
        BoneRig? _bones, _spinBones;
        Model[] _pieces = [];
        Skin _skin = null!;
        Vector3[] _spinPose = [], _blurRest = [];
        int[] _blurBody = [];

        // The blur model is fitted rigidly on its largest piece and carries the spin pose.
        Vector3[] PoseBlur(Vector3[] cur)
        {
            // A rigid fit on the blur model's largest piece moves the stored spin pose; the first
            // four vertices come from the frame itself.
            var rot = Kabsch(_blurRest, cur, _blurBody, out var ca, out var cb);
            var pose = _spinPose.Select(p => Vector3.Transform(p - ca, rot) + cb).ToArray();
            for (var i = 0; i < 4; i++) pose[i] = cur[i];
            return pose;
        }

        /// <summary>
        /// True only for rigs built by PrepareBones; Patch uses it to decide whether to touch the
        /// spin, trail and blur entries.
        /// </summary>
        public bool HasPieces => _spinBones != null;

        /// <summary>
        /// The attachment count per skin vertex in Prepare, and the raw-vertex count Convert
        /// requires.
        /// </summary>
        const int K = 4;
        /// <summary>
        /// Skin textures whose page id equals this value are placed with TextureConverter; the
        /// others go to the VRAM strip.
        /// </summary>
        const uint CrashPage = 0x4cd8206f;
        Vector3[] _restCr = [], _restFc = [];
        /// <summary>
        /// For each player vertex, the vertices whose rigid fit gives that vertex's rotation.
        /// </summary>
        int[][] _ring = [];
        /// <summary>
        /// For each skin vertex, K player vertices; _w holds their weights.
        /// </summary>
        int[][] _att = [];
        float[][] _w = [];
        /// <summary>
        /// Player vertices of the head band, and each skin vertex's blend toward that band's fit.
        /// </summary>
        int[] _head = [];
        float[] _headWeight = [];
        /// <summary>
        /// Hash of the skin's model name, used in animation cache keys.
        /// </summary>
        public ulong Id;

        /// <summary>
        /// Loads every wanted entry, searching the skin's level file first, then levels 3, 11 and
        /// 2, until all are found; the first copy of an entry wins. Texture pages come only from
        /// the skin's level file. A missing entry throws, which the task logs and latches as
        /// failed.
        /// </summary>
        public static Rig Build(Skin skin)
        {
            var sw = Stopwatch.StartNew();
            SelfTest();
            var found = new Dictionary<string, byte[][]>();
            string[] wanted = skin.Bones
                ? ["Cr10G", "Cr20V", "Cr10V", skin.Model, skin.Anim, "CgtbG", "Cgb0G", "Cs5bV", "Cs3bV", "WiBcG", "WiBcV"]
                : ["Cr10G", "Cr20V", skin.Model, skin.Anim];
            var chunks = new Dictionary<uint, byte[]>();
            foreach (var lvl in new[] { skin.Level, 3, 11, 2 }.Distinct())
            {
                if (wanted.All(found.ContainsKey)) break;
                var data = ReadNsf(lvl);
                // A level file not found on the disc is skipped.
                if (data == null) continue;
                foreach (var (eid, items) in Entries(data, wanted)) found.TryAdd(eid, items);
                if (lvl == skin.Level) chunks = Chunks(data);
            }
            foreach (var e in wanted) if (!found.ContainsKey(e)) throw new InvalidDataException($"{e} not found on the disc");

            var rig = new Rig { _skin = skin, _cr = Model.Load(found["Cr10G"]), _fc = Model.Load(found[skin.Model]) };
            rig.Id = Hash(Encoding.ASCII.GetBytes(skin.Model));
            // The player's disc texture structs, 12 bytes each, later matched against the live
            // ones by TextureConverter.
            rig._crDiscTextures = Split(found["Cr10G"][3], 12);

            // Rest poses: frame CrashFrame of the player's animation, and frame Frame of the
            // skin's.
            rig._restCr = Decode(found["Cr20V"][skin.CrashFrame], rig._cr);
            rig._restFc = Decode(found[skin.Anim][skin.Frame], rig._fc);
            rig._pieces = [rig._cr];
            if (skin.Bones) rig.PrepareBones(found); else rig.Prepare();
            // Runs after the models load because it reads the skin's texture items.
            rig.LayOutStrip(chunks);

            Console.WriteLine($"[skins] rig ready in {sw.ElapsedMilliseconds} ms");
            return rig;
        }

        /// <summary>
        /// Trailing bytes that do not fill a whole struct are dropped.
        /// </summary>
        static byte[][] Split(byte[] b, int size)
        {
            var n = b.Length / size;
            var textures = new byte[n][];
            for (var i = 0; i < n; i++) textures[i] = b.AsSpan(i * size, size).ToArray();
            return textures;
        }

        /// <summary>
        /// Builds the per-vertex retargeting used when Bones is false. The skin's rest pose is
        /// shifted in place, so _restFc keeps the shift: its X/Z centroid moves onto the player's,
        /// and its lowest point onto the player's lowest. Each skin vertex is then assigned to a
        /// player vertex, attached to that vertex's nearest neighbours, and weighted.
        /// </summary>
        void Prepare()
        {
            var cr = _restCr;
            var fc = _restFc;
            static Vector3 Mean(Vector3[] a) => a.Aggregate(Vector3.Zero, (s, v) => s + v) / a.Length;
            static Vector3 Low(Vector3[] a) => a.Aggregate(Vector3.Min);
            static (Vector3 lo, Vector3 hi) Extent(Vector3[] p, float pct)
            {
                var lo = p.Aggregate(Vector3.Min); var hi = p.Aggregate(Vector3.Max);
                var ys = p.Select(v => v.Y).OrderBy(y => y).ToArray();
                // Replaces the top with the pct percentile of Y. Example: 101 values and pct 85
                // pick the 86th smallest.
                hi.Y = ys[Math.Clamp((int)MathF.Round(pct / 100 * (ys.Length - 1)), 0, ys.Length - 1)];
                return (lo, hi);
            }
            var c = Mean(cr); var f = Mean(fc);
            var centroid = new Vector3(c.X - f.X, Low(cr).Y - Low(fc).Y, c.Z - f.Z);
            for (var i = 0; i < fc.Length; i++) fc[i] += centroid;
            var crAdj = Adjacency(_cr!, cr.Length);
            var fcAdj = Adjacency(_fc!, fc.Length);

            _ring = new int[cr.Length][];
            for (var i = 0; i < cr.Length; i++)
            {
                // Vertices up to two edges away give each player vertex's rotation fit.
                var rings = Ring(crAdj, i, 2);
                if (rings.Count < K) // thin patch: nearest vertices in space instead
                    rings = Enumerable.Range(0, cr.Length).OrderBy(k => Vector3.DistanceSquared(cr[k], cr[i])).Take(2 * K).ToList();
                _ring[i] = rings.ToArray();
            }
            var crComp = Components(crAdj, cr.Length);
            var fcComp = Components(fcAdj, fc.Length);

            // With NormTop set, the skin is scaled onto the player's extent for the fit.
            var fitFc = fc;
            if (_skin.NormTop is { } pct)
            {
                var (crLo, crHi) = Extent(cr, 97);
                var (fcLo, fcHi) = Extent(fitFc, pct);
                // Maps the skin's box onto the player's axis by axis. Only the distances D use
                // this scaled copy; the attachments keep the unscaled rest offsets.
                fitFc = fitFc.Select(v => (v - fcLo) / (fcHi - fcLo) * (crHi - crLo) + crLo).ToArray();
            }

            var D = new float[fc.Length, cr.Length];
            for (var j = 0; j < fc.Length; j++)
                for (var i = 0; i < cr.Length; i++)
                    D[j, i] = Vector3.Distance(fitFc[j], cr[i]);

            // Each piece of the skin may only attach to the player's pieces that enough of its
            // vertices lie nearest to.
            var allowed = new Dictionary<int, HashSet<int>>();
            foreach (var g in Enumerable.Range(0, fc.Length).GroupBy(j => fcComp[j]))
            {
                var votes = new Dictionary<int, int>();
                foreach (var j in g)
                {
                    // Each skin vertex votes for the piece of its nearest player vertex, and a
                    // piece is allowed once it has max(1, min(8, a quarter of the skin piece's
                    // size)) votes. Example: 20 vertices need 5, 100 need 8 and 2 need 1. If no
                    // piece reaches that count, every cost is infinite and the vertex stays on
                    // player vertex 0.
                    var p = 0; for (var i = 1; i < cr.Length; i++) if (D[j, i] < D[j, p]) p = i;
                    votes[crComp[p]] = votes.GetValueOrDefault(crComp[p]) + 1;
                }
                var need = Math.Max(1.0, Math.Min(8.0, 0.25 * g.Count()));
                allowed[g.Key] = votes.Where(kv => kv.Value >= need).Select(kv => kv.Key).ToHashSet();
            }

            // Graph distances between the player's vertices.
            var Gd = new int[cr.Length, cr.Length];
            for (var s = 0; s < cr.Length; s++)
            {
                // 999 marks vertices in another piece of the player's mesh.
                for (var j = 0; j < cr.Length; j++) Gd[s, j] = 999;
                Gd[s, s] = 0;
                var q = new Queue<int>(new[] { s });
                while (q.Count > 0) { var u = q.Dequeue(); foreach (var k in crAdj[u]) if (Gd[s, k] > Gd[s, u] + 1) { Gd[s, k] = Gd[s, u] + 1; q.Enqueue(k); } }
            }
            float Cost(int j, int i) => allowed[fcComp[j]].Contains(crComp[i]) ? D[j, i] : float.PositiveInfinity;

            // Adjacency-smoothed nearest assignment.
            var assign = new int[fc.Length];
            for (var j = 0; j < fc.Length; j++) { var p = 0; for (var i = 1; i < cr.Length; i++) if (Cost(j, i) < Cost(j, p)) p = i; assign[j] = p; }
            // Eight passes reassign each connected skin vertex to the player vertex that minimises
            // its cost plus 25 times the mean graph distance, capped at 12, to its neighbours'
            // current assignments. Isolated vertices keep their first assignment. Updates are made
            // in place, so later vertices see earlier ones' new choices.
            for (var pass = 0; pass < 8; pass++)
            {
                for (var j = 0; j < fc.Length; j++)
                {
                    if (fcAdj[j].Count == 0) continue;
                    var best = assign[j]; var bestCost = float.PositiveInfinity;
                    for (var i = 0; i < cr.Length; i++)
                    {
                        var bonus = 0f;
                        foreach (var k in fcAdj[j]) bonus += Math.Min(Gd[i, assign[k]], 12);
                        var cost = Cost(j, i) + 25 * bonus / fcAdj[j].Count;
                        if (cost < bestCost) { bestCost = cost; best = i; }
                    }
                    assign[j] = best;
                }
            }

            // Inverse-square weights over the nearest vertices around the assigned one.
            _att = new int[fc.Length][];
            _w = new float[fc.Length][];
            for (var j = 0; j < fc.Length; j++)
            {
                // Candidates are the assigned vertex and its direct neighbours, the K closest by
                // distance; fewer than K are padded by repeating the closest. Weights are
                // 1/(d²+25), normalised: distances 0 and 5 give 0.04 and 0.02, a ratio of 2:1.
                var att = Ring(crAdj, assign[j], 1).OrderBy(i => D[j, i]).Take(K).ToList();
                while (att.Count < K) att.Add(att[0]);
                _att[j] = att.ToArray();
                var raw = att.Select(i => 1f / (D[j, i] * D[j, i] + 25)).ToArray();
                var sum = raw.Sum();
                _w[j] = raw.Select(x => x / sum).ToArray();
            }
            // Player vertices above height 440 form the head band. Skin vertices blend into its
            // fit from 0 at height 400 to 1 at 460, so 430 gives 0.5.
            _head = Enumerable.Range(0, cr.Length).Where(i => cr[i].Y > 440).ToArray();
            _headWeight = fc.Select(p => Math.Clamp((p.Y - 400) / 60, 0f, 1f)).ToArray();
        }

        // Skins with bones get a skeleton for the player's model and one shared by the spin
        // and trail models; the blur model is fitted rigidly.
        void PrepareBones(Dictionary<string, byte[][]> found)
        {
            // These load from the entries Build fetches only for bone skins.
            var spin = Model.Load(found["CgtbG"]);
            var trail = Model.Load(found["Cgb0G"]);
            var blur = Model.Load(found["WiBcG"]);
            _pieces = [_cr!, spin, trail, blur];
            var fcAdj = Adjacency(_fc!, _restFc.Length);
            // The player's skeleton comes from the rest frame, and the spin skeleton from the
            // first frames of the spin and trail animations. Both pose the same skin vertices
            // under CocoRules.
            _bones = new BoneRig([(_restCr, Adjacency(_cr!, _restCr.Length))], BoneRig.CrashRules, _restFc, fcAdj, BoneRig.CocoRules);
            _bones.CalibrateHead(Decode(Padded(found["Cr10V"][0]), _cr!));
            var spinV = Decode(Padded(found["Cs5bV"][0]), spin);
            var trailV = Decode(Padded(found["Cs3bV"][0]), trail);
            _spinBones = new BoneRig([(spinV, Adjacency(spin, spinV.Length)), (trailV, Adjacency(trail, trailV.Length))], BoneRig.SpinRules, _restFc, fcAdj, BoneRig.CocoRules);
            // The skin's spin pose is computed once here; PoseBlur only moves it rigidly.
            _spinPose = _spinBones.Pose([spinV, trailV]);

            _blurRest = Decode(Padded(found["WiBcV"][0]), blur);
            var blurComp = Components(Adjacency(blur, _blurRest.Length), _blurRest.Length);
            // The largest connected piece of the blur model, the vertex set its rigid fit uses.
            var body = blurComp.GroupBy(c => c).MaxBy(g => g.Count())!.Key;
            _blurBody = Enumerable.Range(0, blurComp.Length).Where(i => blurComp[i] == body).ToArray();
        }

        // Eight zero bytes past the end, so the bit reader never runs off the frame.
        static byte[] Padded(byte[] f)
        {
            var o = new byte[f.Length + 8];
            Array.Copy(f, o, f.Length);
            return o;
        }

        /// <summary>
        /// Piece indices follow _pieces: 0 player, 1 spin, 2 trail, 3 blur. Spin and trail frames
        /// each drive the shared spin skeleton with the other source absent. Without bones only
        /// piece 0 exists, and it goes to Retarget.
        /// </summary>
        Vector3[] Pose(Vector3[] cur, int piece) => piece switch
        {
            0 when _bones != null => _bones.Pose([cur]),
            1 => _spinBones!.Pose([cur, null!]),
            2 => _spinBones!.Pose([null!, cur]),
            3 => PoseBlur(cur),
            _ => Retarget(cur),
        };

        // The decoded vertex count identifies the piece.
        public int PieceOf(int vertices)
        {
            // The first piece whose Positions.Length + Special equals the count wins.
            for (var i = 0; i < _pieces.Length; i++) if (_pieces[i].Positions.Length + _pieces[i].Special == vertices) return i;
            return -1;
        }

        /// <summary>
        /// Undirected neighbour lists in frame numbering, built from the model's triangles. A
        /// triangle with any index outside 0..n-1 is dropped; the uint cast also catches negative
        /// indices.
        /// </summary>
        static List<int>[] Adjacency(Model m, int n)
        {
            var sets = new HashSet<int>[n];
            for (var i = 0; i < n; i++) sets[i] = [];
            foreach (var (a, b, c) in m.Tris)
            {
                int x = m.FrameIndex(a), y = m.FrameIndex(b), z = m.FrameIndex(c);
                if ((uint)x < n && (uint)y < n && (uint)z < n)
                {
                    sets[x].Add(y); sets[x].Add(z);
                    sets[y].Add(x); sets[y].Add(z);
                    sets[z].Add(x); sets[z].Add(y);
                }
            }
            return sets.Select(s => s.ToList()).ToArray();
        }

        // The vertex and its neighbours up to the given depth, in index order.
        static List<int> Ring(List<int>[] adj, int i, int depth)
        {
            var seen = new HashSet<int> { i };
            var front = new List<int> { i };
            for (var d = 0; d < depth; d++)
            {
                var next = new List<int>();
                foreach (var f in front)
                    foreach (var k in adj[f])
                        if (seen.Add(k)) next.Add(k);
                front = next;
            }
            return seen.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Gives each vertex the lowest index in its connected piece, as BoneRig.Components does.
        /// </summary>
        static int[] Components(List<int>[] adj, int n)
        {
            var comp = Enumerable.Repeat(-1, n).ToArray();
            for (var s = 0; s < n; s++)
            {
                if (comp[s] >= 0) continue;
                var stack = new Stack<int>(new[] { s });
                comp[s] = s;
                while (stack.Count > 0)
                {
                    foreach (var k in adj[stack.Pop()])
                        if (comp[k] < 0) { comp[k] = s; stack.Push(k); }
                }
            }
            return comp;
        }

        /// <summary>
        /// Each player vertex's rotation is fitted on its ring. A skin vertex is the weighted sum,
        /// over its K attached player vertices, of its rest offset from that vertex turned by that
        /// vertex's rotation and added to its current position. That sum is then lerped toward the
        /// head band's rigid fit by the vertex's head weight.
        /// </summary>
        public Vector3[] Retarget(Vector3[] cur)
        {
            int nc = _restCr.Length, nf = _restFc.Length;
            var rot = new Quaternion[nc];
            Vector3 ca, cb;
            for (var i = 0; i < nc; i++) rot[i] = Kabsch(_restCr, cur, _ring[i], out ca, out cb);
            // The head follows one rigid fit of the whole head band, blended in by height.
            var rHead = Kabsch(_restCr, cur, _head, out var hca, out var hcb);
            var output = new Vector3[nf];
            for (var j = 0; j < nf; j++)
            {
                var nb = Vector3.Zero;
                for (var k = 0; k < K; k++)
                {
                    var i = _att[j][k];
                    nb += _w[j][k] * (Vector3.Transform(_restFc[j] - _restCr[i], rot[i]) + cur[i]);
                }
                var head = Vector3.Transform(_restFc[j] - hca, rHead) + hcb;
                output[j] = Vector3.Lerp(nb, head, _headWeight[j]);
            }
            return output;
        }

        /// <summary>
        /// The expected byte length of a recorded frame: the header and records up to fake, then
        /// the raw triples and the piece's position bits, rounded up to whole words. Example: 0
        /// records, four raw vertices and FrameBits 40 give 28 + ((96 + 40 + 31)/32)*4 = 48.
        /// </summary>
        public int FrameBytes(IMemory m, uint ptr, int piece)
        {
            var points = (int)m.ReadU32(ptr + 20);
            var at = (int)m.ReadU32(ptr + 24);
            var fake = 28 + points * 40;
            var deltas = (at - fake) / 3;
            return fake + ((deltas * 24 + _pieces[piece].FrameBits + 31) / 32) * 4;
        }

        // Decodes a recorded frame, poses the skin from it and writes the result as a frame
        // with raw byte triples only; the offset is moved when the pose leaves the byte range.
        public byte[]? Convert(byte[] f, int piece)
        {
            int points = BitConverter.ToInt32(f, 20), at = BitConverter.ToInt32(f, 24);
            int bit;
            int fake = 28 + points * 40;
            // Only frames with exactly K raw vertices, for a skin whose Special is K, are
            // converted. Other frames return null, and the animation keeps its original frames
            // from this one on.
            if ((at - fake) / 3 != K || _fc!.Special != K) return null;   // not the stream we know
            Vector3[] raw;
            // A decode error also gives null.
            try { raw = Decode(Padded(f), _pieces[piece]); }
            catch { return null; }
            var future = Pose(raw, piece);
            // Output uses the player's scale, the scale ModelItems writes into the skin's model
            // header.
            var step = new Vector3(_cr!.Scale[0], _cr.Scale[1], _cr.Scale[2]) / 128;
            var off = new[] { BitConverter.ToInt16(f, 0), BitConverter.ToInt16(f, 2), BitConverter.ToInt16(f, 4) };
            // For each axis, the posed range in byte units must span at most 254 steps. If it
            // falls outside 0..255 under the recorded offset, the offset is recentred on the
            // range. Example: a range of 300..400 gives offset round(222.5*32) = 7120, placing it
            // at 77.5..177.5.
            for (var a = 0; a < 3; a++)
            {
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (var v in future) { var x = Axis(v, a) / Axis(step, a); lo = Math.Min(lo, x); hi = Math.Max(hi, x); }
                if (hi - lo > 254) return null;
                if (lo - off[a] / 32f < 0 || hi - off[a] / 32f > 255)
                    off[a] = (short)Math.Round(((lo + hi) / 2 - 127.5f) * 32);
            }
            var deltas = future.Length * 24;
            // Room for the header and 24 bits per vertex, which includes the raw triples, plus 8
            // spare bytes so Put's word reads stay in bounds.
            var outb = new byte[fake + (((deltas + 31) / 32) * 4) + 8];
            int Raw(Vector3 v, int a) => Math.Clamp((int)MathF.Round(Axis(v, a) / Axis(step, a) - off[a] / 32f), 0, 255);
            // Writes a byte most significant bit first. Under ModelItems' 0x1ff position entries,
            // Decode reads each axis as a sign bit plus seven bits after a reset, so the byte
            // comes back unchanged. Example: 200 is 11001000, read as -128|72 = -56, and (0 + -56)
            // & 0xff = 200.
            void Put(int value)
            {
                for (var b = 7; b >= 0; b--)
                {
                    var w = fake + (bit >> 5) * 4;
                    var cur = BitConverter.ToUInt32(outb, w);
                    if (((value >> b) & 1) != 0) cur |= 1u << (31 - (bit & 31));
                    BitConverter.TryWriteBytes(outb.AsSpan(w), cur);
                    bit++;
                }
            }
            // The header is copied from the original frame.
            Array.Copy(f, outb, fake);
            // The header's offsets are replaced by the possibly recentred ones, and its vertex
            // count by the skin's.
            for (var n = 0; n < 3; n++) BitConverter.TryWriteBytes(outb.AsSpan(2 * n), off[n]);
            BitConverter.TryWriteBytes(outb.AsSpan(16), future.Length);
            // The first K vertices go raw in x, z, y byte order, the order Decode reads them in.
            for (var i = 0; i < K; i++)
            {
                outb[fake + 3 * i] = (byte)Raw(future[i], 0);
                outb[fake + 3 * i + 1] = (byte)Raw(future[i], 2);
                outb[fake + 3 * i + 2] = (byte)Raw(future[i], 1);
            }
            // The stream starts after the K raw triples, just as Decode starts at deltas*24.
            bit = 4 * 24;
            for (var i = K; i < future.Length; i++)
            {
                Put(Raw(future[i], 0)); Put(Raw(future[i], 1)); Put(Raw(future[i], 2));
            }
            return outb;
        }

        static float Axis(Vector3 v, int a) => a switch { 0 => v.X, 1 => v.Y, _ => v.Z };

        // The skin's model items, rebuilt with the player's scale; textures on the player's
        // page are converted to the live placement, others come from the VRAM strip, and
        // polygons whose texture has no placement are drawn untextured.
        public byte[][] ModelItems(IMemory m, uint[] crItems)
        {
            // The skin's own items stay unchanged; the header and item 1 are cloned before edits.
            var items = _fc!.Items;
            var md = (byte[])items[0].Clone();
            for (var i = 0; i < 3; i++) BitConverter.TryWriteBytes(md.AsSpan(4 * i), _cr!.Scale[i]);   // Crash's scale
            // PageOf reads page ids from offset 12 and their count from 0x40. With the count set
            // to 1 below, the rebuilt model has a single page, taken from the live player model.
            BitConverter.TryWriteBytes(md.AsSpan(12), m.ReadU32(crItems[0] + 12));    // copied from the live model
            BitConverter.TryWriteBytes(md.AsSpan(16), 0);
            BitConverter.TryWriteBytes(md.AsSpan(0x40), 1);
            BitConverter.TryWriteBytes(md.AsSpan(0x48), 0);

            var itex = Split(items[3], 12);
            // Null when the live textures do not follow one placement rule.
            var crtex = TextureConverter.From(m, crItems[3], _crDiscTextures);
            var p = (byte[])items[1].Clone();
            var pack = new byte[items[3].Length];
            // Each skin texture struct is replaced: textures on the player's page by their live
            // placement, others by their strip rectangle, and a texture with neither by 12 zero
            // bytes.
            for (var n = 0; n < itex.Length; n++)
            {
                byte[] t;
                if (PageOf(itex[n]) != CrashPage) t = _stripTextures.GetValueOrDefault(n)!;
                else t = crtex?.Convert(itex[n])!;
                (t ?? new byte[12]).CopyTo(pack, 12 * n);
            }
            // In each non-marker word, the low byte is a 1-based texture index, where 0 is
            // skipped. Where that texture got no placement, the byte is cleared to 0.
            for (var i = 0; i + 4 <= p.Length; i += 4)
            {
                var w = BitConverter.ToUInt32(p, i);
                if (w == 0xffffffff || (w & 0xffff0000) == 0) continue;
                var ti = (int)(w & 255);
                if (ti == 0) continue;
                var page = PageOf(itex[ti - 1]);
                if (!(page == CrashPage ? crtex != null : _stripTextures.ContainsKey(ti - 1)))
                    BitConverter.TryWriteBytes(p.AsSpan(i), w & 0xffffff00);
            }
            // One 0x1ff word per vertex: zero bases and widths of 7 with resets on every axis, the
            // 24-bit layout Convert writes.
            var vm = new byte[_fc.Positions.Length * 4];
            for (var i = 0; i < _fc.Positions.Length; i++) BitConverter.TryWriteBytes(vm.AsSpan(4 * i), 0x1ff);
            // Item 4 is left empty.
            return [md, p, items[2], pack, [], vm];
        }

        uint PageOf(byte[] t)
        {
            // The texture's page slot sits in bits 2..7 of byte 7. It indexes the page-id list at
            // offset 12 of the skin's disc header, limited by the count at 0x40, and gives 0 when
            // out of range.
            var models = _fc!.Items[0];
            var i = (t[7] >> 2) & 63;
            return i < BitConverter.ToInt32(models, 0x40) ? BitConverter.ToUInt32(models, 12 + 4 * i) : 0;
        }

        // A texture's page, page column, bit depth and its u/v extent, u aligned down to a word.
        (uint page, int col, int depth, int u0, int u1, int v0, int v1) Shape(byte[] t)
        {
            // u0 is rounded down by the shift 2 - depth: depth 0 rounds to a multiple of 4 (13
            // becomes 12), depth 1 to a multiple of 2, depth 2 not at all.
            var col = t[6] & 15;
            var depth = ((t[6] >> 7) | ((t[7] << 1) & 2)) & 3;
            int[] us = [t[0], t[4], t[8]];
            int[] vs = [t[1], t[5], t[9]];
            return (PageOf(t), col, depth, us.Min() >> (2 - depth) << (2 - depth), us.Max(), vs.Min(), vs.Max());
        }

        /// <summary>
        /// Strip rectangle by skin texture index.
        /// </summary>
        readonly Dictionary<int, byte[]> _stripTextures = [];
        /// <summary>
        /// Rectangles for Apply to send: x, y, width and height in 16-bit words, then the pixels
        /// row by row.
        /// </summary>
        public readonly List<(int x, int y, int w, int h, ushort[] words)> VramUploads = [];

        // Textures on pages other than the player's are copied into a 16-row strip at y=240,
        // their rows sampled down to fit, and their palettes into free rows from x=512.
        void LayOutStrip(Dictionary<uint, byte[]> chunks)
        {
            // Skips textures on the player's page, those whose page is missing from the level's
            // texture chunks, and those with depth above 1.
            var itex = Split(_fc!.Items[3], 12);
            var regions = new List<(uint page, int col, int depth, int u0, int u1, int v0, int v1)>();
            foreach (var t in itex)
            {
                if (PageOf(t) == CrashPage || !chunks.ContainsKey(PageOf(t))) continue;
                var shape = Shape(t);
                if (shape.depth > 1) continue;
                // Overlapping regions on the same page are merged.
                for (var k = 0; k < regions.Count; k++)
                {
                    var r = regions[k];
                    if (r.page == shape.page && r.col == shape.col && r.depth == shape.depth
                        && r.u1 >= shape.u0 && shape.u1 >= r.u0 && r.v1 >= shape.v0 && shape.v1 >= r.v0)
                    {
                        shape = (shape.page, shape.col, shape.depth,
                            Math.Min(shape.u0, r.u0), Math.Max(shape.u1, r.u1), Math.Min(shape.v0, r.v0), Math.Max(shape.v1, r.v1));
                        regions.RemoveAt(k);
                        // Restarting the scan after each merge lets the grown region absorb
                        // regions it newly overlaps.
                        k = -1;
                    }
                }
                regions.Add(shape);
            }

            var spots = new List<(int x, int step, int column)>();
            int x = 0, clutX = 512, clutY = 240;
            foreach (var (page, col, depth, u0, u1, v0, v1) in regions)
            {
                var shift = 2 - depth;
                // Width in VRAM words, and a row step that samples the height down to 16 rows.
                // Example: depth 0, u 12..43 and v 0..39 give w = (31>>2)+1 = 8 and step 3,
                // sampling rows 0, 3, ..., 45; rows past v1 stay zero.
                var w = ((u1 - u0) >> shift) + 1;
                var step = (v1 - v0 + 1 + 15) / 16;
                // If the region would reach past 256>>shift words from its 64-word column start
                // (64 for depth 0, 128 for depth 1), x moves to the next multiple of 64.
                if ((x & 63) + w > 256 >> shift) x = (x + 63) & ~63;
                // A region that would pass x 512 gets no place, and its textures get no strip
                // rectangle.
                if (x + w > 512) { spots.Add((-1, 1, 0)); continue; }
                var chunk = chunks[page];
                var words = new ushort[w * 16];
                for (var row = 0; row < 16; row++)
                    for (var i = 0; i < w; i++)
                    {
                        var cx = col * 64 + (u0 >> shift) + i;
                        var cy = v0 + row * step;
                        if (cy <= v1 && cx < 256) words[row * w + i] = BitConverter.ToUInt16(chunk, (cy * 256 + cx) * 2);
                    }
                VramUploads.Add((x, 240, w, 16, words));
                // spots stays index-aligned with regions, one entry per region, including the ones
                // that failed.
                spots.Add((x, step, x & ~63));
                x += w;
            }

            // Palettes are shared between textures that use the same one.
            var palettes = new Dictionary<(uint page, int x, int y, int count), (int x, int y)>();
            for (var n = 0; n < itex.Length; n++)
            {
                var t = itex[n];
                var page = PageOf(t);
                if (page == CrashPage || !chunks.TryGetValue(page, out var chunk)) continue;
                var shape = Shape(t);
                var k = regions.FindIndex(r => r.page == shape.page && r.col == shape.col && r.depth == shape.depth
                    && r.u0 <= shape.u0 && shape.u1 <= r.u1 && r.v0 <= shape.v0 && shape.v1 <= r.v1);
                if (k < 0 || spots[k].x < 0) continue;
                var spot = spots[k];
                var depth = shape.depth;
                var shift = 2 - depth;
                int u0 = regions[k].u0, v0 = regions[k].v0;
                // The palette's position comes from the texture's own palette field: x in units of
                // 16, y from ten bits.
                var px = (t[2] & 15) * 16;
                var py = (t[3] << 2) | ((t[2] >> 6) & 3);
                var count = depth == 0 ? 16 : 256;
                if (!palettes.TryGetValue((page, px, py, count), out var at))
                {
                    // Palettes fill rows from 240 onward, between x 512 and 1024. Once the row
                    // reaches 256, further new palettes are dropped and their textures get no
                    // strip rectangle.
                    if (clutX + count > 1024) { clutX = 512; clutY++; }
                    if (clutY >= 256) continue;
                    var words = new ushort[count];
                    for (var i = 0; i < count; i++) words[i] = BitConverter.ToUInt16(chunk, (py * 256 + px + i) * 2);
                    VramUploads.Add((clutX, clutY, count, 1, words));
                    at = (clutX, clutY);
                    palettes[(page, px, py, count)] = at;
                    clutX += count;
                }
                // U is measured in texels from the 64-word column start; V maps the region's rows
                // onto the 16 sampled rows at y 240.
                byte U(int u) => (byte)(((spot.x - spot.column) << shift) + (u - u0));
                byte V(int v) => (byte)(240 + (v - v0) / spot.step);
                var rect = new byte[12];
                rect[0] = U(t[0]); rect[1] = V(t[1]);
                rect[4] = U(t[4]); rect[5] = V(t[5]);
                rect[8] = U(t[8]); rect[9] = V(t[9]);
                rect[10] = U(t[10]); rect[11] = V(t[11]);
                // The palette field is (y<<6)|(x>>4). The page field carries the depth, the mode
                // bits copied from the texture, and the column divided by 64.
                BitConverter.TryWriteBytes(rect.AsSpan(2), (ushort)((at.y << 6) | (at.x >> 4)));
                var mode = (t[6] >> 5) & 3;
                BitConverter.TryWriteBytes(rect.AsSpan(6), (ushort)(512 | (depth << 7) | (mode << 5) | (spot.column >> 6)));
                _stripTextures[n] = rect;
            }
            if (_stripTextures.Count > 0) Console.WriteLine($"[skins] {_skin.Model}: {_stripTextures.Count} textures copied to the VRAM strip");
        }
        byte[][] _crDiscTextures = [];

        static byte[]? ReadNsf(int id)
        {
            // Example: id 10 gives S0/S000000A.NSF. The name is tried as is, then with the ;1
            // version suffix, and null means the file is absent.
            var cd = Runtime.Cd ?? throw new InvalidOperationException("no disc");
            var path = $"S{id >> 4:X}/S00000{id:X2}.NSF";
            if (!cd.Fs.Locate(path, out var sector, out var size) && !cd.Fs.Locate(path + ";1", out sector, out size)) return null;
            var data = new byte[(int)size];
            // Reads 2048-byte sectors while holding LibCd.DiscLock; the last one is cut to the
            // file size.
            lock (LibCd.DiscLock)
            {
                for (var i = 0; i * 2048 < size; i++)
                    Array.Copy(cd.ReadSectorData(sector + i, 2048), 0, data, i * 2048, Math.Min(2048, (int)size - i * 2048));
            }
            return data;
        }

        // Texture pages of a level file, by their id.
        static Dictionary<uint, byte[]> Chunks(byte[] data)
        {
            // Walks the file in 64 KiB pages; those with header 0x1234 and type 1 are kept whole,
            // keyed by the id at offset 4.
            var chunks = new Dictionary<uint, byte[]>();
            for (var at = 0; at + 65536 <= data.Length; at += 65536)
                if (BitConverter.ToUInt16(data, at) == 0x1234 && BitConverter.ToUInt16(data, at + 2) == 1)
                    chunks[BitConverter.ToUInt32(data, at + 4)] = data.AsSpan(at, 65536).ToArray();
            return chunks;
        }

        // The wanted entries of a level file's normal pages, with their items.
        static IEnumerable<(string eid, byte[][] items)> Entries(byte[] data, string[] want)
        {
            // Only type 0 pages with 1..256 entries are read, with entry offsets from 16 onward
            // plus one for the end. Entries of at most 16 bytes, entries running past the page,
            // and entries lacking the header word are skipped.
            for (var page = 0; page + 65536 <= data.Length; page += 65536)
            {
                if (BitConverter.ToUInt16(data, page) != 0x1234 || BitConverter.ToUInt16(data, page + 2) != 0) continue;
                var entries = (int)BitConverter.ToUInt32(data, page + 8);
                if (entries <= 0 || entries > 256) continue;
                for (var e = 0; e < entries; e++)
                {
                    var start = page + (int)BitConverter.ToUInt32(data, page + 16 + 4 * e);
                    var end = page + (int)BitConverter.ToUInt32(data, page + 16 + 4 * (e + 1));
                    if (end <= start + 16 || end > page + 65536 || BitConverter.ToUInt32(data, start) != 0x0100ffff) continue;
                    var id = BitConverter.ToUInt32(data, start + 4);
                    var name = "";
                    // Rebuilds the five-character name from bits 1..30 of the id, six bits per
                    // character with the last character lowest: the inverse of Eid.
                    for (var i = 0; i < 5; i++) name = EidChars[(int)((id >> (1 + 6 * i)) & 63)] + name;
                    if (Array.IndexOf(want, name) < 0) continue;
                    var count = (int)BitConverter.ToUInt32(data, start + 12);
                    var items = new byte[count][];
                    for (var k = 0; k < count; k++)
                    {
                        // Items are bounded by the entry's offset table, count+1 offsets starting
                        // at start+16.
                        var a = start + (int)BitConverter.ToUInt32(data, start + 16 + 4 * k);
                        var b = start + (int)BitConverter.ToUInt32(data, start + 16 + 4 * (k + 1));
                        items[k] = data.AsSpan(a, b - a).ToArray();
                    }
                    yield return (name, items);
                }
            }
        }
    }

    // Converts the player's disc texture entries to their live placement in VRAM, derived
    // from the first live entry and checked against all of them.
    sealed class TextureConverter
    {
        /// <summary>
        /// The differences between disc and live structs: v shift, palette row and column, page
        /// column, page y bit, and the page word's bits from 9 up.
        /// </summary>
        int _dv, _clutRow, _clutX, _pageX, _pageY, _high;

        /// <summary>
        /// Derives the differences from texture 0 alone, then converts every disc texture and
        /// compares it with the live one. More than one mismatch in twenty returns null; for
        /// example, 40 textures tolerate 2.
        /// </summary>
        public static TextureConverter? From(IMemory m, uint ramTextures, byte[][] disc)
        {
            if (disc.Length == 0) return null;
            static byte[] Ram(IMemory m, uint p, int i) { var b = new byte[12]; for (var k = 0; k < 12; k++) b[k] = m.ReadU8((uint)(p + 12 * i + k)); return b; }
            var ram0 = Ram(m, ramTextures, 0); var disc0 = disc[0];
            var clut = BitConverter.ToUInt16(ram0, 2); var page = BitConverter.ToUInt16(ram0, 6);
            var tc = new TextureConverter { _dv = ram0[1] - disc0[1],
                _clutRow = (clut >> 6) - ClutY(disc0), _clutX = (clut & 63) - (disc0[2] & 15),
                _pageX = (page & 15) - (disc0[6] & 15), _pageY = (page >> 4) & 1, _high = page & 0xfe00 };
            var mismatch = Enumerable.Range(0, disc.Length).Count(i => !tc.Convert(disc[i]).AsSpan().SequenceEqual(Ram(m, ramTextures, i)));
            if (mismatch * 20 > disc.Length) { Console.WriteLine($"[skins] texture placement rule failed on {mismatch} of {disc.Length} Crash textures; skin textures on Crash's page off"); return null; }
            return tc;
        }
        static int ClutY(byte[] t) => (t[3] << 2) | ((t[2] >> 6) & 3);

        /// <summary>
        /// Adds _dv to bytes 1, 5, 9 and 11 and shifts the palette row and column. The page word is
        /// rebuilt from the struct's column, mode and depth bits plus the derived y bit and high
        /// bits, with the column wrapping within 0..15.
        /// </summary>
        public byte[] Convert(byte[] t)   // a disc texture struct (12 bytes)
        {
            var n = (byte[])t.Clone();
            foreach (var i in new[] { 1, 5, 9, 11 }) n[i] = (byte)(t[i] + _dv);
            var clut = ((_clutRow + ClutY(t)) << 6) | (_clutX + (t[2] & 15));
            BitConverter.TryWriteBytes(n.AsSpan(2), (ushort)clut);
            var px = t[6] & 15; var ty = (t[6] >> 5) & 3; var u2 = ((t[6] >> 7) | ((t[7] << 1) & 2)) & 3;
            var page = _high | (u2 << 7) | (ty << 5) | (_pageY << 4) | ((_pageX + px) & 15);
            BitConverter.TryWriteBytes(n.AsSpan(6), (ushort)page);
            return n;
        }
    }
}
