using ZalriVel.Runtime;

namespace Verdite.Launcher;

/// <summary>The launcher's start: the runtime host and its UI loop.</summary>
internal static class Program
{
    private static void Main()
    {
        Runtime.Start("Verdite");
        Runtime.Run();
    }
}
