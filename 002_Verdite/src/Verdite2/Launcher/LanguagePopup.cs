using System;
using System.IO;
using System.Numerics;
using System.Text;
using ImGuiNET;
using NativeFileDialogNET;
using ZalriVel.Runtime;
using ZalriVel.Runtime.Cdrom;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Host.Window;

namespace Verdite2.Launcher;

/// <summary>
/// Asked once, before the first boot. Three languages: English, the
/// retranslation and 日本語.
///
/// English and the retranslation need nothing else. The 日本語 version needs
/// the player's own disc image, which is asked for on a second screen.
///
/// Two screens, because the dump is only asked for on the one branch that needs
/// it.
/// </summary>
internal sealed class LanguagePopup : Popup
{
    private const int PrimaryVolumeSector = 16;
    private const int VolumeIdAt = 40;
    private const int VolumeIdBytes = 32;
    private const int SectorBytes = 2048;
    private const float BrowseWidth = 90f;
    private const float ButtonWidth = 120f;

    private enum Choice
    {
        English,
        Retranslation,
        Japanese
    }

    private Choice _choice = Choice.English;
    private bool _onDiscPage;
    private string _path = "";
    private string _error = "";

    protected override string TitleKey => _onDiscPage
        ? "verdite2.jpdisc.title"
        : "verdite2.language.title";

    protected override Vector2 Size => new(540f, 0f);
    /// <summary>
    /// Not closable, since the question must be answered before the first boot.
    /// </summary>
    protected override bool Closable => false;

    protected override void DrawContent()
    {
        if (_onDiscPage)
        {
            DrawDiscPage();
            return;
        }

        DrawQuestion();
    }

    // ------------------------------------------------------------- question

    private void DrawQuestion()
    {
        if (ImGui.RadioButton(Localization.T("verdite2.language.english"),
                _choice == Choice.English))
        {
            _choice = Choice.English;
        }

        if (ImGui.RadioButton(Localization.T("verdite2.language.retranslation"),
                _choice == Choice.Retranslation))
        {
            _choice = Choice.Retranslation;
        }

        if (ImGui.RadioButton(Localization.T("verdite2.language.both"),
                _choice == Choice.Japanese))
        {
            _choice = Choice.Japanese;
        }

        ImGui.Spacing();
        ImGui.TextWrapped(Localization.T("verdite2.language.note"));

        Rule();

        const float width = ButtonWidth;
        ImGui.SetCursorPosX(ImGui.GetCursorPosX()
                            + (ImGui.GetContentRegionAvail().X - width) * 0.5f);
        if (!ImGui.Button(Localization.T("verdite2.language.next"), new Vector2(width, 0f)))
        {
            return;
        }

        if (_choice == Choice.Japanese)
        {
            // Nothing is saved yet; the choice is only kept once Confirm accepts a disc, and Back
            // returns here with the radio choice still set.
            _onDiscPage = true;
            return;
        }

        // English and the retranslation need nothing else, so the popup closes
        // here. Keep() saves the choice.
        Keep(_choice == Choice.Retranslation ? "retranslation" : null, null);
    }

    // --------------------------------------------------------------- dump

    private void DrawDiscPage()
    {
        ImGui.TextWrapped(Localization.T("verdite2.jpdisc.description"));
        ImGui.Spacing();

        float gap = ImGui.GetStyle().ItemSpacing.X;
        // Leaves exactly BrowseWidth plus one item gap, so the browse button fits on the same
        // line.
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X - BrowseWidth - gap);
        ImGui.InputText("##jp-disc-path", ref _path, 1024);

        ImGui.SameLine();
        if (ImGui.Button(Localization.T("common.browse"), new Vector2(BrowseWidth, 0f)))
        {
            Browse();
        }

