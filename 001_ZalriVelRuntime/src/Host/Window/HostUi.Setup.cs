namespace ZalriVel.Runtime.Host.Window;

public sealed partial class HostUi
{
    /// <summary>The launcher's setup, run again from the File menu; no menu item while null.</summary>
    public static Action? Setup { get; set; }
}
