using System.Numerics;
using ImGuiNET;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>The interface's scale and accent colour.</summary>
public static class Theme
{
    public static float Scale { get; set; } = 1f;
    public static Vector4 Accent { get; set; } = new(0.36f, 0.62f, 0.95f, 1f);
}

/// <summary>Icon glyphs, where the loaded font holds them.</summary>
public static class FontSet
{
    /// <summary>The glyph when every character of it is in the current font, else the fallback.</summary>
    public static unsafe string Or(string glyph, string fallback)
    {
        var font = ImGui.GetFont();
        foreach (var c in glyph)
            if (font.FindGlyphNoFallback(c).NativePtr == null) return fallback;
        return glyph;
    }
}

/// <summary>What the menu bar showed this frame.</summary>
public static class MenuRegistry
{
    /// <summary>Set on every frame a menu of the menu bar is open; cleared as each frame begins.</summary>
    public static bool OpenThisFrame { get; set; }
}
