// Small working stand-in for the outside package ImPlot.NET (the C# binding of ImPlot, whose native
// library this build lacks): each plot is drawn with ImGui's draw list into the current window -
// frame, axes box, grid, tick labels, lines, stairs, shading, infinite lines and the legend. Only the
// members this program uses; no mouse interaction (pan, zoom, menus, legend buttons), and the axis
// labels are not drawn (the program passes none).
using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;

namespace ImPlotNET;

[Flags] public enum ImPlotFlags { None = 0, NoMouseText = 1 << 2, NoMenus = 1 << 4, NoBoxSelect = 1 << 5 }
[Flags] public enum ImPlotAxisFlags { None = 0, NoLabel = 1 << 0, NoTickLabels = 1 << 3, AutoFit = 1 << 11 }
public enum ImAxis { X1 = 0, Y1 = 3 }
public enum ImPlotCond { Always = 1 }
public enum ImPlotLocation { NorthWest = 5 }
[Flags] public enum ImPlotLegendFlags { None = 0, NoButtons = 1 << 0, Horizontal = 1 << 5 }
[Flags] public enum ImPlotInfLinesFlags { None = 0, Horizontal = 1 << 10 }
[Flags] public enum ImPlotLineFlags { None = 0 }
[Flags] public enum ImPlotStairsFlags { None = 0 }
[Flags] public enum ImPlotShadedFlags { None = 0 }

public static class ImPlot
{
    private enum Kind { Line, Stairs, Shaded, HLines, VLines }
    private sealed record Series(Kind Kind, float[] Values, double XScale, double XStart, double YRef, uint Color);
    private sealed class Axis { public ImPlotAxisFlags Flags; public double Min, Max; public bool Fixed; }

    // ImPlot's default colormap ("Deep").
    private static readonly Vector4[] Colors = [
        new(0.298f, 0.447f, 0.690f, 1f), new(0.867f, 0.518f, 0.322f, 1f), new(0.333f, 0.659f, 0.408f, 1f),
        new(0.769f, 0.306f, 0.322f, 1f), new(0.506f, 0.447f, 0.702f, 1f), new(0.576f, 0.471f, 0.376f, 1f),
        new(0.855f, 0.545f, 0.765f, 1f), new(0.549f, 0.549f, 0.549f, 1f), new(0.800f, 0.725f, 0.455f, 1f),
        new(0.392f, 0.710f, 0.804f, 1f)];

    private static readonly Axis X = new(), Y = new();
    private static readonly List<Series> Plotted = [];
    /// <summary>Legend entries by item id, in first-plotted order: visible label and colour.</summary>
    private static readonly List<(string Id, string Label, Vector4 Color)> Items = [];
    private static Vector2 _min, _max;
    private static string _title = "";
    private static bool _horizontalLegend;
    private static Vector4? _nextColor;

    public static bool BeginPlot(string title_id, Vector2 size, ImPlotFlags flags)
    {
        // ImGui's item sizing: negative is relative to the space left, zero ImPlot's default 400x300.
        Vector2 avail = ImGui.GetContentRegionAvail();
        Vector2 s = new(Size(size.X, avail.X, 400f), Size(size.Y, avail.Y, 300f));
        _min = ImGui.GetCursorScreenPos();
        _max = _min + s;
        ImGui.Dummy(s);
        if (!ImGui.IsItemVisible()) return false;
        X.Flags = Y.Flags = ImPlotAxisFlags.None;
        X.Fixed = Y.Fixed = false;
        Plotted.Clear();
        Items.Clear();
        _title = Visible(title_id);
        _horizontalLegend = false;
        _nextColor = null;
        return true;
    }

    public static void SetupAxes(string x_label, string y_label, ImPlotAxisFlags x_flags, ImPlotAxisFlags y_flags)
    {
        X.Flags = x_flags;
        Y.Flags = y_flags;
    }

    public static void SetupAxis(ImAxis axis, string label, ImPlotAxisFlags flags) => Get(axis).Flags = flags;

    public static void SetupAxisLimits(ImAxis axis, double v_min, double v_max, ImPlotCond cond)
    {
        Axis a = Get(axis);
        (a.Min, a.Max, a.Fixed) = (v_min, v_max, true);
    }

