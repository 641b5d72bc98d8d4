/*
 * Tests the runtime's static helpers for video placement, primitive aliasing, shader inputs,
 * materials, scene lighting, timing and the session log, with a sample ring, a preset library and
 * an ImGui card. Most of these hold process-wide state, so a test clears it first or restores it
 * in a finally block for the tests that follow. Shader inputs are checked through
 * ShaderData.Snapshot, which copies every value, matrix and texture into three dictionaries. The
 * card test draws real frames through TestHost and clicks at computed screen points.
 */
using System.Numerics;
using ImGuiNET;
using ZalriVel.Runtime.Hle;
using ZalriVel.Runtime.Host;
using ZalriVel.Runtime.Host.Window;
using ZalriVel.Runtime.Interp;
using ZalriVel.Runtime.Shaders;

namespace ZalriVel.Tests;

public class LibraryTests
{
    [Fact]
    public void FmvDisplayPlacesAPlayingFrameAtTheOffsetOrCentred()
    {
        // Each check notes a frame first: a frame plays for half a second.
        static int Row(Func<int> offset)
        {
            FmvDisplay.RowOffset = offset;
            FmvDisplay.NoteFrame(320, 176);
            FmvDisplay.TryGetVideoRows(8, 240, out var vy, out _, out _);
            return vy;
        }
        try
        {
            FmvDisplay.RowOffset = () => 40;
            FmvDisplay.NoteFrame(320, 176);
            FmvDisplay.NoteFrame(2000, 100);
            Assert.True(FmvDisplay.TryGetVideoRows(8, 240, out var vy, out var vh, out var width));
            // The 2000-wide frame is ignored and the 320×176 one stays; vy = 8 + 40 = 48 because
            // the offset fits: 48 + 176 = 224 ≤ 240.
            Assert.Equal((48, 176, 320), (vy, vh, width));
            // An offset of 100 would end at 8 + 100 + 176 = 284, past 240, and a throwing offset
            // gives none, so both centre: 8 + (240 − 176) / 2 = 40.
            Assert.Equal(40, Row(() => 100));
            Assert.Equal(40, Row(() => throw new InvalidOperationException()));
            FmvDisplay.NoteFrame(320, 176);
            Assert.False(FmvDisplay.TryGetVideoRows(0, 176, out _, out _, out _));
        }
        finally { FmvDisplay.RowOffset = null; }
    }

    [Fact]
    public void PrimIdentityResolvesTheCopyUntilThePairGoesUnrenewed()
    {
        PrimIdentity.Clear();
        // 0x1000–0x10FF is copied to 0x2000–0x20FF; a copy address in any segment resolves to the
        // source at the same offset, the source resolves to itself, and 0x2100, one past the copy,
        // does not resolve.
        PrimIdentity.Alias(0x80001000, 0x2000, 0x100);
        Assert.True(PrimIdentity.TryResolve(0xA0002010, out var id));
        Assert.Equal(0x1010u, id);
        Assert.True(PrimIdentity.TryResolve(0x1010, out id));
        Assert.Equal(0x1010u, id);
        Assert.False(PrimIdentity.TryResolve(0x2100, out _));
        PrimIdentity.EndFrame();
        PrimIdentity.EndFrame();
        // Renewing before the pair lapses keeps it through two more EndFrame calls; the third
        // drops it.
        PrimIdentity.Alias(0x1000, 0x2000, 0x100);
        PrimIdentity.EndFrame();
        PrimIdentity.EndFrame();
        Assert.True(PrimIdentity.Any);
        PrimIdentity.EndFrame();
        Assert.False(PrimIdentity.Any);
    }

    private static (Dictionary<string, Vector4>, Dictionary<string, Matrix4x4>, Dictionary<string, ShaderData.Texture>) Snapshot()
    {
        var snapshot = (new Dictionary<string, Vector4>(), new Dictionary<string, Matrix4x4>(), new Dictionary<string, ShaderData.Texture>());
        ShaderData.Snapshot(snapshot.Item1, snapshot.Item2, snapshot.Item3);
        return snapshot;
    }

    [Fact]
    public void ShaderDataMovesItsVersionOnChangesAndSnapshotsEveryKind()
    {
        // Setting an unchanged value leaves Version alone; the matrix, the texture and the Remove
        // then each move it once, hence version + 3.
        ShaderData.Set("t.a", 1f);
        var version = ShaderData.Version;
        ShaderData.Set("t.a", 1f);
        Assert.Equal(version, ShaderData.Version);
        ShaderData.Set("t.a", Matrix4x4.Identity);
        // One name holds a value, a matrix and a texture side by side; the 1×1 texture keeps its
        // first four floats, while 2×1 given only four throws.
        ShaderData.SetTexture("t.a", 1, 1, [1, 2, 3, 4, 5]);
        Assert.Throws<ArgumentException>(() => ShaderData.SetTexture("t.b", 2, 1, [1, 2, 3, 4]));
        var (values, matrices, textures) = Snapshot();
        Assert.Equal(new Vector4(1, 0, 0, 0), values["t.a"]);
        Assert.Equal(Matrix4x4.Identity, matrices["t.a"]);
        Assert.Equal([1f, 2, 3, 4], textures["t.a"].Rgba);
        ShaderData.Remove("t.a");
        Assert.Equal(version + 3, ShaderData.Version);
        (values, matrices, textures) = Snapshot();
        Assert.False(values.ContainsKey("t.a") || matrices.ContainsKey("t.a") || textures.ContainsKey("t.a"));
    }

