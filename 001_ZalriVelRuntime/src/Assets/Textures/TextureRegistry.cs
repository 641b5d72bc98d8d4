using ZalriVel.Runtime.Host;

namespace ZalriVel.Runtime.Assets.Textures;

/// <summary>
/// The textures the game drew while anyone collects them: one entry per image and palette. The
/// GPU would note each texture it draws with <see cref="Note"/>; it is not here (README), so in a
/// run the list stays empty.
/// </summary>
public static class TextureRegistry
{
    private static readonly object Gate = new();
    private static readonly Dictionary<(ulong, ulong), SeenTexture> Seen = new();
    private static readonly HashSet<object> Collectors = new();
    private static readonly List<uint> Orphans = new();
    private static int _version;

    /// <summary>Moves on whenever an entry is added or the list is cleared.</summary>
    public static int Version => Volatile.Read(ref _version);

    /// <summary>Starts or stops collecting on behalf of <paramref name="owner"/>.</summary>
    public static void Collect(object owner, bool on)
    {
        lock (Gate)
            if (on) Collectors.Add(owner);
            else Collectors.Remove(owner);
    }

    /// <summary>Notes a texture the game drew, <paramref name="rgba"/> holding w * h RGBA pixels.
    /// A texture already seen keeps its first entry.</summary>
    public static void Note(ulong index, ulong clut, int w, int h, int bpp, byte[] rgba, string? group = null, bool isPage = false, bool dynamic = false)
    {
        lock (Gate)
        {
            if (Collectors.Count == 0 || Seen.ContainsKey((index, clut))) return;
            Seen[(index, clut)] = new SeenTexture
            {
                IndexHash = index, ClutHash = clut, W = w, H = h, Bpp = bpp, Thumb = rgba,
                Group = group, IsPage = isPage, Dynamic = dynamic, FirstSeen = FrameClock.Now,
            };
            _version++;
        }
    }

    public static SeenTexture[] Snapshot()
    {
        lock (Gate) return Seen.Values.ToArray();
    }

    /// <summary>Starts the list over; the dropped entries' GL textures wait in
    /// <see cref="TakeOrphanTextures"/>.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            foreach (var t in Seen.Values)
                if (t.GlTex != 0) Orphans.Add(t.GlTex);
            Seen.Clear();
            _version++;
        }
    }

    /// <summary>The GL textures of dropped entries, for the UI thread to delete.</summary>
    public static uint[] TakeOrphanTextures()
    {
        lock (Gate)
        {
            var orphans = Orphans.ToArray();
            Orphans.Clear();
            return orphans;
        }
    }
}
