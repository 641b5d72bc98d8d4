/*
 * Runs the first-run and in-game setup through TestHost and the popup's private Pick, Forward and
 * Back, then reads the view settings file back as a string dictionary to check what was written.
 * The pure parts of Onboarding, the spec's Check, Detect, Preset and Apply, are tested without a
 * window. Settings tests start from TestHost.FreshSettings, and the shipped spec is loaded from
 * SetupStep.SpecPath each time.
 */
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

    /// <summary>Picks a card on the open setup, then Next through every page from Display to the
    /// summary's Finish, a page a frame.</summary>
    private static IEnumerable<object?> PickAndFinish(int card, OnboardingSpec spec)
    {
        // The first frame lets the popup open before it is fetched.
        yield return null;
        var popup = TestHost.Showing<OnboardingPopup>()!;
        Call(popup, "Pick", card);
        // 2 + categories + pages Forwards: one leaves Display, one per category and page, and one
        // is the summary's Finish.
        for (var i = 0; i < 2 + spec.Categories.Count + spec.Pages.Count; i++)
        {
            yield return null;
            Call(popup, "Forward");
        }
    }

    [SkippableFact]
    public void AFirstRunBalancedWritesThePresetOnceTheGameIsBuilt()
    {
        TestHost.Start();
        var folder = TestHost.FreshSettings();
        var spec = Spec();
        Runtime.Runtime.CdPath = DiscTests.WriteDisc("KF", DiscTests.GameFiles);
        HostUi.Setup = null;
        TestHost.Queue(PickAndFinish(1, spec));
        // Run returns true once the game builds, and sets HostUi.Setup for the in-game setup.
        Assert.True(SetupStep.Run());

        var file = OnFile(folder);
        Assert.Equal(["true", "false", "true", "false", "false", "100", "1"],
            new[] { "enhance.dejitter", "enhance.dedither", "enhance.crisp", "enhance.antialias", "enhance.widescreen", "camera.zoom", Onboarding.DoneKey }
                .Select(k => file[k]));
        // DoneKey is on file as "1", so a second launch is no first run.
        Assert.False(Onboarding.FirstRun(spec));
        Assert.NotNull(HostUi.Setup);
    }

    [SkippableFact]
    public void SkipOnAFirstRunWritesTheDefaultsAndAFailedBuildIsShown()
    {
        TestHost.Start();
        var folder = TestHost.FreshSettings();
        var spec = Spec();
        Runtime.Runtime.CdPath = DiscTests.WriteDisc("KF", ("OVL/FIELD.BIN", 8208));
        // Back on the first page skips the setup.
        TestHost.When(() => TestHost.Showing<OnboardingPopup>() != null, () => Call(TestHost.Showing<OnboardingPopup>()!, "Back"));
        // The disc holds only OVL/FIELD.BIN, so the build fails, Run returns false and the notice
        // names OVL/MENU.BIN.
        Assert.False(SetupStep.Run());

        var file = OnFile(folder);
        Assert.All(spec.Defaults, kv => Assert.Equal(kv.Value, file[kv.Key]));
        Assert.Equal("1", file[Onboarding.DoneKey]);
        var notice = PopupManager.Get<NoticePopup>()!;
        Assert.True(notice.IsOpen);
        Assert.Contains("OVL/MENU.BIN", ((Queue<string>)typeof(NoticePopup).GetField("_messages", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(notice)!).Dequeue());
        notice.Close();
    }

    [SkippableFact]
    public void InGameSetupStartsFromTheSettingsCancelsOrReportsNextLaunch()
    {
        TestHost.Start();
        var folder = TestHost.FreshSettings();
        var spec = Spec();
        // Marking the setup done keeps Run from showing it and leaves RenderScale 3 on file.
        Onboarding.Apply(spec, new() { ["RenderScale"] = "3" }, "1");
        var saved = File.ReadAllText(Path.Combine(folder, ConfigManager.ViewFile));
        Assert.True(SetupStep.Run());

        HostUi.Setup!();
        var popup = TestHost.Showing<OnboardingPopup>()!;
        TestHost.Frames(1);
        // The display page opens on what the settings hold, not on a preset.
        Assert.Equal([0, 2], (int[])typeof(OnboardingPopup).GetField("_display", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(popup)!);
        Call(popup, "Back");
        TestHost.Frames(1);
        Assert.False(popup.IsOpen);
        // Back here cancels: the file is unchanged, byte for byte.
        Assert.Equal(saved, File.ReadAllText(Path.Combine(folder, ConfigManager.ViewFile)));

        HostUi.Setup();
        TestHost.Queue(PickAndFinish(0, spec));
        TestHost.Played();
        TestHost.Frames(1);
        Assert.True(popup.IsOpen);
        // Card 0 sets RenderScale back to 1, a change that takes effect only next launch, so the
        // popup stays open listing it until one more Forward.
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
        // Check returns the spec's faults as text; the shipped spec has none.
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
        // Faults come in spec order. "keys" writes a and b; "cased" writes a, A, a, one key under
        // case-insensitive keys, so it is no fault; "alike" writes true, True, true, the same
        // value ignoring case; the page has 2 presets where 3 are asked for; ZOOM matches the
        // slider's zoom.
        Assert.Equal(
        [
            "display.f: original 1 is not an option",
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

        // Both display fields detect option 2 from the file's values.
        Assert.Equal([2, 2], spec.Display.Select(f => Onboarding.Detect(spec, f)));
        // Group 0 matches no tier (−1); the others find tiers 2, 2 and 0.
        Assert.Equal([-1, 2, 2, 0], Onboarding.Detect(spec, spec.Categories[0]));
        // The first page detects option 1 with its slider at camera.zoom's 90; the second has no
        // slider value.
        Assert.Equal([(1, 90.0), (0, null)], spec.Pages.Select(p => Onboarding.Detect(spec, p)).Select(c => (c.Option, c.Value)));

        var (display, tiers, pages) = Onboarding.Preset(spec, 0);
        Assert.Equal([0, 0], display);
        Assert.Equal([0, 0, 0, 0], tiers[0]);
        Assert.Equal([(0, 100.0), (0, null)], pages.Select(c => (c.Option, c.Value)));
        // Preset returns copies, not the spec's own preset objects.
        Assert.NotSame(spec.Pages[0].Presets[0], pages[0]);

        // A group that lacks the preset's tier is kept as it is.
        spec.Categories[0].Groups[0].Tiers.RemoveAt(2);
        // With tier 2 removed from group 0, Preset 2 keeps that group's detected −1.
        Assert.Equal([-1, 2, 2, 2], Onboarding.Preset(spec, 2).Tiers[0]);
    }

    [Fact]
    public void ApplyReportsOnlyChangedNextLaunchSettings()
    {
        TestHost.FreshSettings();
        var spec = Spec();
        // The first Apply on fresh settings reports nothing; changing RenderScale from 5 to 2 is
        // reported, and display.fps stays 60 because Apply writes only the keys it is given.
        Assert.Empty(Onboarding.Apply(spec, new() { ["RenderScale"] = "5", ["display.fps"] = "60" }, "1").NextLaunch);
        Assert.Equal(["RenderScale"], Onboarding.Apply(spec, new() { ["RenderScale"] = "2" }, "1").NextLaunch);
        ConfigManager.Load();
        Assert.Equal(["2", "60"], new[] { "RenderScale", "display.fps" }.Select(k => ConfigManager.View.Values[k]));
    }
}
