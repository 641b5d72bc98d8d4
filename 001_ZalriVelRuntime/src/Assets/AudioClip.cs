using ZalriVel.Runtime.Assets.Decoders;
namespace ZalriVel.Runtime.Assets;
/// <summary>
/// One decoded audio clip, interleaved signed 16-bit at its own rate. Any container the
/// shared decoder set can read becomes a clip.
/// </summary>
public sealed class AudioClip
{
    /// <summary>Sample frames: one per channel row at Rate.</summary>
    public int Frames => Channels > 0 ? Pcm.Length / Channels : 0;
    /// <summary>Playback duration at the clip's own rate.</summary>
    public double Seconds => Rate > 0 ? (double)Frames / Rate : 0;

    /// <summary>Decodes a whole container through the shared format set.</summary>
    public static AudioClip Decode(string name, byte[] data)
    {
        using var decoder = PcmDecoderFactory.Open(name, data);
        // At least one channel keeps the chunk non-empty and the Frames division valid.
        int channels = Math.Max(1, decoder.Channels);
        var chunk = new short[4096 * channels];
        // This is only a capacity hint. It is capped so a large declared length cannot force a
        // huge allocation. When the length is unknown, it starts at 65536 samples.
        var pcm = new List<short>(decoder.TotalFrames > 0
            ? (int)Math.Min(decoder.TotalFrames * channels, (1 << 30) - 1) : 1 << 16);
        while (true)
        {
            int got = decoder.ReadFrames(chunk, 4096);
            if (got <= 0) break;
            for (int i = 0; i < got * channels; i++) pcm.Add(chunk[i]);
        }
        return new AudioClip { Pcm = pcm.ToArray(), Channels = channels, Rate = decoder.SampleRate };
    }

    /// <summary>Loads and decodes, or reports and returns null so a bad file disarms one sample
    /// instead of the game.</summary>
    public static AudioClip? TryLoad(string path)
    {
        try { return Decode(path, File.ReadAllBytes(path)); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[assets] cannot decode '{path}': {ex.Message}");
            return null;
        }
    }

    /// <summary>A mono mix: the clip itself when it has one channel, otherwise the average of
    /// all channels per frame.</summary>
    public short[] Mono()
    {
        // A mono clip returns its own Pcm array, so writes to the result change the clip.
        if (Channels == 1) return Pcm;
        var mono = new short[Frames];
        for (int f = 0; f < mono.Length; f++)
        {
            int sum = 0;
            for (int c = 0; c < Channels; c++) sum += Pcm[f * Channels + c];
            // Integer division truncates toward zero. For example, stereo samples -3 and 0 mix to
            // -1.
            mono[f] = (short)(sum / Channels);
        }
        return mono;
    }

    public short[] Pcm = Array.Empty<short>();
    public int Channels = 1, Rate = 44100;
}
