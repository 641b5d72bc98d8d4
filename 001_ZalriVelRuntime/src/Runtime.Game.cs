// The game side. Its game thread is a plain stand-in (README) for the recompiled game, which is not
// here: it only polls for interrupts, so each vblank runs the runtime's own work.
using Silk.NET.Input;
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Context;
using ZalriVel.Runtime.Host;
using ZalriVel.Runtime.Interrupts;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Runtime;

/// <summary>The game side: the console's memory, the vblank and the game thread.</summary>
public static partial class Runtime
{
    public const int RamSize = 2 * 1024 * 1024;

    /// <summary>Keeps an address to a word of RAM.</summary>
    public const uint RamWordMask = RamSize - 4;

    /// <summary>The console's memory; null until the game side starts.</summary>
    public static IMemory? Mem { get; private set; }
    public static CpuContext? Cpu { get; private set; }
    public static Gpu? Gpu { get; private set; }

    /// <summary>The pad as the console reports it: a button's bit reads 0 while it is held.</summary>
    public static ushort PadState { get; private set; } = 0xFFFF;

    // Console buttons, with the bit DevInput's script gives each, the bound key and the gamepad
    // buttons (HostWindow.IsPadButtonDown numbers; the left stick moves like the D-pad).
    static readonly (int Bit, Func<KeyBindings, string> Key, int Pad, int Stick)[] Buttons =
    [
        (0x4000, k => k.Cross, 0, -1), (0x2000, k => k.Circle, 1, -1), (0x8000, k => k.Square, 2, -1),
        (0x1000, k => k.Triangle, 3, -1), (0x0400, k => k.L1, 9, -1), (0x0800, k => k.R1, 10, -1),
        (0x0008, k => k.Start, 6, -1), (0x0001, k => k.Select, 4, -1),
        (0x0010, _ => "Up", 11, 104), (0x0040, _ => "Down", 12, 105), (0x0080, _ => "Left", 13, 102), (0x0020, _ => "Right", 14, 103),
    ];

    static readonly WallClockVBlankSource VBlank = new();
    static CancellationTokenSource? _game;
    static Thread? _gameThread;
    static int _hostPad;

    /// <summary>Starts the game side: the memory with the loaded BIOS, the game thread and the vblank.</summary>
    public static void StartGame()
    {
        StopGame();
        var (cpu, mem) = (new CpuContext(), new PSMemory(Bios));
        (Cpu, Mem, Gpu) = (cpu, mem, new Gpu());
        InterruptController.Reset();
        Irq.Deliver = OnVBlank;
        var cts = new CancellationTokenSource();
        _game = cts;
        _gameThread = new Thread(() => GameLoop(cpu, mem, cts.Token)) { IsBackground = true, Name = "game" };
        _gameThread.Start();
        VBlank.Start(() => InterruptController.Raise(Irq.VBlank));
        Console.WriteLine("[game] game side started");
    }

    /// <summary>Stops the vblank and the game thread; the memory stays.</summary>
    internal static void StopGame()
    {
        VBlank.Stop();
        if (_game == null) return;
        _game.Cancel();
        _gameThread?.Join();
        _game.Dispose();
        (_game, _gameThread) = (null, null);
        Console.WriteLine("[game] game side stopped");
    }

    /// <summary>The game thread: it only polls for interrupts, as the game does at its boundaries.</summary>
    static void GameLoop(CpuContext cpu, IMemory mem, CancellationToken token)
    {
        try
        {
            while (!token.WaitHandle.WaitOne(1)) Irq.Poll(cpu, mem);
        }
        catch (Exception e) { Ui?.ReportCrash(e); }
    }

    /// <summary>The runtime's work at each vblank, on the game thread.</summary>
    static void OnVBlank(int irq)
    {
        if (irq != Irq.VBlank) return;
        FrameClock.CountVBlank();
        DebugMode.Tick();
        DebugMode.Apply(Mem!);
        PadState = (ushort)~(Volatile.Read(ref _hostPad) | DevInput.Held());
        DevInput.SkipIntroOnTriangle(PadState);
    }

    /// <summary>Reads the bound keys and the first gamepad, on the window's thread.</summary>
    static void SamplePad()
    {
        var keys = ConfigManager.Game.Keys;
        var kb = HostWindow.Input.Keyboards.Count > 0 ? HostWindow.Input.Keyboards[0] : null;
        int held = 0;
        foreach (var (bit, key, pad, stick) in Buttons)
            if (kb != null && Enum.TryParse(key(keys), out Key k) && kb.IsKeyPressed(k)
                || HostWindow.IsPadButtonDown(pad) || HostWindow.IsPadButtonDown(stick))
                held |= bit;
        Volatile.Write(ref _hostPad, held);
    }
}
