namespace ZalriVel.Runtime.Host.Window;

/// <summary>
/// Host-UI navigation state handed to the runtime.
/// </summary>
public static class HostNav
{
    /// <summary>True while UI navigation is open.</summary>
    public static bool UiNavigation;
}
