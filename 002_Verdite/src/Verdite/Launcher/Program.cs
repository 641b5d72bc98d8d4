using ZalriVel.Runtime;

namespace Verdite.Launcher;

/// <summary>The launcher's start: the runtime host, its boot steps and its UI loop.</summary>
internal static class Program
{
    private static void Main()
    {
        Runtime.Start("Verdite");
        // Boot steps.
        Runtime.Boot();
        Runtime.Run();
    }
}
