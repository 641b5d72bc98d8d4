/*
 * Tests the game side of the runtime: memory mirroring and BIOS mapping, how the VBlank handles
 * level requests and pad input, fast-forwarding with Triangle, memory-watch logging, frame capture
 * and the debug menu. CurrentLevel and NextLevel are game RAM words, and NoLevel in NextLevel
 * means no change is pending. QuietGame starts and then stops the game, so memory and the CPU
 * exist but only the test writes memory; VBlank raises and polls the interrupt by hand. Settings,
 * input and debug state are static, so tests restore what they change.
 */
using ImGuiNET;
using Silk.NET.Input;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Host;
using ZalriVel.Runtime.Host.Window;
using ZalriVel.Runtime.Interrupts;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Tests;

public class GameTests
{
    const uint CurrentLevel = 0x80060ABC, NextLevel = 0x80060AC0, NoLevel = 0xFFFFFFFF;

    // The game side with its thread stopped, so only the test drives it.
    static IMemory QuietGame()
    {
        // Stopping right after starting leaves Mem and Cpu set up, with no game thread left to
        // change them.
        Runtime.Runtime.StartGame();
        Runtime.Runtime.StopGame();
        return Runtime.Runtime.Mem!;
    }

    [Fact]
    public void TheVBlankWritesARequestedLevel()
    {
        // Here the game thread keeps running, so its own VBlank has to write the request; the test
        // polls for up to 10 seconds.
        Runtime.Runtime.StartGame();
        try
        {
            var mem = Runtime.Runtime.Mem!;
            mem.WriteU32(CurrentLevel, 11);
            mem.WriteU32(NextLevel, NoLevel);
            Assert.True(DebugMode.Request(29));
            Assert.True(SpinWait.SpinUntil(() => mem.ReadU32(NextLevel) == 29, 10000));
            // Once the level is written, no further request is accepted.
            Assert.False(DebugMode.CanRequest);
            Assert.True(FrameClock.Count > 0);
        }
        finally { Runtime.Runtime.StopGame(); }
    }

    [Fact]
    public void ARequestIsDroppedWhenThePlayableLevelEndsBeforeTheVBlank()
    {
        var mem = QuietGame();
        mem.WriteU32(CurrentLevel, 11);
        mem.WriteU32(NextLevel, NoLevel);
        Assert.True(DebugMode.Request(29));
        // The level changes to 61 before the VBlank, so the request is dropped and NextLevel keeps
        // NoLevel.
        mem.WriteU32(CurrentLevel, 61);
        VBlank(mem);
        Assert.Equal(NoLevel, mem.ReadU32(NextLevel));
    }

    static void VBlank(IMemory mem)
    {
        InterruptController.Raise(Irq.VBlank);
        // Poll needs the Cpu that StartGame created.
        Irq.Poll(Runtime.Runtime.Cpu!, mem);
    }

    [Fact]
    public void MemoryMirrorsRamAndMapsTheBios()
    {
        // Set before the game starts, so the mapped BIOS shows this byte.
        Runtime.Runtime.Bios[0x10] = 0x3C;
        var mem = QuietGame();
        mem.WriteU32(0x00001000, 0x12345678);
        mem.WriteU8(0xA0001000, 0x99);
        // 0x00001000, 0x80001000 and 0xA0001000 reach the same RAM. The byte write replaces the
        // low byte of 0x12345678, giving 0x12345699, and the halfword at +2 is 0x1234.
        Assert.Equal(0x12345699u, mem.ReadU32(0x80001000));
        Assert.Equal(0x1234, mem.ReadU16(0xA0001002));
        // A write to the BIOS at 0xBFC00010 leaves it unchanged, as read through 0x9FC00010.
        mem.WriteU32(0xBFC00010, 0);
        Assert.Equal(0x3Cu, mem.ReadU32(0x9FC00010));
        mem.WriteU16(0x1F800004, 7);
        // The 0x1F800000 region appears again at 0x9F800000 but stays apart from RAM, where
        // address 4 still reads 0.
        Assert.Equal(7, mem.ReadU16(0x9F800004));
        Assert.Equal(0, mem.ReadU16(0x00000004));
    }

    [Fact]
    public void TriangleFastForwardsACutsceneMutedUntilTheLevelChanges()
    {
        TestHost.FreshSettings();
        var mem = QuietGame();
        mem.WriteU32(CurrentLevel, 0x28);
        // The pad word is active low: 0xEFFF clears bit 0x1000, which the test treats as Triangle
        // held during level 0x28, giving speed 8 and muted audio. 0xFFFF on level 11 restores
        // both.
        DevInput.SkipIntroOnTriangle(0xEFFF);
        Assert.Equal(8, GameTime.Speed);
        Assert.True(Audio.Muted);
        mem.WriteU32(CurrentLevel, 11);
        DevInput.SkipIntroOnTriangle(0xFFFF);
        Assert.Equal(1, GameTime.Speed);
        Assert.False(Audio.Muted);
    }

