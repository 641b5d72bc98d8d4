namespace ZalriVel.Runtime.Assets.Sfx;

/// <summary>The sound chip's ADPCM: 16-byte blocks of 28 four-bit samples.</summary>
public static class SpuAdpcm
{
    // The prediction filters' weights, in 64ths.
    private static readonly int[] Pos = { 0, 60, 115, 98, 122 };
    private static readonly int[] Neg = { 0, 0, -52, -55, -60 };

    /// <summary>Decodes whole blocks to mono samples, up to and including the block whose end
    /// flag is set.</summary>
    public static short[] Decode(byte[] adpcm)
    {
        var pcm = new List<short>(adpcm.Length / 16 * 28);
        int old = 0, older = 0;
        for (int b = 0; b + 16 <= adpcm.Length; b += 16)
        {
            // Byte 0: shift in the low nibble (13 to 15 act as 9), filter above it.
            int shift = adpcm[b] & 15;
            if (shift > 12) shift = 9;
            int filter = Math.Min((adpcm[b] >> 4) & 7, 4);
            for (int i = 0; i < 28; i++)
            {
                int nibble = (adpcm[b + 2 + i / 2] >> (i % 2 * 4)) & 15;
                // Sign-extends the nibble into the top of a 16-bit sample, then shifts it down.
                int s = ((nibble << 28) >> 16) >> shift;
                s += (old * Pos[filter] + older * Neg[filter] + 32) >> 6;
                s = Math.Clamp(s, short.MinValue, short.MaxValue);
                older = old;
                old = s;
                pcm.Add((short)s);
            }
            if ((adpcm[b + 1] & 1) != 0) break;
        }
        return pcm.ToArray();
    }
}
