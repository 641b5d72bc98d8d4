using System.Runtime.CompilerServices;
using ZalriVel.Runtime;
using ZalriVel.Runtime.Host;
using ZalriVel.Runtime.Host.Window;
using ZalriVel.Runtime.Interrupts;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Tests;

public class GameTests
{
    const uint CurrentLevel = 0x80060ABC, NextLevel = 0x80060AC0, NoLevel = 0xFFFFFFFF;
    static string _captures = "";

    // The watches and the capture read their variables once, at their first use, so they are set
    // before any test runs.
    [ModuleInitializer]
    internal static void SetVariables()
    {
        _captures = TestHost.NewFolder();
        Environment.SetEnvironmentVariable("GT2_WATCH_ADDRESS", "801FFF00");
        Environment.SetEnvironmentVariable("CRASH3_CAPTURE", _captures);
        Environment.SetEnvironmentVariable("CRASH3_CAPTURE_AT", "0");
        Environment.SetEnvironmentVariable("CRASH3_CAPTURE_BURST", "2");
        Environment.SetEnvironmentVariable("MOVRING", "1");
        Environment.SetEnvironmentVariable("STALL_STACK", "1");
    }

    // The game side with its thread stopped, so only the test drives it.
    static IMemory QuietGame()
    {
        Runtime.Runtime.StartGame();
        Runtime.Runtime.StopGame();
        return Runtime.Runtime.Mem!;
    }

    [Fact]
    public void TheVBlankWritesARequestedLevel()
    {
        Runtime.Runtime.StartGame();
        try
        {
            var mem = Runtime.Runtime.Mem!;
            mem.WriteU32(CurrentLevel, 11);
            mem.WriteU32(NextLevel, NoLevel);
            Assert.True(DebugMode.Request(29));
            Assert.True(SpinWait.SpinUntil(() => mem.ReadU32(NextLevel) == 29, 2000));
            Assert.False(DebugMode.CanRequest);
            Assert.True(FrameClock.Count > 0);
        }
        finally { Runtime.Runtime.StopGame(); }
    }

    [Fact]
    public void ALevelIsRefusedOutsideAPlayableLevel()
    {
        var mem = QuietGame();
        mem.WriteU32(CurrentLevel, 61);
        mem.WriteU32(NextLevel, NoLevel);
        Assert.False(DebugMode.Request(11));
        InterruptController.Raise(Irq.VBlank);
        Irq.Poll(Runtime.Runtime.Cpu!, mem);
        Assert.Equal(NoLevel, mem.ReadU32(NextLevel));
    }

    [Fact]
    public void MemoryMirrorsRamAndMapsTheBios()
    {
        var bios = new byte[512 * 1024];
        bios[0x10] = 0x3C;
        var mem = new PSMemory(bios);
        mem.WriteU32(0x00001000, 0x12345678);
        mem.WriteU8(0xA0001000, 0x99);
        Assert.Equal(0x12345699u, mem.ReadU32(0x80001000));
        Assert.Equal(0x1234, mem.ReadU16(0xA0001002));
        mem.WriteU32(0xBFC00010, 0);
        Assert.Equal(0x3Cu, mem.ReadU32(0x9FC00010));
        mem.WriteU16(0x1F800004, 7);
        Assert.Equal(7, mem.ReadU16(0x9F800004));
        Assert.Equal(0, mem.ReadU16(0x00000004));
    }

    [Fact]
    public void TriangleFastForwardsACutsceneMutedUntilTheLevelChanges()
    {
        TestHost.FreshSettings();
        var mem = QuietGame();
        mem.WriteU32(CurrentLevel, 0x28);
        DevInput.SkipIntroOnTriangle(0xEFFF);
        Assert.Equal(8, GameTime.Speed);
        Assert.True(Audio.Muted);
        mem.WriteU32(CurrentLevel, 11);
        DevInput.SkipIntroOnTriangle(0xFFFF);
        Assert.Equal(1, GameTime.Speed);
        Assert.False(Audio.Muted);
    }

    [Fact]
    public void APacketChainThatLoopsThrows()
    {
        using var chain = new GpuPacketChain(0x80010000);
        chain.Visit(0x80010000);
        chain.Visit(0x80010040);
        var e = Assert.Throws<InvalidOperationException>(() => chain.Visit(0x00010000));
        Assert.Contains("repeated=0x00010000", e.Message);
    }

    [Fact]
    public void AWriteFeedsTheMemoryWatch()
    {
        var mem = QuietGame();
        var error = Console.Error;
        var log = new StringWriter();
        Console.SetError(log);
        try { mem.WriteU16(0xA01FFF02, 1); }
        finally { Console.SetError(error); }
        Assert.Contains("written (2 bytes at 0x001FFF02)", log.ToString());
    }

    [SkippableFact]
    public void FramesAreCapturedToTheFolder()
    {
        TestHost.Start();
        TestHost.Frames(2);
        Assert.True(File.Exists(Path.Combine(_captures, "t0_0.bmp")));
        Assert.True(File.Exists(Path.Combine(_captures, "t0_1.bmp")));
    }

    [SkippableFact]
    public void TheDebugMenuAsksBeforeTurningDebugOn()
    {
        TestHost.Start();
        var popup = PopupManager.Get<DebugModePopup>()!;
        popup.Open();
        TestHost.Frames(2);
        Assert.True(popup.IsOpen);
        Assert.False(DebugMode.Enabled);
        popup.Close();
    }
}
