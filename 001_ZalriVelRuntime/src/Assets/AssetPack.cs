using System.IO.Compression;
using System.Text.Json;

namespace ZalriVel.Runtime.Assets;

/// <summary>One pack in the packs folder: a folder, or a read-only .zip, with a pack.json at its
/// top.</summary>
public sealed class AssetPack
{
    /// <summary>Its folder's name, or its zip's file name with the extension.</summary>
    public string Id { get; }
    public string Path { get; }
    public bool IsZip { get; }
    /// <summary>Only folders are written to.</summary>
    public bool Editable => !IsZip;
    public bool Enabled { get; }
    public PackManifest Manifest { get; }
    /// <summary>The icon's file bytes, or null without one.</summary>
    public byte[]? Icon { get; }
    public string DisplayName => Manifest.Name ?? Id;

    private AssetPack(string path, bool zip, PackManifest manifest, bool enabled)
    {
        Path = path;
        IsZip = zip;
        Id = System.IO.Path.GetFileName(path);
        Manifest = manifest;
        Enabled = enabled;
        Icon = manifest.Icon == null ? null : ReadAsset(manifest.Icon);
    }

    /// <summary>Reads a pack folder or zip; null when it has no readable pack.json.</summary>
    internal static AssetPack? Load(string path, Func<string, bool> enabled)
    {
        bool zip = File.Exists(path);
        try
        {
            var json = zip ? ReadZip(path, PackManifest.FileName) : ReadFile(path, PackManifest.FileName);
            if (json == null) return null;
            var manifest = JsonSerializer.Deserialize<PackManifest>(json, PackManifest.Json) ?? new PackManifest();
            return new AssetPack(path, zip, manifest, enabled(System.IO.Path.GetFileName(path)));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"[assets] pack '{path}' skipped: {e.Message}");
            return null;
        }
    }

    /// <summary>A file of the pack, by its path inside it; null when it is not there.</summary>
    public byte[]? ReadAsset(string file) => IsZip ? ReadZip(Path, file) : ReadFile(Path, file);

    private static byte[]? ReadFile(string folder, string file)
    {
        var full = System.IO.Path.Combine(folder, file);
        return File.Exists(full) ? File.ReadAllBytes(full) : null;
    }

    private static byte[]? ReadZip(string zip, string file)
    {
        using var archive = ZipFile.OpenRead(zip);
        var entry = archive.GetEntry(file.Replace('\\', '/'));
        if (entry == null) return null;
        using var stream = entry.Open();
        var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }
}
