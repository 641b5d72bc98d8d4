using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace ZalriVel.Runtime.Host;

/// <summary>
/// Native host context passed once to the user interface.
/// </summary>
public sealed record HostContext(GL Gl, IWindow Window, IInputContext Input);
