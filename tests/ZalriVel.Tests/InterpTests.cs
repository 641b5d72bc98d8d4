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
    public void PresentsMeasureFramesRatesAndPairDecisions()
    {
        Interp.Backend = null;
        Interp.OnPresent(0, 10d);
        Assert.Null(Interp.Backend);

        Present(1, 51);
        var backend = Interp.Backend!;
        var stats = backend.Stats;
        Assert.Equal(50, backend.SourceRate);
        Assert.Equal(50f, stats.PresentRate.Last);
        Assert.Equal(20f, stats.FrameMs.Last);
        Assert.Equal(51, stats.SkipReasons[(int)InterpSkip.PassThrough]);

        Interp.OnPresent(51, 1040d);
        Interp.OnPresent(54, 1060d);
        Assert.Equal(1, stats.Endpoints);
        Assert.Equal(2, stats.Skipped);
        Assert.Equal(3f, stats.PairVblanks.Last);
        Assert.Equal(InterpSkip.Gap, stats.LastSkip);
        Assert.Equal(53, stats.Presented);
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
        // The monitor is asked once first, so its first look-up's time is in no gap.
        _ = Interp.RefreshRate;
        PresentStats.Mark();
        PresentStats.Report();
        PresentStats.Mark();
        Thread.Sleep(40);
        PresentStats.Mark();
        // A stall over 100 ms is left out.
        Thread.Sleep(150);
        PresentStats.Mark();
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
