namespace ZalriVel.Runtime.Host;

/// <summary>
/// Presents host menus and startup state without owning the output window.
/// </summary>
public interface IUserInterface
{
    /// <summary>Gets whether the current UI must be resolved before startup continues.</summary>
    bool BlocksStartup { get; }

    /// <summary>Gets whether the current UI must be resolved before exit continues.</summary>
    bool BlocksExit { get; }

    /// <summary>
    /// Initializes the UI with host-owned, game-invisible services.
    /// </summary>
    void Load(HostContext host);

    /// <summary>
    /// Begins a UI update with the active window delta.
    /// </summary>
    void BeginFrame(double delta);

    /// <summary>
    /// Draws the UI into GLFW's default framebuffer.
    /// </summary>
    void Draw();

    /// <summary>
    /// Ends a UI update after all host-owned input observers have completed.
    /// </summary>
    void EndFrame();

    /// <summary>
    /// Releases UI-owned resources, excluding the host window and graphics device.
    /// </summary>
    void Close();

    /// <summary>
    /// Displays a non-blocking host notice.
    /// </summary>
    void ShowNotice(string message);

    /// <summary>
    /// Captures a crash for final display without destroying the host graphics device.
    /// </summary>
    void ReportCrash(Exception error);

    /// <summary>
    /// Begins displaying discovered local mods.
    /// </summary>
    void BeginModLoading(int total);

    /// <summary>
    /// Updates one mod discovery row.
    /// </summary>
    void UpdateModLoading(int current, string name);

    /// <summary>
    /// Completes local mod discovery display.
    /// </summary>
    void EndModLoading();

    /// <summary>Gets whether the UI holds the window in its disc-pick state.</summary>
    bool PickingDisc => false;

    /// <summary>Enters the disc-pick state, naming what was missing.</summary>
    void PickDisc(string missing)
    {
    }
}
