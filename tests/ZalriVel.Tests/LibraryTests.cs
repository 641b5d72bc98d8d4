using System.Numerics;
using System.Text.Json.Nodes;
using ImGuiNET;
using ZalriVel.Runtime;
using ZalriVel.Runtime.Hle;
using ZalriVel.Runtime.Host;
using ZalriVel.Runtime.Host.Window;
using ZalriVel.Runtime.Hub;
using ZalriVel.Runtime.Interp;
using ZalriVel.Runtime.Shaders;

namespace ZalriVel.Tests;

public class LibraryTests
{
    [Fact]
    public void FmvDisplayPlacesAPlayingFrameAtTheOffsetOrCentred()
    {
        FmvDisplay.NoteFrame(320, 176);
        FmvDisplay.NoteFrame(2000, 100);
        try
        {
            FmvDisplay.RowOffset = () => 40;
            Assert.True(FmvDisplay.TryGetVideoRows(8, 240, out var vy, out var vh, out var width));
            Assert.Equal((48, 176, 320), (vy, vh, width));
            FmvDisplay.RowOffset = () => 100;
            FmvDisplay.TryGetVideoRows(8, 240, out vy, out _, out _);
            Assert.Equal(40, vy);
            FmvDisplay.RowOffset = () => throw new InvalidOperationException();
            FmvDisplay.TryGetVideoRows(8, 240, out vy, out _, out _);
            Assert.Equal(40, vy);
            Assert.False(FmvDisplay.TryGetVideoRows(0, 176, out _, out _, out _));
        }
        finally { FmvDisplay.RowOffset = null; }
    }

    [Fact]
    public void NativeGeometryHandsOutAMatchingCaptureOnceAcrossMirrors()
    {
        NativeGeometry.Enabled = true;
        try
        {
            NativeGeometry.Store(0x80012340, 7, new Vector3(1, 2, 3), new Vector2(4, 5), 1);
            Assert.False(NativeGeometry.TryTake(0xA0012340, 8, out _));
            Assert.True(NativeGeometry.TryTake(0xA0012340, 7, out var vertex));
            Assert.Equal(new Vector2(4, 5), vertex.Screen);
            Assert.False(NativeGeometry.TryTake(0x00012340, 7, out _));
            NativeGeometry.Store(0x100, 1, new Vector3(0, 0, -1), Vector2.Zero, 0);
            Assert.False(NativeGeometry.TryTake(0x100, 1, out _));
            NativeGeometry.Store(0x100, 1, Vector3.One, Vector2.Zero, 0);
            NativeGeometry.Enabled = false;
            NativeGeometry.Enabled = true;
            Assert.False(NativeGeometry.TryTake(0x100, 1, out _));
        }
        finally { NativeGeometry.Enabled = false; }
    }

    [Fact]
    public void PrimIdentityResolvesTheCopyUntilThePairGoesUnrenewed()
    {
        PrimIdentity.Clear();
        PrimIdentity.Alias(0x80001000, 0x2000, 0x100);
        Assert.True(PrimIdentity.TryResolve(0xA0002010, out var id));
        Assert.Equal(0x1010u, id);
        Assert.True(PrimIdentity.TryResolve(0x1010, out id));
        Assert.Equal(0x1010u, id);
        Assert.False(PrimIdentity.TryResolve(0x2100, out _));
        PrimIdentity.EndFrame();
        PrimIdentity.EndFrame();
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
        ShaderData.Set("t.a", 1f);
        var version = ShaderData.Version;
        ShaderData.Set("t.a", 1f);
        Assert.Equal(version, ShaderData.Version);
        ShaderData.Set("t.a", Matrix4x4.Identity);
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
        try { ShaderData.RaiseBeforeFrame(); }
        finally { ShaderData.BeforeFrame -= fail; ShaderData.BeforeFrame -= count; }
        Assert.Equal(1, ran);
    }

