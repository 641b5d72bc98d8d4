using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using System.Threading.Tasks;
using ZalriVel.Runtime.Hle;
using ZalriVel.Runtime.Memory;
using ZalriVel.Runtime.Sdk;

namespace ZalriVel.Runtime.Interp;

/// <summary>In the wide mode the edges of the view are beyond what the
/// game draws. This class reads the current level's scenery off the
/// disc, projects it with the scenery's own transform and draws it
/// there. Faces the game was seen drawing keep the game's uvs, colours
/// and flags; the others are textured from their chunk's texture set,
/// with the chunk located in vram by its texels.</summary>
internal static partial class EdgeScenery
{
    static int _levelId = -1;
    static int _loading = -1;
    static readonly object LevelLock = new();
    public static readonly bool Debug = Environment.GetEnvironmentVariable("CRASH3_EDGES_DEBUG") == "1";
    /// <summary>With =2, draws the whole model without learning from or
    /// leaving out what the game drew, to test whether the projection
    /// and the uvs line up.</summary>
    public static readonly bool Replace = Environment.GetEnvironmentVariable("CRASH3_EDGES_DEBUG") == "2";
    static readonly bool Off = Environment.GetEnvironmentVariable("CRASH3_EDGES") == "0";
    static readonly bool TexturedOnly = Environment.GetEnvironmentVariable("CRASH3_EDGES_PLAIN") != "1";

    sealed class Level
    {
        public long NextVramScan;
        public PrimFlags Template;
        public bool HasTemplate;
        public bool Verified;
        public Vector3[] Positions = Array.Empty<Vector3>();
        public Color[] Colors = Array.Empty<Color>();
        public int[] Polys = Array.Empty<int>();
        /// <summary>What face each triangle is part of.</summary>
        public int[] FaceOf = Array.Empty<int>();
        /// <summary>Same triangle, vertex indices sorted, to its face.</summary>
        public Dictionary<(int, int, int), int> FaceKeys = new();
        /// <summary>What the game drew each face as most recently.</summary>
        public readonly Dictionary<int, Learned> Learned = new();
        public Tex[] Textures = Array.Empty<Tex>();
        /// <summary>Per face, the texture it uses, -2 for none and -1
        /// for one that is not known.</summary>
        public int[] FaceTexture = Array.Empty<int>();
        /// <summary>Per face, its four corner vertices; a triangle has
        /// -1 as its fourth.</summary>
        public int[] FaceCorners = Array.Empty<int>();
        /// <summary>Per vertex, whether it belongs to a sky entry.</summary>
        public bool[] Sky = Array.Empty<bool>();
        public int[] FaceEntry = Array.Empty<int>();
        public bool[] EntrySky = Array.Empty<bool>();
        /// <summary>Per entry, whether the game drew any of its faces in
        /// the frame being captured.</summary>
        public bool[] Active = Array.Empty<bool>();
        /// <summary>The faces the game drew this capture.</summary>
        public readonly HashSet<int> Drawn = new();
        /// <summary>Where in vram each chunk's pixels are.</summary>
        public readonly Dictionary<uint, (int X, int Y)> Chunks = new();
        /// <summary>Each chunk's own texels, to find it where the game
        /// placed it.</summary>
        public Dictionary<uint, ushort[]> ChunkPixels = new();
        public readonly Dictionary<int, bool> SemiByBlend = new();
    }

    static Level? _level;
    static bool _failed;
    static int _statTextured, _statPredicted, _statSkipped, _statFrames;

    sealed class Learned
    {
        public PrimFlags Flags;
        public readonly Dictionary<int, (float U, float V, byte R, byte G, byte B)> Verts = new();
    }
    static int _placeLogs;

    /// <summary>Draws the level's scenery at the edges of the frame. An
    /// error disables it and leaves the scene as it was.</summary>
    /// <param name="graph">This frame, from the renderer.</param>
    /// <param name="sceneryGroup">The group the scenery was transformed
    /// with; the game's scenery triangles are filed at sceneryGroup+1.</param>
    /// <param name="line">Where lines are drawn, for debug wireframe.</param>
    public static void Draw(FrameGraph graph, TransformInterp transforms, float weight, int sceneryGroup, float offsetX, float offsetY,
        Action<HleVertex, HleVertex, HleVertex, PrimFlags> draw, Action<HleVertex, HleVertex>? line = null)
    {
        if (_failed || Off) return;
        try { DrawCore(graph, transforms, weight, sceneryGroup, offsetX, offsetY, draw, line); }
        catch (Exception e) { _failed = true; Console.WriteLine($"[edges] disabled after an error: {e}"); }
    }

