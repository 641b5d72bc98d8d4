namespace ZalriVel.Runtime.Host;

/// Which console's button prompts are shown.
public enum PadStyle
{
    /// <summary>
    /// Values follow declaration order, so inserting one renumbers later members.
    /// </summary>
    Xbox,
    PlayStation,
    PlayStation5,
    Nintendo,
    SteamDeck,
    SteamController,
}
