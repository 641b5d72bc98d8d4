using Silk.NET.OpenGL;
using ZalriVel.Runtime.Host;

namespace ZalriVel.Runtime.Hle;

/// <summary>The GL the host draws with, for code that makes or frees textures.</summary>
public static class GpuGlAccess
{
    /// <summary>Null until the window is open.</summary>
    public static GL? Gl => HostWindow.Gl;
}
