/*
 * Per-entry install or uninstall progress shared between worker and UI threads.
 */
namespace ZalriVel.Runtime.Hub;

public sealed class HubJob
{
    public volatile float Progress;
    public volatile string? Error;
    public bool Removing { get; init; }
}
