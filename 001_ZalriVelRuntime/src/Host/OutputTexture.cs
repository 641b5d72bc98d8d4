namespace ZalriVel.Runtime.Host;

/// <summary>
/// Output image produced by the current game-side renderer platform.
/// </summary>
public readonly record struct OutputTexture(uint Id, int Width, int Height,
    float Aspect = 4f / 3f)
{
    /// <summary>Gets whether this output image can be presented by the host.</summary>
    public bool IsValid => Id != 0 && Width > 0 && Height > 0;
}
