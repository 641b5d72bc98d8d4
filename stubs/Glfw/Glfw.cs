// Small working stand-in for the outside packages Silk.NET.Windowing / Silk.NET.Input (not served by NuGet),
// written over GLFW from Debian's libglfw3: the raw GLFW 3.3 calls both of them use.
using System.Runtime.InteropServices;

namespace Silk.NET.GlfwStub;

[StructLayout(LayoutKind.Sequential)]
internal struct GlfwVidMode { public int Width, Height, RedBits, GreenBits, BlueBits, RefreshRate; }

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct GlfwGamepadState { public fixed byte Buttons[15]; public fixed float Axes[6]; }

internal static unsafe class Glfw
{
    const string Lib = "libglfw.so.3";

    public const int ContextVersionMajor = 0x22002, ContextVersionMinor = 0x22003, OpenGLForwardCompat = 0x22006,
        OpenGLProfile = 0x22008, OpenGLCoreProfile = 0x32001,
        Cursor = 0x33001, CursorNormal = 0x34001, CursorHidden = 0x34002,
        Release = 0, Press = 1, Repeat = 2;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void KeyCallback(nint window, int key, int scancode, int action, int mods);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void CharCallback(nint window, uint codepoint);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ScrollCallback(nint window, double x, double y);

    [DllImport(Lib)] public static extern int glfwInit();
    [DllImport(Lib)] public static extern int glfwGetError(out nint description);
    [DllImport(Lib)] public static extern void glfwDefaultWindowHints();
    [DllImport(Lib)] public static extern void glfwWindowHint(int hint, int value);
    [DllImport(Lib)] public static extern nint glfwCreateWindow(int width, int height, [MarshalAs(UnmanagedType.LPUTF8Str)] string title, nint monitor, nint share);
    [DllImport(Lib)] public static extern void glfwDestroyWindow(nint window);
    [DllImport(Lib)] public static extern void glfwMakeContextCurrent(nint window);
    [DllImport(Lib)] public static extern nint glfwGetCurrentContext();
    [DllImport(Lib)] public static extern void glfwSwapInterval(int interval);
    [DllImport(Lib)] public static extern void glfwSwapBuffers(nint window);
    [DllImport(Lib)] public static extern nint glfwGetProcAddress([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Lib)] public static extern void glfwPollEvents();
    [DllImport(Lib)] public static extern int glfwWindowShouldClose(nint window);
    [DllImport(Lib)] public static extern void glfwSetWindowShouldClose(nint window, int value);
    [DllImport(Lib)] public static extern void glfwGetWindowSize(nint window, out int width, out int height);
    [DllImport(Lib)] public static extern void glfwGetFramebufferSize(nint window, out int width, out int height);
    [DllImport(Lib)] public static extern nint glfwGetPrimaryMonitor();
    [DllImport(Lib)] public static extern GlfwVidMode* glfwGetVideoMode(nint monitor);
    [DllImport(Lib)] public static extern nint glfwSetKeyCallback(nint window, KeyCallback? callback);
    [DllImport(Lib)] public static extern nint glfwSetCharCallback(nint window, CharCallback? callback);
    [DllImport(Lib)] public static extern nint glfwSetScrollCallback(nint window, ScrollCallback? callback);
    [DllImport(Lib)] public static extern int glfwGetKey(nint window, int key);
    [DllImport(Lib)] public static extern int glfwGetMouseButton(nint window, int button);
    [DllImport(Lib)] public static extern void glfwGetCursorPos(nint window, out double x, out double y);
    [DllImport(Lib)] public static extern void glfwSetInputMode(nint window, int mode, int value);
    [DllImport(Lib)] public static extern int glfwJoystickPresent(int jid);
    [DllImport(Lib)] public static extern int glfwJoystickIsGamepad(int jid);
    [DllImport(Lib)] public static extern int glfwGetGamepadState(int jid, out GlfwGamepadState state);

    static bool _initialized;

    /// <summary>Calls glfwInit once; throws with GLFW's error text when it fails.</summary>
    public static void EnsureInit()
    {
        if (_initialized) return;
        if (glfwInit() == 0) throw new InvalidOperationException("glfwInit failed: " + LastError());
        _initialized = true;
    }

    public static string LastError()
    {
        int code = glfwGetError(out nint desc);
        return code == 0 ? "no GLFW error reported" : $"GLFW error 0x{code:X}: {Marshal.PtrToStringUTF8(desc)}";
    }
}