    static void DrawCore(FrameGraph graph, TransformInterp transforms, float weight,
        int sceneryGroup, float offsetX, float offsetY, Action<HleVertex, HleVertex, HleVertex, PrimFlags> draw, Action<HleVertex, HleVertex>? line)
    {
        if (!Gte.WideSqueeze || !graph.HasCamera) return;
        EnsureLevel();
        var level = _level;
        if (level == null || level.Polys.Length == 0) return;
        var tr = graph.Transforms[sceneryGroup];
        Span<float> r = stackalloc float[9];
        Vector3 camera = graph.Camera;
        // While a changeover blends two transforms, the blended rotation
        // and camera are used; once the blend is done, the recorded
        // transform divided by GTE one is the rotation the scenery was given.
        if (weight >= 1f || !transforms.BlendedCamera(sceneryGroup + 1, r, out var blended))
        {
            // The recorded rotation is fixed point with 4096 as 1.0, so an entry of 2048 becomes
            // 0.5.
            r[0] = tr.R0 / 4096f; r[1] = tr.R1 / 4096f; r[2] = tr.R2 / 4096f;
            r[3] = tr.R3 / 4096f; r[4] = tr.R4 / 4096f; r[5] = tr.R5 / 4096f;
            r[6] = tr.R6 / 4096f; r[7] = tr.R7 / 4096f; r[8] = tr.R8 / 4096f;
        }
        else
        {
            // The blend also gives a camera offset, which is taken off the camera position here.
            camera -= blended;
        }
        float h = tr.H;
        // The screen offsets are 16.16 fixed point; 160 << 16 becomes 160.0.
        float ofx = tr.OFX / 65536f, ofy = tr.OFY / 65536f;
        // The screen offset and distance come from the same transform,
        // and x is widened by the wide factor.
        float wf = Gte.WideFactor;
        // inner is the half-width of the game's own frame in widened units, less a margin of 8;
        // with a wide factor of 1.5 it is 256*1.5-8 = 376.
        float inner = 256f * wf - 8f, k = h / 2f;
        int n = level.Positions.Length;
        // The scratch arrays only grow, so after a smaller level they stay longer than n, and only
        // the first n entries hold this frame's values.
        if (_screen.Length < n) { _screen = new Vector3[n]; _view = new Vector3[n]; }
        for (int i = 0; i < n; i++)
        {
            // Sky vertices are kept as loaded, without the camera's
            // translation.
            Vector3 d = level.Sky[i]
                ? level.Positions[i]
                : level.Positions[i] - camera;
            float vz = r[6] * d.X + r[7] * d.Y + r[8] * d.Z;
            float vx = (r[0] * d.X + r[1] * d.Y + r[2] * d.Z) * wf;
            float vy = r[3] * d.X + r[4] * d.Y + r[5] * d.Z;
            _view[i] = new Vector3(vx, vy, vz);
            // A vertex nearer than half the projection distance is marked behind the camera with Z
            // = -1 rather than projected, so that no division by a tiny or negative vz happens.
            _screen[i] = vz < k
                ? new Vector3(0, 0, -1)
                : new Vector3(ofx + vx * h / vz, ofy + vy * h / vz, vz);
        }
        // Learning runs only once any changeover blend is done, because a blended projection would
        // not land on the game's recorded vertices.
        if (weight >= 1f && !Replace) Learn(graph, sceneryGroup, level);
        PlaceFromVram(level);
        // Until enough game triangles have matched the projection, nothing is drawn, except in the
        // replace or wireframe debug modes.
        if (!level.Verified && !Replace && line == null) return;
        _order.Clear();
        var polys = level.Polys;
        for (int t = 0; t < polys.Length; t += 3)
        {
            Vector3 sa = _screen[polys[t]], sb = _screen[polys[t + 1]], sc = _screen[polys[t + 2]];
            if (sa.Z < 0 && sb.Z < 0 && sc.Z < 0) continue;
            // Triangles with any corner beyond FarZ are dropped whole.
            if (MathF.Max(sa.Z, MathF.Max(sb.Z, sc.Z)) > FarZ) continue;
            bool behind = sa.Z < 0 || sb.Z < 0 || sc.Z < 0;
            if (line == null && !Replace)
            {
                int g = level.FaceOf[t / 3];
                int sl = level.FaceEntry[g];
                {
                    bool visIn = Inside(in sa, in sb, in sc, ofx, inner);
                    // Left to the game: the faces it drew this capture
                    // inside the frame (or semi-transparent), and, of an
                    // entry it did not draw, what lies inside the frame
                    // or in the sky.
                    if ((level.Drawn.Contains(g) && (visIn || (level.Learned.TryGetValue(g, out var lf) && lf.Flags.SemiTrans)))
                        || ((visIn || level.EntrySky[sl]) && !level.Active[sl])) continue;
                }
            }
            if (!behind)
            {
                // No overlap at all means off this copy of the view
                // rather than just the edges.
                float minX = MathF.Min(sa.X, MathF.Min(sb.X, sc.X));
                float maxX = MathF.Max(sa.X, MathF.Max(sb.X, sc.X));
                float minY = MathF.Min(sa.Y, MathF.Min(sb.Y, sc.Y));
                float maxY = MathF.Max(sa.Y, MathF.Max(sb.Y, sc.Y));
                // The bounding box has to reach within 300 of the screen centre in x and 140 in y,
                // or the triangle is not kept.
                if (maxX < ofx - 300 || minX > ofx + 300 || maxY < ofy - 140 || minY > ofy + 140) continue;
            }
            // Corners behind the camera count at depth k, so the sum stays positive and a partly
            // behind triangle still sorts.
            float depth = MathF.Max(sa.Z, k) + MathF.Max(sb.Z, k) + MathF.Max(sc.Z, k);
            _order.Add((depth, t));
        }
        // The list is sorted far to near, so nearer triangles are drawn over farther ones.
        _order.Sort((x, y) => y.Item1.CompareTo(x.Item1));

        HleVertex Vert(int i)
        {
            var v = Vertex(level, polys[i], offsetX, offsetY);
            v.R = 255; v.G = 0; v.B = 255; // magenta wireframe
            return v;
        }
        if (line != null)
        {
            // The debug wireframe draws only every sixth triangle of the sorted list, and only two
            // of its three edges, to keep the picture readable.
            for (int j = 0; j < _order.Count; j += 6)
            {
                int t = _order[j].Item2;
                line(Vert(t), Vert(t + 1));
                line(Vert(t + 1), Vert(t + 2));
            }
            return;
        }

        var flags = new PrimFlags { Gouraud = true };
        foreach (var (_, t) in _order)
        {
            var a = Vertex(level, polys[t], offsetX, offsetY);
            var b = Vertex(level, polys[t + 1], offsetX, offsetY);
            var c = Vertex(level, polys[t + 2], offsetX, offsetY);
            int face = level.FaceOf[t / 3];
            // A face the game was seen drawing keeps its uvs, colours and
            // flags; a semi-transparent one only outside the frame.
            if (level.Learned.TryGetValue(face, out var seen) &&
                (!seen.Flags.SemiTrans || !Inside(in _screen[polys[t]], in _screen[polys[t + 1]], in _screen[polys[t + 2]], ofx, inner)) &&
                Apply(seen, polys[t], ref a) && Apply(seen, polys[t + 1], ref b) && Apply(seen, polys[t + 2], ref c))
            {
                Emit(in a, in b, in c, polys[t], polys[t + 1], polys[t + 2], seen.Flags, k, h, ofx + offsetX, ofy + offsetY, draw);
                _statTextured++;
            }
            else if (Predict(level, face, polys[t], polys[t + 1], polys[t + 2], ref a, ref b, ref c, out var pred))
            {
                // The same rule holds for a predicted face: if it is semi-transparent, it is drawn
                // only outside the frame.
                if (!pred.SemiTrans || !Inside(in _screen[polys[t]], in _screen[polys[t + 1]], in _screen[polys[t + 2]], ofx, inner))
                {
                    Emit(in a, in b, in c, polys[t], polys[t + 1], polys[t + 2], pred, k, h, ofx + offsetX, ofy + offsetY, draw);
                    _statPredicted++;
                }
            }
            else if (level.FaceTexture[face] != NoTexture && TexturedOnly)
            {
                // A textured face whose texture is not known is left
                // out rather than drawn plain.
                _statSkipped++;
            }
            else
            {
                Emit(in a, in b, in c, polys[t], polys[t + 1], polys[t + 2], flags, k, h, ofx + offsetX, ofy + offsetY, draw);
            }
        }
        // The counters cover 1200 calls and then reset.
        if (++_statFrames % 1200 == 0)
        {
            Console.WriteLine($"[edges] last 1200 images: {_statTextured} edge triangles as seen, {_statPredicted} from chunk textures, {_statSkipped} skipped; {level.Learned.Count} faces learned, {level.Chunks.Count} chunks placed");
            _statPredicted = _statSkipped = _statTextured = 0;
        }
    }

