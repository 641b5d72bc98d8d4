/*
 * Draws a four-column ImGui table of the controls: the action, the console button, the key
 * currently bound to it and the controller names. Under the table it places a centred button that
 * closes this popup and opens the settings popup. The key column is read from the game config each
 * time the table is drawn, so it follows the current bindings.
 */
using ImGuiNET;
using ZalriVel.Runtime.Config;
using System.Numerics;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>Lists the current bindings instead of leaving them referred to as having
/// been changed in the config file.</summary>
public sealed class ControlsPopup : Popup
{
    // Console button, text key of its action, DualShock 4 name, Xbox name, in the order a new
    // player meets them.
    static readonly (string Logical, string Key, string Keyboard, string Pad)[] Rows =
    {
        ("Cross", "help.controls.jump", "Cross", "A"),
        ("Circle", "help.controls.crouch", "Circle", "B"),
        ("Square", "help.controls.spin", "Square", "X"),
        ("Triangle", "help.controls.skip", "Triangle", "Y"),
        ("L1", "help.controls.crouch", "L1", "LB"),
        ("R1", "help.controls.crouch", "R1", "RB"),
        ("Start", "help.controls.pause", "Options", "Menu"),
        ("Select", "help.controls.inventory", "Touchpad / Share", "View"),
        ("Up", "help.controls.move", "D-pad / L-stick", "D-pad / L-stick"),
    };

    protected override string TitleKey => "help.controls";
    protected override Vector2 Size { get; } = new(620, 0);

    protected override void DrawContent()
    {
        const ImGuiTableFlags flags = ImGuiTableFlags.RowBg | ImGuiTableFlags.Borders
            | ImGuiTableFlags.SizingStretchProp;
        if (ImGui.BeginTable("##controls", 4, flags))
        {
            ImGui.TableSetupColumn(Localization.T("help.controls.action"));
            ImGui.TableSetupColumn("PS1");
            ImGui.TableSetupColumn(Localization.T("help.controls.keyboard"));
            ImGui.TableSetupColumn("DualShock 4 / Xbox");
            ImGui.TableHeadersRow();
            // The Up row covers every direction: its console column reads D-pad and its key column
            // shows the localized arrows text instead of looking up one binding.
            foreach (var (logical, key, keyboard, pad) in Rows)
            {
                ImGui.TableNextRow();
                ImGui.TableNextColumn(); ImGui.TextUnformatted(Localization.T(key));
                ImGui.TableNextColumn(); ImGui.TextUnformatted(logical == "Up" ? "D-pad" : logical);
                ImGui.TableNextColumn();
                ImGui.TextUnformatted(logical == "Up" ? Localization.T("help.controls.arrows") : KeyOf(logical));
                // Different names are joined, as in Cross  /  A; the Up row has the same text in
                // both, so it appears once.
                ImGui.TableNextColumn(); ImGui.TextUnformatted(keyboard == pad ? keyboard : keyboard + "  /  " + pad);
            }
            ImGui.EndTable();
        }
        ImGui.Spacing();
        ImGui.TextDisabled(Localization.T("help.controls.hotkeys"));
        ImGui.TextDisabled(Localization.T("help.controls.gamepad_note"));
        ImGui.Spacing();

        const float buttonWidth = 160;
        // Centres the button: with 600 px available and a 160 px button, the cursor moves 220 px
        // right of where it stands.
        ImGui.SetCursorPosX((ImGui.GetContentRegionAvail().X - buttonWidth) * 0.5f + ImGui.GetCursorPosX());
        if (ImGui.Button(Localization.T("help.controls.rebind"), new Vector2(buttonWidth, 0)))
        {
            Close();
            PopupManager.Open<SettingsPopup>();
        }
    }

    static string KeyOf(string button)
    {
        // Reflection finds the KeyBindings property named after the console button; a missing
        // property or an empty or non-string value shows as a dash.
        var value = typeof(KeyBindings).GetProperty(button)?.GetValue(ConfigManager.Game.Keys) as string;
        return string.IsNullOrEmpty(value) ? "-" : value;
    }
}
