namespace ZalriVel.Runtime;

/// <summary>
/// The GPU: a plain stand-in (README). Only its video memory is here; the command processor,
/// its DMA walker and the renderer are not.
/// </summary>
public sealed class Gpu
{
    /// <summary>The 1024x512 16-bit video memory, row by row.</summary>
    public ushort[] Vram { get; } = new ushort[1024 * 512];
}