    /// <summary>Whether the mean x of the triangle's corners in front of
    /// the camera lies within the inner part of the frame.</summary>
    static bool Inside(in Vector3 a, in Vector3 b, in Vector3 c, float ofx, float inner)
    {
        float sum = 0; int n = 0;
        if (a.Z >= 0) { sum += a.X; n++; }
        if (b.Z >= 0) { sum += b.X; n++; }
        if (c.Z >= 0) { sum += c.X; n++; }
        // Corners behind the camera are left out of the mean; if all three are behind, the
        // triangle counts as outside.
        return n > 0 && MathF.Abs(sum / n - ofx) < inner;
    }

    static bool Predict(Level level, int face, int va, int vb, int vc, ref HleVertex a, ref HleVertex b, ref HleVertex c, out PrimFlags flags)
    {
        flags = default;
        int t = level.FaceTexture[face];
        // A face with no texture (-2), one whose texture is not known (-1), or a level that has
        // not yet seen a textured game triangle cannot be predicted.
        if (t < 0 || !level.HasTemplate) return false;
        var tex = level.Textures[t];
        if (!level.Chunks.TryGetValue(tex.Eid, out var at)) return false;
        // The flags start from the first textured triangle the game drew, and only the texture
        // fields are replaced.
        flags = level.Template;
        flags.Textured = flags.Gouraud = true;
        flags.RawTexture = false;
        flags.TPage = TPageOf(at, tex);
        flags.Clut = ClutOf(at, tex);
        flags.SemiTrans = level.SemiByBlend.TryGetValue(tex.Blend, out var s) && s;
        // A chunk at row 384 sits 128 rows into its 256-row page, so its v values are shifted by
        // 128; at row 256 the shift is 0.
        int dv = at.Y & 255;
        // Every corner has to resolve to a uv, or the face falls back to the other paths.
        return Corner(level, face, in tex, va, dv, ref a)
            && Corner(level, face, in tex, vb, dv, ref b)
            && Corner(level, face, in tex, vc, dv, ref c);
    }