    [Fact]
    public void ShaderMaterialsFindTheEarliestTagOfThePageAndPalette()
    {
        ShaderMaterials.Tag(0x1F, 5, 40, 40, 10, 10, ShaderMaterials.Water);
        Assert.Equal(ShaderMaterials.Water, ShaderMaterials.Lookup(0x7F, 5, 10, 40));
        Assert.Equal(ShaderMaterials.None, ShaderMaterials.Lookup(0x1F, 6, 20, 20));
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
        Assert.Equal([2f, 3f, 4f], Enumerable.Range(0, ring.Count).Select(i => ring.Data[(ring.Offset + i) % 3]));
    }

    [Fact]
    public void WaterUvTurnsViewPointsIntoTheWorldByTheCameraInverse()
    {
        short[] turn = [0, 0, 4096, 0, 4096, 0, -4096, 0, 0];
        WaterUv.SetCamera(turn, 100, 200);
        WaterUv.SetCamera(new short[9], 5, 5);
        WaterUv.World(1, 0, 0, out var wx, out var wz);
        Assert.Equal((100f, 201f), (wx, wz));
        WaterUv.World(0, 0, 1, out wx, out wz);
        Assert.Equal((99f, 200f), (wx, wz));
        (WaterUv.Enabled, WaterUv.Clut, WaterUv.TexPage) = (true, 7, 0x1F);
        Assert.True(WaterUv.Matches(7, 0x7F));
        Assert.False(WaterUv.Matches(7, 0x9F));
        (WaterUv.Size, WaterUv.U0, WaterUv.V0) = (32, 0x48, 0x100);
        WaterUv.Window(out var maskX, out _, out var offX, out var offY);
        Assert.Equal((28, 9, 0), (maskX, offX, offY));
    }

    [Fact]
    public void WaterUvOrientsATileAsMapReproducesItAndKeepsTheDecision()
    {
        (WaterUv.Flow, WaterUv.Size, WaterUv.Period) = (0, 32, 2048);
        float[] wx = [1e6f, 1e6f + 2048, 1e6f], wz = [0, 0, 2048];
        Assert.Equal(1, WaterUv.Orientation(wx, wz, [0, 0, -32]));
        WaterUv.Map(wx[2] - wx[0], wz[2] - wz[0], 1, out _, out var v);
        Assert.Equal(-32f, v);
        Assert.Equal(1, WaterUv.Orientation(wx, wz, [0, 0, 32]));
        Assert.Equal(2, WaterUv.Orientation(wz, wx, [0, 0, 32]));
        WaterUv.Map(2048, 0, 2, out _, out v);
        Assert.Equal(32f, v);
    }

    [Fact]
    public void GitRemoteReadsTheSupportedHostsAndRejectsOtherAddresses()
    {
        Assert.True(GitRemote.TryParse(" https://github.com/Owner/Mod.git?tab=1 ", out var remote));
        Assert.Equal(new GitRemote(GitHost.GitHub, "github.com", "Owner/Mod", "https://github.com/Owner/Mod.git"), remote);
        Assert.Equal(("Mod", "github.com/owner/mod"), (remote.Name, remote.Key));
        Assert.True(GitRemote.TryParse("https://gitlab.example.org:8443/group/sub/mod/", out remote));
        Assert.Equal((GitHost.GitLab, "gitlab.example.org:8443", "group/sub/mod"), (remote.Host, remote.Server, remote.Project));
        GitRemote.TryParse("https://forgejo.example.org/a/b", out remote);
        Assert.Equal(GitHost.Gitea, remote.Host);
        GitRemote.TryParse("https://example.org/a/b", out remote);
        Assert.Equal(GitHost.Other, remote.Host);
        foreach (var bad in new[] { "http://github.com/a/b", "https://github.com/a", "https://gitlab.com/a/b/-/tree/main", "a/b" })
            Assert.False(GitRemote.TryParse(bad, out _));
    }

    [Fact]
    public void GitRemoteShorthandIsAGitHubPathOrAFullAddress()
    {
        Assert.Equal(new GitRemote(GitHost.GitHub, "github.com", "o/n", "https://github.com/o/n.git"), GitRemote.FromShorthand("/o/n/"));
        Assert.Equal(GitHost.Gitea, GitRemote.FromShorthand("https://codeberg.org/o/n").Host);
    }

