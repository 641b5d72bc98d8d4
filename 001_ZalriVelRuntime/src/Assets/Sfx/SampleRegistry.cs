using System.IO.Hashing;
using ZalriVel.Runtime.Host;

namespace ZalriVel.Runtime.Assets.Sfx;

/// <summary>
/// The samples the sound chip played while <see cref="Enabled"/>. The chip would note each sample
/// it starts with <see cref="Note"/>; it is not here (README), so in a run the list stays empty.
/// </summary>
public static class SampleRegistry
{
    private static readonly Dictionary<ulong, SeenSample> Seen = new();

    public static volatile bool Enabled;

    /// <summary>Notes a sample started at <paramref name="rate"/> Hz: its ADPCM blocks up to the
    /// one that ends it. Returns its hash, also while not collecting.</summary>
    public static ulong Note(byte[] adpcm, int rate)
    {
        var hash = XxHash64.HashToUInt64(adpcm);
        if (!Enabled) return hash;
        lock (Seen)
        {
            if (!Seen.TryGetValue(hash, out var seen))
            {
                Seen[hash] = seen = new SeenSample
                {
                    Hash = hash, Adpcm = adpcm, NaturalRate = rate, FirstSeen = FrameClock.Now,
                    // The end block's flags: bit 0 ends the sample, bit 1 jumps back to the loop.
                    Loops = adpcm.Length >= 16 && (adpcm[^15] & 3) == 3,
                };
            }
            seen.Hits++;
        }
        return hash;
    }

    public static SeenSample[] Snapshot()
    {
        lock (Seen) return Seen.Values.ToArray();
    }

    public static SeenSample? Get(ulong hash)
    {
        lock (Seen) return Seen.GetValueOrDefault(hash);
    }

    public static void Clear()
    {
        lock (Seen) Seen.Clear();
    }
}
