namespace ZalriVel.Runtime.Assets.Xa;

/// Which kind of disc audio a replacement stands in for.
public enum DiscAudioKind : byte
{
    /// <summary>
    /// Xa is zero, so it is the default value.
    /// </summary>
    Xa,
    Cdda,
}
