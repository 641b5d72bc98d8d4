using System.Globalization;

namespace ZalriVel.Runtime.Assets;

/// <summary>What a pack replaces, read from its manifest with the hashes parsed.</summary>
public sealed class PackContents
{
    public sealed class Texture
    {
        public ulong Index, Clut;
        public TextureMode Mode;
        public string File = "";
    }

    public sealed class Sound
    {
        public ulong Hash;
        public string File = "";
        /// <summary>The manifest entry, with its volume and pitch options.</summary>
        public SfxEntryDto? Options;
    }

    public List<Texture> Textures { get; } = new();
    public List<Sound> Sounds { get; } = new();
    public List<XaEntryDto> Music { get; } = new();

    public static PackContents Read(AssetPack pack)
    {
        var contents = new PackContents();
        foreach (var t in pack.Manifest.Textures)
            contents.Textures.Add(new Texture { Index = Hash(t.Index), Clut = Hash(t.Clut), Mode = t.Mode, File = t.File });
        foreach (var s in pack.Manifest.Sounds)
            contents.Sounds.Add(new Sound { Hash = Hash(s.Hash), File = s.File, Options = s });
        contents.Music.AddRange(pack.Manifest.Music);
        return contents;
    }

    /// <summary>A manifest hash: 16 hex digits; empty, null or unreadable is 0.</summary>
    internal static ulong Hash(string? hex) =>
        ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : 0;

    internal static string Hex(ulong hash) => hash.ToString("x16");
}
