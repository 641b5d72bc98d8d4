using ImGuiNET;
using ZalriVel.Runtime.Host.Window;

namespace Verdite.Core;

internal sealed partial class OnboardingPopup
{
    private const ImGuiConfigFlags NavFlags = ImGuiConfigFlags.NavEnableKeyboard | ImGuiConfigFlags.NavEnableGamepad;

    /// <summary>
    /// Turns ImGui's keyboard and gamepad navigation on while the popup is open, and back to the
    /// flags it found when it closes.
    /// </summary>
    private void Nav(bool on)
    {
        if (on == _nav)
            return;
        var io = ImGui.GetIO();
        if (on)
        {
            _flags = io.ConfigFlags;
            _backend = io.BackendFlags;
            io.ConfigFlags |= NavFlags;
            io.BackendFlags |= ImGuiBackendFlags.HasGamepad;
        }
        else
        {
            // Only the bits set here are given back, so other changes made meanwhile stay.
            io.ConfigFlags = (io.ConfigFlags & ~NavFlags) | (_flags & NavFlags);
            io.BackendFlags = (io.BackendFlags & ~ImGuiBackendFlags.HasGamepad) | (_backend & ImGuiBackendFlags.HasGamepad);
        }
        _nav = on;
        HostNav.UiNavigation = on;
    }
}
