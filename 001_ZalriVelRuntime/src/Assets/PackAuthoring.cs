using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using StbImageSharp;
using StbImageWriteSharp;
using ZalriVel.Runtime.Assets.Sfx;
using ZalriVel.Runtime.Assets.Textures;
using ZalriVel.Runtime.Assets.Xa;

namespace ZalriVel.Runtime.Assets;

/// <summary>
/// Writes packs: their folders, manifests and files. Every change is saved at once and the
/// manager reloaded, so its generation moves on.
/// </summary>
public static class PackAuthoring
{
    private static AssetReplacerManager Manager => AssetReplacerManager.Instance;

    /// <summary>Makes a pack folder, named after <paramref name="name"/>, with its manifest.</summary>
    public static AssetPack Create(string name)
    {
        var stem = new string(name.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray());
        var folder = FreePath(stem.Length > 0 ? stem : "pack");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, PackManifest.FileName), JsonSerializer.Serialize(new PackManifest { Name = name.Trim() }, PackManifest.Json));
        Manager.Reload();
        return Manager.Packs.First(p => p.Path == folder);
    }

    /// <summary>Opens a file or folder with the desktop's own program for it.</summary>
    public static void OpenExternal(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            else Process.Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [path]);
        }
        catch (Win32Exception e) { Console.Error.WriteLine($"[assets] cannot open '{path}': {e.Message}"); }
    }

    /// <summary>Turns a zipped pack into a folder beside it and removes the zip. Null on failure,
    /// with the reason in <paramref name="error"/>.</summary>
    public static AssetPack? Unpack(AssetPack pack, out string error)
    {
        error = "";
        try
        {
            var folder = FreePath(Path.GetFileNameWithoutExtension(pack.Path));
            ZipFile.ExtractToDirectory(pack.Path, folder);
            File.Delete(pack.Path);
            Manager.Reload();
            return Manager.Packs.FirstOrDefault(p => p.Path == folder);
        }
        catch (Exception e)
        {
            error = e.Message;
            return null;
        }
    }

    public static void SetIcon(AssetPack pack, string image)
    {
        var name = "icon" + Path.GetExtension(image).ToLowerInvariant();
        if (pack.Manifest.Icon != null && pack.Manifest.Icon != name) File.Delete(FullPath(pack, pack.Manifest.Icon));
        File.Copy(image, FullPath(pack, name), true);
        pack.Manifest.Icon = name;
        Save(pack);
    }

    public static void ExportZip(AssetPack pack, string zip)
    {
        File.Delete(zip);
        if (pack.IsZip) File.Copy(pack.Path, zip);
        else ZipFile.CreateFromDirectory(pack.Path, zip);
        Manager.Reload();
    }

    public static void Delete(AssetPack pack)
    {
        if (pack.IsZip) File.Delete(pack.Path);
        else Directory.Delete(pack.Path, true);
        Manager.Reload();
    }

    /// <summary>Writes the pack's manifest.</summary>
    public static void Save(AssetPack pack)
    {
        File.WriteAllText(FullPath(pack, PackManifest.FileName), JsonSerializer.Serialize(pack.Manifest, PackManifest.Json));
        Manager.Reload();
    }

    public static string FullPath(AssetPack pack, string file) => Path.Combine(pack.Path, file);

    /// <summary>Puts the texture as the game drew it into the pack, for every color version or
    /// only this one, and returns its file.</summary>
    public static string WriteOriginal(AssetPack pack, SeenTexture t, bool palette)
    {
        var file = TextureFile(pack, t.IndexHash, palette ? t.ClutHash : 0);
        WritePng(FullPath(pack, file), t.W, t.H, t.Thumb);
        Save(pack);
        return FullPath(pack, file);
    }

    /// <summary>Puts an image into the pack as PNG for the texture: for every color version, or
    /// only for <paramref name="clut"/> when <paramref name="palette"/> is set.</summary>
    public static void SetTexture(AssetPack pack, ulong index, ulong clut, bool palette, string source)
    {
        var image = ImageResult.FromMemory(File.ReadAllBytes(source), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        var file = TextureFile(pack, index, palette ? clut : 0);
        WritePng(FullPath(pack, file), image.Width, image.Height, image.Data);
        Save(pack);
    }

    /// <summary>The texture as the game drew it, as PNG.</summary>
    public static void ExportOriginal(SeenTexture t, string target) => WritePng(target, t.W, t.H, t.Thumb);

    /// <summary>The sample as the game plays it, as WAV.</summary>
    public static void ExportOriginal(SeenSample s, string target) =>
        WavWriter.Write(target, new AudioClip { Pcm = SpuAdpcm.Decode(s.Adpcm), Channels = 1, Rate = s.NaturalRate });

    /// <summary>Removes a texture file and its entries.</summary>
    public static void RemoveFile(AssetPack pack, string file)
    {
        File.Delete(FullPath(pack, file));
        pack.Manifest.Textures.RemoveAll(t => t.File == file);
        Save(pack);
    }

    /// <summary>Puts a WAV or OGG file into the pack for the sample, keeping its options.</summary>
    public static void SetSound(AssetPack pack, ulong hash, string source)
    {
        var entry = SoundOptions(pack, hash);
        var file = "sounds/" + PackContents.Hex(hash) + Path.GetExtension(source).ToLowerInvariant();
        Put(pack, entry.File, file, source);
        entry.File = file;
        Save(pack);
    }

    /// <summary>Removes every entry for the sample, and the file of each.</summary>
    public static void RemoveSound(AssetPack pack, PackContents.Sound sound)
    {
        bool Same(SfxEntryDto s) => PackContents.Hash(s.Hash) == sound.Hash;
        foreach (var entry in pack.Manifest.Sounds.Where(Same)) DeleteFile(pack, entry.File);
        pack.Manifest.Sounds.RemoveAll(Same);
        Save(pack);
    }

    /// <summary>The sample's manifest entry, added when missing; saved by <see cref="Save"/>.</summary>
    public static SfxEntryDto SoundOptions(AssetPack pack, ulong hash)
    {
        var entry = pack.Manifest.Sounds.FirstOrDefault(s => PackContents.Hash(s.Hash) == hash);
        if (entry == null) pack.Manifest.Sounds.Add(entry = new SfxEntryDto { Hash = PackContents.Hex(hash) });
        return entry;
    }

    /// <summary>Puts a WAV or OGG file into the pack for the stream, keeping its options.</summary>
    public static void SetMusic(AssetPack pack, SeenStream stream, string source)
    {
        var entry = pack.Manifest.Music.FirstOrDefault(e => e.FileNumber == stream.File && e.Channel == stream.Channel && e.StartLba == stream.StartLba);
        if (entry == null) pack.Manifest.Music.Add(entry = new XaEntryDto { FileNumber = stream.File, Channel = stream.Channel, StartLba = stream.StartLba });
        var file = $"music/f{stream.File}_c{stream.Channel}_{stream.StartLba}" + Path.GetExtension(source).ToLowerInvariant();
        Put(pack, entry.Audio, file, source);
        entry.Audio = file;
        Save(pack);
    }

    public static void RemoveMusic(AssetPack pack, XaEntryDto entry)
    {
        if (entry.Audio != null) File.Delete(FullPath(pack, entry.Audio));
        pack.Manifest.Music.RemoveAll(e => e.FileNumber == entry.FileNumber && e.Channel == entry.Channel && e.StartLba == entry.StartLba);
        Save(pack);
    }

    /// <summary>The texture's file, its entry made the only one for that texture and version; the
    /// files of the entries it replaces are removed.</summary>
    private static string TextureFile(AssetPack pack, ulong index, ulong clut)
    {
        var file = "textures/" + PackContents.Hex(index) + (clut != 0 ? "-" + PackContents.Hex(clut) : "") + ".png";
        bool Same(TextureEntryDto t) => PackContents.Hash(t.Index) == index && PackContents.Hash(t.Clut) == clut;
        foreach (var old in pack.Manifest.Textures.Where(Same)) if (old.File != file) DeleteFile(pack, old.File);
        pack.Manifest.Textures.RemoveAll(Same);
        pack.Manifest.Textures.Add(new TextureEntryDto { Index = PackContents.Hex(index), Clut = clut != 0 ? PackContents.Hex(clut) : null, File = file });
        Directory.CreateDirectory(Path.GetDirectoryName(FullPath(pack, file))!);
        return file;
    }

    /// <summary>Copies <paramref name="source"/> in as <paramref name="file"/>, removing the file
    /// it replaces.</summary>
    private static void Put(AssetPack pack, string? old, string file, string source)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FullPath(pack, file))!);
        File.Copy(source, FullPath(pack, file), true);
        if (old != file) DeleteFile(pack, old);
    }

    /// <summary>Deletes a file of the pack; an entry with no file names none.</summary>
    private static void DeleteFile(AssetPack pack, string? file)
    {
        if (!string.IsNullOrEmpty(file)) File.Delete(FullPath(pack, file));
    }

    private static void WritePng(string path, int w, int h, byte[] rgba)
    {
        using var stream = File.Create(path);
        new ImageWriter().WritePng(rgba, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
    }

    /// <summary>A path in the packs folder, numbered when the name is taken.</summary>
    private static string FreePath(string stem)
    {
        var root = Path.GetFullPath(AssetReplacerManager.Folder);
        var path = Path.Combine(root, stem);
        for (int n = 2; Directory.Exists(path) || File.Exists(path); n++) path = Path.Combine(root, $"{stem}-{n}");
        return path;
    }
}
