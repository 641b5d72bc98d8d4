using System.Diagnostics;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Host;
using ZalriVel.Runtime.Host.Window;

namespace ZalriVel.Runtime;

/// <summary>The runtime host: the session log, the settings, the window and its UI loop.</summary>
public static class Runtime
{
    private static readonly Stopwatch Clock = new();

    /// <summary>The interface the host drives.</summary>
    public static IUserInterface? Ui { get; private set; }

    /// <summary>Starts the log, loads the settings, opens the window and loads the UI.</summary>
    public static void Start(string title, IUserInterface? ui = null)
    {
        SessionLog.Start();
        ConfigManager.Load();
        HostWindow.Open(title, 1280, 720);
        Ui = ui ?? new HostUi();
        Ui.Load(new HostContext(HostWindow.Gl, HostWindow.Window, HostWindow.Input));
        Clock.Restart();
        Console.WriteLine("[Host] window open");
    }

    /// <summary>Runs one host frame: events, the UI, the swap. False once the window closes.</summary>
    public static bool Pump()
    {
        if (Ui == null || !HostWindow.PollEvents()) return false;
        var delta = Math.Max(Clock.Elapsed.TotalSeconds, 1e-4);
        Clock.Restart();
        Ui.BeginFrame(delta);
        Ui.Draw();
        Ui.EndFrame();
        HostWindow.Present();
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
        if (Ui == null) return;
        SaveView();
        Ui.Close();
        Ui = null;
        HostWindow.Shutdown();
        Console.WriteLine("[Host] window closed");
    }

    /// <summary>Saves the view settings.</summary>
    public static void SaveView() => ConfigManager.SaveView(PanelManager.Panels);
}
