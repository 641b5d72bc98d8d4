using System.Numerics;
using ImGuiNET;
using NativeFileDialogNET;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>Asks for the game's disc image until one passes the disc check, then saves it as the disc path.</summary>
public sealed class DiscPickerPopup : Popup
{
    private const float BrowseWidth = 90f;

    protected override string TitleKey => "disc.title";
    protected override Vector2 Size => new(540, 0);
    // The boot cannot go on without a disc.
    protected override bool Closable => false;

    /// <summary>The typed path.</summary>
    internal string Typed = "";

    /// <summary>The reason the last path was refused.</summary>
    internal string Error { get; private set; } = "";

    /// <summary>Opens the picker (registering it when needed) with the reason a disc is asked for.</summary>
    public static void Show(string missing)
    {
        var popup = PopupManager.Get<DiscPickerPopup>();
        if (popup == null) PopupManager.Register(popup = new DiscPickerPopup());
        popup.Typed = Runtime.CdPath ?? "";
        popup.Error = missing;
        popup.Open();
    }

    protected override void DrawContent()
    {
        ImGui.TextWrapped(Localization.T("disc.description"));
        ImGui.Spacing();
        var gap = ImGui.GetStyle().ItemSpacing.X;
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X - BrowseWidth * Theme.Scale - gap);
        ImGui.InputText("##disc-path", ref Typed, 1024);
        ImGui.SameLine();
        if (ImGui.Button(Localization.T("common.browse"), new Vector2(BrowseWidth, 0) * Theme.Scale)) Browse();
        if (Error.Length > 0)
        {
            ImGui.Spacing();
            ImGuiUtils.TextWrappedColored(new Vector4(1f, 0.38f, 0.38f, 1f), Error);
        }
        ImGui.Spacing();
        ImGui.Separator();
        ImGui.Spacing();
        if (ImGui.Button(Localization.T("common.confirm"), new Vector2(120, 0) * Theme.Scale)) Confirm();
    }

    private void Browse()
    {
        try
        {
            using var dialog = new NativeFileDialog().SelectFile().AddFilter(Localization.T("disc.filter"), "cue,chd");
            var start = File.Exists(Typed) ? Path.GetDirectoryName(Path.GetFullPath(Typed)) : null;
            if (dialog.Open(out var found, start, null) == DialogResult.Okay && !string.IsNullOrWhiteSpace(found))
                (Typed, Error) = (found, "");
        }
        catch (Exception e)
        {
            Error = Localization.T("disc.error.dialog", e.Message);
        }
    }

    /// <summary>Checks the typed path: a good disc is saved and the boot goes on, else the reason shows.</summary>
    internal void Confirm()
    {
        var path = Typed.Trim();
        Error = Runtime.ValidateDisc(path) ?? "";
        if (Error.Length > 0) return;
        Runtime.CdPath = Path.GetFullPath(path);
        Console.WriteLine("[disc] disc set: " + Runtime.CdPath);
        Close();
    }
}
