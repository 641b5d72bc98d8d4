/*
 * Shows a modal ImGui dialog where the user types or browses to a BIOS file, then either confirms
 * it, skips it, or cancels. Show loads the configured path into a fixed UTF-8 buffer and sets a
 * pending flag. Draw runs every frame: it opens the popup on the next frame, renders the path
 * field and buttons, and hands clicks to TryConfirm, Skip or Dismiss. Confirm and Skip write
 * BiosPath to the game config and save it; Cancel and the title-bar close button change nothing.
 */
using System.Numerics;
using System.Text;
using ImGuiNET;
using NativeFileDialogSharp;
using ZalriVel.Runtime.Config;

namespace ZalriVel.Runtime.Host.Window;

// Lets the user supply a real PS1 BIOS dump, or skip it and run without one.
internal sealed class BiosPickerPopup : IPanel
{
    private const string PopupId = "##BiosPicker";
    /// <summary>
    /// The 1024 bytes include the terminating zero, so at most 1023 bytes of UTF-8 path are kept; a
    /// longer path is cut at that byte count.
    /// </summary>
    private const int BufSize = 1024;

    // A real PS1 BIOS is exactly 512 KB. Used for a non-blocking sanity check only, so a
    // file of another size is still accepted.
    private const int RealBiosSize = 512 * 1024;

    public string Name => "BIOS Setup";
    public bool IsOpen { get; set; }

    /// <summary>
    /// This is a byte array because ImGui.InputText edits it in place. Show and SetPathBuf replace
    /// it with a fresh zeroed array rather than clearing it.
    /// </summary>
    private byte[] _pathBuf = new byte[BufSize];
    private string _error = "";
    /// <summary>
    /// Besides being displayed, the current warning text is the state of the two-click confirm in
    /// TryConfirm.
    /// </summary>
    private string _warning = "";

    // OpenPopup must only be called while building an ImGui frame (inside Draw), not when
    // the panel is opened.
    private bool _pendingOpen;

    public void Show()
    {
        var existing = ConfigManager.Game.BiosPath ?? "";
        _pathBuf = new byte[BufSize];
        var bytes = Encoding.UTF8.GetBytes(existing);
        // Copying at most BufSize-1 bytes keeps the last byte zero, so Array.IndexOf in the
        // readers always finds a terminator.
        Array.Copy(bytes, _pathBuf, Math.Min(bytes.Length, BufSize - 1));
        _error = "";
        _warning = "";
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
            // Clearing the flag makes OpenPopup run once per Show instead of on every frame.
            _pendingOpen = false;
        }

