using System.Numerics;
using ImGuiNET;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>Asks before something that can't be undone: a question, what follows, and a button
/// that does it.</summary>
public sealed class ConfirmPopup : Popup
{
    private string _title = "", _body = "", _confirm = "";
    private Action? _action;

    // Text that is no string key shows as itself.
    protected override string TitleKey => _title;

    public static void Ask(string title, string body, string confirm, Action action)
    {
        var popup = PopupManager.Get<ConfirmPopup>();
        if (popup == null) PopupManager.Register(popup = new ConfirmPopup());
        (popup._title, popup._body, popup._confirm, popup._action) = (title, body, confirm, action);
        popup.Open();
    }

    protected override void DrawContent()
    {
        ImGui.PushTextWrapPos(ImGui.GetContentRegionAvail().X);
        ImGui.TextUnformatted(_body);
        ImGui.PopTextWrapPos();
        ImGui.Spacing();
        if (ImGuiUtils.Danger(_confirm, true, false, new Vector2(120, 0) * Theme.Scale))
        {
            Close();
            _action?.Invoke();
        }
        ImGui.SameLine();
        if (ImGui.Button(Localization.T("common.cancel"), new Vector2(120, 0) * Theme.Scale)) Close();
    }
}