    static bool Corner(Level level, int face, in Tex tex, int vertex, int dv, ref HleVertex v)
    {
        if (!UvOf(level, face, tex, vertex, out int u, out int y)) return false;
        v.U = u; v.V = y + dv;
        return true;
    }

    static bool UvOf(Level level, int face, in Tex tex, int vertex, out int u, out int v)
    {
        int o = face * 4;
        var cs = level.FaceCorners;
        if (cs[o] == vertex) { u = tex.UA; v = tex.VA; return true; }
        if (cs[o + 1] == vertex) { u = tex.UB; v = tex.VB; return true; }
        if (cs[o + 2] == vertex) { u = tex.UC; v = tex.VC; return true; }
        if (cs[o + 3] == vertex) { u = tex.UD; v = tex.VD; return true; }
        u = v = 0;
        return false;
    }

    /// <summary>
    /// The page number is the chunk's x in 64-texel units plus the texture's segment, kept to 4
    /// bits. Bit 4 is the lower half of vram, then come the blend bits and the colour-mode bits.
    /// With x 192 and segment 2, the page number is 3 + 2 = 5.
    /// </summary>
    static ushort TPageOf((int X, int Y) at, in Tex tex) =>
        (ushort)(((at.X >> 6) + tex.Segment) & 15 | (at.Y >= 256 ? 16 : 0) | (tex.Blend << 5) | (tex.ColorMode << 7));

    /// <summary>
    /// The clut x is counted in 16-texel units from the chunk's x and kept to 6 bits. The clut row
    /// is the chunk's y plus the texture's row, kept to 9 bits.
    /// </summary>
    static ushort ClutOf((int X, int Y) at, in Tex tex) =>
        (ushort)(((at.X >> 4) + tex.ClutX) & 63 | (((at.Y + tex.ClutY) & 511) << 6));

    static void Place(Level level, int face, in HleVertex gv, int vertex, PrimFlags flags)
    {
        int t = level.FaceTexture[face];
        if (t < 0) return;
        var tex = level.Textures[t];
        // The first textured triangle seen sets the template; later ones do not change it.
        if (!level.HasTemplate) { level.Template = flags; level.HasTemplate = true; }
        // Each blend mode keeps the transparency it was first seen with.
        level.SemiByBlend.TryAdd(tex.Blend, flags.SemiTrans);
        if (level.Chunks.ContainsKey(tex.Eid) || !UvOf(level, face, tex, vertex, out int u, out int v)) return;
        ushort page = flags.TPage;
        // This works back from the game's page number to the chunk's origin. With page 5 and
        // segment 2, x = 320 - 128 = 192.
        int x = (page & 15) * 64 - 64 * tex.Segment;
        int y = (page & 16) != 0 ? 256 : 0;
        int dv = (int)MathF.Round(gv.V) - v;
        // A v that is 128 above the model's value means the chunk sits in the lower half of its
        // page.
        if (dv == 128) y += 128;
        var at = (x, y);
        // The origin is accepted only if recomputing the page and the clut from it gives back
        // exactly what the game used, and the u matches to within half a texel.
        bool ok = x >= 0 && MathF.Abs(gv.U - u) < 0.5f && (dv == 0 || dv == 128)
            && TPageOf(at, tex) == (page & 511)
            && ClutOf(at, tex) == flags.Clut;
        // Only the first 16 placement attempts are logged.
        if (_placeLogs < 16)
        {
            _placeLogs++;
            Console.WriteLine($"[edges] chunk {tex.Eid:X8}: game tpage {page:X3} clut {flags.Clut:X4} uv {gv.U},{gv.V}; " +
                $"model seg {tex.Segment} clut {tex.ClutX},{tex.ClutY} uv {u},{v} -> origin {x},{y} {(ok ? "ok" : "REJECTED")}");
        }
        if (ok) level.Chunks[tex.Eid] = at;
    }

