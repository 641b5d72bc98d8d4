/*
 * Tracks mouse activity each frame to decide when to hide an idle cursor and when to show an
 * auto-hiding menu bar. Update should run once per frame before CursorHidden or BarVisible is
 * read. It records the last time the mouse moved, scrolled or had a button held, then derives
 * cursor hiding and the private bar-shown flag. BarVisible combines that flag with the two menu
 * bar options.
 */
using ImGuiNET;
using ZalriVel.Runtime.Config;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>Hides an idle mouse cursor and the auto-hiding menu bar.</summary>
internal static class Autohide
{
    private const double CursorIdleMs = 5000;
    private const float RevealPixels = 2;

    /// <summary>Whether the host should stop drawing the mouse cursor.</summary>
    public static bool CursorHidden { get; private set; }

    /// <summary>
    /// True only when the bar auto-hides and is not hidden entirely, so it overlays content instead
    /// of taking fixed space.
    /// </summary>
    public static bool BarOverlay =>
        (bool)InterfaceOptions.AutoHideMenuBar && !(bool)InterfaceOptions.HideMenuBar;

    /// <summary>Whether the menu bar should be drawn this frame.</summary>
    public static bool BarVisible =>
        !(bool)InterfaceOptions.HideMenuBar && (!(bool)InterfaceOptions.AutoHideMenuBar || _barShown);

    public static void Update()
    {
        ImGuiIOPtr io = ImGui.GetIO();
        var now = FrameClock.Now;
        if (io.MouseDelta != System.Numerics.Vector2.Zero || io.MouseWheel != 0
            || io.MouseWheelH != 0 || io.MouseDown[0] || io.MouseDown[1] || io.MouseDown[2])
            _lastActivity = now;

        bool popupOpen = ImGui.IsPopupOpen("", ImGuiPopupFlags.AnyPopup);
        // The cursor stays visible while a popup is open or an item is active, even after the idle
        // threshold has passed.
        CursorHidden = now - _lastActivity > CursorIdleMs && !popupOpen && !ImGui.IsAnyItemActive();

        if (!BarOverlay)
        {
            _barShown = false;
            return;
        }

        bool hovered = ImGui.IsMousePosValid();
        float localY = io.MousePos.Y - ImGui.GetMainViewport().Pos.Y;
        // An idle, hidden cursor also hides the bar, so a mouse left resting at the top edge does
        // not keep it open.
        if (CursorHidden)
        {
            _barShown = false;
            return;
        }
        // The reveal strip scales with the theme: at scale 1.5 it is 2 × 1.5 = 3 pixels from the
        // viewport top.
        if (hovered && localY <= RevealPixels * Theme.Scale)
        {
            _barShown = true;
            return;
        }
        // Once shown, the bar stays until the pointer leaves the window or drops below one frame
        // height, and it never closes while a popup is open.
        if (_barShown && !popupOpen && (!hovered || localY > ImGui.GetFrameHeight()))
            _barShown = false;
    }

    private static double _lastActivity;
    private static bool _barShown;
}