    [Fact]
    public void GitRemoteBuildsEachHostsArchiveRawAndStarsAddresses()
    {
        var github = GitRemote.FromShorthand("o/n");
        Assert.Equal("https://codeload.github.com/o/n/zip/refs/heads/feature%2Fx", github.ArchiveUrl("feature/x", true));
        Assert.Equal("https://codeload.github.com/o/n/zip/v1", github.ArchiveUrl("v1", false));
        Assert.Equal("https://raw.githubusercontent.com/o/n/c1/icons/a%20b.png", github.RawUrl("c1", "icons/a b.png"));
        Assert.Equal("https://api.github.com/repos/o/n", github.StarsUrl);
        Assert.Equal(5, github.ReadStars(JsonNode.Parse("""{"stargazers_count":5}""")!));
        GitRemote.TryParse("https://gitlab.com/g/s/n", out var gitlab);
        Assert.Equal("https://gitlab.com/api/v4/projects/g%2Fs%2Fn/repository/archive.zip?sha=v1", gitlab.ArchiveUrl("v1", false));
        Assert.Equal("https://gitlab.com/api/v4/projects/g%2Fs%2Fn/repository/files/icons%2Fa%20b.png/raw?ref=c1", gitlab.RawUrl("c1", "icons/a b.png"));
        Assert.Equal("https://gitlab.com/api/v4/projects/g%2Fs%2Fn", gitlab.StarsUrl);
        Assert.Equal(7, gitlab.ReadStars(JsonNode.Parse("""{"star_count":7}""")!));
        GitRemote.TryParse("https://codeberg.org/o/n", out var gitea);
        Assert.Equal("https://codeberg.org/o/n/archive/v1.zip", gitea.ArchiveUrl("v1", true));
        Assert.Equal("https://codeberg.org/o/n/raw/commit/c1/icons/a%20b.png", gitea.RawUrl("c1", "icons/a b.png"));
        Assert.Null(gitea.StarsUrl);
        GitRemote.TryParse("https://example.org/o/n", out var other);
        Assert.Null(other.ArchiveUrl("v1", true));
    }

