/*
 * Draws list cards and small ImGui helpers (header row, icon buttons, centred empty state) in
 * immediate mode, so every call must sit inside an ImGui window during a frame. Draw lays a card
 * out in two passes: a left column of grip, icon and wrapped text, then controls placed leftward
 * from the right edge (toggle, actions, tags), then an optional footer. It changes nothing on the
 * Card; the caller reads the CardResult and applies toggles, actions and reorders itself. Hover
 * state persists between frames in a dictionary keyed by ImGui ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ImGuiNET;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>
/// The card widget and the small ImGui helpers it is built from.
/// </summary>
internal static class CardUi
{
	/// <summary>
	/// Payload type shared by the grip's drag source and each draggable card's drop target, so
	/// cards only accept drops from other cards.
	/// </summary>
	public const string DragType = "RECOMP_CARD";

	/// <summary>
	/// Last frame's hover per card ID: the background colour must be pushed before BeginChild, so
	/// it can only use the previous frame's hover. Entries are never removed.
	/// </summary>
	private static readonly Dictionary<uint, bool> _hovered = new();

	public static float Scale => Theme.Scale;

	public static void Header(string text, params (string Icon, string Tip, Action Do)[] buttons)
	{
		ImGui.AlignTextToFramePadding();
		ImGui.TextDisabled(text);
		float size = IconSize, spacing = 4 * Scale;
		// Buttons plus gaps between them, e.g. three buttons at scale 1 give 3*24 + 2*4 = 80.
		float total = buttons.Length * size + Math.Max(0, buttons.Length - 1) * spacing;
		// An absolute x on SameLine right-aligns the button row against the region's right edge.
		ImGui.SameLine(ImGui.GetCursorPosX() + ImGui.GetContentRegionAvail().X - total);
		for (int i = 0; i < buttons.Length; i++)
		{
			if (i > 0) ImGui.SameLine(0, spacing);
			// IDs use the button's position, so buttons stay distinct even with identical glyphs.
			if (IconButton($"##hdr{i}", buttons[i].Icon, buttons[i].Tip)) buttons[i].Do();
		}
		ImGui.Separator();
		ImGui.Spacing();
	}

	public static float IconSize => 24 * Scale;

	/// <summary>
	/// A borderless square button drawn in the icon font. <c>active</c> keeps it highlighted while
	/// its action is running, so the same spot can start and cancel.
	/// </summary>
	public static bool IconButton(string id, string glyph, string tip, bool active = false)
	{
		float size = IconSize;
		Vector2 origin = ImGui.GetCursorScreenPos();
		// The invisible button takes input; the hover fill and glyph are then drawn by hand over
		// the same square.
		bool clicked = ImGui.InvisibleButton(id, new Vector2(size, size));
		bool hovered = ImGui.IsItemHovered();
		ImGuiStylePtr style = ImGui.GetStyle();
		ImDrawListPtr draw = ImGui.GetWindowDrawList();
		if (hovered)
			draw.AddRectFilled(origin, origin + new Vector2(size, size),
				ImGui.GetColorU32(ImGuiCol.ButtonHovered), style.FrameRounding);
		Vector4 color = active ? style.Colors[(int)ImGuiCol.CheckMark]
							   : style.Colors[hovered ? (int)ImGuiCol.Text : (int)ImGuiCol.TextDisabled];
		Vector2 g = ImGui.CalcTextSize(glyph);
		// Centres the glyph: offset is half of (square size minus text size) on each axis.
		draw.AddText(origin + (new Vector2(size, size) - g) * 0.5f,
			ImGui.ColorConvertFloat4ToU32(color), glyph);
		if (hovered && tip.Length > 0) ImGui.SetTooltip(tip);
		return clicked;
	}

	/// <summary>Centres a title and a hint in the space remaining in the current region.</summary>
	public static void Empty(string title, string hint)
	{
		ImGui.Spacing();
		ImGui.Spacing();
		Centered(title, false);
		Centered(hint, true);
	}

	private static void Centered(string text, bool disabled)
	{
		// When the text is wider than the region x is not positive, so the text starts at the left
		// edge.
		float x = (ImGui.GetContentRegionAvail().X - ImGui.CalcTextSize(text).X) * 0.5f;
		if (x > 0) ImGui.SetCursorPosX(ImGui.GetCursorPosX() + x);
		if (disabled) ImGui.TextDisabled(text);
		else ImGui.TextUnformatted(text);
	}

	/// <summary>
	/// Draws a card as a bordered child region and reports what the user did with it this frame.
	/// </summary>
	public static unsafe CardResult Draw(string id, Card card)
	{
		float scale = Scale;
		ImGuiStylePtr style = ImGui.GetStyle();
		uint key = ImGui.GetID(id);
		// A card not seen before reads false and gets the plain background.
		_hovered.TryGetValue(key, out bool wasHovered);
		Vector4 background = style.Colors[(int)ImGuiCol.FrameBg];
		background.W = 0.35f;
		Vector4 hoverBackground = style.Colors[(int)ImGuiCol.FrameBgHovered];
		hoverBackground.W = 0.55f;
		ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, style.FrameRounding + 2);
		ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(12, 10) * scale);
		ImGui.PushStyleColor(ImGuiCol.ChildBg, wasHovered ? hoverBackground : background);
		// Zero size with AutoResizeY fills the available width and fits height to content.
		ImGui.BeginChild(id, Vector2.Zero, ImGuiChildFlags.Borders | ImGuiChildFlags.AutoResizeY, ImGuiWindowFlags.NoScrollbar);

		bool toggled = false;
		int action = -1;
		bool dragStarted = false, dropped = false;
		float iconSide = 52 * scale;
		float width = ImGui.GetContentRegionAvail().X;
		Vector2 origin = ImGui.GetCursorPos();
		float right = origin.X + width;
		float left = origin.X;

		if (card.Draggable)
		{
			// Centres the grip on the icon's height, e.g. (52 - 24) / 2 = 14 at scale 1.
			ImGui.SetCursorPos(new Vector2(left, origin.Y + (iconSide - IconSize) * 0.5f));
			IconButton("##grip", FontSet.Or("\uF58E", "::"), "Drag to reorder");
			if (ImGui.BeginDragDropSource())
			{
				// The payload is empty; the caller tracks which card raised DragStarted.
				ImGui.SetDragDropPayload(DragType, IntPtr.Zero, 0);
				ImGui.TextUnformatted(card.Title);
				ImGui.EndDragDropSource();
				dragStarted = true;
			}
			left += IconSize + 6 * scale;
		}

		float toggleWidth = 36 * scale;
		float gap = 4 * scale;
		float tagsWidth = card.Tags.Sum(t => ImGuiUtils.TagSize(t).X + gap);
		// Width reserved for controls, e.g. toggle plus two actions, no tags, at scale 1: 36 +
		// 2*28 = 92.
		float controlsWidth = (card.CanToggle ? toggleWidth : 0) + card.Actions.Length * (IconSize + gap) + tagsWidth;

		bool dimmed = !card.Enabled;
		// Dimming covers only icon and text; it is popped before the controls, so the toggle stays
		// fully opaque.
		if (dimmed) ImGui.PushStyleVar(ImGuiStyleVar.Alpha, style.Alpha * 0.55f);

		ImGui.SetCursorPos(new Vector2(left, origin.Y));
		if (card.Icon != null) card.Icon(iconSide);
		else ImGui.Dummy(new Vector2(iconSide, iconSide));

		ImGui.SetCursorPos(new Vector2(left + iconSide + 12 * scale, origin.Y + 2 * scale));
		ImGui.BeginGroup();
		// Wraps text 8 px short of the controls so long descriptions never run under them.
		ImGui.PushTextWrapPos(right - controlsWidth - 8 * scale);
		Dot(card.Status, card.StatusTip);
		ImGui.SameLine(0, 6 * scale);
		ImGui.TextUnformatted(card.Title);
		if (card.Meta.Length > 0) ImGui.TextDisabled(card.Meta);
		if (!string.IsNullOrWhiteSpace(card.Description)) ImGuiUtils.Hint(card.Description);
		ImGui.PopTextWrapPos();
		ImGui.EndGroup();

		if (dimmed) ImGui.PopStyleVar();

		// The next row starts below whichever is lower, the text column or the icon plus item
		// spacing.
		float bottom = MathF.Max(ImGui.GetCursorPosY(), origin.Y + iconSide + style.ItemSpacing.Y);
		float x = right;

		if (card.CanToggle)
		{
			x -= toggleWidth;
			ImGui.SetCursorPos(new Vector2(x, origin.Y + 2 * scale));
			// A local copy: the card's Enabled is untouched and the caller must flip it on
			// Toggled.
			bool enabled = card.Enabled;
			if (ImGuiUtils.Toggle("##toggle", ref enabled)) toggled = true;
			if (card.ToggleTip != null) ImGuiUtils.Tooltip(card.ToggleTip);
		}

		// Walking backward from the right edge leaves Actions[0] leftmost, keeping the order
		// given.
		for (int i = card.Actions.Length - 1; i >= 0; i--)
		{
			x -= IconSize + 4 * scale;
			ImGui.SetCursorPos(new Vector2(x, origin.Y));
			(string label, string tip, bool active) = card.Actions[i];
			if (IconButton($"##act{i}", label, tip, active)) action = i;
		}

		for (int i = card.Tags.Length - 1; i >= 0; i--)
		{
			Vector2 tagSize = ImGuiUtils.TagSize(card.Tags[i]);
			x -= tagSize.X + gap;
			// Tags are centred vertically on the icon-button row.
			ImGui.SetCursorPos(new Vector2(x, origin.Y + (IconSize - tagSize.Y) * 0.5f));
			ImGuiUtils.Tag(card.Tags[i], ImGuiUtils.Gray, true);
		}

		// Returns the cursor below the tallest column; the Dummy commits that height so
		// AutoResizeY includes it.
		ImGui.SetCursorPos(new Vector2(origin.X, bottom));
		ImGui.Dummy(Vector2.Zero);

		if (card.Footer != null)
		{
			if (card.FooterSeparator)
			{
				ImGui.Separator();
				ImGui.Spacing();
			}
			card.Footer();
		}

		// Saved for next frame's background; the flags keep the highlight over footer children and
		// while a button is held.
		_hovered[key] = ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows | ImGuiHoveredFlags.AllowWhenBlockedByActiveItem);
		ImGui.EndChild();
		ImGui.PopStyleColor();
		ImGui.PopStyleVar(2);

		if (card.Draggable && ImGui.BeginDragDropTarget())
		{
			// Non-null only on the frame the payload is released over this card.
			if (ImGui.AcceptDragDropPayload(DragType).NativePtr != null) dropped = true;
			ImGui.EndDragDropTarget();
		}

		ImGui.Spacing();
		return new CardResult(toggled, action, dragStarted, dropped);
	}

	/// <summary>A small status dot sized to the text line, with an optional tooltip.</summary>
	private static void Dot(Vector4 color, string tip)
	{
		// Draws the circle directly, then reserves its width with a Dummy so the title can follow
		// on the same line and the tooltip has an item to hover.
		float line = ImGui.GetTextLineHeight();
		Vector2 pos = ImGui.GetCursorScreenPos();
		float radius = 3.5f * Scale;
		ImGui.GetWindowDrawList().AddCircleFilled(new Vector2(pos.X + radius, pos.Y + line * 0.5f), radius,
			ImGui.ColorConvertFloat4ToU32(color));
		ImGui.Dummy(new Vector2(radius * 2, line));
		if (tip != null && ImGui.IsItemHovered()) ImGui.SetTooltip(tip);
	}
}
