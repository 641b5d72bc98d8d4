using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalriVel.Runtime.Assets;

/// <summary>A pack's pack.json: who made it, and the files that stand in for the game's own.</summary>
public sealed class PackManifest
{
    public const string FileName = "pack.json";

    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public string? Name { get; set; }
    public string? Author { get; set; }
    public string? Version { get; set; }
    public string? Description { get; set; }
    /// <summary>The icon image, relative to the pack.</summary>
    public string? Icon { get; set; }
    public List<TextureEntryDto> Textures { get; set; } = new();
    public List<SfxEntryDto> Sounds { get; set; } = new();
    public List<XaEntryDto> Music { get; set; } = new();
}

/// <summary>An image standing in for a texture. Hashes are 16 hex digits; a Clut of null or
/// zero covers every color version.</summary>
public sealed class TextureEntryDto
{
    public string Index { get; set; } = "";
    public string? Clut { get; set; }
    public TextureMode Mode { get; set; }
    public string File { get; set; } = "";
}

/// <summary>A sound file standing in for a sample, with how it plays; null options are the
/// defaults.</summary>
public sealed class SfxEntryDto
{
    public string Hash { get; set; } = "";
    public string File { get; set; } = "";
    public float? Gain { get; set; }
    public bool? PitchFollow { get; set; }
}

/// <summary>An audio file standing in for a streamed track (file, channel and start sector),
/// with how it plays; null options are the defaults.</summary>
public sealed class XaEntryDto
{
    public int? FileNumber { get; set; }
    public int? Channel { get; set; }
    public int? StartLba { get; set; }
    public string? Audio { get; set; }
    public float? Gain { get; set; }
    public bool? Loop { get; set; }
    public bool? Extend { get; set; }
}
