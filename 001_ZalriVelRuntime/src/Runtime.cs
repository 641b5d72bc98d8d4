using System.Diagnostics;
using ZalriVel.Runtime.Bios;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Host;
using ZalriVel.Runtime.Host.Window;

namespace ZalriVel.Runtime;

/// <summary>The runtime host: the session log, the settings, the window and its UI loop.</summary>
public static partial class Runtime
{
    private static readonly Stopwatch Clock = new();

    /// <summary>The interface the host drives.</summary>
    public static IUserInterface? Ui { get; private set; }

    /// <summary>Starts the log, loads the settings, opens the window and loads the UI.</summary>
    public static void Start(string title)
    {
        SessionLog.Start();
        ConfigManager.Load();
        HostWindow.Open(title, 1280, 720);
        Ui = new HostUi();
        Ui.Load(new HostContext(HostWindow.Gl, HostWindow.Window, HostWindow.Input));
        Clock.Restart();
        Console.WriteLine("[Host] window open");
        // The disc picker opens now, so the launcher's language step finds it.
        CheckDisc();
    }

    /// <summary>
    /// Runs one host frame: events, the UI, the swap. False once the window closes; the popups
    /// then close too, so every loop that waits on one ends.
    /// </summary>
    public static bool Pump()
    {
        if (Ui == null) return false;
        if (!HostWindow.PollEvents())
        {
            PopupManager.CloseAll();
            return false;
        }
        var delta = Math.Max(Clock.Elapsed.TotalSeconds, 1e-4);
        Clock.Restart();
        Ui.BeginFrame(delta);
        Ui.Draw();
        DevCapture.AfterRender(HostWindow.Gl, HostWindow.Window.FramebufferSize.X, HostWindow.Window.FramebufferSize.Y);
        SamplePad();
        Ui.EndFrame();
        HostWindow.Present();
        OnPresent();
        return true;
    }

    /// <summary>The BIOS ROM the boot loaded (zeros when none was).</summary>
    public static byte[] Bios { get; } = new byte[512 * 1024];

    /// <summary>
    /// The boot steps after the start, each pumping frames until its screen is answered. False
    /// when the window closed first.
    /// </summary>
    public static bool Boot()
    {
        // No boot step before a good disc is picked.
        if (!WaitWhile(() => Ui!.PickingDisc)) return false;
        // The BIOS question is asked once: a saved path, even an empty one, is an answer.
        if (!BiosImage.Available() && ConfigManager.Game.BiosPath == null)
        {
            var bios = PanelManager.Get<BiosPickerPopup>()!;
            bios.Show();
            if (!WaitWhile(() => bios.IsOpen)) return false;
        }
        if (ConfigManager.Game.SavePath == null)
        {
            var saves = PanelManager.Get<SavePickerPopup>()!;
            saves.ShowForSetup();
            if (!WaitWhile(() => saves.IsOpen)) return false;
        }
        BiosImage.TryLoad(Bios);
        Console.WriteLine(BiosImage.Loaded ? "[bios] BIOS loaded" : "[bios] no BIOS loaded, running without one");
        return true;
    }

    /// <summary>Pumps frames while <paramref name="busy"/> holds. False when the window closed first.</summary>
    public static bool WaitWhile(Func<bool> busy)
    {
        while (busy())
            if (!Pump()) return false;
        return true;
    }

    /// <summary>Pumps until the window closes, then shuts down.</summary>
    public static void Run()
    {
        while (Pump()) { }
        Stop();
    }

    public static void Stop()
    {
        StopGame();
        if (Ui == null) return;
        SaveView();
        Ui.Close();
        Ui = null;
        HostWindow.Shutdown();
        Console.WriteLine("[Host] window closed");
        Console.WriteLine("[present] " + PresentStats.Report());
    }

    /// <summary>Saves the view settings.</summary>
    public static void SaveView() => ConfigManager.SaveView(PanelManager.Panels);
}
