namespace ZalriVel.Runtime.Cdrom;

/// <summary>An opened disc image, read by absolute sector number.</summary>
public interface IDiscImage : IDisposable
{
    /// <summary>The first <paramref name="bytes"/> bytes of the sector's user data.</summary>
    byte[] ReadSectorData(int sector, int bytes);

    /// <summary>The whole raw 2352-byte sector, headers and subheader included.</summary>
    byte[] ReadSectorRaw(int sector);
}