    /// <summary>
    /// The location argument is ignored and the legend is always drawn in the north-west corner,
    /// whereas ImPlot places the legend at the location it is given.
    /// </summary>
    public static void SetupLegend(ImPlotLocation location, ImPlotLegendFlags flags) =>
        _horizontalLegend = (flags & ImPlotLegendFlags.Horizontal) != 0;

    public static void SetNextLineStyle(Vector4 col) => _nextColor = col;

    public static void PlotInfLines(string label_id, ref float values, int count, ImPlotInfLinesFlags flags) =>
        Add(label_id, (flags & ImPlotInfLinesFlags.Horizontal) != 0 ? Kind.HLines : Kind.VLines, Read(ref values, count, 0), 1d, 0d, 0d);

    public static void PlotLine(string label_id, ref float values, int count, double xscale, double xstart, ImPlotLineFlags flags, int offset) =>
        Add(label_id, Kind.Line, Read(ref values, count, offset), xscale, xstart, 0d);

    public static void PlotStairs(string label_id, ref float values, int count, double xscale, double xstart, ImPlotStairsFlags flags, int offset) =>
        Add(label_id, Kind.Stairs, Read(ref values, count, offset), xscale, xstart, 0d);

    public static void PlotShaded(string label_id, ref float values, int count, double yref, double xscale, double xstart, ImPlotShadedFlags flags, int offset) =>
        Add(label_id, Kind.Shaded, Read(ref values, count, offset), xscale, xstart, yref);

    public static void EndPlot()
    {
        ImDrawListPtr dl = ImGui.GetWindowDrawList();
        float line = ImGui.GetTextLineHeight(), pad = ImGui.GetStyle().FramePadding.X;
        uint text = ImGui.GetColorU32(ImGuiCol.Text), grid = ImGui.GetColorU32(ImGuiCol.Border, 0.5f);
        dl.AddRectFilled(_min, _max, ImGui.GetColorU32(ImGuiCol.FrameBg), ImGui.GetStyle().FrameRounding);

        Fit(out double x0, out double x1, out double y0, out double y1);
        Vector2 a = _min + new Vector2(pad), b = _max - new Vector2(pad);
        if (_title != "")
        {
            dl.AddText(new Vector2((_min.X + _max.X - ImGui.CalcTextSize(_title).X) / 2f, a.Y), text, _title);
            a.Y += line + pad;
        }
        if ((X.Flags & ImPlotAxisFlags.NoTickLabels) == 0) b.Y -= line + pad;
        // The range is split evenly, into up to 10 rows by height and always 8 columns, with each
        // value printed to at most three decimals; ImPlot instead chooses round step values spaced
        // by pixel density.
        int rows = Math.Clamp((int)((b.Y - a.Y) / (line * 1.5f)), 1, 10), cols = 8;
        string[] yTicks = new string[rows + 1];
        for (int i = 0; i <= rows; i++) yTicks[i] = (y0 + (y1 - y0) * i / rows).ToString("0.###");
        if ((Y.Flags & ImPlotAxisFlags.NoTickLabels) == 0) a.X += yTicks.Max(t => ImGui.CalcTextSize(t).X) + pad;
        if (b.X - a.X < 1f || b.Y - a.Y < 1f) { Plotted.Clear(); return; }

        Vector2 P(double x, double y) => new(
            a.X + (float)((x - x0) / (x1 - x0)) * (b.X - a.X),
            b.Y - (float)((y - y0) / (y1 - y0)) * (b.Y - a.Y));

        // Grid and tick labels.
        for (int i = 0; i <= rows; i++)
        {
            float y = b.Y - (b.Y - a.Y) * i / rows;
            dl.AddLine(new Vector2(a.X, y), new Vector2(b.X, y), grid);
            if ((Y.Flags & ImPlotAxisFlags.NoTickLabels) == 0)
                dl.AddText(new Vector2(a.X - pad - ImGui.CalcTextSize(yTicks[i]).X, Math.Clamp(y - line / 2f, _min.Y, _max.Y - line)), text, yTicks[i]);
        }
        for (int i = 0; i <= cols; i++)
        {
            float x = a.X + (b.X - a.X) * i / cols;
            dl.AddLine(new Vector2(x, a.Y), new Vector2(x, b.Y), grid);
            if ((X.Flags & ImPlotAxisFlags.NoTickLabels) != 0) continue;
            string label = (x0 + (x1 - x0) * i / cols).ToString("0.###");
            dl.AddText(new Vector2(x - ImGui.CalcTextSize(label).X / 2f, b.Y + pad), text, label);
        }

        dl.PushClipRect(a, b, true);
        // Series are only collected during the Plot calls and are all drawn here at EndPlot,
        // whereas ImPlot draws each item into the plot during its own Plot call.
        foreach (Series s in Plotted) Draw(dl, s, P, a, b);
        dl.PopClipRect();
        dl.AddRect(a, b, ImGui.GetColorU32(ImGuiCol.Border));

        // Legend in the north-west corner.
        List<(string Id, string Label, Vector4 Color)> shown = Items.Where(i => i.Label != "").ToList();
        if (shown.Count > 0)
        {
            float box = line * 0.6f;
            Vector2 at = a + new Vector2(pad), size = Vector2.Zero;
            foreach (var item in shown)
            {
                Vector2 entry = new(box + pad + ImGui.CalcTextSize(item.Label).X, line);
                size = _horizontalLegend ? new Vector2(size.X + entry.X + (size.X > 0 ? pad * 2 : 0), line) : new Vector2(Math.Max(size.X, entry.X), size.Y + line);
            }
            dl.AddRectFilled(at, at + size + new Vector2(pad * 2), ImGui.GetColorU32(ImGuiCol.PopupBg, 0.8f));
            dl.AddRect(at, at + size + new Vector2(pad * 2), grid);
            Vector2 pos = at + new Vector2(pad);
            foreach (var item in shown)
            {
                dl.AddRectFilled(pos + new Vector2(0, (line - box) / 2f), pos + new Vector2(box, (line + box) / 2f), ImGui.GetColorU32(item.Color));
                dl.AddText(pos + new Vector2(box + pad, 0), text, item.Label);
                if (_horizontalLegend) pos.X += box + pad + ImGui.CalcTextSize(item.Label).X + pad * 2;
                else pos.Y += line;
            }
        }
        Plotted.Clear();
    }

