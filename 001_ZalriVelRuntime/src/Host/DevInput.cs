/*
 * Supplies scripted pad bits from the CRASH3_INPUT variable and fast-forwards the title wait and
 * cutscenes when the triangle bit is clear. Held reports the scripted buttons active at the time
 * elapsed since class initialization. SkipIntroOnTriangle, given the pad state, follows
 * DebugMode.CurrentLevel. It raises GameTime.Speed and mutes Audio until the level changes or the
 * skippable phase ends.
 */
using System.Diagnostics;
using System.Globalization;

namespace ZalriVel.Runtime.Host;

/// <summary>Dev-only scripted pad input and the intro skip.
/// CRASH3_INPUT="seconds:button[+button]:seconds,..." holds the buttons from the start
/// time for the given duration.</summary>
public static class DevInput
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Parsed once, at class initialization; each entry is a half-open window from From to To.
    /// </summary>
    static readonly (double From, double To, ushort Pad)[] Script = Parse(Environment.GetEnvironmentVariable("CRASH3_INPUT"));

    public static ushort Held()
    {
        double t = Clock.Elapsed.TotalSeconds;
        ushort held = 0;
        foreach (var (from, to, pad) in Script)
        {
            // Overlapping windows combine their button bits.
            if (t >= from && t < to)
            {
                held |= pad;
            }
        }
        return held;
    }

    const string KeySkipIntro = "skip_intro";
    public static bool SkipIntro
    {
        // Defaults to on when the key is missing; the setter saves the view config straight away.
        get => Config.ConfigManager.View.GetBool(KeySkipIntro, true);
        set { Config.ConfigManager.View.SetBool(KeySkipIntro, value); Config.ConfigManager.SaveView(Window.PanelManager.Panels); }
    }
    const double MenuAtSecs = 36.5;
    /// <summary>
    /// -1 means no level or title time seen yet; _titleAt is set on the first visit to level 0x3C
    /// and is never reset.
    /// </summary>
    static int _level = -1;
    static double _titleAt = -1;
    static int _skipLevel = -1;
    static bool _fastForward;
    const double SkipSpeed = 8; // x over real time

    /// <summary>Cutscene levels: 0x28-0x2A and 0x3A.</summary>
    static bool IsCutscene(int level) => level is >= 0x28 and <= 0x2A or 0x3A;

    public static void SkipIntroOnTriangle(ushort state)
    {
        int level = DebugMode.CurrentLevel;
        if (level != _level)
        {
            _level = level;
            Console.WriteLine($"[level] 0x{level:X2} at {GameTime.Seconds:0.0} s");
        }
        if (level == 0x3C && _titleAt < 0)
        {
            _titleAt = GameTime.Seconds;
        }
        // Example: title reached at 10.0 s game time, so the title wait lasts until 46.5 s.
        bool titleWait = level == 0x3C && _titleAt >= 0 && GameTime.Seconds - _titleAt < MenuAtSecs;
        // 0x1000 is the same mask Parse maps to "triangle"; skipping starts only when that bit is
        // clear.
        if (!_fastForward && (titleWait || IsCutscene(level)) && SkipIntro && (state & 0x1000) == 0)
        {
            _fastForward = true;
            _skipLevel = level;
            GameTime.Speed = SkipSpeed;
            Audio.Muted = true;
            Console.WriteLine($"[intro] Triangle: fast-forwarding level 0x{level:X2}");
        }
        else if (_fastForward)
        {
            // Ends when the level differs from the one the skip began in or the wait or cutscene
            // is over, restoring normal speed and sound.
            if (level != _skipLevel || (!titleWait && !IsCutscene(level)))
            {
                _fastForward = false;
                GameTime.Speed = 1;
                Audio.Muted = false;
                Console.WriteLine($"[intro] skip ended in level 0x{level:X2}");
            }
        }
    }

    static (double, double, ushort)[] Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }
        var list = new List<(double, double, ushort)>();
        foreach (string part in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = part.Split(':');
            // Entries without exactly three fields are ignored; numbers use the invariant culture,
            // so '.' is the decimal point.
            if (f.Length == 3)
            {
                double start = double.Parse(f[0], CultureInfo.InvariantCulture);
                ushort pad = 0;
                foreach (string name in f[1].Split('+'))
                {
                    // Unknown names add 0, so "cross+foo" gives just 0x4000.
                    pad |= name.Trim().ToLowerInvariant() switch
                    {
                        "up" => 0x10, "down" => 0x40, "left" => 0x80, "right" => 0x20,
                        "cross" or "x" => 0x4000, "circle" or "o" => 0x2000, "square" => 0x8000, "triangle" => 0x1000,
                        "start" => 0x0008, "select" => 0x0001,
                        "l1" => 0x0400, "r1" => 0x0800, "l2" => 0x0100, "r2" => 0x0200,
                        _ => 0
                    };
                }
                // Example: "2.5:cross+up:1" gives from 2.5, to 3.5, pad 0x4010.
                list.Add((start, start + double.Parse(f[2], CultureInfo.InvariantCulture), pad));
            }
        }
        return list.ToArray();
    }
}
