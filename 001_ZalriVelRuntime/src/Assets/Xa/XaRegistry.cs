using ZalriVel.Runtime.Host;

namespace ZalriVel.Runtime.Assets.Xa;

/// <summary>
/// The streamed tracks heard while <see cref="Enabled"/>. The CD side would note each track it
/// plays with <see cref="Note"/>; it is not here (README), so in a run the list stays empty.
/// </summary>
public static class XaRegistry
{
    private static readonly Dictionary<(byte, byte, int), SeenStream> Seen = new();

    public static volatile bool Enabled;

    /// <summary>Notes a track that started at <paramref name="startLba"/> and was heard for
    /// <paramref name="seconds"/>.</summary>
    public static void Note(byte file, byte channel, int startLba, double seconds)
    {
        if (!Enabled) return;
        lock (Seen)
        {
            if (!Seen.TryGetValue((file, channel, startLba), out var seen))
                Seen[(file, channel, startLba)] = seen = new SeenStream { File = file, Channel = channel, StartLba = startLba };
            seen.Hits++;
            seen.Seconds = Math.Max(seen.Seconds, seconds);
            seen.LastSeen = FrameClock.Now;
        }
    }

    public static SeenStream[] Snapshot()
    {
        lock (Seen) return Seen.Values.ToArray();
    }

    public static void Clear()
    {
        lock (Seen) Seen.Clear();
    }
}
