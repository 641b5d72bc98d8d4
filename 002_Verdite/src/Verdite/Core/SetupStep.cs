using System.Globalization;
using Verdite.Launcher;
using Verdite.Launcher.Build;
using ZalriVel.Runtime;
using ZalriVel.Runtime.Host.Window;

namespace Verdite.Core;

/// <summary>The setup as the launcher runs it: on a first run before the game, and again from the File menu.</summary>
internal static class SetupStep
{
    /// <summary>The setup's spec, shipped beside the program.</summary>
    public static string SpecPath => Path.Combine(Paths.ContentConfig, "onboarding.json");

    /// <summary>
    /// On a first run, opens the setup with the game's build behind it and waits for both; then
    /// offers the setup from the File menu. False when the window closed or the build failed.
    /// </summary>
    public static bool Run()
    {
        var spec = Onboarding.Load(SpecPath);
        var tag = spec.Version.ToString(CultureInfo.InvariantCulture);
        Localization.Merge(OnboardingPopup.Strings);
        if (Onboarding.FirstRun(spec))
        {
            var build = GameBuild.Start(Runtime.CdPath!, ShippedConfig.DiscFiles);
            var first = new OnboardingPopup(spec, tag, inGame: false) { Build = () => build.State };
            PopupManager.Register(first);
            first.Open();
            if (!Runtime.WaitWhile(() => first.IsOpen)) return false;
            if (build.State.Error is { } error)
            {
                NoticePopup.Show(error);
                return false;
            }
        }
        var again = new OnboardingPopup(spec, tag, inGame: true);
        PopupManager.Register(again);
        HostUi.Setup = again.Open;
        return true;
    }
}
