using ZalriVel.Runtime.Assets;

namespace ZalriVel.Runtime.Assets.Textures;

/// How a replacement is sampled and laid onto the rectangle it covers.
public static class TextureStretch
{
    /// <summary>
    /// This order also fixes the order ExpandNames returns.
    /// </summary>
    static readonly (string Name, TextureExpand Value)[] Sides =
        { ("left", TextureExpand.Left), ("right", TextureExpand.Right), ("top", TextureExpand.Top), ("bottom", TextureExpand.Bottom) };

    /// `nearest` or `linear`, anything else is `Auto`.
    public static TextureFilter ParseFilter(string name) => name?.ToLowerInvariant() switch
    {
        "nearest" => TextureFilter.Nearest,
        "linear" => TextureFilter.Linear,
        _ => TextureFilter.Auto,
    };

    /// <summary>
    /// Auto has no name and gives null.
    /// </summary>
    public static string FilterName(TextureFilter filter) => filter switch
    {
        TextureFilter.Nearest => "nearest",
        TextureFilter.Linear => "linear",
        _ => null,
    };

    public static TextureExpand ParseExpand(IEnumerable<string> names)
    {
        var expand = TextureExpand.None;
        if (names == null)
            return expand;
        // Unknown names are ignored and repeats change nothing.
        foreach (var n in names)
            foreach (var (name, bit) in Sides)
                if (name.Equals(n, StringComparison.OrdinalIgnoreCase))
                    expand |= bit;
        return expand;
    }

    /// The names of the sides set in `expand`, or null when none is.
    public static List<string> ExpandNames(TextureExpand expand)
    {
        if (expand == TextureExpand.None)
            return null;
        var list = new List<string>();
        foreach (var (name, bit) in Sides)
            if ((expand & bit) != 0)
                list.Add(name);
        return list;
    }

    /// Sets how far the texture grows past each named edge. With sides named on both axes the
    /// asset's `Scale` sets the size; otherwise the axis without named sides fits exactly.
    public static void Apply(TextureAsset asset, ReplacementTexture tex, in TileRect rect)
    {
        // Only RGBA replacements get growth.
        if (asset.Expand == TextureExpand.None || tex.Mode != TextureMode.Rgba)
            return;
        bool widen = (asset.Expand & (TextureExpand.Left | TextureExpand.Right)) != 0;
        bool heighten = (asset.Expand & (TextureExpand.Top | TextureExpand.Bottom)) != 0;
        // With one axis named, scale comes from the other axis so that one fits exactly: 640x256
        // onto 64x32 with Left|Right gives scale 8, width 80, 16 extra.
        float scale = widen && heighten ? asset.Scale
            : widen ? (float)tex.Height / rect.H
            : (float)tex.Width / rect.W;
        if (widen)
            Split(tex.Width / scale - rect.W, asset.Expand, TextureExpand.Left, TextureExpand.Right,
                out tex.GrowLeft, out tex.GrowRight);
        if (heighten)
            Split(tex.Height / scale - rect.H, asset.Expand, TextureExpand.Top, TextureExpand.Bottom,
                out tex.GrowTop, out tex.GrowBottom);
    }

    static void Split(float extra, TextureExpand expand, TextureExpand first, TextureExpand second,
                      out float growFirst, out float growSecond)
    {
        bool both = (expand & first) != 0 && (expand & second) != 0;
        // Both sides named share the extra, 8 each in the example; extra is negative when the
        // image is smaller than the rectangle at this scale.
        growFirst = both ? extra * 0.5f : (expand & first) != 0 ? extra : 0f;
        growSecond = both ? extra * 0.5f : (expand & second) != 0 ? extra : 0f;
    }
}
