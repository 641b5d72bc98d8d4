namespace ZalriVel.Runtime.Interrupts;

/// <summary>Something that calls back once per vblank.</summary>
public interface IVBlankSource
{
    /// <summary>
    /// Start is given the action to call each vblank; Stop ends those calls.
    /// </summary>
    void Start(Action raise);
    void Stop();
}