    [Fact]
    public void ShaderDataBeforeFrameRunsEverySubscriberPastAFailingOne()
    {
        var ran = 0;
        Action fail = () => throw new InvalidOperationException("t"), count = () => ran++;
        ShaderData.BeforeFrame += fail;
        ShaderData.BeforeFrame += count;
        // The throwing subscriber neither stops the next one nor escapes RaiseBeforeFrame, so ran
        // reaches 1.
        try { ShaderData.RaiseBeforeFrame(); }
        finally { ShaderData.BeforeFrame -= fail; ShaderData.BeforeFrame -= count; }
        Assert.Equal(1, ran);
    }

    [Fact]
    public void ShaderMaterialsFindTheEarliestTagOfThePageAndPalette()
    {
        ShaderMaterials.Tag(0x1F, 5, 40, 40, 10, 10, ShaderMaterials.Water);
        // Page 0x7F finds the tag made on 0x1F, while palette 6 finds nothing.
        Assert.Equal(ShaderMaterials.Water, ShaderMaterials.Lookup(0x7F, 5, 10, 40));
        Assert.Equal(ShaderMaterials.None, ShaderMaterials.Lookup(0x1F, 6, 20, 20));
        // Replace drops the Water tag; (7,7) lies in both new regions and the earlier Lava wins,
        // while (15,15) lies only in Mud.
        ShaderMaterials.Replace([(1, 2, 0, 0, 10, 10, ShaderMaterials.Lava), (1, 2, 5, 5, 20, 20, ShaderMaterials.Mud)]);
        Assert.Equal(ShaderMaterials.None, ShaderMaterials.Lookup(0x1F, 5, 20, 20));
        Assert.Equal(ShaderMaterials.Lava, ShaderMaterials.Lookup(1, 2, 7, 7));
        Assert.Equal(ShaderMaterials.Mud, ShaderMaterials.Lookup(1, 2, 15, 15));
        ShaderMaterials.Clear();
        Assert.False(ShaderMaterials.Any);
    }

    [Fact]
    public void ShaderSceneNormalisesDirectionsAndClearsEveryTerm()
    {
        ShaderScene.SetSun(new Vector3(3, 0, 4), Vector3.One);
        ShaderScene.SetFill(Vector3.Zero, Vector3.One);
        ShaderScene.SetAmbient(Vector3.One);
        ShaderScene.SetFog(Vector3.One, 1, 2);
        ShaderScene.SetIndoor(2);
        ShaderScene.SetViewDistance(3);
        ShaderScene.SetWaterLevel(4);
        var (values, _, _) = Snapshot();
        // (3,0,4) has length 5, giving (0.6,0,0.8); a zero fill direction stays zero instead of
        // failing to normalise.
        Assert.Equal(new Vector4(0.6f, 0, 0.8f, 1), values["SceneSunDirection"]);
        Assert.Equal(new Vector4(0, 0, 0, 1), values["SceneFillDirection"]);
        Assert.Equal(new Vector4(1, 1, 0, 0), values["SceneIndoor"]);
        ShaderScene.Clear();
        (values, _, _) = Snapshot();
        Assert.DoesNotContain(values.Keys, name => name.StartsWith("Scene"));
    }

    [Fact]
    public void InterpRingKeepsTheNewestSamplesInOrder()
    {
        var ring = new InterpRing(3);
        Assert.Equal(0f, ring.Last);
        foreach (var sample in new[] { 1f, 2f, 3f, 4f }) ring.Add(sample);
        Assert.Equal(4f, ring.Last);
        // With capacity 3, adding 1 to 4 drops 1; Offset marks the oldest kept sample, so reading
        // Count items from it modulo 3 gives 2, 3, 4.
        Assert.Equal([2f, 3f, 4f], Enumerable.Range(0, ring.Count).Select(i => ring.Data[(ring.Offset + i) % 3]));
    }

