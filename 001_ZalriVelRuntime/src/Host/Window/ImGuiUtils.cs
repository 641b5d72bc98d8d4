/*
 * Immediate-mode ImGui helpers shared by the host's window panels. Push/pop pairs are wrapped in a
 * disposable `Scope`, so a `using` block always undoes what it pushed. Small widgets (tags,
 * banners, toggles, combos, segmented buttons, thumbnails) draw straight onto the current window's
 * draw list. Each widget then reserves its footprint with a dummy item or button so the cursor
 * advances. Sizes in logical units go through `Theme.Scale`. The only state kept across frames is
 * the per-toggle animation position.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using ImGuiNET;

namespace ZalriVel.Runtime.Host.Window;

internal static class ImGuiUtils
{
    /// <summary>
    /// Animation position of each toggle knob, keyed by its ImGui ID, from 0 (off) to 1 (on);
    /// entries are added on first draw and never removed.
    /// </summary>
    private static readonly Dictionary<uint, float> _anim = new();

    public static readonly Vector4 Green = new(0.40f, 0.85f, 0.45f, 1.0f);
    public static readonly Vector4 Amber = new(0.95f, 0.70f, 0.30f, 1.0f);
    public static readonly Vector4 Red = new(0.95f, 0.38f, 0.38f, 1.0f);
    public static readonly Vector4 Gray = new(0.55f, 0.55f, 0.55f, 1.0f);

    /// <summary>
    /// The `###id` suffix makes ImGui derive the window ID from `id` alone, so the window keeps its
    /// position and state when the localized title text changes.
    /// </summary>
    public static string Title(string titleKey, string id) => $"{Localization.T(titleKey)}###{id}";

    //  style / id / colors
    public ref struct Scope(Action? close)
    {
        /// <summary>
        /// The pop action to run on dispose; null means there is nothing to undo.
        /// </summary>
        private Action? vv = close;

        public void Dispose()
        {
            vv?.Invoke();
            // Cleared after running so a second Dispose cannot pop the ImGui stack twice.
            vv = null;
        }
    }

    public static Scope Disabled(bool when = true)
    {
        // When not disabling, a scope with no action keeps the `using` shape the same for the
        // caller.
        if (!when) return new Scope(null);
        ImGui.BeginDisabled();
        return new Scope(ImGui.EndDisabled);
    }

    public static Scope Id(string id)
    {
        ImGui.PushID(id);
        return new Scope(ImGui.PopID);
    }

    public static Scope Color(ImGuiCol target, Vector4 color)
    {
        ImGui.PushStyleColor(target, color);
        return new Scope(() => ImGui.PopStyleColor());
    }

    public static Scope Style(ImGuiStyleVar target, float value)
    {
        ImGui.PushStyleVar(target, value);
        return new Scope(() => ImGui.PopStyleVar());
    }

    public static Scope Style(ImGuiStyleVar target, Vector2 value)
    {
        ImGui.PushStyleVar(target, value);
        return new Scope(() => ImGui.PopStyleVar());
    }

    public static Scope Wrap(float widthInFonts = 24f)
    {
        // The wrap position is window-local, so text wraps about 24 font sizes from the window's
        // left edge, not from the cursor.
        ImGui.PushTextWrapPos(ImGui.GetFontSize() * widthInFonts);
        return new Scope(ImGui.PopTextWrapPos);
    }

    //  widgets
    public static void Width(float width)
        => ImGui.SetNextItemWidth(width * Theme.Scale);

    public static void TextDisabled(string s)
    {
        ImGui.PushStyleColor(ImGuiCol.Text, ImGui.GetStyle().Colors[(int)ImGuiCol.TextDisabled]);
        ImGui.TextUnformatted(s);
        ImGui.PopStyleColor();
    }

    public static void TextColored(Vector4 col, string s)
    {
        ImGui.PushStyleColor(ImGuiCol.Text, col);
        ImGui.TextUnformatted(s);
        ImGui.PopStyleColor();
    }

    public static void TextWrappedColored(Vector4 col, string s)
    {
        ImGui.PushStyleColor(ImGuiCol.Text, col);
        ImGui.TextWrapped(s);
        ImGui.PopStyleColor();
    }

    public static void Hint(string text)
    {
        ImGui.PushStyleColor(ImGuiCol.Text, ImGui.GetStyle().Colors[(int)ImGuiCol.TextDisabled]);
        ImGui.TextWrapped(text);
        ImGui.PopStyleColor();
    }

    public static void Section(string title)
    {
        ImGui.Spacing();
        TextDisabled(title);
        ImGui.Separator();
    }

    /// <summary>
    /// The 12×2 extra is the 6×1 padding used in Tag applied on both sides.
    /// </summary>
    public static Vector2 TagSize(string text)
        => ImGui.CalcTextSize(text) + new Vector2(12f, 2f) * Theme.Scale;

    public static void Tag(string text, Vector4 color, bool rounded = true)
    {
        ImDrawListPtr dl = ImGui.GetWindowDrawList();
        Vector2 padding = new Vector2(6f, 1f) * Theme.Scale;
        Vector2 min = ImGui.GetCursorScreenPos();
        Vector2 size = TagSize(text);
        Vector2 max = min + size;

        Vector4 fill = color;
        // The fill keeps the tag's hue at low alpha, while the text uses the full colour.
        fill.W = 0.22f;

        // A rounding of half the height turns the rectangle into a pill.
        dl.AddRectFilled(min, max, ImGui.ColorConvertFloat4ToU32(fill), rounded ? size.Y * 0.5f : 0f);
        dl.AddText(min + padding, ImGui.ColorConvertFloat4ToU32(color), text);

        // Everything above is raw draw-list output, which does not move the cursor; the dummy
        // reserves the space so the next item lands after the tag.
        ImGui.Dummy(size);
    }

    public static void Tags(params (string Text, Vector4 Color)[] tags)
    {
        for (int i = 0; i < tags.Length; i++)
        {
            // Every tag after the first stays on the same line.
            if (i > 0) ImGui.SameLine();
            Tag(tags[i].Text, tags[i].Color);
        }
    }

    //  text with a tinted block behind it. For status and warnings: the colour says more
    //  than the words, but the words still need to be readable
    public static void Banner(string text, Vector4 color)
    {
        ImDrawListPtr dl = ImGui.GetWindowDrawList();
        Vector2 padding = ImGui.GetStyle().FramePadding;

        Vector2 min = ImGui.GetCursorScreenPos();
        float width = ImGui.GetContentRegionAvail().X;

        // Wrap position is window-local while min is in screen space. The text starts one
        // FramePadding in and wraps one before the right edge, the width measured below, so the
        // measured height matches what TextWrapped lays out.
        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + width - padding.X);
        Vector2 wrapped = ImGui.CalcTextSize(text, width - padding.X * 2f);

        Vector2 max = min + new Vector2(width, wrapped.Y + padding.Y * 2f);

        Vector4 fill = color;
        fill.W = 0.18f;
        dl.AddRectFilled(min, max, ImGui.ColorConvertFloat4ToU32(fill), ImGui.GetStyle().FrameRounding);

        ImGui.SetCursorScreenPos(min + padding);
        ImGui.TextWrapped(text);
        ImGui.PopTextWrapPos();

        // Moves the cursor to just below the box plus one item spacing, whatever height
        // TextWrapped actually used.
        ImGui.SetCursorScreenPos(min + new Vector2(0f, wrapped.Y + padding.Y * 2f + ImGui.GetStyle().ItemSpacing.Y));
        // The zero-size dummy submits an item at the moved cursor, so the window's content size
        // and layout take the new position into account.
        ImGui.Dummy(Vector2.Zero);
    }

    public static void Tooltip(string tip)
    {
        // AllowWhenDisabled lets tooltips explain why a button inside a Disabled scope is greyed
        // out.
        if (!ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled)) return;

        ImGui.BeginTooltip();
        using (Wrap()) ImGui.TextUnformatted(tip);
        ImGui.EndTooltip();
    }

    public static void Help(string tip)
    {
        ImGui.SameLine();
        // Uses the icon glyph when FontSet can supply it, otherwise the plain "(?)" text.
        ImGui.TextDisabled(FontSet.Or("\uF05A", "(?)"));
        if (ImGui.IsItemHovered())
        {
            ImGui.BeginTooltip();
            using (Wrap()) ImGui.TextUnformatted(tip);
            ImGui.EndTooltip();
        }
    }

    //  button
    public static bool Button(string label, bool enabled = true, string? tip = null)
    {
        bool pressed;
        using (Disabled(!enabled)) pressed = ImGui.Button(label);

        if (tip != null) Tooltip(tip);
        // The result is also masked by `enabled`, so a disabled button never reports a press to
        // the caller.
        return pressed && enabled;
    }

    //  a button that means it: it tears something out, like Reset or Unload
    public static bool Danger(string label, bool enabled = true, bool wide = false, Vector2? size = null)
    {
        bool pressed;
        using (Disabled(!enabled))
        using (Color(ImGuiCol.Text, Red))
            pressed = ImGui.Button(label, wide ? new Vector2(-1f, 0f) : size ?? Vector2.Zero);

        return pressed && enabled;
    }

    public static bool Wide(string label, bool enabled = true)
    {
        bool pressed;
        using (Disabled(!enabled)) pressed = ImGui.Button(label, new Vector2(-1f, 0f));
        return pressed && enabled;
    }

    //  search
    public static bool Search(string id, ref string text, string hint = "Search", float width = 170f, uint max = 64)
    {
        Width(width);
        // `max` is the input buffer size passed to ImGui, which limits how long the text can grow.
        return ImGui.InputTextWithHint(id, hint, ref text, max);
    }

    //  combo
    public static bool Combo(string id, ref int index, IReadOnlyList<string> items, float width = 130f)
    {
        bool changed = false;
        Width(width);

        // An out-of-range index, such as -1, shows an empty preview instead of throwing.
        if (!ImGui.BeginCombo(id, index >= 0 && index < items.Count ? items[index] : ""))
            return false;

        for (int i = 0; i < items.Count; i++)
        {
            // Clicking the already selected item does not count as a change.
            if (ImGui.Selectable(items[i], i == index) && i != index)
            {
                index = i;
                changed = true;
            }
        }

        ImGui.EndCombo();
        return changed;
    }

    //  dropdown
    public static bool Filter(string id, ref string? value, IReadOnlyCollection<string> options,
        string any = "All", string? none = null, float width = 130f)
    {
        //  drop anything the recomp no longer has: a stale saved choice would hide every mod
        if (value is { Length: > 0 } && !options.Contains(value)) value = null;

        // The meanings of `value` are: null shows `any`, an empty string shows `none` (or `any` if
        // none is null), and anything else shows itself. For example, with value "" and none
        // "Unassigned", the preview reads "Unassigned".
        string current = value is null ? any : value.Length == 0 ? none ?? any : value;
        string? chosen = value;

        Width(width);
        if (!ImGui.BeginCombo(id, current)) return false;

        // The selections are only recorded in `chosen` and compared at the end. A click on the
        // entry that is already selected therefore returns false.
        if (ImGui.Selectable(any, value is null)) chosen = null;
        if (none != null && ImGui.Selectable(none, value == "")) chosen = "";

        // The separator only divides the All/None entries from real options when there are any.
        if (options.Count > 0) ImGui.Separator();

        foreach (string option in options)
        {
            if (ImGui.Selectable(option, value == option)) chosen = option;
        }

        ImGui.EndCombo();

        // A stale value cleared at the top is written back through the ref even on this false
        // return.
        if (chosen == value) return false;
        value = chosen;
        return true;
    }

    //  segmented
    public static bool Segmented(string id, ref int value, params string[] labels)
    {
        bool changed = false;
        using Scope _ = Id(id);

        Vector4 chosen = ImGui.GetStyle().Colors[(int)ImGuiCol.ButtonActive];

        for (int i = 0; i < labels.Length; i++)
        {
            // Zero spacing butts the buttons together into one strip.
            if (i > 0) ImGui.SameLine(0f, 0f);

            // `selected` is captured before the click so the pop below matches the two pushes even
            // when this click changes `value`.
            bool selected = value == i;
            if (selected)
            {
                //  pin the pressed colour, so the selected one stays lit, hovered or not
                ImGui.PushStyleColor(ImGuiCol.Button, chosen);
                ImGui.PushStyleColor(ImGuiCol.ButtonHovered, chosen);
            }

            if (ImGui.Button(labels[i]) && value != i)
            {
                value = i;
                changed = true;
            }

            if (selected) ImGui.PopStyleColor(2);
        }

        return changed;
    }

    //  toggle
    public static bool Toggle(string id, ref bool value)
    {
        float scale = Theme.Scale;
        float width = 36f * scale;
        float height = 20f * scale;

        //  one per switch: otherwise every one shares the value of whichever animated last
        uint key = ImGui.GetID(id);
        Vector2 min = ImGui.GetCursorScreenPos();

        // The invisible button provides hit-testing and reserves the space; everything visible is
        // drawn by hand below.
        bool pressed = ImGui.InvisibleButton(id, new Vector2(width, height));
        if (pressed) value = !value;

        bool hovered = ImGui.IsItemHovered();

        // A toggle seen for the first time starts at 0, so one that starts on glides in from the
        // off position on its first frames.
        _anim.TryGetValue(key, out float position);
        float target = value ? 1f : 0f;

        //  exponential glide toward the target
        position = MathF.Abs(position - target) < 0.01f
            ? target
            : position + (target - position) * MathF.Min(1f, ImGui.GetIO().DeltaTime * 16f);

        _anim[key] = position;

        //  the box is a plain control: text-field fill, the same as the other dropdowns
        ImGuiStylePtr style = ImGui.GetStyle();
        Vector4 track = style.Colors[(int)(hovered ? ImGuiCol.FrameBgHovered : ImGuiCol.FrameBg)];

        Vector4 fill = style.Colors[(int)ImGuiCol.CheckMark];
        if (hovered) fill = Vector4.Lerp(fill, Vector4.One, 0.2f);

        ImDrawListPtr dl = ImGui.GetWindowDrawList();

        dl.AddRectFilled(
            min,
            min + new Vector2(width, height),
            ImGui.ColorConvertFloat4ToU32(Vector4.Lerp(track, fill, position)),
            height * 0.5f
        );

        //  knob
        Vector2 center = new Vector2(min.X + height * 0.5f + position * (width - height), min.Y + height * 0.5f);
        dl.AddCircleFilled(center, height * 0.5f - 3f, ImGui.ColorConvertFloat4ToU32(new Vector4(1f, 1f, 1f, 0.95f)));

        return pressed;
    }

    public static bool Toggle(string label, string id, ref bool value)
    {
        bool pressed = Toggle(id, ref value);
        ImGui.SameLine();
        ImGui.AlignTextToFramePadding();
        ImGui.TextUnformatted(label);
        return pressed;
    }

    //  thumbnails
    //  Checkerboard rather than a flat fill: a PNG's alpha needs to read as "see-through" at a glance
    public static void Checker(ImDrawListPtr dl, Vector2 min, Vector2 max)
    {
        // The cell is 8 px at scale 1. Odd rows start one cell in, and each row steps two cells,
        // which gives the alternating pattern.
        float cell = 8f * Theme.Scale;
        uint a = ImGui.ColorConvertFloat4ToU32(new Vector4(0.30f, 0.30f, 0.30f, 1f));
        uint b = ImGui.ColorConvertFloat4ToU32(new Vector4(0.40f, 0.40f, 0.40f, 1f));

        // The clip rect trims the cells in the last row and column that overhang the box.
        dl.PushClipRect(min, max, true);
        dl.AddRectFilled(min, max, a);

        int row = 0;
        for (float y = min.Y; y < max.Y; y += cell, row++)
        {
            for (float x = min.X + (row & 1) * cell; x < max.X; x += cell * 2f)
                dl.AddRectFilled(new Vector2(x, y), new Vector2(x + cell, y + cell), b);
        }

        dl.PopClipRect();
    }

    //  `empty` is drawn in the middle when there's no texture
    public static void ImageBox(uint tex, int w, int h, Vector2 size, string? empty = null)
    {
        Vector2 min = ImGui.GetCursorScreenPos();
        // The dummy is placed first to reserve the box; drawing uses the saved `min`.
        ImGui.Dummy(size);

        ImDrawListPtr dl = ImGui.GetWindowDrawList();
        Checker(dl, min, min + size);

        //  fit inside the box, keep the aspect, and sit in the middle
        if (tex != 0 && w > 0 && h > 0)
        {
            // The smaller of the two ratios keeps the image inside the box. For example, a 200×100
            // image in a 100×100 box gets fit 0.5, so it is drawn 100×50, offset 25 px down.
            float fit = MathF.Min(size.X / w, size.Y / h);
            Vector2 fitted = new Vector2(w * fit, h * fit);
            Vector2 origin = min + (size - fitted) * 0.5f;

            // The uint texture handle is passed as ImGui's pointer-sized texture ID.
            dl.AddImage((nint)tex, origin, origin + fitted);
        }
        else if (empty != null)
        {
            Vector2 textSize = ImGui.CalcTextSize(empty);
            dl.AddText(min + (size - textSize) * 0.5f, ImGui.ColorConvertFloat4ToU32(Gray), empty);
        }

        dl.AddRect(min, min + size, ImGui.GetColorU32(ImGuiCol.Border));
    }

    public static void LetterIcon(string seed, string name, float size)
    {
        Vector2 min = ImGui.GetCursorScreenPos();
        ImDrawListPtr dl = ImGui.GetWindowDrawList();

        //  FNV-1a, so the colour's stable between sessions rather than seeded by the run
        uint hash = 2166136261u;
        // These are the 32-bit FNV-1a offset basis and prime; the multiply wraps modulo 2^32.
        foreach (char c in seed) hash = (hash ^ c) * 16777619u;

        // Only the hue varies, from 0 to 359 degrees. Saturation and value are fixed, so every
        // icon has the same muted brightness behind white text.
        ImGui.ColorConvertHSVtoRGB((hash % 360u) / 360f, 0.42f, 0.42f, out float r, out float g, out float b);

        dl.AddRectFilled(min, min + new Vector2(size, size),
            ImGui.ColorConvertFloat4ToU32(new Vector4(r, g, b, 1f)), ImGui.GetStyle().FrameRounding);

        // The colour comes from `seed` but the letter from `name`; an empty name shows "?".
        string letter = char.ToUpperInvariant(name.Length > 0 ? name[0] : '?').ToString();
        float fontSize = size * 0.5f;

        Vector2 textSize = ImGui.GetFont().CalcTextSizeA(fontSize, float.MaxValue, 0f, letter);
        dl.AddText(ImGui.GetFont(), fontSize, min + (new Vector2(size, size) - textSize) * 0.5f,
            ImGui.ColorConvertFloat4ToU32(new Vector4(1f, 1f, 1f, 0.9f)), letter);

        ImGui.Dummy(new Vector2(size, size));
    }
}
