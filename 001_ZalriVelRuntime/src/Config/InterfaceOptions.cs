using System.Globalization;

namespace ZalriVel.Runtime.Config;

/// <summary>A view setting under its key, with its default.</summary>
public sealed class Option<T>(string key, T fallback) where T : struct
{
    public string Key { get; } = key;

    public T Value
    {
        get
        {
            if (!ConfigManager.View.Values.TryGetValue(Key, out var text)) return fallback;
            try { return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { return fallback; }
        }
        set => ConfigManager.View.Values[Key] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
    }

    public static explicit operator T(Option<T> option) => option.Value;
}

/// <summary>The interface's own view settings.</summary>
public static class InterfaceOptions
{
    /// <summary>The menu bar hides until the mouse reaches the top of the window.</summary>
    public static readonly Option<bool> AutoHideMenuBar = new("interface.autohide_menu_bar", false);

    /// <summary>The menu bar is never drawn.</summary>
    public static readonly Option<bool> HideMenuBar = new("interface.hide_menu_bar", false);
}
