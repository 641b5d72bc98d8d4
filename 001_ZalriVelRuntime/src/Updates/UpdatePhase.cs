/*
 * Names the stage an update is in: idle, checking, available, downloading, applying or failed.
 */
namespace ZalriVel.Runtime.Updates;

public enum UpdatePhase
{
    Idle,
    Checking,
    Available,
    Downloading,
    Applying,
    Failed
}
