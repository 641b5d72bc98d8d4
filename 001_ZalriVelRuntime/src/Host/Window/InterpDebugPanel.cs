/*
 * Debug window for the frame-interpolation backend. It shows a toolbar, a table of current
 * counters and six ImPlot graphs built from the backend's `InterpStats` rings. Draw reads the
 * static `Interp.Backend` each frame and stops after a notice if there is none. Pausing freezes
 * what is plotted by drawing from copies of the rings, made on first use through `View`. Reset and
 * un-pausing drop those copies, so the next pause takes a fresh snapshot.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

using ImGuiNET;
using ImPlotNET;

using ZalriVel.Runtime.Interp;

namespace ZalriVel.Runtime.Host.Window;

internal sealed class InterpDebugPanel : IPanel
{
    /// <summary>
    /// The height of each plot in logical units, scaled by Theme.Scale.
    /// </summary>
    private const float PlotHeight = 110f;
    private const ImPlotFlags PlotFlags = ImPlotFlags.NoMouseText | ImPlotFlags.NoMenus | ImPlotFlags.NoBoxSelect;
    private const ImPlotAxisFlags TimeAxis = ImPlotAxisFlags.NoLabel | ImPlotAxisFlags.NoTickLabels | ImPlotAxisFlags.AutoFit;
    private const ImPlotAxisFlags ValueAxis = ImPlotAxisFlags.NoLabel;

    /// <summary>
    /// Maps each live stats ring to its frozen copy; it is only filled while paused.
    /// </summary>
    private readonly Dictionary<InterpRing, InterpRing> _frozen = [];
    private bool _paused;

    public string Name => "Interpolation";
    public string TitleKey => "panel.interp_debug";
    public bool IsOpen { get; set; }

    public void Draw()
    {
        ImGui.SetNextWindowSize(new Vector2(760f, 640f), ImGuiCond.FirstUseEver);

        bool open = IsOpen;
        // ImGui requires End after every Begin, even when Begin returns false, so both early exits
        // still call it.
        if (!ImGui.Begin(this.Title(), ref open))
        {
            // Copying `open` back on every path lets the close button work even while the window
            // is collapsed.
            IsOpen = open;
            ImGui.End();
            return;
        }

        InterpBackend? backend = Interp.Interp.Backend;
        if (backend == null)
        {
            ImGui.TextDisabled("Interpolation backend not created");
            IsOpen = open;
            ImGui.End();
            return;
        }

        InterpStats stats = backend.Stats;

        this.DrawToolbar(backend, stats);
        DrawSummary(backend, stats);
        this.DrawPlots(backend, stats);

        IsOpen = open;
        ImGui.End();
    }

    //  toolbar
    private void DrawToolbar(InterpBackend backend, InterpStats stats)
    {
        if (ImGui.SmallButton("Reset"))
        {
            // The frozen copies are dropped too, otherwise a paused view would keep showing the
            // pre-reset data.
            stats.Reset();
            _frozen.Clear();
        }

        ImGui.SameLine();
        // Un-pausing clears the snapshots, so pausing again copies the rings as they are at that
        // point.
        if (ImGui.Checkbox("Pause", ref _paused) && !_paused) _frozen.Clear();

        ImGui.SameLine();
        bool marker = backend.Marker;
        if (ImGui.Checkbox("Weight marker", ref marker)) backend.Marker = marker;
        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip(
                "Draws a bar in the top-left of the game image whose length is the weight of that display frame.\n" +
                "Red while interpolating, green on a real game frame.");
        }

        ImGui.SameLine();
        // LastSkip None means the last pair was interpolated; any other value is shown by its enum
        // name.
        string phase = stats.LastSkip == InterpSkip.None ? "interpolating" : stats.LastSkip.ToString();
        ImGui.TextDisabled($"| {phase}");
    }

    //  numbers
    private static void DrawSummary(InterpBackend backend, InterpStats stats)
    {
        const ImGuiTableFlags flags = ImGuiTableFlags.SizingStretchSame | ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.RowBg;
        // Six columns with eighteen cells gives three rows; each Cell advances with
        // TableNextColumn, which wraps to the next row.
        if (!ImGui.BeginTable("##interp-summary", 6, flags)) return;

        Cell("Target", $"{Interp.Interp.EffectiveTarget}/{Interp.Interp.RefreshRate}hz");
        Cell("Game", $"{backend.SourceRate} fps");
        Cell("Delay", $"{backend.Delay:0.00} vb");
        // "-" is shown when no pacing interval is set, and "vsync" when presentation blocks on
        // swap.
        Cell("Pace", backend.PaceMs <= 0d ? "-" : Runtime.SwapBlocks ? "vsync" : $"{backend.PaceMs:0.0}ms");
        Cell("VSync", Interp.Interp.VSync ? "on" : "off");
        Cell("Tris", stats.LastTris.ToString());

        Cell("Published", stats.Published.ToString());
        Cell("Empty", stats.PublishedEmpty.ToString());
        Cell("Swap cuts", stats.SwapPublished.ToString());
        Cell("Unseen", stats.Skipped.ToString());
        Cell("Holds", stats.Endpoints.ToString());
        Cell("Settle/RB", $"{stats.Settles}/{stats.Readbacks}");

        Cell("Live", $"{stats.LiveX},{stats.LiveY}");
        Cell("Drawn", $"{stats.ShownX},{stats.ShownY}");
        Cell("Remaps", stats.Remaps.ToString());
        Cell("Unmapped", stats.Unmapped.ToString());
        Cell("Interp/s", stats.InterpolatedRate.Last.ToString("0"));
        Cell("Shown/s", stats.PresentRate.Last.ToString("0"));

        ImGui.EndTable();
    }

    private static void Cell(string label, string value)
    {
        ImGui.TableNextColumn();
        ImGui.TextDisabled(label);
        ImGui.SameLine();
        ImGui.TextUnformatted(value);
    }

    //  plots
    private void DrawPlots(InterpBackend backend, InterpStats stats)
    {
        // Two columns and six plots give a 3×2 grid, in the order they are drawn below.
        if (!ImGui.BeginTable("##interp-plots", 2, ImGuiTableFlags.SizingStretchSame)) return;

        Vector2 size = new(-1f, PlotHeight * Theme.Scale);

        ImGui.TableNextColumn();
        if (Begin("Weight per display frame", size))
        {
            // Fixing the axis slightly beyond 0..1 keeps weights of exactly 0 and 1 off the plot
            // border.
            ImPlot.SetupAxisLimits(ImAxis.Y1, -0.05, 1.05, ImPlotCond.Always);
            Line("weight", View(stats.FrameWeight), "0.00");
            ImPlot.EndPlot();
        }

        ImGui.TableNextColumn();
        if (Begin("Display frame time (ms)", size))
        {
            ImPlot.SetupAxis(ImAxis.Y1, "", ImPlotAxisFlags.NoLabel | ImPlotAxisFlags.AutoFit);

            Line("frame", View(stats.FrameMs), "0.0");

            if (backend.PaceMs > 0d)
            {
                float target = (float)backend.PaceMs;
                ImPlot.SetNextLineStyle(new Vector4(1f, 0.6f, 0.2f, 0.8f));
                // A horizontal infinite line marks the pacing target against the measured frame
                // times.
                ImPlot.PlotInfLines($"target {target:0.0}", ref target, 1, ImPlotInfLinesFlags.Horizontal);
            }

            ImPlot.EndPlot();
        }

        ImGui.TableNextColumn();
        if (Begin("Game cadence (vblanks)", size))
        {
            ImPlot.SetupAxisLimits(ImAxis.Y1, 0d, 6.5d, ImPlotCond.Always);

            Stairs("interval", View(stats.PairVblanks));
            Line("delay", View(stats.PairDelay), "0.00");
            ImPlot.EndPlot();
        }

        ImGui.TableNextColumn();
        if (Begin("Rates (per second)", size))
        {
            ImPlot.SetupAxis(ImAxis.Y1, "", ImPlotAxisFlags.NoLabel | ImPlotAxisFlags.AutoFit);

            Line("game", View(stats.PublishedRate), "0");
            Line("interp", View(stats.InterpolatedRate), "0");
            Line("shown", View(stats.PresentRate), "0");

            ImPlot.EndPlot();
        }

        ImGui.TableNextColumn();
        if (Begin("Transform matching", size))
        {
            ImPlot.SetupAxis(ImAxis.Y1, "", ImPlotAxisFlags.NoLabel | ImPlotAxisFlags.AutoFit);

            Line("groups", View(stats.PairGroups), "0");
            Line("id", View(stats.PairIdMatched), "0");
            Line("heur", View(stats.PairHeuristic), "0");
            Line("rej", View(stats.PairRejected), "0");
            Line("cam", View(stats.PairCameraOnly), "0");
            Line("cuts", View(stats.PairCameraCuts), "0");

            ImPlot.EndPlot();
        }

        ImGui.TableNextColumn();
        if (Begin("Warp coverage (%)", size))
        {
            ImPlot.SetupAxisLimits(ImAxis.Y1, 0d, 105d, ImPlotCond.Always);
            Shaded("warped", View(stats.FrameWarped));
            ImPlot.EndPlot();
        }

        ImGui.EndTable();

        DrawReasons(stats);
    }

    private static bool Begin(string title, Vector2 size)
    {
        ImGui.TextDisabled(title);

        // The plot's own label is hidden behind "##", which keeps its ID unique per title; the
        // visible title is the text drawn above it. EndPlot is only called by the caller when this
        // returns true, as ImPlot requires.
        if (!ImPlot.BeginPlot("##" + title, size, PlotFlags)) return false;

        ImPlot.SetupAxes("", "", TimeAxis, ValueAxis);
        ImPlot.SetupLegend(ImPlotLocation.NorthWest, ImPlotLegendFlags.NoButtons | ImPlotLegendFlags.Horizontal);
        return true;
    }

    private static void DrawReasons(InterpStats stats)
    {
        ImGui.TextDisabled("Pair decisions");
        ImGui.SameLine();

        foreach (InterpSkip reason in Enum.GetValues<InterpSkip>())
        {
            ImGui.SameLine();
            // SkipReasons is indexed by each enum member's integer value, so it needs a slot for
            // every InterpSkip value.
            ImGui.TextUnformatted($"{reason}: {stats.SkipReasons[(int)reason]}");
        }

        ImGui.TextDisabled("Tracked prims");
        ImGui.SameLine();
        ImGui.TextUnformatted(
            $"ids {stats.LastPrimIds}  paired {stats.LastPrimsPaired}  " +
            $"blended {stats.LastPrimsTracked} (3D {stats.LastPrimsSpatial})  " +
            $"respawned {stats.LastPrimsRejected}");
    }

    //  Copies while paused, so the live one keeps writing
    private InterpRing View(InterpRing ring)
    {
        // While live, the ring itself is plotted and keeps updating each frame.
        if (!_paused) return ring;

        if (_frozen.TryGetValue(ring, out InterpRing? copy)) return copy;

        // The copy keeps the capacity, head and count, so Offset and Last read the same as on the
        // live ring at the moment of the pause.
        copy = new InterpRing(ring.Data.Length);
        Array.Copy(ring.Data, copy.Data, ring.Data.Length);
        copy.Head = ring.Head;
        copy.Count = ring.Count;

        _frozen[ring] = copy;
        return copy;
    }

    private static void Line(string label, InterpRing ring, string format)
    {
        // Empty rings are skipped, so they add no legend entry and Last is not read.
        if (ring.Count == 0) return;

        // Data is passed from index 0 with the ring's Offset, so ImPlot reads the circular buffer
        // from the oldest sample. The x value is the sample index. The "###label" part keeps the
        // item ID stable while the shown value changes.
        ImPlot.PlotLine($"{label} {ring.Last.ToString(format)}###{label}", ref ring.Data[0], ring.Count, 1d, 0d, ImPlotLineFlags.None, ring.Offset);
    }

    private static void Stairs(string label, InterpRing ring)
    {
        if (ring.Count == 0) return;

        ImPlot.PlotStairs($"{label} {ring.Last:0}###{label}", ref ring.Data[0], ring.Count, 1d, 0d, ImPlotStairsFlags.None, ring.Offset);
    }

    private static void Shaded(string label, InterpRing ring)
    {
        if (ring.Count == 0) return;

        string legend = $"{label} {ring.Last:0}%###{label}";
        // The area is shaded down to y = 0. The line is drawn over it under the same label, so
        // both share one legend entry.
        ImPlot.PlotShaded(legend, ref ring.Data[0], ring.Count, 0d, 1d, 0d, ImPlotShadedFlags.None, ring.Offset);
        ImPlot.PlotLine(legend, ref ring.Data[0], ring.Count, 1d, 0d, ImPlotLineFlags.None, ring.Offset);
    }
}
