using ZalriVel.Runtime.Cdrom;

namespace ZalriVel.Runtime.Assets.Xa;

/// <summary>Reads a streamed track's XA ADPCM sectors off the disc image and decodes them.</summary>
public static class XaExport
{
    private static readonly int[] Pos = { 0, 60, 115, 98 };
    private static readonly int[] Neg = { 0, 0, -52, -55 };

    /// <summary>Sectors without the track after which it counts as ended.</summary>
    private const int MaxGap = 64;

    /// <summary>
    /// Decodes the track of <paramref name="file"/> and <paramref name="channel"/> that starts at
    /// <paramref name="lba"/> on the game's disc (<see cref="Runtime.CdPath"/>), up to its end of
    /// file or <paramref name="maxSeconds"/>. Null when there is no disc or none of it is there.
    /// </summary>
    public static AudioClip? Decode(int lba, byte file, byte channel, int maxSeconds)
    {
        try
        {
            if (string.IsNullOrEmpty(Runtime.CdPath)) return null;
            using var disc = DiscImage.Open(Runtime.CdPath);
            return Decode(disc, lba, file, channel, maxSeconds);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"[assets] XA track {file}:{channel} at {lba}: {e.Message}");
            return null;
        }
    }

    internal static AudioClip? Decode(IDiscImage disc, int lba, byte file, byte channel, int maxSeconds)
    {
        var pcm = new List<short>();
        int channels = 0, rate = 0, gap = 0;
        var state = new int[4];
        for (int sector = lba; gap < MaxGap; sector++)
        {
            byte[] raw;
            try { raw = disc.ReadSectorRaw(sector); }
            catch (ArgumentOutOfRangeException) { break; }
            // Mode 2 with the subheader's file, channel, submode and coding at 16 to 19; the
            // submode's audio (4) and form 2 (0x20) bits mark XA audio.
            if (raw[15] != 2 || raw[16] != file || raw[17] != channel || (raw[18] & 0x24) != 0x24)
            {
                gap++;
                continue;
            }
            gap = 0;
            int coding = raw[19];
            channels = (coding & 1) != 0 ? 2 : 1;
            rate = (coding & 4) != 0 ? 18900 : 37800;
            bool eight = (coding & 0x10) != 0;
            for (int g = 0; g < 18; g++) DecodeGroup(raw.AsSpan(24 + g * 128, 128), eight, channels, state, pcm);
            if ((raw[18] & 0x80) != 0 || pcm.Count >= (long)maxSeconds * rate * channels) break;
        }
        return pcm.Count == 0 ? null : new AudioClip { Pcm = pcm.ToArray(), Channels = channels, Rate = rate };
    }

    /// <summary>One 128-byte sound group: 8 units of 28 four-bit samples (4 units at eight bits),
    /// their shift and filter in bytes 4 onward; stereo units alternate left and right.</summary>
    private static void DecodeGroup(ReadOnlySpan<byte> group, bool eight, int channels, int[] state, List<short> pcm)
    {
        int units = eight ? 4 : 8;
        var samples = new short[units, 28];
        for (int u = 0; u < units; u++)
        {
            int param = group[4 + u];
            int shift = param & 15;
            if (shift > 12) shift = 9;
            int filter = (param >> 4) & 3;
            // Left and mono use the first old/older pair, right the second.
            int c = channels == 2 ? u & 1 : 0;
            for (int i = 0; i < 28; i++)
            {
                int b = eight ? group[16 + i * 4 + u] : group[16 + i * 4 + u / 2] >> (u % 2 * 4) & 15;
                int s = ((b << (eight ? 24 : 28)) >> 16) >> shift;
                s = Math.Clamp(s + ((state[c * 2] * Pos[filter] + state[c * 2 + 1] * Neg[filter] + 32) >> 6), short.MinValue, short.MaxValue);
                state[c * 2 + 1] = state[c * 2];
                state[c * 2] = s;
                samples[u, i] = (short)s;
            }
        }
        if (channels == 1)
        {
            for (int u = 0; u < units; u++)
                for (int i = 0; i < 28; i++) pcm.Add(samples[u, i]);
            return;
        }
        for (int u = 0; u < units; u += 2)
            for (int i = 0; i < 28; i++)
            {
                pcm.Add(samples[u, i]);
                pcm.Add(samples[u + 1, i]);
            }
    }
}
