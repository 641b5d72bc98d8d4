/*
 * Provides a game clock in seconds that runs at an adjustable speed on top of a stopwatch started
 * with the class. Changing Speed folds the elapsed span into a stored mark, so the clock never
 * jumps.
 */
using System.Diagnostics;

namespace ZalriVel.Runtime.Host;

/// <summary>
/// Game time in seconds since the runtime started, scaled by a playback speed.
/// </summary>
internal static class GameTime
{
    static readonly Stopwatch Real = Stopwatch.StartNew();
    static readonly object Gate = new();
    static double _realMark;
    static double _gameMark;
    static double _speed = 1;

    public static double Seconds
    {
        get
        {
            lock (Gate)
                return _gameMark + (Real.Elapsed.TotalSeconds - _realMark) * _speed;
        }
    }

    public static double Ms => Seconds * 1000;

    public static double Speed
    {
        get => _speed;
        set
        {
            lock (Gate)
            {
                double now = Real.Elapsed.TotalSeconds;
                // For example, at a real time of 10 s with speed 1 the game time is 10. Setting
                // speed 2 at that point makes a real time of 12 s read 14.
                _gameMark += (now - _realMark) * _speed;
                _realMark = now;
                _speed = value;
            }
        }
    }
}
