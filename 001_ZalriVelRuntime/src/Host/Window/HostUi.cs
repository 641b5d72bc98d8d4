/*
 * Runs the host's ImGui interface. Load registers the popups and panels once; then each frame
 * BeginFrame starts ImGui, and Draw lays out the menu bar, the open panels, the earliest open
 * popup, the mod-loading overlay and the crash window before rendering. Mod-loading progress and
 * crashes come in through outside calls and are kept in fields that the draw methods read.
 */
using System.Numerics;
using ImGuiNET;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>The host's ImGui interface: the menu bar, the open panels and the popups.</summary>
public sealed partial class HostUi : IUserInterface
{
    private Exception? _crash;
    /// <summary>
    /// A total of -1 means no loading is under way and hides the overlay; BeginModLoading and
    /// EndModLoading switch between the two states.
    /// </summary>
    private int _modTotal = -1, _modCurrent;
    private string _modName = "";

    /// <summary>
    /// Startup waits while any popup, the disc picker included, is still open.
    /// </summary>
    public bool BlocksStartup => PopupManager.AnyOpen || PickingDisc;
    /// <summary>
    /// Exit waits while the crash window is up; dismissing it clears the field and lets exit go on.
    /// </summary>
    public bool BlocksExit => _crash != null;

    public void Load(HostContext host)
    {
        ImGui.StyleColorsDark();
        PopupManager.Register(new NoticePopup());
        // PanelManager.Register reopens a panel when the view settings saved it as open.
        PanelManager.Register(new BiosPickerPopup());
        PanelManager.Register(new SavePickerPopup());
        PopupManager.Register(new ControlsPopup());
        PopupManager.Register(new SettingsPopup());
        PanelManager.Register(new AssetPackEditor());
        PopupManager.Register(new NewPackPopup());
        PopupManager.Register(new ConfirmPopup());
        PanelManager.Register(new InterpDebugPanel());
        PopupManager.Register(new DebugModePopup());
    }

    public void BeginFrame(double delta)
    {
        // Cleared before the menu bar is drawn, so it stays true only on frames where an open menu
        // sets it again.
        MenuRegistry.OpenThisFrame = false;
        HostWindow.NewFrame(delta);
    }

    public void Draw()
    {
        // Autohide updates first, since the cursor and the menu bar follow what it decides for
        // this frame.
        Autohide.Update();
        HostWindow.SetCursorHidden(Autohide.CursorHidden);
        if (Autohide.BarVisible) DrawMenuBar();
        PanelManager.Draw();
        PopupManager.Draw();
        DrawModLoading();
        DrawCrash();
        ToolUi.Pump();
        // Render comes last, after every window of the frame has been submitted.
        HostWindow.Render();
    }

    public void EndFrame() { }

    public void Close() { }

    public void ShowNotice(string message) => NoticePopup.Show(message);

    public void ReportCrash(Exception error)
    {
        Console.WriteLine("[Host] crash: " + error);
        // A later crash replaces an earlier one, so only the latest is shown.
        _crash = error;
    }

    public void BeginModLoading(int total) => (_modTotal, _modCurrent, _modName) = (total, 0, "");

    public void UpdateModLoading(int current, string name) => (_modCurrent, _modName) = (current, name);

    public void EndModLoading() => _modTotal = -1;

    private void DrawMenuBar()
    {
        // Translucent while it overlays the picture.
        if (Autohide.BarOverlay) ImGui.PushStyleVar(ImGuiStyleVar.Alpha, 0.9f);
        if (ImGui.BeginMainMenuBar())
        {
            if (ImGui.BeginMenu(Localization.T("menu.file")))
            {
                MenuRegistry.OpenThisFrame = true;
                if (ImGui.MenuItem(Localization.T("menu.file.save_folder"))) PanelManager.Get<SavePickerPopup>()?.Show();
                if (Setup != null && ImGui.MenuItem(Localization.T("menu.file.setup"))) Setup();
                ImGui.EndMenu();
            }
            if (ImGui.BeginMenu(Localization.T("menu.mods")))
            {
                MenuRegistry.OpenThisFrame = true;
                // The null-forgiving lookup relies on the panel being registered in Load.
                if (ImGui.MenuItem(Localization.T("menu.mods.asset_packs"))) PanelManager.Get<AssetPackEditor>()!.IsOpen = true;
                ImGui.EndMenu();
            }
            if (ImGui.BeginMenu(Localization.T("menu.debug")))
            {
                MenuRegistry.OpenThisFrame = true;
                if (ImGui.MenuItem(Localization.T("menu.debug.interp"))) PanelManager.Get<InterpDebugPanel>()!.IsOpen = true;
                LevelSelectMenu.Draw();
                ImGui.EndMenu();
            }
            if (ImGui.BeginMenu(Localization.T("menu.help")))
            {
                MenuRegistry.OpenThisFrame = true;
                if (ImGui.MenuItem(Localization.T("help.controls"))) PopupManager.Open<ControlsPopup>();
                ImGui.EndMenu();
            }
            ImGui.EndMainMenuBar();
        }
        // Popped under the same condition as the push, which keeps ImGui's style stack balanced.
        if (Autohide.BarOverlay) ImGui.PopStyleVar();
    }

    private void DrawModLoading()
    {
        if (_modTotal < 0) return;
        var viewport = ImGui.GetMainViewport();
        ImGui.SetNextWindowPos(viewport.GetCenter(), ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        ImGui.SetNextWindowSize(new Vector2(420, 0) * Theme.Scale);
        ImGui.Begin("###mods", ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoInputs);
        ImGui.TextUnformatted(Localization.T("mods.loading", _modCurrent, _modTotal));
        // A total of zero shows a full bar instead of dividing by zero, and 3 of 12 fills a
        // quarter. The mod's name is the bar's overlay text.
        ImGui.ProgressBar(_modTotal == 0 ? 1f : (float)_modCurrent / _modTotal, new Vector2(-1, 0), _modName);
        ImGui.End();
    }

    private void DrawCrash()
    {
        if (_crash == null) return;
        var viewport = ImGui.GetMainViewport();
        ImGui.SetNextWindowPos(viewport.GetCenter(), ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        ImGui.SetNextWindowSize(new Vector2(640, 360) * Theme.Scale);
        // The part after ### fixes the window id, so a different translation keeps the same
        // window.
        ImGui.Begin(Localization.T("crash.title") + "###crash", ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings);
        ImGui.TextWrapped(_crash.Message);
        // The negative height leaves room for one button row below the scrolling trace.
        ImGui.BeginChild("trace", new Vector2(0, -ImGui.GetFrameHeightWithSpacing()));
        ImGui.TextUnformatted(_crash.ToString());
        ImGui.EndChild();
        if (ImGui.Button(Localization.T("crash.dismiss"))) _crash = null;
        ImGui.End();
    }
}
