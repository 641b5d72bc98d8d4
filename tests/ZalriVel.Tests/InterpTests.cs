using ImGuiNET;
using ZalriVel.Runtime.Host.Window;
using ZalriVel.Runtime.Interp;

namespace ZalriVel.Tests;

public class InterpTests
{
    /// <summary>Presents every 20 ms, each with one new vblank, from vblank <paramref name="from"/>.</summary>
    private static void Present(long from, int frames)
    {
        for (var i = 0; i < frames; i++) Interp.OnPresent(from + i, 20d * (from + i));
    }

    [Fact]
    public void PresentsMeasureFrameTimesAndRates()
    {
        Interp.Backend = null;
        Interp.OnPresent(0, 10d);
        Assert.Null(Interp.Backend);

        Present(1, 51);
        var stats = Interp.Backend!.Stats;
        Assert.Equal(50f, stats.PresentRate.Last);
        Assert.Equal(20f, stats.FrameMs.Last);
        Assert.Equal(51, stats.Presented);
        Interp.Backend = null;
    }

    [Fact]
    public void ResetClearsTheStatsAndTheirBaselines()
    {
        Interp.Backend = null;
        Present(1, 60);
        var stats = Interp.Backend!.Stats;
        stats.Reset();
        Assert.Equal(0, stats.Published);
        Assert.All(stats.SkipReasons, n => Assert.Equal(0, n));
        Assert.Equal(0, stats.PresentRate.Count);

        // The first present after Reset has no earlier one to measure from.
        Interp.OnPresent(61, 1220d);
        Assert.Equal(0, stats.FrameMs.Count);
        Assert.Equal(1, stats.Published);
        Interp.Backend = null;
    }

    [Fact]
    public void PresentStatsCountsDoubledAndLatePresents()
    {
        PresentStats.Report();
        // At any refresh rate from 40 Hz to 500 Hz, or none known, 1 ms is doubled and 40 ms late.
        foreach (var at in new[] { 1e9, 1e9 + 1, 1e9 + 41, 1e9 + 191 }) PresentStats.Mark(at);
        // The gap over 100 ms is left out.
        Assert.EndsWith("doubled 1, late 1 of 2", PresentStats.Report());
        Assert.Equal("no presents", PresentStats.Report());
    }

    [SkippableFact]
    public void PanelDrawsWithoutAndWithABackend()
    {
        TestHost.Start();
        var panel = PanelManager.Get<InterpDebugPanel>()!;
        Interp.Backend = null;
        panel.IsOpen = false;
        TestHost.Frames(2);
        var windows = ImGui.GetIO().MetricsRenderWindows;
        panel.IsOpen = true;
        Interp.Backend = null;
        TestHost.Frames(1);
        Assert.Equal(windows + 1, ImGui.GetIO().MetricsRenderWindows);
        var vertices = ImGui.GetIO().MetricsRenderVertices;

        Present(1, 60);
        TestHost.Frames(1);
        Assert.True(panel.IsOpen);
        // The toolbar, the table and six plots draw far more than the one line.
        Assert.True(ImGui.GetIO().MetricsRenderVertices > vertices + 2000);
        panel.IsOpen = false;
        Interp.Backend = null;
    }
}
