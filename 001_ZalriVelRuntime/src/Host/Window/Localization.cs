using System.Globalization;
using System.Text.Json;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>
/// The interface's strings by key and language: the user's UI language first, then "en", then the
/// key itself.
/// </summary>
public static class Localization
{
    private static readonly Dictionary<string, Dictionary<string, string>> Strings = new();

    /// <summary>The UI language, as the strings name it (for example "pt-BR").</summary>
    public static string Language { get; set; } = CultureInfo.CurrentUICulture.Name;

    static Localization()
    {
        using var stream = typeof(Localization).Assembly.GetManifestResourceStream("ZalriVel.Runtime.strings.json");
        if (stream != null) Merge(new StreamReader(stream).ReadToEnd());
    }

    public static string T(string key, params object?[] args)
    {
        var text = key;
        if (Strings.TryGetValue(key, out var byLang)
            && (byLang.TryGetValue(Language, out var found) || byLang.TryGetValue("en", out found)))
            text = found;
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }

    /// <summary>Adds or replaces strings from <c>{"strings":{key:{lang:text}}}</c>.</summary>
    public static void Merge(string json)
    {
        using var doc = JsonDocument.Parse(json);
        foreach (var entry in doc.RootElement.GetProperty("strings").EnumerateObject())
        {
            if (!Strings.TryGetValue(entry.Name, out var byLang)) Strings[entry.Name] = byLang = new();
            foreach (var lang in entry.Value.EnumerateObject()) byLang[lang.Name] = lang.Value.GetString() ?? "";
        }
    }
}