    /// <summary>Locates each chunk in vram by its texels, at most every
    /// 250 ms: a sample of the chunk's texels is compared against the
    /// 64-texel page origins on rows 256 and 384.</summary>
    static void PlaceFromVram(Level level)
    {
        // Vram has to be at least 1024 by 512 sixteen-bit words for the probe offsets below to
        // stay in range.
        if (level.ChunkPixels.Count == 0 || Runtime.Gpu?.Vram is not { } vram || vram.Length < 1024 * 512) return;
        long now = Environment.TickCount64;
        if (now < level.NextVramScan) return;
        level.NextVramScan = now + 250;
        foreach (var (eid, px) in level.ChunkPixels)
        {
            // A chunk placed before stays where it is unless its texels
            // clearly no longer match there.
            if (level.Chunks.TryGetValue(eid, out var prior))
            {
                // An inconclusive match (null) keeps the old position; only a clear mismatch
                // removes it.
                var ok = Matches(vram, px, prior.X, prior.Y);
                if (ok is false) level.Chunks.Remove(eid);
                else continue;
            }
            bool found = false;
            foreach (int y in new[] { 256, 384 })
            {
                // A chunk is 256 texels wide, so the origins tried run from 0 to 768 in steps of
                // 64, on each of the two rows.
                for (int x = 0; x + 256 <= 1024 && !found; x += 64)
                {
                    var m = Matches(vram, px, x, y);
                    if (m == true)
                    {
                        level.Chunks[eid] = (x, y);
                        if (_placeLogs++ < 32) Console.WriteLine($"[edges] chunk {eid:X8} found in VRAM at {x},{y}");
                        found = true;
                    }
                }
                if (found) break;
            }
        }
    }

    static bool? Matches(ushort[] vram, ushort[] px, int x, int y)
    {
        const int probes = 400;
        int hit = 0, n = 0;
        for (int i = 0; i < probes; i++)
        {
            // The probe points are spread over u 0..255 and v 1..127 with two co-prime steps; row
            // 0 is never probed.
            int u = i * 37 + 11 & 255, v = 1 + (i * 53 + 7) % 127;
            ushort word = px[v * 256 + u];
            // Zero texels are skipped, so a chunk that is mostly zero does not match empty vram.
            if (word == 0) continue;
            n++;
            if (vram[(y + v) * 1024 + x + u] == word) hit++;
        }
        // Fewer than 64 nonzero probes gives no verdict. Otherwise at least 90% have to agree: of
        // 100 probes, 90 hits are needed.
        return n < 64 ? null : hit * 10 >= n * 9;
    }

    static bool Apply(Learned seen, int vertex, ref HleVertex v)
    {
        // A vertex the game never drew for this face makes the whole face fall back to prediction.
        if (!seen.Verts.TryGetValue(vertex, out var l)) return false;
        v.U = l.U; v.V = l.V;
        v.R = l.R; v.G = l.G; v.B = l.B;
        return true;
    }

    static void Learn(FrameGraph graph, int sceneryGroup, Level level)
    {
        _byPixel.Clear();
        if (_samePixel.Length < level.Positions.Length) _samePixel = new int[level.Positions.Length];
        for (int i = 0; i < level.Positions.Length; i++)
        {
            var s = _screen[i];
            // Only vertices in front of the camera and within a 64-pixel margin of a 640 by 320
            // area are indexed.
            if (s.Z <= 0 || s.X < -64 || s.X > 640 || s.Y < -64 || s.Y > 320) continue;
            // Vertices can land within the same half pixel of one
            // another, so every candidate is kept and checked by colour.
            long k = PixelKey(s.X, s.Y);
            // _samePixel links each vertex to the one that held the same key before it, so one key
            // leads to a chain of vertices that ends at -1.
            _samePixel[i] = _byPixel.TryGetValue(k, out int prev) ? prev : -1;
            _byPixel[k] = i;
        }
        int matched = 0;
        level.Drawn.Clear();
        // Drawn and Active describe only this frame's capture, so both are cleared before it.
        Array.Clear(level.Active);
        foreach (var rec in graph.Tris)
        {
            var r = rec;
            // This transform's game triangles only, matched by where
            // they project.
            if (r.Transform != sceneryGroup + 1) continue;
            {
                int i0 = Find(level, r.A), i1 = Find(level, r.B), i2 = Find(level, r.C);
                if (i0 < 0 || i1 < 0 || i2 < 0) continue;
                // The three matched vertices have to name a known face, in any order.
                if (!level.FaceKeys.TryGetValue(Sorted(i0, i1, i2), out int face)) continue;
                matched++;
                level.Drawn.Add(face);
                level.Active[level.FaceEntry[face]] = true;
                if (!level.Learned.TryGetValue(face, out var seen)) level.Learned[face] = seen = new();
                // The flags and vertices of the most recent draw replace the earlier ones.
                seen.Flags = r.Flags;
                seen.Verts[i0] = (r.A.U, r.A.V, r.A.R, r.A.G, r.A.B);
                seen.Verts[i1] = (r.B.U, r.B.V, r.B.R, r.B.G, r.B.B);
                seen.Verts[i2] = (r.C.U, r.C.V, r.C.R, r.C.G, r.C.B);
                // A textured face the game drew tells where its chunk
                // sits in vram.
                if (r.Flags.Textured) Place(level, face, r.A, i0, r.Flags);
            }
        }
        if (matched >= MinMatches && !level.Verified)
        {
            level.Verified = true;
            Console.WriteLine($"[edges] projection verified ({matched} game triangles matched)");
        }
    }

