/*
 * Draws the debug menu entries: without debug mode, one item that opens the confirmation popup;
 * with it, a level select submenu split by level group, and an item that turns debug mode off
 * again.
 */
using ImGuiNET;
using System.Linq;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>Debug menu entries: the level select once debug mode is enabled, otherwise an
/// entry that asks for confirmation to enable it.</summary>
public static class LevelSelectMenu
{
    public static void Draw()
    {
        if (!DebugMode.Enabled)
        {
            if (ImGui.MenuItem(Localization.T("menu.debug.enable")))
                PopupManager.Open<DebugModePopup>();
            return;
        }
        // EndMenu runs only after BeginMenu has returned true, and MenuRegistry.OpenThisFrame is
        // set while this submenu or a group is open.
        if (!ImGui.BeginMenu(Localization.T("menu.debug.level_select"))) return;
        MenuRegistry.OpenThisFrame = true;

        int current = DebugMode.CurrentLevel;
        ImGui.TextDisabled(string.Format(Localization.T("debug.current"), DebugMode.NameOf(current)));
        bool canRequest = DebugMode.CanRequest;
        if (!canRequest) ImGui.TextDisabled(Localization.T("debug.busy"));
        ImGui.Separator();

        foreach (var group in DebugMode.Levels.GroupBy(l => l.Group))
        {
            if (!ImGui.BeginMenu(Localization.T(group.Key))) continue;
            MenuRegistry.OpenThisFrame = true;
            foreach (var level in group)
                if (ImGui.MenuItem(level.Name, $"0x{level.Id:X2}", level.Id == current, canRequest && level.Id != current))
                    DebugMode.Request(level.Id);
            ImGui.EndMenu();
        }

        ImGui.Separator();
        if (ImGui.MenuItem(Localization.T("menu.debug.disable"))) DebugMode.Enabled = false;
        ImGui.EndMenu();
    }
}
