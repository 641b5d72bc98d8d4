namespace ZalriVel.Runtime.Host.Window;

/// <summary>A window of the interface that the user opens and closes.</summary>
public interface IPanel
{
    string Name { get; }
    bool IsOpen { get; set; }
    string TitleKey => Name;
    void Draw();
}

/// <summary>The registered panels, drawn while open.</summary>
public static class PanelManager
{
    private static readonly List<IPanel> _panels = new();

    public static IReadOnlyList<IPanel> Panels => _panels;

    /// <summary>Registers a panel, reopening it when the view settings saved it open.</summary>
    public static void Register(IPanel panel)
    {
        if (_panels.Contains(panel)) return;
        _panels.Add(panel);
        if (Config.ConfigManager.View.Has(OpenKey(panel))) panel.IsOpen = Config.ConfigManager.View.GetBool(OpenKey(panel));
    }

    public static T? Get<T>() where T : IPanel => _panels.OfType<T>().FirstOrDefault();

    public static void Draw()
    {
        foreach (var panel in _panels.ToArray())
            if (panel.IsOpen) panel.Draw();
    }

    internal static string OpenKey(IPanel panel) => $"panel.{panel.Name}.open";

    /// <summary>The panel's window title: its translated title, with its name as the window id.</summary>
    public static string Title(this IPanel panel) => ImGuiUtils.Title(panel.TitleKey, panel.Name);
}
