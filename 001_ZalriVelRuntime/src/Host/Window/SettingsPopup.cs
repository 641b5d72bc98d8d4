using System.Numerics;
using ImGuiNET;
using Silk.NET.Input;
using ZalriVel.Runtime.Config;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>The settings screen: the keyboard key bound to each console button.</summary>
public sealed class SettingsPopup : Popup
{
    private static readonly string[] Buttons = typeof(KeyBindings).GetProperties().Select(p => p.Name).ToArray();

    private KeyBindings _keys = new();

    /// <summary>The button waiting for its next key, if any.</summary>
    internal string? Listening { get; private set; }

    protected override string TitleKey => "settings.title";
    protected override Vector2 Size { get; } = new(460, 0);

    protected override void OnOpened()
    {
        // Edits a copy, so Cancel leaves the saved keys as they were.
        _keys = ConfigManager.Game.Keys.Copy();
        Listening = null;
        HostWindow.KeyPressed += OnKey;
    }

    protected override void OnClosed() => HostWindow.KeyPressed -= OnKey;

    /// <summary>Waits for the next key pressed to bind it to <paramref name="button"/>.</summary>
    internal void Listen(string button) => Listening = button;

    /// <summary>Binds the key pressed to the listening button; Escape stops listening, and a key
    /// the window cannot name is ignored.</summary>
    internal void OnKey(Key key)
    {
        if (Listening == null || key == Key.Unknown) return;
        if (key != Key.Escape) typeof(KeyBindings).GetProperty(Listening)!.SetValue(_keys, key.ToString());
        Listening = null;
    }

    internal void Save()
    {
        ConfigManager.Game.Keys = _keys;
        ConfigManager.SaveGame();
        Close();
    }

    protected override void DrawContent()
    {
        if (ImGui.BeginTable("##keys", 3, ImGuiTableFlags.RowBg | ImGuiTableFlags.SizingStretchProp))
        {
            foreach (var button in Buttons)
            {
                ImGui.TableNextRow();
                ImGui.TableNextColumn(); ImGui.TextUnformatted(button);
                ImGui.TableNextColumn();
                ImGui.TextUnformatted(Listening == button
                    ? Localization.T("settings.keys.press")
                    : typeof(KeyBindings).GetProperty(button)!.GetValue(_keys) as string ?? "-");
                ImGui.TableNextColumn();
                if (ImGui.Button(Localization.T("settings.keys.bind") + "##" + button)) Listen(button);
            }
            ImGui.EndTable();
        }
        ImGui.Spacing();
        if (ImGui.Button(Localization.T("common.save"), new Vector2(120, 0) * Theme.Scale)) Save();
        ImGui.SameLine();
        if (ImGui.Button(Localization.T("common.cancel"), new Vector2(120, 0) * Theme.Scale)) Close();
    }
}
