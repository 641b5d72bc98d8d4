// Stand-in for a CHD (MAME compressed hunks) reader: no served package reads CHD images, so
// opening one fails as an unreadable file does.
namespace ZalriVel.Runtime.Cdrom;

internal static class ChdImage
{
    public static IDiscImage Open(string path) => throw new InvalidDataException("CHD images are not read: " + Path.GetFileName(path));
}
