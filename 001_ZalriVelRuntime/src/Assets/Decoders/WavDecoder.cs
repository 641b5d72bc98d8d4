/*
 * Reads a RIFF WAV file held in memory. The constructor walks its chunks, takes the format from
 * the fmt chunk and stops at the data chunk, noting where the samples start and end. ReadFrames
 * then turns those bytes into interleaved 16-bit frames, moving the read position forward on each
 * call until the end.
 */
using System.Buffers.Binary;

namespace ZalriVel.Runtime.Assets.Decoders;

/// <summary>RIFF WAV: 8, 16 or 24-bit PCM, or 32-bit float.</summary>
internal sealed class WavDecoder : IPcmDecoder
{
    private readonly byte[] _data;
    private readonly int _bits, _end;
    private readonly bool _float;
    /// <summary>
    /// The next byte to read; it starts at the data chunk and only moves forward, up to _end.
    /// </summary>
    private int _at;

    public int Channels { get; }
    public int SampleRate { get; }
    public long TotalFrames { get; }

    public WavDecoder(byte[] data)
    {
        _data = data;
        if (data.Length < 12 || !data.AsSpan(8, 4).SequenceEqual("WAVE"u8)) throw new InvalidDataException("not a WAVE file");
        // Chunks follow the 12-byte header, each an id, a length and its bytes padded to even.
        for (int at = 12; at + 8 <= data.Length;)
        {
            var id = data.AsSpan(at, 4);
            int size = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 4));
            if (id.SequenceEqual("fmt "u8))
            {
                int format = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 8));
                Channels = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 10));
                SampleRate = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 12));
                _bits = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 22));
                // 0xFFFE (extensible) carries its real format in the first bytes of its subformat.
                if (format == 0xFFFE) format = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 32));
                _float = format == 3;
                if (!(format == 1 && _bits is 8 or 16 or 24 || _float && _bits == 32) || Channels < 1)
                    throw new InvalidDataException($"WAV format {format} at {_bits} bits is not read");
            }
            else if (id.SequenceEqual("data"u8))
            {
                // _bits is still 0 when no fmt chunk came first, so a data chunk ahead of its
                // format is refused here.
                if (_bits == 0) throw new InvalidDataException("WAV data before its format");
                _at = at + 8;
                // A data length larger than the file is cut to the bytes actually present.
                _end = Math.Min(data.Length, _at + size);
                // For example, 4000 bytes of 16-bit stereo hold 4000 / (2 * 2) = 1000 frames.
                TotalFrames = (_end - _at) / (_bits / 8 * Channels);
                return;
            }
            // An odd chunk carries one pad byte, so a 5-byte chunk at offset 12 puts the next one
            // at 12 + 8 + 5 + 1 = 26.
            at += 8 + size + (size & 1);
        }
        throw new InvalidDataException("WAV file without data");
    }

    public int ReadFrames(short[] buffer, int frames)
    {
        int step = _bits / 8, got = 0;
        // Only whole frames are read, so a partial frame at the end is left unread. An 8-bit
        // sample is unsigned around 128 and is moved into the top byte. A 24-bit sample keeps its
        // top two bytes and drops the lowest.
        for (; got < frames && _at + step * Channels <= _end; got++)
            for (int c = 0; c < Channels; c++, _at += step)
                buffer[got * Channels + c] = _bits switch
                {
                    8 => (short)((_data[_at] - 128) << 8),
                    16 => BinaryPrimitives.ReadInt16LittleEndian(_data.AsSpan(_at)),
                    24 => (short)(_data[_at + 1] | _data[_at + 2] << 8),
                    _ => (short)Math.Clamp(BinaryPrimitives.ReadSingleLittleEndian(_data.AsSpan(_at)) * 32767f, short.MinValue, short.MaxValue),
                };
        return got;
    }

    public void Dispose() { }
}
