namespace ZalriVel.Runtime.Host;

/// <summary>
/// The sound device: a plain stand-in (README). The game's sound chip and the output device are
/// not here, so nothing is played.
/// </summary>
public static class Audio
{
    /// <summary>Silences the game's sound.</summary>
    public static bool Muted { get; set; }
}
