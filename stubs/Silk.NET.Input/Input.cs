// Small working stand-in for the outside package Silk.NET.Input (not served by NuGet),
// written over GLFW from Debian's libglfw3. Only the members this program uses.
using System.Numerics;
using Silk.NET.GlfwStub;
using Silk.NET.Windowing;

namespace Silk.NET.Input;

public interface IInputContext : IDisposable
{
    IReadOnlyList<IKeyboard> Keyboards { get; }
    IReadOnlyList<IMouse> Mice { get; }
    IReadOnlyList<IGamepad> Gamepads { get; }
}

public interface IKeyboard
{
    bool IsKeyPressed(Key key);
    event Action<IKeyboard, Key, int>? KeyDown;
    event Action<IKeyboard, Key, int>? KeyUp;
    event Action<IKeyboard, char>? KeyChar;
}

public interface ICursor
{
    /// <summary>
    /// The mode can only be set here; Silk.NET's ICursor can also read the current mode back.
    /// </summary>
    CursorMode CursorMode { set; }
}

public interface IMouse
{
    Vector2 Position { get; }
    bool IsButtonPressed(MouseButton button);
    event Action<IMouse, ScrollWheel>? Scroll;
    ICursor Cursor { get; }
}

public interface IGamepad
{
    bool IsConnected { get; }
    IReadOnlyList<Button> Buttons { get; }
    IReadOnlyList<Thumbstick> Thumbsticks { get; }
}

public static class InputWindowExtensions
{
    public static IInputContext CreateInput(this IWindow window)
    {
        if (window is not GlfwWindow w || w.Handle == 0) throw new InvalidOperationException("CreateInput needs an initialized window.");
        return new GlfwInputContext(w);
    }
}

internal sealed class GlfwInputContext : IInputContext
{
    readonly GlfwWindow _window;
    readonly GlfwKeyboard _keyboard;
    readonly GlfwMouse _mouse;
    readonly GlfwGamepad[] _pads = new GlfwGamepad[16];
    readonly List<IGamepad> _connected = new();
    // Native callbacks must stay alive as long as GLFW holds them.
    readonly Glfw.KeyCallback _keyCb;
    readonly Glfw.CharCallback _charCb;
    readonly Glfw.ScrollCallback _scrollCb;

    public GlfwInputContext(GlfwWindow window)
    {
        _window = window;
        _keyboard = new GlfwKeyboard(window);
        _mouse = new GlfwMouse(window);
        Keyboards = new IKeyboard[] { _keyboard };
        Mice = new IMouse[] { _mouse };
        for (int i = 0; i < _pads.Length; i++) _pads[i] = new GlfwGamepad(i);
        _keyCb = (_, key, scancode, action, _) =>
        {
            if (action == Glfw.Press) _keyboard.RaiseDown((Key)key, scancode);
            else if (action == Glfw.Release) _keyboard.RaiseUp((Key)key, scancode);
        };
        _charCb = (_, cp) => _keyboard.RaiseChar(cp);
        _scrollCb = (_, x, y) => _mouse.RaiseScroll(new ScrollWheel((float)x, (float)y));
        Glfw.glfwSetKeyCallback(window.Handle, _keyCb);
        Glfw.glfwSetCharCallback(window.Handle, _charCb);
        Glfw.glfwSetScrollCallback(window.Handle, _scrollCb);
        window.Polled += Refresh;
        Refresh();
    }

    public IReadOnlyList<IKeyboard> Keyboards { get; }
    public IReadOnlyList<IMouse> Mice { get; }
    public IReadOnlyList<IGamepad> Gamepads => _connected;

    void Refresh()
    {
        _connected.Clear();
        foreach (var p in _pads) if (p.Refresh()) _connected.Add(p);
    }

    public void Dispose()
    {
        _window.Polled -= Refresh;
        if (_window.Handle == 0) return;
        Glfw.glfwSetKeyCallback(_window.Handle, null);
        Glfw.glfwSetCharCallback(_window.Handle, null);
        Glfw.glfwSetScrollCallback(_window.Handle, null);
    }
}

