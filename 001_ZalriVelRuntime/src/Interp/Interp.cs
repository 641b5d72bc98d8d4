using ZalriVel.Runtime.Host;

namespace ZalriVel.Runtime.Interp;

/// <summary>Frame interpolation's state: its backend and the display it paces for.</summary>
internal static class Interp
{
    /// <summary>The game's own rate, one frame a vblank (NTSC).</summary>
    public const int NativeRate = 60;

    /// <summary>Null until the game side counts its first vblank.</summary>
    public static InterpBackend? Backend { get; set; }

    /// <summary>The monitor's refresh rate, 0 when the host window can't tell.</summary>
    public static int RefreshRate => HostWindow.Monitor().RefreshRate;

    /// <summary>The host's swap setting.</summary>
    public static bool VSync => HostWindow.Window?.VSync ?? false;

    /// <summary>The rate frames are shown at: the game's, capped by the refresh rate while VSync holds each swap to it.</summary>
    public static int EffectiveTarget => VSync && RefreshRate is > 0 and < NativeRate ? RefreshRate : NativeRate;

    /// <summary>One presented frame, with the vblank count the game side has reached.</summary>
    public static void OnPresent(long vblanks, double nowMs)
    {
        if (Backend == null && vblanks == 0) return;
        (Backend ??= new InterpBackend()).Present(vblanks, nowMs);
    }
}

/// <summary>Why a pair of game frames was not interpolated; None when it was.</summary>
internal enum InterpSkip
{
    None,
    /// <summary>The stand-in backend shows the newer frame as it is.</summary>
    PassThrough,
    /// <summary>Frames came between two presents and were never shown.</summary>
    Gap,
}
