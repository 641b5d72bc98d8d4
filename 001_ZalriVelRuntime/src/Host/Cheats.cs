/*
 * Applies game cheat toggles kept as booleans in the view config to guest memory. Set stores and
 * saves a toggle, Load turns on DebugMode at startup when the level-select cheat is stored on, and
 * Apply runs at most once per frame count. Apply acts only while the current-level cell read by
 * DebugMode holds 2 to 0x3C. It then ORs per-level bit masks, built from DebugMode.Levels, into
 * fixed cells, and also runs PlayerCheats and any CRASH3_POKE byte fills.
 */
using ZalriVel.Runtime.Config;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Runtime.Host;

/// <summary>
/// Game cheat toggles, stored in the view config. Re-asserted once per vblank while
/// a level is playing.
/// </summary>
public static class Cheats
{
    public const string Crystals = "cheat.crystals";
    public const string Gems = "cheat.gems";
    public const string Relics = "cheat.relics";
    public const string Levels = "cheat.levels";
    public const string Lives = "cheat.lives";
    public const string Powers = "cheat.powers";
    public const string God = "cheat.god";
    public const string Jumps = "cheat.jumps";
    public static readonly string[] All = [Crystals, Gems, Relics, Levels, Lives, Powers, God, Jumps];

    public static bool On(string key) => ConfigManager.View.GetBool(key, false);

    public static void Set(string key, bool on)
    {
        ConfigManager.View.SetBool(key, on);
        ConfigManager.SaveView(Window.PanelManager.Panels);
        // Turning this cheat off never clears DebugMode.Enabled; turning it on sets it.
        if (key == Levels) DebugMode.Enabled = on || DebugMode.Enabled;
        Console.WriteLine($"[cheat] {key} {(on ? "on" : "off")}");
    }

    public static void Load() { if (On(Levels)) DebugMode.Enabled = true; }

    public static void Apply(IMemory m)
    {
        long c = FrameClock.Count;
        // Skips repeat calls within one frame count, so every write below happens once per frame
        // count.
        if (c == _lastVBlank)
        {
            return;
        }

        _lastVBlank = c;
        // Only acts on the level when one is actually playing.
        uint n = m.ReadU32(0x80060ABCu);
        // 0x3C is 60, the same playable range that DebugMode.CanRequest checks.
        if (n is < 2 or > 0x3C)
        {
            return;
        }

        if (On(Lives))
        {
            m.WriteU16(0x80068F58u, 25344); // 99 
        }

        if (On(Powers))
        {
            m.WriteU16(0x80069178u, 0x003F);
        }

        if (On(Crystals))
        {
            SetBits(m, 0x8006912Cu, RoomLevels);
        }

        if (On(Gems))
        {
            SetBits(m, 0x80068FB0u, RoomLevels | SecretLevels);
        }

        if (On(Relics))
        {
            for (uint i = 0; i < 3; i++)
            {
                // Three 6-byte masks at a stride of 6: 0x800691B4, 0x800691BA and 0x800691C0.
                SetBits(m, 0x800691B4u + 6 * i, RoomLevels | SecretLevels);
            }
        }

        if (On(Levels))
        {
            SetBits(m, 0x80069152u, RoomLevels | SecretLevels | BossLevels | 0x300UL);
        }

        PlayerCheats.Apply(m);

        // CRASH3_POKE "lo-hi-bb,..." writes byte bb over lo..hi once per vblank
        // while the level is 0x02 or 0x28.
        if (n is 0x02 or 0x28)
        {
            foreach (var (lo, hi, bb) in Pokes)
            {
                for (uint a = lo; a < hi; a++)
                {
                    m.WriteU8(a, bb);
                }
            }
        }
    }

    /// <summary>
    /// Sets bit Id for each listed level that matches pick, e.g. Toad Village (Id 11) sets bit 11.
    /// </summary>
    static ulong Bits(Func<DebugMode.Level, bool> pick) => DebugMode.Levels.Where(pick)
        .Aggregate(0UL, (bits, l) => bits | 1UL << l.Id);

    static bool IsBoss(int id) => id is >= 3 and <= 7;
    /// <summary>
    /// Excludes the secret and other groups and ids 3 to 7, so it holds the numbered rooms'
    /// non-boss levels.
    /// </summary>
    static readonly ulong RoomLevels =
        Bits(l => l.Group is not ("debug.room.secret" or "debug.room.other") && !IsBoss(l.Id));
    static readonly ulong SecretLevels = Bits(l => l.Group == "debug.room.secret");
    static readonly ulong BossLevels = Bits(l => IsBoss(l.Id));

    /// <summary>
    /// ORs in the mask one byte at a time, low byte first, and never clears a bit; only the low 48
    /// bits are used. Bit 11 lands in byte at+1 as 0x08.
    /// </summary>
    static void SetBits(IMemory m, uint at, ulong bits)
    {
        for (uint i = 0; i < 6; i++)
        {
            m.WriteU8(at + i, (byte)(m.ReadU8(at + i) | (byte)(bits >> (8 * (int)i))));
        }
    }

    /// <summary>
    /// An entry such as "80070000-80070010-FF" (or with ':') gives lo 0x80070000, hi 0x80070010 and
    /// byte 0xFF; Apply writes 16 bytes, since hi is exclusive. An unset variable gives no entries.
    /// </summary>
    static readonly (uint Lo, uint Hi, byte B)[] Pokes = (Environment.GetEnvironmentVariable("CRASH3_POKE") ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('-', ':')).Select(p =>
            (Convert.ToUInt32(p[0], 16), Convert.ToUInt32(p[1], 16), Convert.ToByte(p[2], 16))).ToArray();

    static long _lastVBlank = -1;
}
