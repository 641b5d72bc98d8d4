namespace ZalriVel.Runtime.Dispatch;

/// <summary>
/// A recompiled longjmp: thrown on the host stack and caught where the
/// matching setjmp ran, carrying the address to resume at, the jump buffer
/// and the dispatch depth it was thrown from.
/// </summary>
public sealed class LongJmpSignal : Exception
{
    /// <summary>
    /// It is an exception so it unwinds every host frame between the longjmp and the catcher. Depth
    /// is the dispatch depth at the throw.
    /// </summary>
    public LongJmpSignal(uint resumeAt, uint env, int depth)
        : base($"longjmp to 0x{resumeAt:X8}") =>
        (ResumeAt, Env, Depth) = (resumeAt, env, depth);
    public uint ResumeAt { get; }
    public uint Env { get; }
    public int Depth { get; }
}
