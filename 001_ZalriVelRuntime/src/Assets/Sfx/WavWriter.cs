/*
 * Writes a clip as a 16-bit PCM WAV file with a 44-byte header, its sizes worked out from the
 * number of samples.
 */
namespace ZalriVel.Runtime.Assets.Sfx;

/// <summary>Writes clips as 16-bit PCM WAV files.</summary>
public static class WavWriter
{
    public static void Write(string path, AudioClip clip)
    {
        using var w = new BinaryWriter(File.Create(path));
        int data = clip.Pcm.Length * 2;
        w.Write("RIFF"u8);
        // The RIFF size counts everything after this field: 36 header bytes plus the data, so 1000
        // samples make 2036.
        w.Write(36 + data);
        w.Write("WAVEfmt "u8);
        w.Write(16);
        w.Write((short)1);
        w.Write((short)clip.Channels);
        w.Write(clip.Rate);
        w.Write(clip.Rate * clip.Channels * 2);
        w.Write((short)(clip.Channels * 2));
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(data);
        foreach (var s in clip.Pcm) w.Write(s);
    }
}
