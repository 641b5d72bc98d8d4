using System.Numerics;
using ImGuiNET;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>A modal window titled by its translated title key, drawn by <see cref="PopupManager"/>.</summary>
public abstract class Popup
{
    private static long _openCount;
    private bool _pendingOpen;

    protected abstract string TitleKey { get; }
    protected virtual Vector2 Size => new(420, 0);
    protected virtual bool Closable => true;

    public bool IsOpen { get; private set; }

    /// <summary>When it was opened: the manager shows the earliest open popup first.</summary>
    internal long OpenedAt { get; private set; }

    public void Open()
    {
        if (IsOpen) return;
        IsOpen = true;
        _pendingOpen = true;
        OpenedAt = ++_openCount;
        OnOpened();
    }

    public void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        OnClosed();
    }

    protected virtual void OnOpened() { }
    protected virtual void OnClosed() { }
    protected virtual void Update() { }
    protected abstract void DrawContent();

    internal void Tick() => Update();

    internal void Draw()
    {
        var id = $"{Localization.T(TitleKey)}###{GetType().FullName}";
        if (_pendingOpen)
        {
            ImGui.OpenPopup(id);
            _pendingOpen = false;
        }
        var viewport = ImGui.GetMainViewport();
        ImGui.SetNextWindowPos(viewport.GetCenter(), ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        ImGui.SetNextWindowSize(Size * Theme.Scale, ImGuiCond.Always);
        const ImGuiWindowFlags flags = ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoSavedSettings;
        var open = true;
        var shown = Closable ? ImGui.BeginPopupModal(id, ref open, flags) : ImGui.BeginPopupModal(id, flags);
        if (shown)
        {
            DrawContent();
            if (!IsOpen) ImGui.CloseCurrentPopup();
            ImGui.EndPopup();
        }
        if (!shown || !open) Close();
    }
}

/// <summary>The registered popups: each is updated every frame, and the earliest open one is shown.</summary>
public static class PopupManager
{
    private static readonly List<Popup> Popups = new();

    public static void Register(Popup popup)
    {
        if (!Popups.Contains(popup)) Popups.Add(popup);
    }

    public static T? Get<T>() where T : Popup => Popups.OfType<T>().FirstOrDefault();

    public static void Open<T>() where T : Popup => Get<T>()?.Open();

    /// <summary>Closes every open popup: once the window has closed, none can be answered.</summary>
    public static void CloseAll()
    {
        foreach (var popup in Popups.ToArray()) popup.Close();
    }

    /// <summary>Whether any registered popup is open.</summary>
    public static bool AnyOpen => Popups.Any(p => p.IsOpen);

    public static void Draw()
    {
        foreach (var popup in Popups.ToArray()) popup.Tick();
        Popups.Where(p => p.IsOpen).MinBy(p => p.OpenedAt)?.Draw();
    }
}

/// <summary>A message with an OK button; messages shown while one is up wait their turn.</summary>
public sealed class NoticePopup : Popup
{
    private readonly Queue<string> _messages = new();

    protected override string TitleKey => "notice.title";
    protected override Vector2 Size => new(460, 0);

    public static void Show(string text)
    {
        var popup = PopupManager.Get<NoticePopup>();
        if (popup == null) PopupManager.Register(popup = new NoticePopup());
        popup._messages.Enqueue(text);
        popup.Open();
    }

    protected override void DrawContent()
    {
        ImGui.PushTextWrapPos(ImGui.GetContentRegionAvail().X);
        ImGui.TextUnformatted(_messages.Count > 0 ? _messages.Peek() : "");
        ImGui.PopTextWrapPos();
        ImGui.Spacing();
        if (!ImGui.Button(Localization.T("common.ok"), new Vector2(120, 0) * Theme.Scale)) return;
        if (_messages.Count > 0) _messages.Dequeue();
        if (_messages.Count == 0) Close();
    }
}