        if (_error.Length > 0)
        {
            ImGui.Spacing();
            ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1f, 0.38f, 0.38f, 1f));
            ImGui.TextWrapped(_error);
            ImGui.PopStyleColor();
        }

        Rule();

        float row = ImGui.GetContentRegionAvail().X;
        // Two buttons plus the gap between them; half of the leftover row width centres the pair.
        float width = ButtonWidth * 2 + gap;
        ImGui.SetCursorPosX(ImGui.GetCursorPosX() + (row - width) * 0.5f);

        if (ImGui.Button(Localization.T("verdite2.language.back"), new Vector2(ButtonWidth, 0f)))
        {
            _onDiscPage = false;
            // Cleared so a failure from the disc page does not show again when the player comes
            // back to it.
            _error = "";
        }

        ImGui.SameLine();
        if (ImGui.Button(Localization.T("common.confirm"), new Vector2(ButtonWidth, 0f)))
        {
            Confirm();
        }
    }

    private static void Rule()
    {
        ImGui.Spacing();
        ImGui.Separator();
        ImGui.Spacing();
    }

    private void Browse()
    {
        try
        {
            using var dialog = new NativeFileDialog()
                .SelectFile()
                .AddFilter(Localization.T("disc.filter"), "cue,chd");

            // The folder of whatever is already typed.
            if (dialog.Open(out string? found, FolderOf(_path), null)
                != DialogResult.Okay)
            {
                return;
            }

            // An Okay result with an empty path is ignored, keeping the typed path and any error.
            if (string.IsNullOrWhiteSpace(found))
            {
                return;
            }

            _path = found;
            _error = "";
        }
        catch (Exception exception)
        {
            // Dialog failures are shown on the page instead of ending the popup.
            _error = Localization.T("disc.error.dialog", exception.Message);
        }
    }

    private static string? FolderOf(string path)
    {
        // Only an existing file gives a starting folder; anything else lets the dialog pick its
        // own default.
        if (!File.Exists(path))
        {
            return null;
        }

        return Path.GetDirectoryName(Path.GetFullPath(path));
    }

    /// <summary>
    /// Checks the typed dump and, when it is an accepted Japanese disc, keeps it.
    /// </summary>
    private void Confirm()
    {
        // Trimmed, because a path pasted with surrounding spaces would otherwise fail File.Exists.
        string typed = _path.Trim();
        string? problem = Problem(typed);
        if (problem is not null)
        {
            _error = Localization.T(problem);
            return;
        }

        // The full path is stored rather than the typed one, so a relative path still resolves on
        // later launches from another working directory.
        Keep("ja", Path.GetFullPath(typed));
    }

    private static string? Problem(string path)
    {
        if (!File.Exists(path))
        {
            return "disc.error.not_found";
        }

        try
        {
            using var image = DiscImage.Open(path);
            // Both a wrong volume id and an image that fails to open or read return a key, so
            // Confirm shows an error and never keeps the disc.
            return JapaneseVolumeIds.Contains(VolumeId(image)) ? null : "verdite2.jpdisc.wrong";
        }
        catch (Exception exception)
        {
            System.Console.WriteLine(
                "[Verdite2] language: cannot read " + path + ": " + exception.Message);
            return "verdite2.jpdisc.unreadable";
        }
    }

    /// <remarks>
    /// The volume ids of the Japanese discs that are accepted. Any other
    /// image is refused.
    /// </remarks>
    private static readonly string[] JapaneseVolumeIds = ["SLPS-00069", "SLPS-91003"];

    /// <summary>
    /// Volume id of the PlayStation image, lightly read.
    /// </summary>
    private static string VolumeId(IDiscImage image)
    {
        // Sector 16 holds the ISO 9660 primary volume descriptor; only its first 2048 data bytes
        // are read, whatever the raw sector size of the image.
        byte[] sector = image.ReadSectorData(PrimaryVolumeSector, SectorBytes);
        // Bytes 40 to 71 of that descriptor are the volume id, padded with spaces, so TrimEnd is
        // needed before the exact match against JapaneseVolumeIds.
        return Encoding.ASCII.GetString(sector, VolumeIdAt, VolumeIdBytes).TrimEnd();
    }

    /// <summary>
    /// Saves the choice, marks the question as asked and closes the popup.
    /// </summary>
    private void Keep(string? language, string? japaneseDisc)
    {
        var view = ConfigManager.View;
        // Set on every branch, so the popup is not shown again once any choice is kept.
        view.Values["verdite.language.asked"] = "1";

        if (language is null)
        {
            // English is stored as no key at all, so an earlier retranslation or ja choice is
            // cleared rather than left behind.
            view.Values.Remove("verdite.language");
        }
        else
        {
            view.Values["verdite.language"] = language;
        }

        if (japaneseDisc is not null)
        {
            // Into the configuration, so later launches find the same disc.
            // Left untouched when null, keeping what is there.
            view.Values["verdite.language.jpdisc"] = japaneseDisc;
        }

        // Saved before Close, so the choice reaches disk even if the window closes right after.
        Runtime.SaveView();
        System.Console.WriteLine("[Verdite2] language: " + (language ?? "en"));
        Close();
    }
}
