namespace ZalriVel.Runtime.Interp;

// Chronological view of the last `Count` samples.  `Offset` rotates the
// start when the window is full so the plot doesn't jitter as samples
// arrive.
internal sealed class InterpRing
{
    public readonly float[] Data;
    public int Head, Count;
    public InterpRing(int capacity) { Data = new float[capacity]; }
    public int      Offset => Count < Data.Length ? 0 : Head;
    /// <summary>
    /// Head is one past the newest sample, so step back one with wraparound. An empty ring reads as
    /// 0.
    /// </summary>
    public float    Last   => Count == 0 ? 0f : Data[(Head - 1 + Data.Length) % Data.Length];
    public void     Add(float value)
    {
        Data[Head] = value;
        Head = (Head + 1) % Data.Length;
        // Count stops at capacity, and from then on each add overwrites the oldest sample.
        if (Count < Data.Length) Count++;
    }
    public void Clear() { Head = 0; Count = 0; }
}
