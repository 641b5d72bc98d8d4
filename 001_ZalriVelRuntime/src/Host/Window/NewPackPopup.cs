/*
 * Asks for a name, then creates an asset pack and opens it in the asset pack editor. Each time the
 * popup opens, the name and error are reset. When creation throws an IO error, the popup stays
 * open and shows the message under the name.
 */
using System.Numerics;
using ImGuiNET;
using ZalriVel.Runtime.Assets;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>Names a new asset pack, makes its folder and manifest, and opens it in the editor.</summary>
public sealed class NewPackPopup : Popup
{
    private string _name = "", _error = "";

    protected override string TitleKey => "packs.new.title";

    protected override void OnOpened() => (_name, _error) = ("", "");

    protected override void DrawContent()
    {
        ImGui.SetNextItemWidth(-1);
        bool enter = ImGui.InputTextWithHint("##name", Localization.T("packs.new.name"), ref _name, 128, ImGuiInputTextFlags.EnterReturnsTrue);
        if (_error.Length > 0) ImGuiUtils.TextWrappedColored(ImGuiUtils.Red, _error);
        ImGui.Spacing();
        bool named = _name.Trim().Length > 0;
        using (ImGuiUtils.Disabled(!named))
            if ((ImGui.Button(Localization.T("packs.new.create"), new Vector2(120, 0) * Theme.Scale) || enter) && named) Create(_name);
        ImGui.SameLine();
        if (ImGui.Button(Localization.T("common.cancel"), new Vector2(120, 0) * Theme.Scale)) Close();
    }

    internal void Create(string name)
    {
        try
        {
            AssetPackEditor.Edit(PackAuthoring.Create(name).Id);
            // Closes only after the pack has been made and handed to the editor; exceptions other
            // than IOException are not caught here.
            Close();
        }
        catch (IOException e) { _error = e.Message; }
    }
}