        var viewport = ImGui.GetMainViewport();
        // The 0.5,0.5 pivot puts the window's centre on the viewport centre. A height of 0 lets
        // ImGui fit the height to the contents. Appearing applies both only when the popup first
        // shows.
        ImGui.SetNextWindowPos(viewport.GetCenter(), ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));
        ImGui.SetNextWindowSize(new Vector2(520, 0), ImGuiCond.Appearing);

        var open = true;
        // This returns false while the popup is not yet open or after the title-bar close was
        // clicked; only the latter sets open to false. EndPopup may only be called when it
        // returned true.
        if (!ImGui.BeginPopupModal(PopupId, ref open, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoSavedSettings))
        {
            if (!open)
            {
                IsOpen = false;
            }
            return;
        }

        ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1f, 0.85f, 0.3f, 1f));
        ImGui.TextUnformatted("No BIOS ROM configured");
        ImGui.PopStyleColor();
        ImGui.Separator();
        ImGui.Spacing();

        ImGui.TextWrapped("A real PS1 BIOS is optional -- some games work fine without one, but a few reach directly into BIOS-internal structures and behave more accurately with one present. You can skip this and play without it.");
        ImGui.Spacing();

        const float browseWidth = 80f;
        var style = ImGui.GetStyle();
        var itemSpacingX = style.ItemSpacing.X;

        // Leaves room for the Browse button on the same line; for example, 504 available minus 80
        // minus 8 spacing gives a 416-pixel field.
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X - browseWidth - itemSpacingX);
        ImGui.InputText("##biospath", _pathBuf, BufSize);
        ImGui.SameLine();
        if (ImGui.Button("Browse...", new Vector2(browseWidth, 0)))
        {
            OpenBrowser();
        }

        if (_warning.Length > 0)
        {
            ImGui.Spacing();
            ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1f, 0.75f, 0.2f, 1f));
            ImGui.TextWrapped(_warning);
            ImGui.PopStyleColor();
        }
        if (_error.Length > 0)
        {
            ImGui.Spacing();
            ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1f, 0.3f, 0.3f, 1f));
            ImGui.TextUnformatted(_error);
            ImGui.PopStyleColor();
        }

        ImGui.Spacing();
        ImGui.Separator();
        ImGui.Spacing();

        const float buttonWidth = 100f;
        const float buttonHeight = 0f;
        var buttonsTotal = (buttonWidth * 3) + (itemSpacingX * 2);
        // Centres the three buttons. With 504 available and 8 spacing, the buttons total 316, so
        // (504-316)*0.5 = 94. Window padding is added back because SetCursorPosX is relative to
        // the window edge.
        ImGui.SetCursorPosX((ImGui.GetContentRegionAvail().X - buttonsTotal) * 0.5f + style.WindowPadding.X);

        if (ImGui.Button("Confirm", new Vector2(buttonWidth, buttonHeight)))
        {
            TryConfirm();
        }
        ImGui.SameLine();
        if (ImGui.Button("Skip", new Vector2(buttonWidth, buttonHeight)))
        {
            Skip();
        }
        ImGui.SameLine();
        if (ImGui.Button("Cancel", new Vector2(buttonWidth, buttonHeight)))
        {
            Dismiss();
        }
        ImGui.Spacing();
        ImGui.EndPopup();
    }

    /// <summary>
    /// Starts the dialog in the typed file's folder, or in the typed folder itself. Exceptions from
    /// the native dialog become error text instead of escaping the frame.
    /// </summary>
    private void OpenBrowser()
    {
        try
        {
            // ImGui ends the text with a zero byte and leaves older bytes after it, so decoding
            // stops there; stray spaces are trimmed.
            var raw = Encoding.UTF8.GetString(_pathBuf, 0, Array.IndexOf(_pathBuf, (byte)0)).Trim();
            string? defaultDir = null;
            if (raw.Length > 0 && File.Exists(raw))
            {
                defaultDir = Path.GetDirectoryName(Path.GetFullPath(raw));
            }
            else if (raw.Length > 0 && Directory.Exists(raw))
            {
                defaultDir = Path.GetFullPath(raw);
            }

            var result = Dialog.FileOpen("bin", defaultDir);
            if (result.IsOk && !string.IsNullOrWhiteSpace(result.Path))
            {
                // SetPathBuf also clears the error and the size warning, so a newly picked file
                // starts the confirm steps afresh.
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
        _error = "";
        _warning = "";
    }

    private void TryConfirm()
    {
        // Decodes up to the first zero byte. A missing file only sets the error, and the popup
        // stays open.
        var raw = Encoding.UTF8.GetString(_pathBuf, 0, Array.IndexOf(_pathBuf, (byte)0)).Trim();
        if (!File.Exists(raw))
        {
            _error = "File was not found please check the path and try again";
            return;
        }

        var length = new FileInfo(raw).Length;
        // A size mismatch first shows a warning and keeps the popup open; confirming again with
        // that warning shown saves the path below.
        if (length != RealBiosSize)
        {
            var warning =
                $"This file is {length:N0} bytes; a real PS1 BIOS is exactly 512 KB. " +
                "It may still work, but double-check you picked the right file.";
            // The first click stores the warning and returns; a second click finds the same text
            // and falls through to save. The text contains the byte count, so picking a different
            // wrong-sized file shows a new warning first. Typing in the field does not clear the
            // warning.
            if (_warning != warning)
            {
                _warning = warning;
                return;
            }
        }

        ConfigManager.Game.BiosPath = raw;
        ConfigManager.SaveGame();
        Dismiss();
    }

    private void Skip()
    {
        // Unlike Cancel, this writes an empty BiosPath to the config and saves it.
        ConfigManager.Game.BiosPath = "";
        ConfigManager.SaveGame();
        Dismiss();
    }

    private void Dismiss()
    {
        IsOpen = false;
        // CloseCurrentPopup has to run between BeginPopupModal and EndPopup, which is where the
        // button handlers are called.
        ImGui.CloseCurrentPopup();
    }
}
