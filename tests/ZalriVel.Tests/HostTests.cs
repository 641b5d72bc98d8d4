/*
 * Tests the host window and settings: frame pumping and the menu bar, notices queued until each is
 * answered, closing the window at the language step, localization fallback, saving and loading
 * both config files, and the Autohide flags. Tests that need a real window are SkippableFact and
 * call TestHost.Start first. The rest only need fresh settings.
 */
using ImGuiNET;
using Verdite2.Launcher;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Host;
using ZalriVel.Runtime.Host.Window;

namespace ZalriVel.Tests;

public class HostTests
{
    [SkippableFact]
    public void StartPumpsFramesAndShowsTheMenuBar()
    {
        TestHost.Start();
        TestHost.FreshSettings();
        TestHost.Frames(3);
        // The window count is taken while the bar is shown; hiding the bar lowers it.
        var shown = ImGui.GetIO().MetricsRenderWindows;
        InterfaceOptions.HideMenuBar.Value = true;
        TestHost.Frames(2);
        Assert.True(shown > ImGui.GetIO().MetricsRenderWindows);
    }

    [SkippableFact]
    public void ANoticeIsDrawnUntilEachMessageIsAnswered()
    {
        TestHost.Start();
        TestHost.Frames(1);
        var windows = ImGui.GetIO().MetricsRenderWindows;
        Runtime.Runtime.Ui!.ShowNotice("one");
        // Two notices are queued, but only one extra window is drawn at a time.
        Runtime.Runtime.Ui.ShowNotice("two");
        // A window that sizes itself shows from its second frame.
        TestHost.Frames(2);
        Assert.Equal(windows + 1, ImGui.GetIO().MetricsRenderWindows);
        // OK sits at the left of the centred notice.
        TestHost.ClickLowestItem(ImGui.GetIO().DisplaySize.X / 2 - 160);
        TestHost.Played();
        // After the first OK, the second notice is still open; after the second, none are, and the
        // window count is back where it started.
        Assert.True(PopupManager.AnyOpen);
        TestHost.ClickLowestItem(ImGui.GetIO().DisplaySize.X / 2 - 160);
        TestHost.Played();
        TestHost.Frames(1);
        Assert.False(PopupManager.AnyOpen);
        Assert.Equal(windows, ImGui.GetIO().MetricsRenderWindows);
    }

    [SkippableFact]
    public void ClosingTheWindowAtTheLanguageStepEndsTheProgram()
    {
        TestHost.Start();
        TestHost.FreshSettings();
        TestHost.When(() => TestHost.Showing<LanguagePopup>() != null, () => HostWindow.Window.Close());
        TestHost.RunProgram();
        // Opened with ReadWrite sharing, so the log can be read while another handle still writes
        // it.
        using var log = new StreamReader(File.Open(SessionLog.Path!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        // The last two lines are the window-closed message, then a [present] line.
        var lines = log.ReadToEnd().TrimEnd().Split('\n');
        Assert.Equal("[Host] window closed", lines[^2]);
        Assert.StartsWith("[present]", lines[^1]);
    }

    [Fact]
    public void LocalizationFallsBackAndFormats()
    {
        // t.greet has a string in both languages and t.only has English only. The checks then show
        // the fallback to English, a missing key returned as itself, and common.ok coming from the
        // strings already loaded.
        Localization.Merge("""{"strings":{"t.greet":{"en":"Hi {0}","xx":"Salut {0}"},"t.only":{"en":"Only"}}}""");
        var before = Localization.Language;
        Localization.Language = "xx";
        try
        {
            Assert.Equal("Salut Ana", Localization.T("t.greet", "Ana"));
            Assert.Equal("Only", Localization.T("t.only"));
            Assert.Equal("t.missing", Localization.T("t.missing"));
            Assert.Equal("OK", Localization.T("common.ok"));
        }
        finally { Localization.Language = before; }
    }

    [Fact]
    public void ConfigManagerSavesAndLoadsBothFiles()
    {
        TestHost.FreshSettings();
        ConfigManager.View.SetInt("t.count", 7);
        ConfigManager.View.SetBool("t.flag", true);
        var panel = new TestPanel { IsOpen = true };
        // A panel's open state is stored in the view settings under PanelManager.OpenKey.
        ConfigManager.SaveView([panel]);
        ConfigManager.Game.BiosPath = "bios.bin";
        ConfigManager.SaveGame();

        // One Load reads both files back: the view values and the game's BiosPath.
        ConfigManager.Load();
        Assert.Equal(7, ConfigManager.View.GetInt("t.count"));
        Assert.True(ConfigManager.View.GetBool("t.flag"));
        Assert.True(ConfigManager.View.GetBool(PanelManager.OpenKey(panel)));
        Assert.Equal("bios.bin", ConfigManager.Game.BiosPath);
    }

    [Fact]
    public void AutohideShowsTheBarAsTheSettingsSay()
    {
        TestHost.FreshSettings();
        // By default the bar is visible and not drawn as an overlay. Autohide turns it into a
        // hidden overlay, and HideMenuBar turns off both flags.
        Assert.True(Autohide.BarVisible);
        Assert.False(Autohide.BarOverlay);
        InterfaceOptions.AutoHideMenuBar.Value = true;
        Assert.True(Autohide.BarOverlay);
        Assert.False(Autohide.BarVisible);
        InterfaceOptions.HideMenuBar.Value = true;
        Assert.False(Autohide.BarOverlay);
        Assert.False(Autohide.BarVisible);
    }

    /// <summary>
    /// The smallest panel that gives SaveView an open state to store.
    /// </summary>
    private sealed class TestPanel : IPanel
    {
        public string Name => "test";
        public bool IsOpen { get; set; }
        public void Draw() { }
    }
}