    const float FarZ = 60000f;

    const int MinMatches = 20;

    static int Find(Level level, in HleVertex v)
    {
        int best = -1, bestD = int.MaxValue;
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            {
                // The 3 by 3 half-pixel neighbourhood is searched, and the first cell that yields
                // a candidate within 0.75 pixels decides. Within it, the colour nearest to the
                // game's wins.
                if (!_byPixel.TryGetValue(PixelKey(v.X + dx * 0.5f, v.Y + dy * 0.5f), out int idx)) continue;
                // Two vertices can share a half pixel with one another,
                // so every one of them is a candidate.
                for (; idx >= 0; idx = _samePixel[idx])
                    if (MathF.Abs(_screen[idx].X - v.X) < 0.75f && MathF.Abs(_screen[idx].Y - v.Y) < 0.75f)
                    {
                        var col = level.Colors[idx];
                        int d = Math.Abs(col.R - v.R) + Math.Abs(col.G - v.G) + Math.Abs(col.B - v.B);
                        if (d < bestD) { best = idx; bestD = d; }
                    }
                if (best >= 0) return best;
            }
        return -1;
    }

    static long PixelKey(float x, float y) =>
        (long)MathF.Round(x * 2) << 32 | (uint)(int)MathF.Round(y * 2);

    static (int, int, int) Sorted(int a, int b, int c)
    {
        if (a > b) (a, b) = (b, a);
        if (b > c) (b, c) = (c, b);
        if (a > b) (a, b) = (b, a);
        return (a, b, c);
    }

    static int _faces;
    static int[] _samePixel = Array.Empty<int>();
    static List<int> _faceOf = new();
    static Dictionary<(int, int, int), int> _faceKeys = new();
    static List<Tex> _textures = new();
    static List<int> _faceTexture = new();
    static List<int> _faceCorners = new();
    static List<bool> _sky = new();
    static List<int> _faceEntry = new();
    static List<bool> _entrySky = new();

    static HleVertex Vertex(Level level, int i, float offsetX, float offsetY)
    {
        var s = _screen[i];
        var c = level.Colors[i];
        return new HleVertex { X = s.X + offsetX, Y = s.Y + offsetY, Z = s.Z, Depth = s.Z,
            R = c.R, G = c.G, B = c.B };
    }

    static readonly object ParseLock = new();
    static Level Parse(byte[] d)
    {
        List<Vector3> positions = new();
        List<Color> colors = new();
        List<int> polys = new();
        var chunkPixels = new Dictionary<uint, ushort[]>();
        _faceOf = new();
        _faceKeys = new();
        _faces = 0;
        _textures = new();
        _faceTexture = new();
        _faceCorners = new();
        _sky = new();
        _faceEntry = new();
        _entrySky = new();
        // The file is walked in 64 KiB pages; a trailing part shorter than a page is never read.
        for (int b = 0; b + 0x10000 <= d.Length; b += 0x10000)
        {
            if (U16(d, b) != 0x1234) continue;
            // A texture page: its texels, by entry id.
            if (U16(d, b + 2) == 1) { var px = new ushort[0x8000]; Buffer.BlockCopy(d, b, px, 0, 0x10000); chunkPixels[U32(d, b + 4)] = px; continue; }
            if (U16(d, b + 2) != 0) continue;
            int n = (int)U32(d, b + 8);
            // A page has to claim between 1 and 256 items.
            if (n <= 0 || n > 256) continue;
            for (int c = 0; c < n; c++)
            {
                // Item n ends where item n+1 begins, so the offset table holds n+1 entries.
                int item = b + (int)U32(d, b + 16 + c * 4), end = b + (int)U32(d, b + 16 + (c + 1) * 4);
                if (end <= item + 52 || end > b + 0x10000) continue;
                if (U32(d, item) != 0x0100FFFF || U32(d, item + 8) != 3 || U32(d, item + 12) != 7) continue;
                var h = new int[8];
                for (int k = 0; k < 8; k++) h[k] = item + (int)U32(d, item + 16 + k * 4);
                // The eight section offsets have to lie inside the item and must not run
                // backwards.
                if (h[0] < item || h[7] > end || h[7] < h[0]) continue;
                AddEntry(d, h, positions, colors, polys);
            }
        }
        // Only the pages some texture of this level uses are kept.
        return new Level { Positions = positions.ToArray(), Colors = colors.ToArray(), Polys = polys.ToArray(), FaceOf = _faceOf.ToArray(), FaceKeys = _faceKeys, Textures = _textures.ToArray(), FaceTexture = _faceTexture.ToArray(), FaceCorners = _faceCorners.ToArray(), Sky = _sky.ToArray(), FaceEntry = _faceEntry.ToArray(), EntrySky = _entrySky.ToArray(), Active = new bool[_entrySky.Count],
            ChunkPixels = chunkPixels.Where(kv => _textures.Any(t => t.Eid == kv.Key)).ToDictionary() };
    }
    static Dictionary<long, int> _byPixel = new();
    static Vector3[] _screen = Array.Empty<Vector3>();
    static Vector3[] _view = Array.Empty<Vector3>();
    static List<(float, int)> _order = new();

