namespace ZalriVel.Runtime.Assets.Decoders;

/// <summary>Picks the decoder for an audio file by its first bytes: WAV or Ogg Vorbis.</summary>
public static class PcmDecoderFactory
{
    /// <summary>Throws <see cref="InvalidDataException"/> for any other kind of file.</summary>
    public static IPcmDecoder Open(string name, byte[] data)
    {
        var magic = data.AsSpan(0, Math.Min(4, data.Length));
        if (magic.SequenceEqual("RIFF"u8)) return new WavDecoder(data);
        if (magic.SequenceEqual("OggS"u8)) return new VorbisDecoder(data);
        throw new InvalidDataException(Path.GetFileName(name) + " is not a WAV or Ogg Vorbis file");
    }
}
