using System.Diagnostics;
using System.Globalization;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Runtime.Host;

/// <summary>
/// The game's own debug level select: a level request is staged here and written into
/// the game's next-level cell by <see cref="Apply"/>, called from the guest's vblank,
/// only while a playable level is running and no level change is pending.
/// </summary>
public static class DebugMode
{
    /// <summary>
    /// Holds NoLevel while no level change is pending.
    /// </summary>
    const uint NextLevelAddr = 0x80060AC0;
    const uint CurrentLevelAddr = 0x80060ABC;
    const uint NoLevel = 0xFFFFFFFF;
    public static bool Enabled { get; set; }
    public static int CurrentLevel // what is playing NOW; -1 when no guest yet
    {
        get { var m = Runtime.Mem; return m == null ? -1 : (int)m.ReadU32(CurrentLevelAddr); }
    }

    /// <summary>Can a level be requested right now: a playable level is running and
    /// no level change is pending.</summary>
    public static bool CanRequest
    {
        get
        {
            var m = Runtime.Mem;
            if (m == null)
            {
                return false;
            }
            uint lvl = m.ReadU32(CurrentLevelAddr);
            // Levels 2 to 60 count as playable.
            return lvl is >= 2 and <= 60 && m.ReadU32(NextLevelAddr) == NoLevel;
        }
    }

    /// <summary>Stage a level request for the next vblank. False if no level can be
    /// started right now (e.g. the game is already changing levels).</summary>
    public static bool Request(int id)
    {
        if (!CanRequest)
        {
            return false;
        }
        // Last request wins. A second Request before the next vblank replaces the first.
        Interlocked.Exchange(ref _pending, id);
        return true;
    }

    /// <summary>Called from the guest's own vblank handler.</summary>
    public static void Apply(IMemory m)
    {
        // Cheap check so most vblanks do no interlocked write.
        if (Volatile.Read(ref _pending) < 0)
        {
            return;
        }
        // Taking the request clears it, so it is written at most once. If the checks below fail,
        // the request is lost rather than retried.
        int id = Interlocked.Exchange(ref _pending, -1);
        uint lvl = m.ReadU32(CurrentLevelAddr);
        // Only write while no level change is pending and a playable level runs.
        if (id < 0 || m.ReadU32(NextLevelAddr) != NoLevel || lvl is < 2 or > 60)
        {
            return;
        }
        m.WriteU32(NextLevelAddr, (uint)id);
        Console.WriteLine($"[debug] level 0x{id:X2} ({NameOf(id)}) requested from 0x{lvl:X2}");
    }

    public static string NameOf(int id)
    {
        foreach (var l in Levels)
        {
            if (l.Id == id)
            {
                return l.Name;
            }
        }
        // An unlisted id is shown as hex, e.g. 58 becomes "0x3A".
        return $"0x{id:X2}";
    }

    public readonly record struct Level(int Id, string Name, string Group);

    /// <summary>
    /// The order here is the menu order. Cheats builds its bitmasks from these group names, so
    /// "secret" and "other" must keep their spelling.
    /// </summary>
    static Level[] LevelList()
    {
        static Level L(int id, string name, string room) => new(id, name, "debug.room." + room);

        return [
            L(11, "Toad Village", "1"), L(14, "Under Pressure", "1"), L(10, "Orient Express", "1"),
            L(12, "Bone Yard", "1"), L(13, "Makin' Waves", "1"), L(6, "Tiny Tiger (boss)", "1"),
            L(29, "Gee Wiz", "2"), L(36, "Hang 'em High", "2"), L(20, "Hog Ride", "2"),
            L(30, "Tomb Time", "2"), L(17, "Midnight Run", "2"), L(3, "Dingodile (boss)", "2"),
            L(16, "Dino Might!", "3"), L(28, "Deep Trouble", "3"), L(34, "High Time", "3"),
            L(21, "Road Crash", "3"), L(15, "Double Header", "3"), L(4, "N. Tropy (boss)", "3"),
            L(18, "Sphynxinator", "4"), L(19, "Bye Bye Blimps", "4"), L(25, "Tell No Tales", "4"),
            L(27, "Future Frenzy", "4"), L(24, "Tomb Wader", "4"), L(5, "N. Gin (boss)", "4"),
            L(35, "Gone Tomorrow", "5"), L(32, "Orange Asphalt", "5"), L(26, "Flaming Passion", "5"),
            L(23, "Mad Bombers", "5"), L(22, "Bug Lite", "5"), L(7, "N. Cortex (boss)", "5"),
            L(39, "Ski Crazed", "secret"), L(37, "Area 51?", "secret"), L(31, "Rings of Power", "secret"),
            L(33, "Hot Coco", "secret"), L(38, "Eggipus Rex", "secret"),
            L(2, "Time Twister (hub)", "other"), L(60, "Title screen", "other"),
            L(40, "Cutscene 0x28", "other"), L(41, "Cutscene 0x29", "other"), L(42, "Cutscene 0x2A", "other"),
        ];
    }
    public static readonly Level[] Levels = LevelList();
    static int _pending = -1;
    /// <summary>
    /// Counts from the first use of DebugMode, and CRASH3_WARP times are measured from then.
    /// </summary>
    static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

    // `CRASH3_WARP=seconds:hex level,...` warps with no console.
    static readonly (double At, int Lvl)[] Script = ParseScript();

    /// <summary>
    /// Example: "5:0B,20:1D" asks for level 0x0B at 5 s and 0x1D at 20 s. Entries must be in time
    /// order. A malformed entry throws.
    /// </summary>
    static (double, int)[] ParseScript()
    {
        var s = Environment.GetEnvironmentVariable("CRASH3_WARP");
        return string.IsNullOrWhiteSpace(s) ? [] : s.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split(':')).Select(p => (double.Parse(p[0], CultureInfo.InvariantCulture), Convert.ToInt32(p[1], 16))).ToArray();
    }

    static int _scriptNext;

    /// <summary>Runs the scripted warps: each is retried until accepted, or dropped once
    /// ten seconds have passed since its time.</summary>
    public static void Tick()
    {
        // Only the first unfinished entry is tried. Later entries wait behind it.
        if (_scriptNext < Script.Length && Clock.Elapsed.TotalSeconds >= Script[_scriptNext].At)
        {
            if (Request(Script[_scriptNext].Lvl) || Clock.Elapsed.TotalSeconds > Script[_scriptNext].At + 10)
            {
                _scriptNext++;
            }
        }
    }
}