    static void AddEntry(byte[] d, int[] item, List<Vector3> positions, List<Color> colors, List<int> polys)
    {
        int B = item[0];
        int cx = (int)U32(d, B), cy = (int)U32(d, B + 4), cz = (int)U32(d, B + 8);
        int nv = (int)U32(d, B + 16), tris = (int)U32(d, B + 20), quads = (int)U32(d, B + 24);
        int cols = (int)U32(d, B + 32), texes = (int)U32(d, B + 28), texSets = (int)U32(d, B + 40);
        int extra = (int)U32(d, B + 36);
        static int Align4(int q) => (q + 3) & ~3;
        // The entry is read only if every section's length agrees with the counts in its header.
        // Vertex and triangle sections are padded to 4 bytes; an entry that fails is skipped
        // whole.
        if (item[1] - B != 76 || nv < 0 || tris < 0 || quads < 0 || cols < 0 || texes < 0 ||
            item[2] - item[1] != Align4(nv * 6) || item[3] - item[2] != Align4(tris * 6) ||
            item[4] - item[3] != quads * 8 || item[5] - item[4] != texes * 12 ||
            item[6] - item[5] != cols * 4) return;

        // Texture records, 12 bytes each; the set they name is one of
        // the header's texture set ids.
        int texBase = _textures.Count;
        for (int s = 0; s < texes; s++)
        {
            int at = item[4] + s * 12;
            int slot = d[at + 7] >> 2 & 63;
            // A set slot beyond the header's count, or beyond 8, gives texture id 0, which
            // TextureOf treats as not known.
            uint eid = (uint)(slot >= texSets || slot >= 8 ? 0 : U32(d, B + 44 + slot * 4));
            _textures.Add(new Tex(eid, d[at + 6] & 15, (d[at + 6] >> 7 | d[at + 7] << 1 & 2) & 3,
                d[at + 6] >> 5 & 3, d[at + 2] & 15, (d[at + 3] << 2) | (d[at + 2] >> 6 & 3),
                d[at + 4], d[at + 5], d[at], d[at + 1], d[at + 8], d[at + 9], d[at + 10], d[at + 11]));
        }
        int TextureOf(uint word, int low)
        {
            int index = low & 15 | (int)(word & 127) << 4;
            int slot;
            if ((word & 128) == 0)
            {
                if (index == 0) return NoTexture;
                slot = index - 1;
            }
            else
            {
                // An index outside the extra table makes the texture not known (Animated).
                if (index >= extra || item[6] + (index + 2) * 4 > item[7] + 4) return Animated;
                int o = (int)U32(d, item[6] + index * 4);
                if ((o & 2047) == 0) return NoTexture;
                if (o >= 0 && (o >> 11 & 1) != 0 && index + 1 < extra) o = (int)U32(d, item[6] + (index + 1) * 4);
                slot = (o & 2047) - 1 + (o < 0 ? (int)((uint)o >> 29) & 3 : 0);
            }
            // A slot outside this entry's textures, or one with no set id, is not known rather
            // than absent.
            return slot < 0 || slot >= texes || _textures[texBase + slot].Eid == 0 ? Animated : texBase + slot;
        }

        var vertexColors = new Color[cols];
        for (int p = 0; p < cols; p++)
            vertexColors[p] = new Color(d[item[5] + p * 4], d[item[5] + p * 4 + 1], d[item[5] + p * 4 + 2]);
        // One entry per block of geometry; sky entries are drawn without
        // the camera's translation.
        bool sky = U32(d, B + 12) == 1;
        _entrySky.Add(sky);
        int baseIndex = positions.Count;
        for (int j = 0; j < nv; j++)
        {
            // The packed vertex words are stored last first, while their second halves run in
            // order.
            uint v0 = U32(d, item[1] + (nv - 1 - j) * 4);
            ushort v1 = U16(d, item[1] + nv * 4 + j * 2);
            uint wx = (v0 & 0xffff) >> 4, wy = v0 >> 20, wz = (uint)v1 >> 4;
            // The colour index is put together from pieces of both words; an index past the colour
            // table gives mid grey.
            int ci = ((int)(v0 >> 16) & 3) << 8 | (int)(v0 & 15) << 4 | v1 & 15;
            // The packed offsets are scaled by 16 from the entry's origin, then the whole position
            // is divided by 4.
            positions.Add(new Vector3(cx + (float)wx * 16, cy + (float)wy * 16, cz + (float)wz * 16) / 4f);
            colors.Add(ci < cols ? vertexColors[ci] : new Color(128, 128, 128));
            _sky.Add(sky);
        }
        for (int j = 0; j < tris; j++)
        {
            uint records = U32(d, item[2] + (tris - 1 - j) * 4);
            ushort word = U16(d, item[2] + tris * 4 + j * 2);
            if (AddTri(polys, baseIndex, nv, (int)records >>> 8 & 0xfff, (int)records >>> 20 & 0xfff, word >> 4 & 0xfff))
                AddFace(polys, 1, baseIndex + ((int)records >>> 8 & 0xfff), baseIndex + ((int)records >>> 20 & 0xfff), baseIndex + (word >> 4 & 0xfff), -1, TextureOf(records, word));
        }
        for (int j = 0; j < quads; j++)
        {
            uint first = U32(d, item[3] + j * 8), second = U32(d, item[3] + j * 8 + 4);
            int a = (int)first >>> 8 & 0xfff, b = (int)first >>> 20 & 0xfff, c = (int)second >>> 8 & 0xfff, e = (int)second >>> 20 & 0xfff;
            // A quad is split into a,b,e and a,e,c. Its face is recorded only if at least one half
            // has valid indices, with corners in the order a,b,e,c.
            int pieces = (AddTri(polys, baseIndex, nv, a, b, e) ? 1 : 0) + (AddTri(polys, baseIndex, nv, a, e, c) ? 1 : 0);
            if (pieces > 0) AddFace(polys, pieces, baseIndex + a, baseIndex + b, baseIndex + e, baseIndex + c, TextureOf(first, (int)second));
        }
    }

