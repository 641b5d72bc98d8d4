/*
 * Shows a modal ImGui dialog for choosing the folder that holds memory card saves, or for going
 * back to the default location. Show and ShowForSetup both load the configured SavePath into the
 * path buffer; they differ only in _setup. In setup mode, a successful Confirm or Use Default
 * closes the popup. Otherwise the popup stays open with a notice that the change applies from the
 * next launch. Draw opens the popup one frame after Show, renders it, and hands button clicks to
 * TryConfirm, UseDefault or Dismiss.
 */
using System.Numerics;
using System.Text;
using ImGuiNET;
using NativeFileDialogSharp;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Storage;

namespace ZalriVel.Runtime.Host.Window;

// Lets the user override where memory card saves are kept with a folder of their own
// picking, or go back to the default per-user location.
internal sealed class SavePickerPopup : IPanel
{
    private const string PopupId = "##SavePicker";
    private const int BufSize = 1024;

    public string Name => "Save Location";
    public bool IsOpen { get; set; }

    private byte[] _pathBuf = new byte[BufSize];
    private string _error = "";
    private string _notice = "";
    /// <summary>
    /// Set by Show so that OpenPopup is called inside the next Draw.
    /// </summary>
    private bool _pendingOpen;

    // When false the picker is the standard "change save location" dialog; when true, it is
    // part of the setup flow, where confirming closes the popup right away.
    private bool _setup;

    public void Show() => Show(false);

    public void ShowForSetup() => Show(true);

    private void Show(bool setup)
    {
        // SetPathBuf keeps at most 1023 bytes so the buffer always ends in a zero byte.
        SetPathBuf(ConfigManager.Game.SavePath ?? "");
        _error = "";
        _notice = "";
        _setup = setup;
        _pendingOpen = true;
        IsOpen = true;
    }

    public void Draw()
    {
        if (!IsOpen)
        {
            return;
        }

        if (_pendingOpen)
        {
            ImGui.OpenPopup(PopupId);
            _pendingOpen = false;
        }

        var viewport = ImGui.GetMainViewport();
        ImGui.SetNextWindowPos(viewport.GetCenter(), ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));
        ImGui.SetNextWindowSize(new Vector2(560, 0), ImGuiCond.Appearing);

        var open = true;
        if (!ImGui.BeginPopupModal(PopupId, ref open, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoSavedSettings))
        {
            if (!open)
            {
                IsOpen = false;
            }
            return;
        }

        ImGui.TextUnformatted("Save Location");
        ImGui.Separator();
        ImGui.Spacing();

        ImGui.TextWrapped("Where your memory cards are kept. Leave this empty to use the default location for your account, which works no matter where the game is started from.");
        ImGui.Spacing();
        // This shows the folder UserData.Dir reports, not the text in the field below.
        ImGuiUtils.TextDisabled($"Currently: {UserData.Dir}");
        ImGui.Spacing();

