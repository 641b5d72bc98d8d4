// Small working stand-in for the outside package Silk.NET.Windowing (not served by NuGet),
// written over GLFW from Debian's libglfw3. Only the members this program uses.
using Silk.NET.Core.Contexts;
using Silk.NET.GlfwStub;
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

public struct WindowOptions
{
    public Vector2D<int> Size;
    public string Title;
    public bool VSync;

    public static WindowOptions Default => new() { Size = new Vector2D<int>(1280, 720), Title = "Silk.NET Window", VSync = true };
}

public struct VideoMode
{
    public VideoMode(Vector2D<int>? resolution, int? refreshRate) { Resolution = resolution; RefreshRate = refreshRate; }
    public Vector2D<int>? Resolution { get; }
    public int? RefreshRate { get; }
}

public interface IMonitor
{
    VideoMode VideoMode { get; }
}

public interface IWindow : IGLContextSource, IDisposable
{
    void Initialize();
    void DoEvents();
    void SwapBuffers();
    void Close();
    bool IsClosing { get; set; }
    Vector2D<int> Size { get; }
    Vector2D<int> FramebufferSize { get; }
    bool VSync { get; set; }
    IMonitor? Monitor { get; }
}

public static class Window
{
    public static IWindow Create(WindowOptions options) => new GlfwWindow(options);
}

internal sealed class GlfwMonitor : IMonitor
{
    readonly nint _handle;
    public GlfwMonitor(nint handle) => _handle = handle;
    public unsafe VideoMode VideoMode
    {
        get
        {
            GlfwVidMode* m = Glfw.glfwGetVideoMode(_handle);
            return m == null ? default : new VideoMode(new Vector2D<int>(m->Width, m->Height), m->RefreshRate);
        }
    }
}

internal sealed class GlfwWindow : IWindow
{
    WindowOptions _options;
    GlfwContext? _context;

    /// <summary>Raised after each DoEvents poll (the input stub refreshes gamepads on it).</summary>
    internal event Action? Polled;

    public GlfwWindow(WindowOptions options) => _options = options;

    public nint Handle { get; private set; }
    public IGLContext? GLContext => _context;

    public void Initialize()
    {
        if (Handle != 0) return;
        Glfw.EnsureInit();
        Glfw.glfwDefaultWindowHints();
        // The context is always OpenGL 3.3 core and forward-compatible, because these options have
        // no API setting; Silk.NET takes the context version and profile from WindowOptions.API.
        Glfw.glfwWindowHint(Glfw.ContextVersionMajor, 3);
        Glfw.glfwWindowHint(Glfw.ContextVersionMinor, 3);
        Glfw.glfwWindowHint(Glfw.OpenGLProfile, Glfw.OpenGLCoreProfile);
        Glfw.glfwWindowHint(Glfw.OpenGLForwardCompat, 1);
        nint h = Glfw.glfwCreateWindow(Math.Max(1, _options.Size.X), Math.Max(1, _options.Size.Y), _options.Title ?? "", 0, 0);
        if (h == 0) throw new InvalidOperationException("glfwCreateWindow failed: " + Glfw.LastError());
        Handle = h;
        _context = new GlfwContext(this);
        _context.MakeCurrent();
        Glfw.glfwSwapInterval(_options.VSync ? 1 : 0);
    }

    public void DoEvents()
    {
        Glfw.glfwPollEvents();
        Polled?.Invoke();
    }

    public void SwapBuffers() { if (Handle != 0) Glfw.glfwSwapBuffers(Handle); }
    public void Close() => IsClosing = true;

    public bool IsClosing
    {
        get => Handle != 0 && Glfw.glfwWindowShouldClose(Handle) != 0;
        set { if (Handle != 0) Glfw.glfwSetWindowShouldClose(Handle, value ? 1 : 0); }
    }

    public Vector2D<int> Size
    {
        get
        {
            if (Handle == 0) return _options.Size;
            Glfw.glfwGetWindowSize(Handle, out int w, out int h);
            return new Vector2D<int>(w, h);
        }
    }

    public Vector2D<int> FramebufferSize
    {
        get
        {
            if (Handle == 0) return _options.Size;
            Glfw.glfwGetFramebufferSize(Handle, out int w, out int h);
            return new Vector2D<int>(w, h);
        }
    }

    public bool VSync
    {
        get => _options.VSync;
        set { _options.VSync = value; if (Handle != 0 && _context!.IsCurrent) Glfw.glfwSwapInterval(value ? 1 : 0); }
    }

    /// <summary>
    /// This always returns the primary monitor, whereas Silk.NET gives the monitor that the window
    /// is on.
    /// </summary>
    public IMonitor? Monitor
    {
        get
        {
            Glfw.EnsureInit();
            nint m = Glfw.glfwGetPrimaryMonitor();
            return m == 0 ? null : new GlfwMonitor(m);
        }
    }

    public void Dispose()
    {
        if (Handle == 0) return;
        if (Glfw.glfwGetCurrentContext() == Handle) Glfw.glfwMakeContextCurrent(0);
        Glfw.glfwDestroyWindow(Handle);
        Handle = 0;
        _context = null;
    }
}

internal sealed class GlfwContext : IGLContext
{
    readonly GlfwWindow _window;
    public GlfwContext(GlfwWindow window) => _window = window;

    public nint Handle => _window.Handle;
    public IGLContextSource? Source => _window;
    public bool IsCurrent => Handle != 0 && Glfw.glfwGetCurrentContext() == Handle;

    public nint GetProcAddress(string proc, int? slot = null)
    {
        nint p = Glfw.glfwGetProcAddress(proc);
        return p != 0 ? p : throw new EntryPointNotFoundException("GL function not found: " + proc);
    }

    public bool TryGetProcAddress(string proc, out nint addr, int? slot = null)
    {
        addr = Glfw.glfwGetProcAddress(proc);
        return addr != 0;
    }

    public void SwapInterval(int interval) => Glfw.glfwSwapInterval(interval);
    public void SwapBuffers() => _window.SwapBuffers();
    public void MakeCurrent() => Glfw.glfwMakeContextCurrent(Handle);
    public void Clear() { if (IsCurrent) Glfw.glfwMakeContextCurrent(0); }
    public void Dispose() { }
}
