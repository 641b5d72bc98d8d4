/*
 * Opens the disc picker; while it stays open, startup waits.
 */
namespace ZalriVel.Runtime.Host.Window;

public sealed partial class HostUi
{
    public bool PickingDisc => PopupManager.Get<DiscPickerPopup>() is { IsOpen: true };

    public void PickDisc(string missing) => DiscPickerPopup.Show(missing);
}
