using System.Globalization;
using System.Text.Json;
using ZalriVel.Runtime.Host.Window;

namespace ZalriVel.Runtime.Config;

/// <summary>The two settings files, kept as JSON beside the program and loaded at start.</summary>
public static class ConfigManager
{
    public const string ViewFile = "view.json";
    public const string GameFile = "game.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The folder both files live in.</summary>
    public static string Folder { get; set; } = AppContext.BaseDirectory;

    /// <summary>Interface settings: plain strings by key.</summary>
    public static ViewConfig View { get; private set; } = new();

    /// <summary>Typed game settings.</summary>
    public static GameConfig Game { get; private set; } = new();

    public static void Load()
    {
        View = new ViewConfig { Values = Read<Dictionary<string, string>>(ViewFile) ?? new() };
        Game = Read<GameConfig>(GameFile) ?? new GameConfig();
    }

    /// <summary>Saves the view settings, with whether each panel is open.</summary>
    public static void SaveView(IEnumerable<IPanel> panels)
    {
        foreach (var panel in panels) View.SetBool(PanelManager.OpenKey(panel), panel.IsOpen);
        Write(ViewFile, View.Values);
    }

    public static void SaveGame() => Write(GameFile, Game);

    private static T? Read<T>(string name)
    {
        var path = Path.Combine(Folder, name);
        if (!File.Exists(path)) return default;
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path)); }
        catch (Exception e)
        {
            Console.WriteLine($"[Config] {name} could not be read, defaults used: {e.Message}");
            return default;
        }
    }

    private static void Write<T>(string name, T value)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, name), JsonSerializer.Serialize(value, Json));
        }
        catch (Exception e) { Console.WriteLine($"[Config] {name} could not be saved: {e.Message}"); }
    }
}

/// <summary>The view settings: strings by key, read as bools and ints.</summary>
public sealed class ViewConfig
{
    public Dictionary<string, string> Values { get; set; } = new();

    public bool Has(string key) => Values.ContainsKey(key);

    public bool GetBool(string key, bool fallback = false)
        => Values.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : fallback;

    public void SetBool(string key, bool value) => Values[key] = value ? "true" : "false";

    public int GetInt(string key, int fallback = 0)
        => Values.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : fallback;

    public void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>The game settings file.</summary>
public sealed class GameConfig
{
    /// <summary>The BIOS file; null while never asked, empty to run without one.</summary>
    public string? BiosPath { get; set; }

    /// <summary>The save folder; null while never chosen, empty for the default one.</summary>
    public string? SavePath { get; set; }

    /// <summary>The keyboard key bound to each console button.</summary>
    public KeyBindings Keys { get; set; } = new();

    /// <summary>The asset packs turned off, by id; every other pack is on.</summary>
    public List<string> DisabledPacks { get; set; } = new();

    /// <summary>The disc image (.cue) the game boots from; null until one is chosen.</summary>
    public string? CdPath { get; set; }
}
