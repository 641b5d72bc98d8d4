/*
 * Immutable value pairing a rectangle with Rgb24 and Enabled flags.
 */
namespace ZalriVel.Runtime.Interp;

public readonly record struct DisplayState(
    int X, int Y, int Width, int Height,
    bool Rgb24, bool Enabled);