        const float browseWidth = 80f;
        var style = ImGui.GetStyle();
        var itemSpacingX = style.ItemSpacing.X;

        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X - browseWidth - itemSpacingX);
        ImGui.InputText("##savepath", _pathBuf, BufSize);
        ImGui.SameLine();
        if (ImGui.Button("Browse...", new Vector2(browseWidth, 0)))
        {
            OpenBrowser();
        }

        // The notice is cleared only by Show, so it can remain next to an error from a later
        // failed confirm.
        if (_notice.Length > 0)
        {
            ImGui.Spacing();
            ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1f, 0.85f, 0.3f, 1f));
            ImGui.TextWrapped(_notice);
            ImGui.PopStyleColor();
        }
        if (_error.Length > 0)
        {
            ImGui.Spacing();
            ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1f, 0.3f, 0.3f, 1f));
            ImGui.TextWrapped(_error);
            ImGui.PopStyleColor();
        }

        ImGui.Spacing();
        ImGui.Separator();
        ImGui.Spacing();

        const float buttonWidth = 110f;
        const float buttonHeight = 0f;
        var buttonsTotal = (buttonWidth * 3) + (itemSpacingX * 2);
        ImGui.SetCursorPosX((ImGui.GetContentRegionAvail().X - buttonsTotal) * 0.5f + style.WindowPadding.X);

        if (ImGui.Button("Confirm", new Vector2(buttonWidth, buttonHeight)))
        {
            TryConfirm();
        }
        ImGui.SameLine();
        if (ImGui.Button("Use Default", new Vector2(buttonWidth, buttonHeight)))
        {
            UseDefault();
        }
        ImGui.SameLine();
        if (ImGui.Button("Cancel", new Vector2(buttonWidth, buttonHeight)))
        {
            Dismiss();
        }
        ImGui.Spacing();
        ImGui.EndPopup();
    }

    private void OpenBrowser()
    {
        try
        {
            var raw = Encoding.UTF8.GetString(_pathBuf, 0, Array.IndexOf(_pathBuf, (byte)0)).Trim();
            // Falls back to UserData.Dir when the field is empty or names no existing folder.
            var defaultDir = raw.Length > 0 && Directory.Exists(raw)
                ? Path.GetFullPath(raw)
                : UserData.Dir;
            var result = Dialog.FolderPicker(defaultDir);
            if (result.IsOk && !string.IsNullOrWhiteSpace(result.Path))
            {
                SetPathBuf(result.Path);
            }
            else if (result.IsError)
            {
                _error = "Dialog error: " + result.ErrorMessage;
            }
        }
        catch (Exception ex)
        {
            _error = "Failed to open the native picker: " + ex.Message;
        }
    }

    private void SetPathBuf(string path)
    {
        _pathBuf = new byte[BufSize];
        var bytes = Encoding.UTF8.GetBytes(path);
        Array.Copy(bytes, _pathBuf, Math.Min(bytes.Length, BufSize - 1));
        // Unlike the BIOS picker, this leaves _notice alone. UseDefault sets its notice after
        // calling it either way.
        _error = "";
    }

    private void TryConfirm()
    {
        var raw = Encoding.UTF8.GetString(_pathBuf, 0, Array.IndexOf(_pathBuf, (byte)0)).Trim();
        // An empty or whitespace-only field, after trimming, does the same as Use Default.
        if (raw.Length == 0)
        {
            UseDefault();
            return;
        }

        try
        {
            // CreateDirectory also makes missing parent folders and succeeds if the folder exists.
            // Writing and deleting the probe file checks write access. Any exception blocks saving
            // and shows its message.
            Directory.CreateDirectory(raw);
            var probe = Path.Combine(raw, ".zalrivel-write-test");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            _error = "Cannot write to this folder: " + ex.Message;
            return;
        }

        // GetFullPath resolves a relative entry against the working folder at the moment of
        // confirming. For example, "saves" becomes an absolute path there, so later starts from
        // elsewhere use the same place.
        ConfigManager.Game.SavePath = Path.GetFullPath(raw);
        ConfigManager.SaveGame();
        _error = "";
        // In setup mode the popup closes; otherwise it stays open to show the notice below.
        if (_setup)
        {
            Dismiss();
            return;
        }

        _notice = "Saved. This takes effect the next time you start the game -- your current memory cards stay where they are for the rest of this session. Existing cards are not moved; copy carda.sav and cardb.sav across yourself if you want them.";
    }

    private void UseDefault()
    {
        // An empty SavePath selects the default location. SetPathBuf("") then empties the field
        // and clears any error.
        ConfigManager.Game.SavePath = "";
        ConfigManager.SaveGame();
        SetPathBuf("");
        if (_setup)
        {
            Dismiss();
            return;
        }
        _notice = "Using the default location from the next launch.";
    }

    private void Dismiss()
    {
        IsOpen = false;
        ImGui.CloseCurrentPopup();
    }
}