    static bool AddTri(List<int> polys, int baseIndex, int count, int a, int b, int c)
    {
        if (a >= count || b >= count || c >= count) return false;
        polys.Add(baseIndex + a); polys.Add(baseIndex + b); polys.Add(baseIndex + c);
        return true;
    }

    static void AddFace(List<int> polys, int triangles, int a, int b, int c, int d, int texture)
    {
        // Every triangle of one face maps to the same face index, so FaceOf lines up one to one
        // with Polys divided by 3.
        int f = _faces++;
        _faceTexture.Add(texture);
        _faceCorners.AddRange(new[] { a, b, c, d });
        _faceEntry.Add(_entrySky.Count - 1);
        for (int t = 0; t < triangles; t++) _faceOf.Add(f);
        // A quad's face is found by any three of its corners.
        _faceKeys.TryAdd(Sorted(a, b, c), f);
        if (d >= 0)
        {
            _faceKeys.TryAdd(Sorted(a, b, d), f);
            _faceKeys.TryAdd(Sorted(a, c, d), f);
            _faceKeys.TryAdd(Sorted(b, c, d), f);
        }
    }

    static ushort U16(byte[] d, int o) => BitConverter.ToUInt16(d, o);

    static uint U32(byte[] d, int o) => BitConverter.ToUInt32(d, o);

    static Level? LoadLevel(int id)
    {
        try
        {
            var cd = Runtime.Cd;
            if (cd == null) return null;
            string name = $"S{id >> 4:X}/S00000{id:X2}.NSF";
            if (!cd.Fs.Locate(name, out int lba, out uint size) && !cd.Fs.Locate(name + ";1", out lba, out size))
            {
                Console.WriteLine($"[edges] {name} not found");
                return null;
            }
            var data = new byte[size];
            lock (LibCd.DiscLock)
                for (int i = 0; i * 2048L < size; i++)
                    Array.Copy(cd.ReadSectorData(lba + i, 2048), 0, data, i * 2048, Math.Min(2048, (int)size - i * 2048));
            Level level;
            // Parse refills the shared static lists, so only one parse may run at a time.
            lock (ParseLock) level = Parse(data);
            Console.WriteLine($"[edges] level 0x{id:X2}: {level.Positions.Length} vertices, {level.Polys.Length / 3} triangles");
            return level;
        }
        catch (Exception ex) { Console.WriteLine($"[edges] could not read level 0x{id:X2}: {ex}"); return null; }
    }

    const int NoTexture = -2, Animated = -1;

    readonly record struct Color(byte R, byte G, byte B);
    readonly record struct Tex(uint Eid, int Segment, int ColorMode, int Blend, int ClutX, int ClutY, byte UA, byte VA, byte UB, byte VB, byte UC, byte VC, byte UD, byte VD);

    static void EnsureLevel()
    {
        var mem = Runtime.Mem;
        if (mem == null) return;
        int id = (int)mem.ReadU32(0x80060ABCu);
        // Ids outside 2..0x3C are ignored, as is a level that is already loaded or still loading.
        if (id == _levelId || id == _loading || id is < 2 or > 0x3C) return;
        // The old level is dropped at once, so the drawer stops using it while the new one loads.
        lock (LevelLock) { _loading = id; _level = null; }
        // Reading the level off the disc is slow, so it runs on a task,
        // and the drawer treats the level as not there while it reads.
        Task.Run(() =>
        {
            var parsed = LoadLevel(id);
            // If another level was asked for while this one was reading, the result is thrown
            // away. The lock keeps a newer request from landing between the check and the install.
            lock (LevelLock)
            {
                if (_loading != id) return;
                _level = parsed;
                _levelId = id;
                _loading = -1;
            }
        });
    }
}
