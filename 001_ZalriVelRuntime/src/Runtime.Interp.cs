using ZalriVel.Runtime.Host;
using ZalriVel.Runtime.Host.Window;

namespace ZalriVel.Runtime;

public static partial class Runtime
{
    /// <summary>Whether the swap itself waits for the display's refresh (VSync on).</summary>
    public static bool SwapBlocks => Interp.Interp.VSync;

    /// <summary>After each present: its timing and the game frames it showed.</summary>
    private static void OnPresent()
    {
        PresentStats.Mark();
        Interp.Interp.OnPresent(FrameClock.Count, FrameClock.Now);
    }
}
