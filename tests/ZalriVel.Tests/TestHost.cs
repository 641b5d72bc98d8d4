using System.Runtime.InteropServices;
using ZalriVel.Runtime;
using ZalriVel.Runtime.Config;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalriVel.Tests;

/// <summary>The program's window, started once for the tests that draw.</summary>
internal static class TestHost
{
    private static bool _started;

    /// <summary>Skips where ImGui's native library can't be had, else starts the host once.</summary>
    public static void Start()
    {
        Skip.If(RuntimeInformation.ProcessArchitecture != Architecture.X64,
            "ImGui.NET ships its native library for x86-64 only");
        Skip.IfNot(NativeLibrary.TryLoad("cimgui", typeof(ImGuiNET.ImGui).Assembly, null, out _),
            "ImGui.NET's native library does not load here (it needs glibc 2.38 or later)");
        if (_started) return;
        ConfigManager.Folder = NewFolder();
        Runtime.Runtime.Start("tests");
        _started = true;
    }

    /// <summary>Pumps the given number of host frames.</summary>
    public static void Frames(int count)
    {
        for (var i = 0; i < count; i++) Assert.True(Runtime.Runtime.Pump());
    }

    /// <summary>Fresh settings in a new folder.</summary>
    public static string FreshSettings()
    {
        ConfigManager.Folder = NewFolder();
        ConfigManager.Load();
        return ConfigManager.Folder;
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("zalrivel").FullName;
}
