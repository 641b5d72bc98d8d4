using System.Globalization;

namespace ZalriVel.Runtime.Cdrom;

/// <summary>
/// A cue sheet and the .bin files it names: raw 2352-byte sectors, numbered across the files in
/// their order. The user data starts 16 bytes in on MODE1 tracks, 24 on MODE2 (after the XA
/// subheader) and at 0 on audio tracks.
/// </summary>
public sealed class DiscImage : IDiscImage
{
    public const int RawSectorBytes = 2352;

    private readonly List<(FileStream Bin, int Start, int Sectors)> _bins = new();
    private readonly List<(int Start, int DataAt)> _tracks = new();

    private DiscImage() { }

    /// <summary>
    /// Opens a .cue image (a .chd goes to its reader). Throws <see cref="InvalidDataException"/>
    /// for a file that is no cue sheet and <see cref="FileNotFoundException"/> for a missing .bin.
    /// </summary>
    public static IDiscImage Open(string path)
    {
        if (Path.GetExtension(path).Equals(".chd", StringComparison.OrdinalIgnoreCase)) return ChdImage.Open(path);
        var image = new DiscImage();
        try
        {
            image.ReadCue(path);
            return image;
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }

    private void ReadCue(string cue)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(cue))!;
        var start = 0;
        var dataAt = 0;
        foreach (var line in File.ReadLines(cue))
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 3) continue;
            switch (words[0].ToUpperInvariant())
            {
                case "FILE":
                    var name = line.Trim()[5..].Trim();
                    name = name[..name.LastIndexOf(' ')].Trim().Trim('"');
                    var bin = Path.Combine(folder, name);
                    if (!File.Exists(bin)) throw new FileNotFoundException("track file not found: " + name, name);
                    if (_bins.Count > 0) start += _bins[^1].Sectors;
                    var stream = File.OpenRead(bin);
                    _bins.Add((stream, start, (int)(stream.Length / RawSectorBytes)));
                    break;
                case "TRACK":
                    var mode = words[2].ToUpperInvariant();
                    dataAt = mode.StartsWith("MODE1") ? 16 : mode.StartsWith("MODE2") ? 24 : 0;
                    break;
                case "INDEX" when words[1] == "01" && _bins.Count > 0:
                    var msf = words[2].Split(':').Select(w => int.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                    _tracks.Add((start + (msf[0] * 60 + msf[1]) * 75 + msf[2], dataAt));
                    break;
            }
        }
        if (_tracks.Count == 0) throw new InvalidDataException("not a cue sheet with a track");
    }

    public byte[] ReadSectorRaw(int sector)
    {
        var (bin, start, sectors) = _bins.LastOrDefault(b => b.Start <= sector);
        if (bin == null || sector - start >= sectors) throw new ArgumentOutOfRangeException(nameof(sector), sector, "past the end of the disc");
        var raw = new byte[RawSectorBytes];
        bin.Position = (long)(sector - start) * RawSectorBytes;
        bin.ReadExactly(raw);
        return raw;
    }

    public byte[] ReadSectorData(int sector, int bytes)
    {
        var dataAt = _tracks.LastOrDefault(t => t.Start <= sector, _tracks[0]).DataAt;
        return ReadSectorRaw(sector).AsSpan(dataAt, bytes).ToArray();
    }

    public void Dispose()
    {
        foreach (var bin in _bins) bin.Bin.Dispose();
    }
}