    private static void Draw(ImDrawListPtr dl, Series s, Func<double, double, Vector2> p, Vector2 a, Vector2 b)
    {
        float[] v = s.Values;
        double Xi(int i) => s.XStart + i * s.XScale;
        switch (s.Kind)
        {
            case Kind.HLines:
                foreach (float y in v) dl.AddLine(new Vector2(a.X, p(0, y).Y), new Vector2(b.X, p(0, y).Y), s.Color);
                break;
            case Kind.VLines:
                foreach (float x in v) dl.AddLine(new Vector2(p(x, 0).X, a.Y), new Vector2(p(x, 0).X, b.Y), s.Color);
                break;
            case Kind.Line:
                if (v.Length < 2) break;
                Vector2[] points = new Vector2[v.Length];
                for (int i = 0; i < v.Length; i++) points[i] = p(Xi(i), v[i]);
                dl.AddPolyline(ref points[0], points.Length, s.Color, ImDrawFlags.None, 1f);
                break;
            case Kind.Stairs:
                // Each value holds until the next x, then steps to the next value.
                if (v.Length < 2) break;
                Vector2[] steps = new Vector2[v.Length * 2 - 1];
                for (int i = 0; i < v.Length; i++)
                {
                    steps[i * 2] = p(Xi(i), v[i]);
                    if (i + 1 < v.Length) steps[i * 2 + 1] = p(Xi(i + 1), v[i]);
                }
                dl.AddPolyline(ref steps[0], steps.Length, s.Color, ImDrawFlags.None, 1f);
                break;
            case Kind.Shaded:
                for (int i = 0; i + 1 < v.Length; i++)
                {
                    double d0 = v[i] - s.YRef, d1 = v[i + 1] - s.YRef;
                    if (d0 * d1 < 0)
                    {
                        // The segment crosses the reference: one triangle each side of the crossing.
                        double xc = Xi(i) + s.XScale * d0 / (d0 - d1);
                        dl.AddTriangleFilled(p(Xi(i), v[i]), p(xc, s.YRef), p(Xi(i), s.YRef), s.Color);
                        dl.AddTriangleFilled(p(xc, s.YRef), p(Xi(i + 1), v[i + 1]), p(Xi(i + 1), s.YRef), s.Color);
                    }
                    else dl.AddQuadFilled(p(Xi(i), v[i]), p(Xi(i + 1), v[i + 1]), p(Xi(i + 1), s.YRef), p(Xi(i), s.YRef), s.Color);
                }
                break;
        }
    }

