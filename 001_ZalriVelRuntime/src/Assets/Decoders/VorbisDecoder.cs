/*
 * Decodes an Ogg Vorbis file held in memory through NVorbis, turning its float samples into the
 * interleaved 16-bit frames the decoder interface hands out.
 */
using NVorbis;

namespace ZalriVel.Runtime.Assets.Decoders;

/// <summary>Ogg Vorbis through NVorbis.</summary>
internal sealed class VorbisDecoder : IPcmDecoder
{
    private readonly VorbisReader _reader;
    private float[] _floats = Array.Empty<float>();

    public VorbisDecoder(byte[] data) => _reader = new VorbisReader(new MemoryStream(data), true);

    public int Channels => _reader.Channels;
    public int SampleRate => _reader.SampleRate;
    public long TotalFrames => _reader.TotalSamples;

    public int ReadFrames(short[] buffer, int frames)
    {
        int count = frames * Channels;
        if (_floats.Length < count) _floats = new float[count];
        int got = _reader.ReadSamples(_floats, 0, count);
        // NVorbis gives floats around -1 to 1; clamping after scaling by 32767 keeps louder values
        // from wrapping, so 1.2 becomes 32767.
        for (int i = 0; i < got; i++) buffer[i] = (short)Math.Clamp(_floats[i] * 32767f, short.MinValue, short.MaxValue);
        return got / Channels;
    }

    public void Dispose() => _reader.Dispose();
}
