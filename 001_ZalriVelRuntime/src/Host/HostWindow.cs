/*
 * Opens a Silk.NET window with an OpenGL context and input, creates an ImGui context, and draws
 * ImGui's output with its own shader program, vertex array and buffers. The calls run in order:
 * Open once; then each frame PollEvents, NewFrame, the UI code, Render and Present; Shutdown last.
 * Key events reach ImGui through OnKey as they happen, while mouse position and buttons are read
 * once per frame in NewFrame. The static GL names and uniform locations made in
 * CreateDeviceObjects are what RenderDrawData draws with. UploadTexture lets other code make RGBA
 * textures on the same GL.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace ZalriVel.Runtime.Host;

/// <summary>
/// The program's own window, input and ImGui platform + OpenGL 3.3 renderer.
/// </summary>
public static class HostWindow
{
    /// <summary>
    /// Attributes 0 to 2 match the position, UV and color pointers set up in CreateDeviceObjects;
    /// ProjMtx carries ImGui's display coordinates to clip space.
    /// </summary>
    const string VertexSource = @"#version 330 core
layout (location = 0) in vec2 Position;
layout (location = 1) in vec2 UV;
layout (location = 2) in vec4 Color;
uniform mat4 ProjMtx;
out vec2 Frag_UV;
out vec4 Frag_Color;
void main() { Frag_UV = UV; Frag_Color = Color; gl_Position = ProjMtx * vec4(Position.xy, 0.0, 1.0); }";

    /// <summary>
    /// Each pixel is the vertex color times the bound texture's sample, which is the font atlas for
    /// text or a texture from UploadTexture.
    /// </summary>
    const string FragmentSource = @"#version 330 core
in vec2 Frag_UV;
in vec4 Frag_Color;
uniform sampler2D Texture;
layout (location = 0) out vec4 Out_Color;
void main() { Out_Color = Frag_Color * texture(Texture, Frag_UV.st); }";

    /// <summary>
    /// Zero marks a GL object not yet made; Shutdown deletes only the nonzero ones and then sets
    /// them back to zero.
    /// </summary>
    static uint _program, _vao, _vbo, _ebo, _fontTexture;
    static int _projLoc, _texLoc;
    /// <summary>
    /// Kept so Shutdown destroys this context and then zeroes the handle, so a second Shutdown has
    /// nothing to destroy.
    /// </summary>
    static nint _imguiContext;

    public static IWindow Window { get; private set; } = null!;
    public static IInputContext Input { get; private set; } = null!;
    /// <summary>
    /// Null before Open and after Shutdown despite its type, which is why UploadTexture and
    /// Shutdown test it.
    /// </summary>
    public static GL Gl { get; private set; } = null!;

    /// <summary>Raised on every key press (for key binding screens).</summary>
    public static event Action<Key>? KeyPressed;

    public static void Open(string title, int width, int height)
    {
        var options = WindowOptions.Default;
        options.Title = title;
        options.Size = new Vector2D<int>(width, height);
        Window = Silk.NET.Windowing.Window.Create(options);
        // Initialize creates the window and its GL context, which GL.GetApi needs.
        Window.Initialize();
        Gl = GL.GetApi(Window);
        Input = Window.CreateInput();

        _imguiContext = ImGui.CreateContext();
        var io = ImGui.GetIO();
        // ImGui's window layout is kept beside the settings, not in whatever folder the program started from.
        unsafe { io.NativePtr->IniFilename = (byte*)Marshal.StringToCoTaskMemUTF8(Path.Combine(Config.ConfigManager.Folder, "imgui.ini")); }
        // Tells ImGui that the renderer honours each command's VtxOffset, which RenderDrawData
        // passes to DrawElementsBaseVertex, so one list may hold more vertices than 16-bit indices
        // can reach.
        io.BackendFlags |= ImGuiBackendFlags.RendererHasVtxOffset;
        var size = Window.Size;
        io.DisplaySize = new Vector2(size.X, size.Y);

        // Both need the GL context; the font texture must exist before the first frame, or text
        // commands carry no texture name.
        CreateDeviceObjects();
        CreateFontTexture();

        foreach (var kb in Input.Keyboards)
        {
            // OnKey runs before KeyPressed is raised. Only the keyboards present when Open runs
            // get these handlers.
            kb.KeyDown += (k, key, _) => { OnKey(k, key, true); KeyPressed?.Invoke(key); };
            kb.KeyUp += (k, key, _) => OnKey(k, key, false);
            // Typed characters go to ImGui apart from key events, so text fields get the
            // characters themselves.
            kb.KeyChar += (_, c) => ImGui.GetIO().AddInputCharacter(c);
        }
        foreach (var mouse in Input.Mice)
            mouse.Scroll += (_, wheel) => ImGui.GetIO().AddMouseWheelEvent(wheel.X, wheel.Y);
    }

    public static bool PollEvents()
    {
        Window.DoEvents();
        return !Window.IsClosing;
    }

    public static void NewFrame(double delta)
    {
        var io = ImGui.GetIO();
        // A zero or negative delta becomes one sixtieth of a second, so ImGui never gets a step
        // that is not positive.
        io.DeltaTime = delta > 0 ? (float)delta : 1f / 60f;
        var size = Window.Size;
        var fb = Window.FramebufferSize;
        io.DisplaySize = new Vector2(size.X, size.Y);
        // A zero window size, as when minimized, would divide by zero. For example, a 1280x720
        // window with a 2560x1440 framebuffer gives a scale of 2 on both axes.
        if (size.X > 0 && size.Y > 0)
            io.DisplayFramebufferScale = new Vector2((float)fb.X / size.X, (float)fb.Y / size.Y);
        if (Input.Mice.Count > 0)
        {
            var mouse = Input.Mice[0];
            var pos = mouse.Position;
            io.AddMousePosEvent(pos.X, pos.Y);
            // Buttons 0, 1 and 2 are left, right and middle in both libraries. The pressed state
            // is sent every frame whether or not it changed.
            for (int i = 0; i < 3; i++) io.AddMouseButtonEvent(i, mouse.IsButtonPressed((MouseButton)i));
        }
        ImGui.NewFrame();
    }

    public static void Render()
    {
        // Finishes the frame begun by NewFrame and builds the draw data drawn below.
        ImGui.Render();
        var fb = Window.FramebufferSize;
        // A negative framebuffer size is clamped to zero before the cast to unsigned.
        Gl.Viewport(0, 0, (uint)Math.Max(0, fb.X), (uint)Math.Max(0, fb.Y));
        Gl.ClearColor(0.1f, 0.1f, 0.1f, 1f);
        Gl.Clear(ClearBufferMask.ColorBufferBit);
        RenderDrawData(ImGui.GetDrawData());
    }

    public static void Present() => Window.SwapBuffers();

    public static void SetCursorHidden(bool hidden)
    {
        // The pattern also covers Input being null before Open or after Shutdown.
        if (Input is { Mice.Count: > 0 }) Input.Mice[0].Cursor.CursorMode = hidden ? CursorMode.Hidden : CursorMode.Normal;
    }

    public static unsafe uint UploadTexture(byte[] rgba, int w, int h)
    {
        // Returns 0, GL's name for no texture, when there is no GL or too few bytes. For example,
        // w 4 and h 2 need at least 32 bytes.
        if (Gl == null || rgba == null || w <= 0 || h <= 0 || rgba.Length < w * h * 4) return 0;
        fixed (byte* p = rgba) return CreateTexture(p, w, h);
    }

    public static bool IsPadButtonDown(int button)
    {
        IGamepad? pad = null;
        // Only the first connected gamepad is read.
        if (Input != null) foreach (var g in Input.Gamepads) if (g.IsConnected) { pad = g; break; }
        if (pad == null) return false;
        // Codes 102 to 105 read the first thumbstick against a 0.5 threshold: 102 is X below -0.5,
        // 103 X above 0.5, 104 Y below -0.5, 105 Y above 0.5.
        if (button >= 102 && button <= 105)
        {
            if (pad.Thumbsticks.Count == 0) return false;
            var s = pad.Thumbsticks[0];
            return button switch { 102 => s.X < -0.5f, 103 => s.X > 0.5f, 104 => s.Y < -0.5f, _ => s.Y > 0.5f };
        }
        // Codes 0 to 14 name a button; any other code is reported as not down.
        ButtonName? name = button switch
        {
            0 => ButtonName.A, 1 => ButtonName.B, 2 => ButtonName.X, 3 => ButtonName.Y,
            4 => ButtonName.Back, 5 => ButtonName.Home, 6 => ButtonName.Start,
            7 => ButtonName.LeftStick, 8 => ButtonName.RightStick,
            9 => ButtonName.LeftBumper, 10 => ButtonName.RightBumper,
            11 => ButtonName.DPadUp, 12 => ButtonName.DPadDown, 13 => ButtonName.DPadLeft, 14 => ButtonName.DPadRight,
            _ => null,
        };
        if (name == null) return false;
        // A pad that has no button of that name reports it as not down.
        foreach (var b in pad.Buttons) if (b.Name == name) return b.Pressed;
        return false;
    }

    /// <summary>The window's monitor: its size and refresh rate, zeros when no window is open.</summary>
    public static (int Width, int Height, int RefreshRate) Monitor()
    {
        // Zeros when there is no window or monitor; a video mode without resolution or refresh
        // rate also gives zeros for those fields.
        if (Window?.Monitor is not { } monitor) return (0, 0, 0);
        var mode = monitor.VideoMode;
        return (mode.Resolution?.X ?? 0, mode.Resolution?.Y ?? 0, mode.RefreshRate ?? 0);
    }

    public static void Shutdown()
    {
        if (Gl != null)
        {
            if (_fontTexture != 0) Gl.DeleteTexture(_fontTexture);
            if (_vbo != 0) Gl.DeleteBuffer(_vbo);
            if (_ebo != 0) Gl.DeleteBuffer(_ebo);
            if (_vao != 0) Gl.DeleteVertexArray(_vao);
            if (_program != 0) Gl.DeleteProgram(_program);
            _fontTexture = _vbo = _ebo = _vao = _program = 0;
        }
        if (_imguiContext != 0) ImGui.DestroyContext(_imguiContext);
        _imguiContext = 0;
        // Null-conditional, so Shutdown also works when Open never ran.
        Input?.Dispose();
        Window?.Dispose();
        Input = null!;
        Window = null!;
        Gl = null!;
    }

    static void OnKey(IKeyboard kb, Key key, bool down)
    {
        var io = ImGui.GetIO();
        var mapped = MapKey(key);
        if (mapped != ImGuiKey.None) io.AddKeyEvent(mapped, down);
        // For the key being reported, the event's own state is used, since the keyboard may not
        // yet report it pressed or released; any other modifier key is asked of the keyboard. The
        // four modifier states are sent on every key event, so ImGui's modifier flags stay
        // current.
        bool Held(Key a, Key b) => key == a || key == b ? down : kb.IsKeyPressed(a) || kb.IsKeyPressed(b);
        io.AddKeyEvent(ImGuiKey.ModCtrl, Held(Key.ControlLeft, Key.ControlRight));
        io.AddKeyEvent(ImGuiKey.ModShift, Held(Key.ShiftLeft, Key.ShiftRight));
        io.AddKeyEvent(ImGuiKey.ModAlt, Held(Key.AltLeft, Key.AltRight));
        io.AddKeyEvent(ImGuiKey.ModSuper, Held(Key.SuperLeft, Key.SuperRight));
    }

    static ImGuiKey MapKey(Key key)
    {
        // The four ranges depend on both enums listing these keys in the same order; for example,
        // Key.C is Key.A plus 2 and maps to ImGuiKey.A plus 2.
        if (key >= Key.A && key <= Key.Z) return ImGuiKey.A + (key - Key.A);
        if (key >= Key.Number0 && key <= Key.Number9) return ImGuiKey._0 + (key - Key.Number0);
        if (key >= Key.F1 && key <= Key.F24) return ImGuiKey.F1 + (key - Key.F1);
        if (key >= Key.Keypad0 && key <= Key.Keypad9) return ImGuiKey.Keypad0 + (key - Key.Keypad0);
        // Keys not listed give None; OnKey then sends no key event for them but still updates the
        // modifiers.
        return key switch
        {
            Key.Tab => ImGuiKey.Tab, Key.Left => ImGuiKey.LeftArrow, Key.Right => ImGuiKey.RightArrow,
            Key.Up => ImGuiKey.UpArrow, Key.Down => ImGuiKey.DownArrow, Key.PageUp => ImGuiKey.PageUp,
            Key.PageDown => ImGuiKey.PageDown, Key.Home => ImGuiKey.Home, Key.End => ImGuiKey.End,
            Key.Insert => ImGuiKey.Insert, Key.Delete => ImGuiKey.Delete, Key.Backspace => ImGuiKey.Backspace,
            Key.Space => ImGuiKey.Space, Key.Enter => ImGuiKey.Enter, Key.Escape => ImGuiKey.Escape,
            Key.ControlLeft => ImGuiKey.LeftCtrl, Key.ShiftLeft => ImGuiKey.LeftShift, Key.AltLeft => ImGuiKey.LeftAlt,
            Key.SuperLeft => ImGuiKey.LeftSuper, Key.ControlRight => ImGuiKey.RightCtrl, Key.ShiftRight => ImGuiKey.RightShift,
            Key.AltRight => ImGuiKey.RightAlt, Key.SuperRight => ImGuiKey.RightSuper, Key.Menu => ImGuiKey.Menu,
            Key.Apostrophe => ImGuiKey.Apostrophe, Key.Comma => ImGuiKey.Comma, Key.Minus => ImGuiKey.Minus,
            Key.Period => ImGuiKey.Period, Key.Slash => ImGuiKey.Slash, Key.Semicolon => ImGuiKey.Semicolon,
            Key.Equal => ImGuiKey.Equal, Key.LeftBracket => ImGuiKey.LeftBracket, Key.BackSlash => ImGuiKey.Backslash,
            Key.RightBracket => ImGuiKey.RightBracket, Key.GraveAccent => ImGuiKey.GraveAccent,
            Key.CapsLock => ImGuiKey.CapsLock, Key.ScrollLock => ImGuiKey.ScrollLock, Key.NumLock => ImGuiKey.NumLock,
            Key.PrintScreen => ImGuiKey.PrintScreen, Key.Pause => ImGuiKey.Pause,
            Key.KeypadDecimal => ImGuiKey.KeypadDecimal, Key.KeypadDivide => ImGuiKey.KeypadDivide,
            Key.KeypadMultiply => ImGuiKey.KeypadMultiply, Key.KeypadSubtract => ImGuiKey.KeypadSubtract,
            Key.KeypadAdd => ImGuiKey.KeypadAdd, Key.KeypadEnter => ImGuiKey.KeypadEnter, Key.KeypadEqual => ImGuiKey.KeypadEqual,
            _ => ImGuiKey.None,
        };
    }

    static unsafe uint CreateTexture(byte* pixels, int w, int h)
    {
        uint tex = Gl.GenTexture();
        Gl.BindTexture(TextureTarget.Texture2D, tex);
        Gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        Gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        Gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        Gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        // Rows of four-byte RGBA pixels always end on a four-byte boundary, so any width unpacks
        // correctly.
        Gl.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
        // Reads w * h * 4 bytes from pixels into an 8-bit RGBA texture with linear filtering and
        // clamped edges.
        Gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)w, (uint)h, 0, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
        Gl.BindTexture(TextureTarget.Texture2D, 0);
        return tex;
    }

    static unsafe void CreateFontTexture()
    {
        var io = ImGui.GetIO();
        // The atlas pixels belong to ImGui and are only read until ClearTexData frees the CPU copy
        // below.
        io.Fonts.GetTexDataAsRGBA32(out byte* pixels, out int w, out int h, out _);
        _fontTexture = CreateTexture(pixels, w, h);
        // Every ImGui draw command for text carries this name as its TextureId, which
        // RenderDrawData binds.
        io.Fonts.SetTexID((nint)_fontTexture);
        io.Fonts.ClearTexData();
    }

    static uint CompileShader(ShaderType type, string source)
    {
        uint shader = Gl.CreateShader(type);
        Gl.ShaderSource(shader, source);
        Gl.CompileShader(shader);
        Gl.GetShader(shader, ShaderParameterName.CompileStatus, out int ok);
        // A compile error throws with GL's info log, which makes Open fail.
        if (ok == 0) throw new InvalidOperationException($"{type} compile failed: {Gl.GetShaderInfoLog(shader)}");
        return shader;
    }

    static unsafe void CreateDeviceObjects()
    {
        uint vs = CompileShader(ShaderType.VertexShader, VertexSource);
        uint fs = CompileShader(ShaderType.FragmentShader, FragmentSource);
        _program = Gl.CreateProgram();
        Gl.AttachShader(_program, vs);
        Gl.AttachShader(_program, fs);
        Gl.LinkProgram(_program);
        Gl.GetProgram(_program, ProgramPropertyARB.LinkStatus, out int ok);
        if (ok == 0) throw new InvalidOperationException("ImGui shader link failed: " + Gl.GetProgramInfoLog(_program));
        // Once linked, the program keeps the compiled code, so the shader objects can be detached
        // and deleted.
        Gl.DetachShader(_program, vs);
        Gl.DetachShader(_program, fs);
        Gl.DeleteShader(vs);
        Gl.DeleteShader(fs);
        _projLoc = Gl.GetUniformLocation(_program, "ProjMtx");
        _texLoc = Gl.GetUniformLocation(_program, "Texture");

        _vao = Gl.GenVertexArray();
        _vbo = Gl.GenBuffer();
        _ebo = Gl.GenBuffer();
        Gl.BindVertexArray(_vao);
        Gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        Gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, _ebo);
        // Position, UV and color are interleaved in each ImDrawVert, so all three attributes share
        // one stride and take their offsets from the struct's layout.
        uint stride = (uint)sizeof(ImDrawVert);
        Gl.EnableVertexAttribArray(0);
        Gl.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, stride, (void*)Marshal.OffsetOf<ImDrawVert>(nameof(ImDrawVert.pos)));
        Gl.EnableVertexAttribArray(1);
        Gl.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, stride, (void*)Marshal.OffsetOf<ImDrawVert>(nameof(ImDrawVert.uv)));
        Gl.EnableVertexAttribArray(2);
        // The color's four bytes are normalized to the range 0 to 1.
        Gl.VertexAttribPointer(2, 4, VertexAttribPointerType.UnsignedByte, true, stride, (void*)Marshal.OffsetOf<ImDrawVert>(nameof(ImDrawVert.col)));
        // The vertex array records the element buffer binding, so that buffer is bound again with
        // it in RenderDrawData.
        Gl.BindVertexArray(0);
        Gl.BindBuffer(BufferTargetARB.ArrayBuffer, 0);
    }

    static unsafe void RenderDrawData(ImDrawDataPtr dd)
    {
        // Returns early when there is no draw data or no command list.
        if (dd.NativePtr == null || dd.CmdListsCount == 0) return;
        Vector2 scale = dd.FramebufferScale;
        int fbW = (int)(dd.DisplaySize.X * scale.X), fbH = (int)(dd.DisplaySize.Y * scale.Y);
        // A zero-sized display, as when minimized, draws nothing.
        if (fbW <= 0 || fbH <= 0) return;

        Gl.Enable(EnableCap.Blend);
        Gl.BlendEquation(BlendEquationModeEXT.FuncAdd);
        // Color blends by source alpha; the alpha written is the source alpha plus the destination
        // alpha times one minus the source alpha.
        Gl.BlendFuncSeparate(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha, BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);
        Gl.Disable(EnableCap.CullFace);
        Gl.Disable(EnableCap.DepthTest);
        Gl.Disable(EnableCap.StencilTest);
        Gl.Enable(EnableCap.ScissorTest);

        float l = dd.DisplayPos.X, r = l + dd.DisplaySize.X, t = dd.DisplayPos.Y, b = t + dd.DisplaySize.Y;
        // Orthographic matrix in column order, mapping x from l to r onto -1 to 1 and y from t to
        // b onto 1 to -1, so ImGui's top-left origin ends up at the top. For l 0 and r 1280, x
        // 1280 gives 2 * 1280 / 1280 - 1 = 1.
        float* proj = stackalloc float[16]
        {
            2f / (r - l), 0, 0, 0,
            0, 2f / (t - b), 0, 0,
            0, 0, -1, 0,
            (r + l) / (l - r), (t + b) / (b - t), 0, 1,
        };
        Gl.UseProgram(_program);
        Gl.Uniform1(_texLoc, 0);
        Gl.UniformMatrix4(_projLoc, 1, false, proj);
        Gl.BindVertexArray(_vao);
        Gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        Gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, _ebo);
        Gl.ActiveTexture(TextureUnit.Texture0);

        for (int n = 0; n < dd.CmdListsCount; n++)
        {
            ImDrawListPtr list = dd.CmdLists[n];
            // Each list replaces the whole contents of both buffers before its commands draw.
            Gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(list.VtxBuffer.Size * sizeof(ImDrawVert)), (void*)list.VtxBuffer.Data, BufferUsageARB.StreamDraw);
            Gl.BufferData(BufferTargetARB.ElementArrayBuffer, (nuint)(list.IdxBuffer.Size * sizeof(ushort)), (void*)list.IdxBuffer.Data, BufferUsageARB.StreamDraw);
            for (int i = 0; i < list.CmdBuffer.Size; i++)
            {
                ImDrawCmdPtr cmd = list.CmdBuffer[i];
                // User callbacks are skipped, not run; commands with no elements draw nothing.
                if (cmd.UserCallback != IntPtr.Zero || cmd.ElemCount == 0) continue;
                Vector4 c = cmd.ClipRect;
                // The clip rectangle is in display coordinates: DisplayPos is taken off and the
                // result is scaled to framebuffer pixels.
                float x0 = (c.X - l) * scale.X, y0 = (c.Y - t) * scale.Y, x1 = (c.Z - l) * scale.X, y1 = (c.W - t) * scale.Y;
                if (x1 <= x0 || y1 <= y0) continue;
                // GL's scissor box counts from the bottom, so y is fbH minus y1. For example, fbH
                // 720 with a clip from 100 to 200 gives y 520 and height 100.
                Gl.Scissor((int)x0, (int)(fbH - y1), (uint)(x1 - x0), (uint)(y1 - y0));
                Gl.BindTexture(TextureTarget.Texture2D, (uint)cmd.TextureId);
                // The index offset is passed in bytes, two per 16-bit index, and VtxOffset as the
                // base vertex.
                Gl.DrawElementsBaseVertex(PrimitiveType.Triangles, cmd.ElemCount, DrawElementsType.UnsignedShort,
                    (void*)(cmd.IdxOffset * sizeof(ushort)), (int)cmd.VtxOffset);
            }
        }

        // Turns off the scissor test and blending and unbinds what this method bound.
        Gl.Disable(EnableCap.ScissorTest);
        Gl.Disable(EnableCap.Blend);
        Gl.BindTexture(TextureTarget.Texture2D, 0);
        Gl.BindVertexArray(0);
        Gl.UseProgram(0);
    }
}
