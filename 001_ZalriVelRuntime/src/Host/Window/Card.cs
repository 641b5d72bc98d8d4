using System;
using System.Numerics;

namespace ZalriVel.Runtime.Host.Window;

/// <summary>
/// One presentation of a card, rebuilt from scratch each frame. The caller decides what to show.
/// </summary>
internal sealed class Card
{
	public string Title = "";
	public string Meta = "";
	/// <summary>
	/// A null or blank description draws no description line.
	/// </summary>
	public string Description;
	public Vector4 Status;
	public string StatusTip;

	/// <summary>Whether the entry is active; an inactive card is drawn dimmed.</summary>
	public bool Enabled;
	/// <summary>
	/// When false, no switch is drawn and no width is reserved for it.
	/// </summary>
	public bool CanToggle = true;

	/// <summary>Hover text for the toggle switch.</summary>
	public string ToggleTip;

	/// <summary>
	/// Action buttons as glyph, tooltip and whether the action is currently active, laid out
	/// left to right in the order given.
	/// </summary>
	public (string Label, string Tip, bool Active)[] Actions = [];

	/// <summary>
	/// Adds a drag grip and also makes the card a drop target for other cards.
	/// </summary>
	public bool Draggable;

	/// <summary>
	/// Draws the card's leading icon into a square of the given side. Leave null for no icon.
	/// </summary>
	public Action<float> Icon;
	public string[] Tags = [];
	/// <summary>
	/// Drawn across the full width below the icon row. Leave null for no footer.
	/// </summary>
	public Action Footer;

	/// <summary>Whether a rule is drawn above the footer.</summary>
	public bool FooterSeparator = true;
}
