using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using ImGuiNET;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Host.Window;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalriVel.Tests;

/// <summary>The program's window, started for the tests that draw, and a hand that acts in its frames.</summary>
internal static class TestHost
{
    /// <summary>Runs a queued step a frame, before the popups draw, until the step returns true.</summary>
    private sealed class Hand : IPanel
    {
        public readonly Queue<Func<bool>> Steps = new();
        public string Name => "test.hand";
        public bool IsOpen { get; set; } = true;
        public void Draw()
        {
            if (Steps.TryPeek(out var step) && step()) Steps.Dequeue();
        }
    }

    private static readonly Hand Script = new();

    /// <summary>Skips where ImGui's native library can't be had, else starts the host unless it runs.</summary>
    public static void Start()
    {
        Skip.If(RuntimeInformation.ProcessArchitecture != Architecture.X64,
            "ImGui.NET ships its native library for x86-64 only");
        Skip.IfNot(NativeLibrary.TryLoad("cimgui", typeof(ImGui).Assembly, null, out _),
            "ImGui.NET's native library does not load here (it needs glibc 2.38 or later)");
        if (Runtime.Runtime.Ui != null) return;
        ConfigManager.Folder = NewFolder();
        Runtime.Runtime.Start("tests");
        PanelManager.Register(Script);
    }

    /// <summary>Pumps the given number of host frames.</summary>
    public static void Frames(int count)
    {
        for (var i = 0; i < count; i++) Assert.True(Runtime.Runtime.Pump());
    }

    /// <summary>Pumps frames until the queued steps have run.</summary>
    public static void Played()
    {
        while (Script.Steps.Count > 0) Assert.True(Runtime.Runtime.Pump());
    }

    /// <summary>Runs the launcher's own start in place of the test host, until it returns.</summary>
    public static void RunProgram()
    {
        Runtime.Runtime.Stop();
        try { typeof(Verdite.Launcher.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null); }
        finally
        {
            Script.Steps.Clear();
            Runtime.Runtime.DiscFiles = null;
        }
    }

    /// <summary>Queues a step for the first frame where <paramref name="ready"/> holds.</summary>
    public static void When(Func<bool> ready, Action step) => Script.Steps.Enqueue(() =>
    {
        var go = ready();
        if (go) step();
        return go;
    });

    /// <summary>Queues a script that runs up to its next yield each frame.</summary>
    public static void Queue(IEnumerable<object?> script)
    {
        var frames = script.GetEnumerator();
        Script.Steps.Enqueue(() => !frames.MoveNext());
    }

    /// <summary>
    /// Clicks the lowest item on the line down the screen at <paramref name="x"/>, as a player
    /// would: the mouse, in place of the window's, moves up until an item shows hovered.
    /// </summary>
    public static void ClickLowestItem(float x) => Queue(Click(x));

    private static IEnumerable<object?> Click(float x)
    {
        var at = new Vector2(x, ImGui.GetIO().DisplaySize.Y);
        // A hover shows two frames after the step that moved the mouse, which has moved on since.
        for (var moved = 0; moved < 2 || !ImGui.IsAnyItemHovered(); moved++)
        {
            at.Y -= 6;
            Mouse(at, false);
            yield return null;
        }
        at.Y += 6;
        Mouse(at, true);
        yield return null;
        Mouse(at, false);
        yield return null;
        ImGui.GetIO().SetAppAcceptingEvents(true);
    }

    /// <summary>Holds the mouse at <paramref name="at"/> for three frames, then tells
    /// <paramref name="hovered"/> whether an item shows hovered.</summary>
    public static void Hover(Vector2 at, Action<bool> hovered) => Queue(HoverAt(at, hovered));

    private static IEnumerable<object?> HoverAt(Vector2 at, Action<bool> hovered)
    {
        for (var frame = 0; frame < 3; frame++)
        {
            Mouse(at, false);
            yield return null;
        }
        hovered(ImGui.IsAnyItemHovered());
        ImGui.GetIO().SetAppAcceptingEvents(true);
    }

    /// <summary>The mouse at <paramref name="at"/> on the next frame, its left button as given.</summary>
    private static void Mouse(Vector2 at, bool down)
    {
        var io = ImGui.GetIO();
        io.SetAppAcceptingEvents(true);
        io.ClearEventsQueue();
        io.AddMousePosEvent(at.X, at.Y);
        io.AddMouseButtonEvent(0, down);
        io.SetAppAcceptingEvents(false);
    }

    /// <summary>The open popup of type <typeparamref name="T"/>: the program registers a new one
    /// each time it asks.</summary>
    public static T? Showing<T>() where T : Popup =>
        ((List<Popup>)typeof(PopupManager).GetField("Popups", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)
            .OfType<T>().LastOrDefault(p => p.IsOpen);

    /// <summary>
    /// A new copy of the runtime whose <paramref name="type"/> started with the given variables set:
    /// the watches and the capture read their switches once, at their first use.
    /// </summary>
    public static Type Switched(string type, params (string Name, string Value)[] variables)
    {
        foreach (var (name, value) in variables) Environment.SetEnvironmentVariable(name, value);
        try
        {
            var copy = new AssemblyLoadContext(type, true).LoadFromAssemblyPath(typeof(Runtime.Runtime).Assembly.Location);
            var switched = copy.GetType("ZalriVel.Runtime." + type, true)!;
            RuntimeHelpers.RunClassConstructor(switched.TypeHandle);
            return switched;
        }
        finally
        {
            foreach (var (name, _) in variables) Environment.SetEnvironmentVariable(name, null);
        }
    }

    /// <summary>The console's memory of the runtime copy that holds <paramref name="switched"/>.</summary>
    public static dynamic Memory(Type switched) =>
        Activator.CreateInstance(switched.Assembly.GetType("ZalriVel.Runtime.Memory.PSMemory")!, new byte[512 * 1024])!;

    /// <summary>Fresh settings in a new folder.</summary>
    public static string FreshSettings()
    {
        ConfigManager.Folder = NewFolder();
        ConfigManager.Load();
        return ConfigManager.Folder;
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("zalrivel").FullName;
}