    [Fact]
    public void ShaderLibraryListsVisiblePresetsAndRemovesOnlyInsideItsRoot()
    {
        var root = TestHost.NewFolder();
        // Appending without a separator makes a sibling folder whose path begins with the root's
        // own text.
        var outside = root + "x/x.slangp";
        foreach (var path in new[] { "b/crt.slangp", "a/crt.slangp", "aa.slangp", ".cache/x.slangp", "b/.old.slangp", "b/notes.txt" }
            .Select(file => Path.Combine(root, file)).Append(outside))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "");
        }
        var library = new ShaderLibrary(root);
        library.Refresh();
        // Hidden folders, hidden files and non-preset files are left out; root files come before
        // those in folders, each sorted by name, and a root file's Folder is empty.
        Assert.Equal(["aa.slangp", "a/crt.slangp", "b/crt.slangp"], library.Presets.Select(p => p.Relative));
        Assert.Equal("", library.Presets[0].Folder);
        // A path that climbs out into the sibling folder is refused and its file stays.
        library.Remove($"../{Path.GetFileName(root)}x/x.slangp");
        Assert.True(File.Exists(outside));
        library.Remove("a/crt.slangp");
        Assert.Equal(["aa.slangp", "b/crt.slangp"], library.Presets.Select(p => p.Relative));
    }

    [Fact]
    public void GameTimeChangesSpeedWithoutAJump()
    {
        // Reading once starts the clock before the sleep, so the speed change below must not scale
        // those 200 ms into a jump.
        _ = GameTime.Seconds;
        Thread.Sleep(200);
        var real = System.Diagnostics.Stopwatch.StartNew();
        var before = GameTime.Seconds;
        GameTime.Speed = 4;
        try
        {
            // At most four times the real time that passed, with none of the 200 ms before.
            Assert.InRange(GameTime.Seconds - before, 0, 4 * real.Elapsed.TotalSeconds);
            Thread.Sleep(100);
            Assert.True(GameTime.Seconds - before >= 0.4);
        }
        finally { GameTime.Speed = 1; }
    }

    [Fact]
    public void SessionLogWritesANewLogAndKeepsTheNewestFifteen()
    {
        var folder = TestHost.NewFolder();
        var cwd = Environment.CurrentDirectory;
        Directory.CreateDirectory(Path.Combine(folder, SessionLog.Folder));
        for (var i = 0; i < 20; i++) File.WriteAllText(Path.Combine(folder, SessionLog.Folder, $"session_2000-01-01_00-00-{i:00}.log"), "");
        Environment.CurrentDirectory = folder;
        var path = typeof(SessionLog).GetProperty(nameof(SessionLog.Path))!;
        try
        {
            // The log opens once a process; forget the one a started host opened.
            path.SetValue(null, null);
            SessionLog.Start();
            // The log is still open for writing, so it is read with FileShare.ReadWrite.
            using (var log = new StreamReader(File.Open(SessionLog.Path!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.StartsWith("[Log]", log.ReadToEnd());
            var kept = Directory.GetFiles(SessionLog.Folder, "session_*.log").Select(Path.GetFileName).Order().ToArray();
            Assert.Equal(15, kept.Length);
            // 20 old logs plus the new one make 21; keeping 15 deletes the six oldest, 00 to 05,
            // so 06 comes first and the new log sorts last.
            Assert.Equal("session_2000-01-01_00-00-06.log", kept[0]);
            Assert.Equal(Path.GetFileName(SessionLog.Path), kept[^1]);
        }
        finally
        {
            // Later tests read the log from the first folder.
            path.SetValue(null, Path.GetFullPath(SessionLog.Path!));
            Environment.CurrentDirectory = cwd;
        }
    }

    /// <summary>A window with one card, keeping what the card reports each frame.</summary>
    private sealed class CardPanel : IPanel
    {
        public string Name => "test.cards";
        public bool IsOpen { get; set; } = true;
        public readonly Card Card = new() { Title = "one", Enabled = true, Actions = [("A", "act", false)] };
        public readonly List<CardResult> Results = [];

        public void Draw()
        {
            // A fixed, unmovable, unresizable window puts the card at known screen points for the
            // clicks.
            ImGui.SetNextWindowPos(new Vector2(40, 400));
            ImGui.SetNextWindowSize(new Vector2(480, 200));
            ImGui.Begin("###test.cards", ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoResize);
            Results.Add(CardUi.Draw("card", Card));
            ImGui.End();
        }
    }

    [SkippableFact]
    public void CardUiReportsAToggleOrActionClickAndLeavesTheCardToItsCaller()
    {
        TestHost.Start();
        var panel = new CardPanel();
        PanelManager.Register(panel);
        // The card's right edge, inside the window's and its own padding: the toggle (36 wide) is
        // the rightmost control, the action (24 wide) left of it.
        const float right = 40 + 480 - 8 - 12;
        try
        {
            // right = 40 + 480 − 8 − 12 = 500; right − 18 is the toggle's middle, half its 36
            // width in.
            TestHost.ClickLowestItem(right - 18);
            TestHost.Played();
            Assert.Contains(panel.Results, r => r.Toggled);
            Assert.DoesNotContain(panel.Results, r => r.Action >= 0);
            // The toggle is reported but Enabled is left as it was: applying it is the caller's
            // job.
            Assert.True(panel.Card.Enabled);
            panel.Results.Clear();
            // right − 52 lies left of the toggle's 36 pixels, within the 24-wide action.
            TestHost.ClickLowestItem(right - 52);
            TestHost.Played();
            Assert.Contains(panel.Results, r => r.Action == 0);
            Assert.DoesNotContain(panel.Results, r => r.Toggled);
        }
        finally { panel.IsOpen = false; }
    }
}
