using System.Text;

namespace ZalriVel.Runtime.Cdrom;

/// <summary>The ISO 9660 file system of a disc image: files located through the directory records.</summary>
public sealed class DiscFs
{
    private const int SectorBytes = 2048;
    private readonly IDiscImage _image;
    private readonly (int Lba, uint Size) _root;

    /// <summary>Reads the primary volume descriptor at sector 16; throws <see cref="InvalidDataException"/> when there is none.</summary>
    public DiscFs(IDiscImage image)
    {
        _image = image;
        var pvd = image.ReadSectorData(16, SectorBytes);
        if (pvd[0] != 1 || Encoding.ASCII.GetString(pvd, 1, 5) != "CD001") throw new InvalidDataException("not an ISO 9660 volume");
        _root = Record(pvd, 156);
    }

    /// <summary>
    /// Finds a file by its path from the root ("DIR/FILE.EXT" or "DIR\FILE.EXT"), with or without
    /// its ";1" version, in any case.
    /// </summary>
    public bool Locate(string path, out int lba, out uint size)
    {
        (lba, size) = _root;
        foreach (var part in path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
        {
            var found = Find(lba, size, Plain(part));
            if (found == null)
            {
                (lba, size) = (0, 0);
                return false;
            }
            (lba, size) = found.Value;
        }
        return true;
    }

    private (int, uint)? Find(int lba, uint size, string name)
    {
        for (var s = 0; s * SectorBytes < size; s++)
        {
            var sector = _image.ReadSectorData(lba + s, SectorBytes);
            // A zero length ends the records of this sector.
            for (var at = 0; at < SectorBytes && sector[at] > 0; at += sector[at])
            {
                var id = Encoding.ASCII.GetString(sector, at + 33, sector[at + 32]);
                if (Plain(id).Equals(name, StringComparison.OrdinalIgnoreCase)) return Record(sector, at);
            }
        }
        return null;
    }

    private static (int Lba, uint Size) Record(byte[] d, int at) => (BitConverter.ToInt32(d, at + 2), BitConverter.ToUInt32(d, at + 10));

    // "FILE.EXT;1" and "FILE.;1" as "FILE.EXT" and "FILE".
    private static string Plain(string name) => name.Split(';')[0].TrimEnd('.');
}
