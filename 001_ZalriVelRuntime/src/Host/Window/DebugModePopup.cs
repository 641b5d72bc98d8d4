/*
 * Asks the user to confirm before debug mode is turned on: the body text wraps at the popup width
 * and two centred buttons follow, of which only Confirm sets DebugMode.Enabled and logs it, while
 * both close the popup.
 */
using ImGuiNET;
using System.Numerics;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>Confirmation before enabling the debug menu.</summary>
public sealed class DebugModePopup : Popup
{
    protected override string TitleKey => "debug.confirm.title";
    protected override Vector2 Size { get; } = new(480, 0);

    protected override void DrawContent()
    {
        ImGui.PushTextWrapPos(ImGui.GetContentRegionAvail().X);
        ImGui.TextUnformatted(Localization.T("debug.confirm.body"));
        ImGui.PopTextWrapPos();
        ImGui.Spacing();

        const float buttonWidth = 140;
        float spacing = ImGui.GetStyle().ItemSpacing.X;
        // Centres the pair: both 140 px buttons and the gap between them come off the available
        // width, and half of what remains is added to the cursor.
        ImGui.SetCursorPosX((ImGui.GetContentRegionAvail().X - buttonWidth * 2 - spacing) * 0.5f + ImGui.GetCursorPosX());
        if (ImGui.Button(Localization.T("common.confirm"), new Vector2(buttonWidth, 0)))
        {
            DebugMode.Enabled = true;
            Console.WriteLine("[debug] debug mode enabled by the user");
            Close();
        }
        ImGui.SameLine();
        if (ImGui.Button(Localization.T("common.cancel"), new Vector2(buttonWidth, 0)))
            Close();
    }
}