    /// <summary>The axes' ranges: the set limits, else the data's extent (a single value widened by 0.5 each way).</summary>
    private static void Fit(out double x0, out double x1, out double y0, out double y1)
    {
        double xa = double.MaxValue, xb = double.MinValue, ya = double.MaxValue, yb = double.MinValue;
        foreach (Series s in Plotted)
        {
            if (s.Values.Length == 0) continue;
            if (s.Kind == Kind.VLines) { xa = Math.Min(xa, s.Values.Min()); xb = Math.Max(xb, s.Values.Max()); continue; }
            ya = Math.Min(ya, s.Values.Min());
            yb = Math.Max(yb, s.Values.Max());
            if (s.Kind == Kind.HLines) continue;
            if (s.Kind == Kind.Shaded) { ya = Math.Min(ya, s.YRef); yb = Math.Max(yb, s.YRef); }
            double end = s.XStart + (s.Values.Length - 1) * s.XScale;
            xa = Math.Min(xa, Math.Min(s.XStart, end));
            xb = Math.Max(xb, Math.Max(s.XStart, end));
        }
        (x0, x1) = Range(X, xa, xb);
        (y0, y1) = Range(Y, ya, yb);
    }

    private static (double, double) Range(Axis axis, double min, double max)
    {
        // Any axis without set limits is fitted to the data on every frame, whatever its flags;
        // ImPlot refits on every frame only the axes flagged AutoFit.
        if (axis.Fixed && axis.Max > axis.Min) return (axis.Min, axis.Max);
        if (min > max) return (0d, 1d);
        return min == max ? (min - 0.5, max + 0.5) : (min, max);
    }

    private static void Add(string label_id, Kind kind, float[] values, double xscale, double xstart, double yref)
    {
        // The same id (after ###, else the whole label) is one item: one colour, one legend entry.
        int hash = label_id.IndexOf("###", StringComparison.Ordinal);
        string id = hash < 0 ? label_id : label_id[(hash + 3)..];
        int index = Items.FindIndex(i => i.Id == id);
        Vector4 color = _nextColor ?? (index < 0 ? Colors[Items.Count % Colors.Length] : Items[index].Color);
        if (index < 0) Items.Add((id, Visible(label_id), color));
        _nextColor = null;
        Plotted.Add(new Series(kind, values, xscale, xstart, yref, ImGui.GetColorU32(color)));
    }

    /// <summary>The values in order, starting at <paramref name="offset"/> and wrapping round.</summary>
    private static float[] Read(ref float values, int count, int offset)
    {
        ReadOnlySpan<float> span = MemoryMarshal.CreateReadOnlySpan(ref values, Math.Max(0, count));
        float[] copy = new float[span.Length];
        for (int i = 0; i < copy.Length; i++) copy[i] = span[((offset + i) % copy.Length + copy.Length) % copy.Length];
        return copy;
    }

    private static Axis Get(ImAxis axis) => axis == ImAxis.X1 ? X : Y;

    /// <summary>What ImGui shows of a label: the part before ##.</summary>
    private static string Visible(string label)
    {
        int i = label.IndexOf("##", StringComparison.Ordinal);
        return i < 0 ? label : label[..i];
    }

    private static float Size(float want, float avail, float fallback) =>
        want > 0 ? want : want < 0 ? Math.Max(4f, avail + want) : fallback;
}