    [Fact]
    public void ShaderLibraryListsVisiblePresetsAndRemovesOnlyInsideItsRoot()
    {
        var root = TestHost.NewFolder();
        var outside = root + "x/x.slangp";
        foreach (var path in new[] { "b/crt.slangp", "a/crt.slangp", "aa.slangp", ".cache/x.slangp", "b/.old.slangp", "b/notes.txt" }
            .Select(file => Path.Combine(root, file)).Append(outside))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "");
        }
        var library = new ShaderLibrary(root);
        library.Refresh();
        Assert.Equal(["aa.slangp", "a/crt.slangp", "b/crt.slangp"], library.Presets.Select(p => p.Relative));
        Assert.Equal("", library.Presets[0].Folder);
        library.Remove($"../{Path.GetFileName(root)}x/x.slangp");
        Assert.True(File.Exists(outside));
        library.Remove("a/crt.slangp");
        Assert.Equal(["aa.slangp", "b/crt.slangp"], library.Presets.Select(p => p.Relative));
    }

    [Fact]
    public void GameTimeChangesSpeedWithoutAJump()
    {
        _ = GameTime.Seconds;
        Thread.Sleep(200);
        var before = GameTime.Seconds;
        GameTime.Speed = 4;
        try
        {
            Assert.InRange(GameTime.Seconds - before, 0, 0.3);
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
        try
        {
            // The log opens once a process; forget the one a started host opened.
            typeof(SessionLog).GetProperty(nameof(SessionLog.Path))!.SetValue(null, null);
            SessionLog.Start();
            using (var log = new StreamReader(File.Open(SessionLog.Path!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.StartsWith("[Log]", log.ReadToEnd());
            var kept = Directory.GetFiles(SessionLog.Folder, "session_*.log").Select(Path.GetFileName).Order().ToArray();
            Assert.Equal(15, kept.Length);
            Assert.Equal("session_2000-01-01_00-00-06.log", kept[0]);
            Assert.Equal(Path.GetFileName(SessionLog.Path), kept[^1]);
        }
        finally { Environment.CurrentDirectory = cwd; }
    }

    /// <summary>A panel drawing a header and two cards, moving the mouse as its script says.</summary>
    private sealed class CardPanel : IPanel
    {
        public string Name => "test.cards";
        public bool IsOpen { get; set; } = true;
        public readonly Card[] Cards = [new() { Title = "one", Enabled = true, Draggable = true, Actions = [("A", "act", false)] },
            new() { Title = "two", Enabled = true, Draggable = true }];
        public readonly List<CardResult>[] Results = [[], []];
        private readonly Queue<(Vector2 At, bool Down)> Script = new();
        public int Header = -1;
        public Vector2 HeaderButton, Toggle, Action, Grip, Second;

        public void Draw()
        {
            float s = Theme.Scale;
            ImGui.SetNextWindowPos(new Vector2(40, 80));
            ImGui.SetNextWindowSize(new Vector2(480, 420));
            ImGui.Begin("###test.cards", ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoMove);
            // Centres of the header's second button, card one's grip, toggle and action, and a point
            // of card two, as CardUi lays them out (cards pad their content by 12, 10).
            var at = ImGui.GetCursorScreenPos();
            var right = at.X + ImGui.GetContentRegionAvail().X;
            HeaderButton = new Vector2(right - 12 * s, at.Y + 12 * s);
            CardUi.Header("cards", ("x", "", () => Header = 0), ("y", "", () => Header = 1));
            for (var i = 0; i < Cards.Length; i++)
            {
                at = ImGui.GetCursorScreenPos() + new Vector2(12, 10) * s;
                if (i == 0) (Grip, Toggle, Action) = (at + new Vector2(12, 26) * s, new Vector2(right - 30 * s, at.Y + 12 * s), new Vector2(right - 64 * s, at.Y + 12 * s));
                else Second = at + new Vector2(150, 20) * s;
                Results[i].Add(CardUi.Draw($"card{i}", Cards[i]));
            }
            ImGui.End();
            // Only the script's mouse reaches the next frame, not the window's own.
            var io = ImGui.GetIO();
            io.SetAppAcceptingEvents(true);
            if (!Script.TryDequeue(out var step)) return;
            io.ClearEventsQueue();
            io.AddMousePosEvent(step.At.X, step.At.Y);
            io.AddMouseButtonEvent(0, step.Down);
            io.SetAppAcceptingEvents(false);
        }

        public void Run(params (Vector2 At, bool Down)[] steps)
        {
            foreach (var list in Results) list.Clear();
            foreach (var step in steps) Script.Enqueue(step);
            TestHost.Frames(steps.Length + 1);
        }
    }

    [SkippableFact]
    public void CardUiReportsTheToggleActionDragAndHeaderClicks()
    {
        TestHost.Start();
        var panel = new CardPanel();
        PanelManager.Register(panel);
        try
        {
            TestHost.Frames(2);
            panel.Run((panel.Toggle, true), (panel.Toggle, false));
            Assert.Contains(panel.Results[0], r => r.Toggled);
            Assert.DoesNotContain(panel.Results[0], r => r.Action >= 0);
            panel.Run((panel.Action, true), (panel.Action, false));
            Assert.Contains(panel.Results[0], r => r.Action == 0);
            Assert.DoesNotContain(panel.Results[0], r => r.Toggled);
            panel.Run((panel.Grip, true), (panel.Second, true), (panel.Second, true), (panel.Second, false));
            Assert.Contains(panel.Results[0], r => r.DragStarted);
            Assert.Contains(panel.Results[1], r => r.Dropped);
            panel.Run((panel.HeaderButton, true), (panel.HeaderButton, false));
            Assert.Equal(1, panel.Header);
        }
        finally
        {
            panel.IsOpen = false;
            ImGui.GetIO().SetAppAcceptingEvents(true);
        }
    }
}
