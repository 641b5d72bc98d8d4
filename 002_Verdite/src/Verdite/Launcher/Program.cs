using Verdite.Core;
using Verdite.Launcher.Build;
using Verdite2.Launcher;
using ZalriVel.Runtime;

namespace Verdite.Launcher;

/// <summary>The launcher's start: the runtime host, its boot steps and its UI loop.</summary>
internal static class Program
{
    private static void Main()
    {
        Runtime.DiscFiles = ShippedConfig.DiscFiles;
        Runtime.Start("Verdite");
        LanguageStep.Run();
        if (Runtime.Boot() && SetupStep.Run()) Runtime.StartGame();
        Runtime.Run();
    }
}
