/*
 * One frame's card input: toggle flip, clicked action index or -1, drag events.
 */
namespace ZalriVel.Runtime.Host.Window;

internal readonly record struct CardResult(bool Toggled, int Action, bool DragStarted, bool Dropped);