    [Fact]
    public void AWriteFeedsTheMemoryWatch()
    {
        // The watch is set at 0x801FFF00. The write goes through the 0xA0 mirror two bytes further
        // on, and the log shows the physical address 0x001FFF02.
        var mem = TestHost.Memory(TestHost.Switched("Memory.MemoryWatch", ("GT2_WATCH_ADDRESS", "801FFF00")));
        var error = Console.Error;
        var log = new StringWriter();
        // The watch writes to Console.Error, so it is captured here and restored in finally.
        Console.SetError(log);
        try { mem.WriteU16(0xA01FFF02u, (ushort)1); }
        finally { Console.SetError(error); }
        Assert.Contains("written (2 bytes at 0x001FFF02)", log.ToString());
    }

    [SkippableFact]
    public void FramesAreCapturedToTheFolder()
    {
        TestHost.Start();
        var folder = TestHost.NewFolder();
        var capture = TestHost.Switched("Host.Window.DevCapture", ("CRASH3_CAPTURE", folder), ("CRASH3_CAPTURE_AT", "0"), ("CRASH3_CAPTURE_BURST", "2"));
        TestHost.Frames(1);
        var size = HostWindow.Window.FramebufferSize;
        // With capture starting at frame 0 and a burst of 2, two AfterRender calls give t0_0.bmp
        // and t0_1.bmp.
        for (var i = 0; i < 2; i++, Thread.Sleep(10)) capture.GetMethod("AfterRender")!.Invoke(null, [HostWindow.Gl, size.X, size.Y]);
        Assert.True(File.Exists(Path.Combine(folder, "t0_0.bmp")));
        Assert.True(File.Exists(Path.Combine(folder, "t0_1.bmp")));
    }

    [SkippableFact]
    public void TheDebugMenuTurnsDebugOnOnceConfirmed()
    {
        TestHost.Start();
        var popup = PopupManager.Get<DebugModePopup>()!;
        popup.Open();
        TestHost.Frames(1);
        Assert.False(DebugMode.Enabled);
        // Confirm is the left one of the two buttons centred together.
        TestHost.ClickLowestItem(ImGui.GetIO().DisplaySize.X / 2 - 70);
        TestHost.Played();
        Assert.True(DebugMode.Enabled);
        Assert.False(popup.IsOpen);
        // DebugMode.Enabled is static, so it is reset for later tests.
        DebugMode.Enabled = false;
    }

    /// <summary>A keyboard holding one key, in place of the window's.</summary>
    private sealed class Held(Key key) : IInputContext, IKeyboard
    {
        /// <summary>
        /// Held reports only its one key as pressed; the other input lists are empty, and adding or
        /// removing event handlers does nothing.
        /// </summary>
        public IReadOnlyList<IKeyboard> Keyboards => [this];
        public IReadOnlyList<IMouse> Mice => [];
        public IReadOnlyList<IGamepad> Gamepads => [];
        public bool IsKeyPressed(Key pressed) => pressed == key;
        public event Action<IKeyboard, Key, int>? KeyDown { add { } remove { } }
        public event Action<IKeyboard, Key, int>? KeyUp { add { } remove { } }
        public event Action<IKeyboard, char>? KeyChar { add { } remove { } }
        public void Dispose() { }
    }

    [SkippableFact]
    public void ABoundKeyHeldDuringAFrameReadsLowInThePadAtTheNextVBlank()
    {
        TestHost.Start();
        TestHost.FreshSettings();
        // Cross is bound to V, the key that Held reports.
        ConfigManager.Game.Keys.Cross = "V";
        var mem = QuietGame();
        var input = typeof(HostWindow).GetProperty(nameof(HostWindow.Input))!;
        var window = input.GetValue(null);
        input.SetValue(null, new Held(Key.V));
        // The window's own input is restored in finally, so later tests still read real input.
        try { TestHost.Frames(1); }
        finally { input.SetValue(null, window); }
        VBlank(mem);
        // The key held during the frame shows at the next VBlank: Cross is bit 0x4000, cleared in
        // the active-low pad word.
        Assert.Equal(0xFFFF & ~0x4000, Runtime.Runtime.PadState);
    }
}
