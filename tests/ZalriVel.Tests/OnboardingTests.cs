using System.Reflection;
using System.Text.Json;
using Verdite.Core;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Host.Window;

namespace ZalriVel.Tests;

public class OnboardingTests
{
    private static OnboardingSpec Spec() => Onboarding.Load(SetupStep.SpecPath);

    private static object? Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args);

    private static Dictionary<string, string> OnFile(string folder) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(folder, ConfigManager.ViewFile)))!;

    private static OnboardingPopup Open(OnboardingSpec spec, bool inGame, Func<OnboardingPopup.BuildState>? build = null)
    {
        Localization.Merge(OnboardingPopup.Strings);
        var popup = new OnboardingPopup(spec, "1", inGame) { Build = build };
        PopupManager.Register(popup);
        popup.Open();
        TestHost.Frames(1);
        return popup;
    }

    /// <summary>Next through every page from Display to the summary's Finish, drawing each.</summary>
    private static void ForwardToFinish(OnboardingPopup popup, OnboardingSpec spec)
    {
        for (var i = 0; i < 2 + spec.Categories.Count + spec.Pages.Count; i++)
        {
            TestHost.Frames(1);
            Call(popup, "Forward");
        }
    }

    [SkippableFact]
    public void FirstRunBalancedThenFinishWritesThePresetAndClosesOnceBuilt()
    {
        TestHost.Start();
        var folder = TestHost.FreshSettings();
        var spec = Spec();
        var build = new OnboardingPopup.BuildState("verdite.build.status", 1, 2, null, false);
        var popup = Open(spec, inGame: false, () => build);
        Call(popup, "Pick", 1);
        ForwardToFinish(popup, spec);
        TestHost.Frames(2);

        var file = OnFile(folder);
        Assert.Equal(["true", "false", "true", "false", "false", "100", "1"],
            new[] { "enhance.dejitter", "enhance.dedither", "enhance.crisp", "enhance.antialias", "enhance.widescreen", "camera.zoom", Onboarding.DoneKey }
                .Select(k => file[k]));
        Assert.True(popup.IsOpen);
        build = build with { Step = 2, Done = true };
        TestHost.Frames(1);
        Assert.False(popup.IsOpen);
        ConfigManager.Load();
        Assert.False(Onboarding.FirstRun(spec));
    }

    [SkippableFact]
    public void SkipOnAFirstRunWritesTheDefaults()
    {
        TestHost.Start();
        var folder = TestHost.FreshSettings();
        var spec = Spec();
        var popup = Open(spec, inGame: false);
        Call(popup, "Back");
        TestHost.Frames(1);

        Assert.False(popup.IsOpen);
        var file = OnFile(folder);
        Assert.All(spec.Defaults, kv => Assert.Equal(kv.Value, file[kv.Key]));
        Assert.Equal("1", file[Onboarding.DoneKey]);
    }

    [SkippableFact]
    public void InGameSetupStartsFromTheSettingsCancelsOrReportsNextLaunch()
    {
        TestHost.Start();
        var folder = TestHost.FreshSettings();
        var spec = Spec();
        Onboarding.Apply(spec, new() { ["RenderScale"] = "3" }, "1");
        var saved = File.ReadAllText(Path.Combine(folder, ConfigManager.ViewFile));

        var popup = Open(spec, inGame: true);
        Assert.Equal([0, 2], (int[])typeof(OnboardingPopup).GetField("_display", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(popup)!);
        Call(popup, "Back");
        TestHost.Frames(1);
        Assert.False(popup.IsOpen);
        Assert.Equal(saved, File.ReadAllText(Path.Combine(folder, ConfigManager.ViewFile)));

        popup.Open();
        TestHost.Frames(1);
        Call(popup, "Pick", 0);
        ForwardToFinish(popup, spec);
        TestHost.Frames(1);
        Assert.True(popup.IsOpen);
        Assert.Equal(["Render scale"], (IEnumerable<string>)Call(popup, "LaterNames")!);
        Assert.Equal("1", OnFile(folder)["RenderScale"]);
        Call(popup, "Forward");
        TestHost.Frames(1);
        Assert.False(popup.IsOpen);
    }

    [Fact]
    public void ShippedSpecLoadsWithoutFaultsAndKeepsKeysCaseInsensitive()
    {
        var spec = Spec();
        Assert.Empty(spec.Check());
        Assert.True(spec.Defaults.ContainsKey("renderscale"));
        Assert.True(spec.Categories[0].Groups[0].Tiers[0].Set.ContainsKey("ENHANCE.DEJITTER"));
    }

    [Fact]
    public void CheckYieldsTheSpecsFaults()
    {
        static SetupTier Tier(string key, string value) => new() { Set = { [key] = value } };
        var spec = new OnboardingSpec
        {
            Display = [new SetupField { Id = "f", Options = [new SetupOption()], Original = 1 }],
            Categories =
            [
                new SetupCategory
                {
                    Id = "c",
                    Groups =
                    [
                        new SetupGroup { Id = "two", Tiers = [Tier("a", "1"), Tier("a", "2")] },
                        new SetupGroup { Id = "keys", Tiers = [Tier("a", "1"), Tier("a", "2"), Tier("b", "3")] },
                        new SetupGroup { Id = "cased", Tiers = [Tier("a", "1"), Tier("A", "2"), Tier("a", "3")] },
                        new SetupGroup { Id = "alike", Tiers = [Tier("a", "true"), Tier("a", "True"), Tier("a", "true")] },
                    ],
                },
            ],
            Pages =
            [
                new SetupPage
                {
                    Id = "p", Presets = [new(), new()], Slider = new SetupSlider { Key = "zoom" },
                    Options = [new SetupPageOption { Set = { ["ZOOM"] = "1" } }],
                },
            ],
        };
        Assert.Equal(
        [
            "display.f: original 1 is not an option",
            "c.two: 2 tiers, not 3",
            "c.keys: its tiers write different keys",
            "c.alike: every tier writes a alike",
            "page p: 2 presets, not 3",
            "page p: an option writes the slider's key zoom",
        ], spec.Check());
    }

    [Fact]
    public void DetectReadsTheSettingsOnFileAndPresetSetsATier()
    {
        var folder = TestHost.FreshSettings();
        File.WriteAllText(Path.Combine(folder, ConfigManager.ViewFile), """
            {"display.fps": "120", "enhance.fps120": "True", "RenderScale": "3",
             "enhance.dejitter": "true", "pgxp.texture_correction": "false", "enhance.dedither": "TRUE",
             "enhance.crisp": "false", "enhance.integer": "false", "enhance.antialias": "false",
             "enhance.widescreen": "true", "enhance.widescreen_light": "true", "camera.zoom": "90"}
            """);
        ConfigManager.Load();
        var spec = Spec();

        Assert.Equal([2, 2], spec.Display.Select(f => Onboarding.Detect(spec, f)));
        Assert.Equal([-1, 2, 2, 0], Onboarding.Detect(spec, spec.Categories[0]));
        Assert.Equal([(1, 90.0), (0, null)], spec.Pages.Select(p => Onboarding.Detect(spec, p)).Select(c => (c.Option, c.Value)));

        var (display, tiers, pages) = Onboarding.Preset(spec, 0);
        Assert.Equal([0, 0], display);
        Assert.Equal([0, 0, 0, 0], tiers[0]);
        Assert.Equal([(0, 100.0), (0, null)], pages.Select(c => (c.Option, c.Value)));
        Assert.NotSame(spec.Pages[0].Presets[0], pages[0]);
    }

    [Fact]
    public void ApplyReportsOnlyChangedNextLaunchSettings()
    {
        TestHost.FreshSettings();
        var spec = Spec();
        Assert.Empty(Onboarding.Apply(spec, new() { ["RenderScale"] = "5", ["display.fps"] = "60" }, "1").NextLaunch);
        Assert.Equal(["RenderScale"], Onboarding.Apply(spec, new() { ["RenderScale"] = "2" }, "1").NextLaunch);
        ConfigManager.Load();
        Assert.Equal(["2", "60"], new[] { "RenderScale", "display.fps" }.Select(k => ConfigManager.View.Values[k]));
    }

    [Fact]
    public void BuildReadsEachDiscFileAndFailsOnOneItCannotRead()
    {
        var writeDisc = typeof(DiscTests).GetMethod("WriteDisc", BindingFlags.NonPublic | BindingFlags.Static)!;
        var disc = (string)writeDisc.Invoke(null, ["KF", new[] { ("OVL/FIELD.BIN", 8208), ("OVL/MENU.BIN", 4096) }])!;

        var build = GameBuild.Start(disc, [("OVL/FIELD.BIN", 0u), ("OVL/MENU.BIN", 0u)]);
        build.Task.Wait();
        Assert.Equal(new OnboardingPopup.BuildState("verdite.build.status", 2, 2, null, true), build.State);

        build = GameBuild.Start(disc, [("OVL/FIELD.BIN", 0u), ("OVL/GONE.BIN", 0u)]);
        build.Task.Wait();
        Assert.Equal((1, false), (build.State.Step, build.State.Done));
        Assert.Contains("OVL/GONE.BIN", build.State.Error);
    }
}