internal sealed class GlfwKeyboard : IKeyboard
{
    readonly GlfwWindow _window;
    public GlfwKeyboard(GlfwWindow window) => _window = window;

    public event Action<IKeyboard, Key, int>? KeyDown;
    public event Action<IKeyboard, Key, int>? KeyUp;
    public event Action<IKeyboard, char>? KeyChar;

    public bool IsKeyPressed(Key key) => key >= Key.Space && _window.Handle != 0 && Glfw.glfwGetKey(_window.Handle, (int)key) == Glfw.Press;

    internal void RaiseDown(Key key, int scancode) => KeyDown?.Invoke(this, key, scancode);
    internal void RaiseUp(Key key, int scancode) => KeyUp?.Invoke(this, key, scancode);
    internal void RaiseChar(uint codepoint)
    {
        if (KeyChar == null || codepoint > 0x10FFFF) return;
        foreach (char c in char.ConvertFromUtf32((int)codepoint)) KeyChar(this, c);
    }
}

internal sealed class GlfwMouse : IMouse, ICursor
{
    readonly GlfwWindow _window;
    public GlfwMouse(GlfwWindow window) => _window = window;

    public event Action<IMouse, ScrollWheel>? Scroll;
    public ICursor Cursor => this;

    public Vector2 Position
    {
        get
        {
            if (_window.Handle == 0) return default;
            Glfw.glfwGetCursorPos(_window.Handle, out double x, out double y);
            return new Vector2((float)x, (float)y);
        }
    }

    public bool IsButtonPressed(MouseButton button) =>
        button >= MouseButton.Left && _window.Handle != 0 && Glfw.glfwGetMouseButton(_window.Handle, (int)button) == Glfw.Press;

    public CursorMode CursorMode
    {
        set { if (_window.Handle != 0) Glfw.glfwSetInputMode(_window.Handle, Glfw.Cursor, value == CursorMode.Hidden ? Glfw.CursorHidden : Glfw.CursorNormal); }
    }

    internal void RaiseScroll(ScrollWheel wheel) => Scroll?.Invoke(this, wheel);
}

internal sealed class GlfwGamepad : IGamepad
{
    readonly Button[] _buttons = new Button[15];
    readonly Thumbstick[] _sticks = new Thumbstick[2];

    public GlfwGamepad(int index)
    {
        Index = index;
        for (int i = 0; i < _buttons.Length; i++) _buttons[i] = new Button((ButtonName)i, false);
        for (int i = 0; i < _sticks.Length; i++) _sticks[i] = new Thumbstick(0, 0);
    }

    public int Index { get; }
    public bool IsConnected { get; private set; }
    public IReadOnlyList<Button> Buttons => _buttons;
    public IReadOnlyList<Thumbstick> Thumbsticks => _sticks;

    /// <summary>Reads the GLFW gamepad state; returns whether the pad is present with a mapping.</summary>
    internal unsafe bool Refresh()
    {
        IsConnected = Glfw.glfwJoystickPresent(Index) != 0 && Glfw.glfwJoystickIsGamepad(Index) != 0
            && Glfw.glfwGetGamepadState(Index, out GlfwGamepadState s) != 0 && Fill(s);
        if (!IsConnected)
        {
            for (int i = 0; i < _buttons.Length; i++) _buttons[i] = new Button((ButtonName)i, false);
            for (int i = 0; i < _sticks.Length; i++) _sticks[i] = new Thumbstick(0, 0);
        }
        return IsConnected;
    }

    unsafe bool Fill(GlfwGamepadState s)
    {
        for (int i = 0; i < _buttons.Length; i++) _buttons[i] = new Button((ButtonName)i, s.Buttons[i] != 0);
        // GLFW axes: 0 left X, 1 left Y, 2 right X, 3 right Y (Y down positive).
        _sticks[0] = new Thumbstick(s.Axes[0], s.Axes[1]);
        _sticks[1] = new Thumbstick(s.Axes[2], s.Axes[3]);
        return true;
    }
}
