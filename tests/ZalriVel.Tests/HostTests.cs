using ImGuiNET;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Host.Window;

namespace ZalriVel.Tests;

public class HostTests
{
    private sealed class TestPopup : Popup
    {
        public int Drawn;
        protected override string TitleKey => "notice.title";
        protected override void DrawContent() => Drawn++;
    }

    [SkippableFact]
    public void StartPumpsFramesAndShowsTheMenuBar()
    {
        TestHost.Start();
        TestHost.FreshSettings();
        TestHost.Frames(3);
        var shown = ImGui.GetIO().MetricsRenderWindows;
        InterfaceOptions.HideMenuBar.Value = true;
        TestHost.Frames(2);
        Assert.True(shown > ImGui.GetIO().MetricsRenderWindows);
    }

    [SkippableFact]
    public void PopupManagerDrawsAnOpenPopupUntilItCloses()
    {
        TestHost.Start();
        var popup = new TestPopup();
        PopupManager.Register(popup);
        popup.Open();
        TestHost.Frames(2);
        Assert.Equal(2, popup.Drawn);
        popup.Close();
        TestHost.Frames(1);
        Assert.Equal(2, popup.Drawn);
        Assert.False(PopupManager.AnyOpen);
    }

    [Fact]
    public void LocalizationFallsBackAndFormats()
    {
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
        ConfigManager.SaveView([panel]);
        ConfigManager.Game.BiosPath = "bios.bin";
        ConfigManager.SaveGame();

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
        Assert.True(Autohide.BarVisible);
        Assert.False(Autohide.BarOverlay);
        InterfaceOptions.AutoHideMenuBar.Value = true;
        Assert.True(Autohide.BarOverlay);
        Assert.False(Autohide.BarVisible);
        InterfaceOptions.HideMenuBar.Value = true;
        Assert.False(Autohide.BarOverlay);
        Assert.False(Autohide.BarVisible);
    }

    private sealed class TestPanel : IPanel
    {
        public string Name => "test";
        public bool IsOpen { get; set; }
        public void Draw() { }
    }
}
