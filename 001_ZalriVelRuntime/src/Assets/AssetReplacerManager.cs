using ZalriVel.Runtime.Assets.Xa;
using ZalriVel.Runtime.Config;

namespace ZalriVel.Runtime.Assets;

/// <summary>
/// The asset packs in the packs folder, and which enabled pack replaces a texture, sound or
/// stream the game uses. Where two enabled packs replace the same thing, the first by name wins.
/// </summary>
public sealed class AssetReplacerManager
{
    public static AssetReplacerManager Instance { get; } = new();

    /// <summary>The packs folder, relative to the working folder unless rooted.</summary>
    public static string Folder { get; set; } = "packs";

    private IReadOnlyList<AssetPack>? _packs;
    private FileSystemWatcher? _watcher;
    // Set by the watcher's thread; the next read of the packs on the UI thread reads them again.
    private volatile bool _changed;
    private Dictionary<(ulong, ulong), TextureAsset> _textures = new();
    private Dictionary<ulong, SfxAsset> _sounds = new();
    private Dictionary<(int, int, int), XaAsset> _music = new();

    /// <summary>Moves on with every change to the packs, so readers know to read them again.</summary>
    public int Generation { get; private set; }

    public IReadOnlyList<AssetPack> Packs
    {
        get
        {
            Load();
            return _packs!;
        }
    }

    /// <summary>Reads the packs on first use, and again once their folder changed on disk.</summary>
    private void Load()
    {
        if (_packs == null || _changed) Reload();
    }

    /// <summary>Reads the packs folder again.</summary>
    public void Reload()
    {
        _changed = false;
        var root = Path.GetFullPath(Folder);
        Watch(root);
        var disabled = ConfigManager.Game.DisabledPacks;
        var packs = new List<AssetPack>();
        if (Directory.Exists(root))
        {
            var paths = Directory.GetDirectories(root)
                .Concat(Directory.GetFiles(root, "*.zip"))
                .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
                if (AssetPack.Load(path, id => !disabled.Contains(id)) is { } pack) packs.Add(pack);
        }
        var textures = new Dictionary<(ulong, ulong), TextureAsset>();
        var sounds = new Dictionary<ulong, SfxAsset>();
        var music = new Dictionary<(int, int, int), XaAsset>();
        foreach (var pack in packs.Where(p => p.Enabled))
        {
            var contents = PackContents.Read(pack);
            foreach (var t in contents.Textures)
                textures.TryAdd((t.Index, t.Clut), new TextureAsset { FileName = t.File, PackId = pack.Id, Open = () => pack.ReadAsset(t.File) });
            foreach (var s in contents.Sounds)
                sounds.TryAdd(s.Hash, new SfxAsset
                {
                    Hash = s.Hash, FileName = s.File, PackId = pack.Id, Open = () => pack.ReadAsset(s.File),
                    Gain = s.Options?.Gain ?? 1f, PitchFollow = s.Options?.PitchFollow ?? true,
                });
            foreach (var m in contents.Music.Where(m => m.Audio != null))
                music.TryAdd((m.FileNumber ?? 0, m.Channel ?? 0, m.StartLba ?? 0), new XaAsset { PackId = pack.Id, Entry = m, Open = () => pack.ReadAsset(m.Audio!) });
        }
        (_packs, _textures, _sounds, _music) = (packs, textures, sounds, music);
        Generation++;
    }

    /// <summary>Watches the packs folder and its subfolders, made when missing, so packs changed
    /// by another program are read again.</summary>
    private void Watch(string root)
    {
        if (_watcher?.Path == root) return;
        _watcher?.Dispose();
        Directory.CreateDirectory(root);
        _watcher = new FileSystemWatcher(root) { IncludeSubdirectories = true };
        FileSystemEventHandler changed = (_, _) => _changed = true;
        _watcher.Changed += changed;
        _watcher.Created += changed;
        _watcher.Deleted += changed;
        _watcher.Renamed += (_, _) => _changed = true;
        _watcher.Error += (_, _) => _changed = true;
        _watcher.EnableRaisingEvents = true;
    }

    public void SetPackEnabled(string id, bool enabled)
    {
        var disabled = ConfigManager.Game.DisabledPacks;
        disabled.Remove(id);
        if (!enabled) disabled.Add(id);
        ConfigManager.SaveGame();
        Reload();
    }

    /// <summary>The image for this exact color version, else one for every version.</summary>
    public TextureAsset? ResolveTexture(ulong index, ulong clut)
    {
        Load();
        var textures = _textures;
        return textures.GetValueOrDefault((index, clut)) ?? textures.GetValueOrDefault((index, 0UL));
    }

    public SfxAsset? ResolveSfx(ulong hash)
    {
        Load();
        return _sounds.GetValueOrDefault(hash);
    }

    public XaAsset? ResolveXa(byte file, byte channel, int lba)
    {
        Load();
        return _music.GetValueOrDefault((file, channel, lba));
    }
}
