/*
 * Pairs triangles between a previous and a current frame graph. It groups consecutive triangles
 * that share a nonzero primitive id, then decides for each current triangle how to blend it toward
 * its predecessor. Build must run for a graph pair before TryBlend. It caches a source index, a
 * mode and a spatial offset for each triangle, and does nothing when the same graphs and triangle
 * counts come in again. Each id's motion is carried across builds when the new previous graph is
 * the last current one, so a group is checked against its own history rather than the median flow.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Numerics;
using ZalriVel.Runtime.Hle;

namespace ZalriVel.Runtime.Interp;

// Matches runtime GPU primitive identities between frames and measures their
// complete screen-space motion.  The stable identity comes from the
// primitive record lineage; the centre is used only to distinguish
// remaining records in the same list when code trails differ.
internal sealed partial class PrimTracker
{
    /// <summary>
    /// Pixel tolerance for a first sighting, and the largest allowed size ratio between frames.
    /// </summary>
    const float FirstStep = 8, FirstSizeStep = 2;
    /// <summary>
    /// Tighter tolerance for ids whose motion is already known.
    /// </summary>
    const float Settle = 2, SizeSettle = 0.5f;
    const float SizeTolerance = 2;
    /// <summary>
    /// First and Count locate a run in Tris. Center and Half come from the run's screen bounding
    /// box, with Half being half its larger side.
    /// </summary>
    readonly record struct Entry(
        int First, int Count, Vector2 Center, float Half, uint Material);
    readonly Dictionary<uint, Entry>    _previous = [], _currentEntries = [];
    /// <summary>
    /// _motion holds each id's last centre motion, valid for _motionGraph. _nextMotion is filled
    /// during Build and swapped in at the end, so both dictionaries are reused.
    /// </summary>
    Dictionary<uint, Vector2>           _motion = [], _nextMotion = [];
    FrameGraph? _current, _previousGraph, _motionGraph;
    /// <summary>
    /// -1 never equals a real count, so after Clear the next Build always runs.
    /// </summary>
    int _currentTris = -1, _previousTris = -1;
    /// <summary>
    /// These arrays are indexed by current triangle and only grow, so their length can exceed
    /// _currentTris.
    /// </summary>
    int[]                       _sources  = [];
    Vector3[]                   _offsets  = [];
    Mode[]                      _modes    = [];
    readonly List<float>        _flowX    = [], _flowY = [];

    public enum Mode : byte { None, Screen, Space }
    public int Tracked { get; private set; }
    public int Identified { get; private set; }
    public int Paired { get; private set; }
    public int Rejected { get; private set; }
    public int Spatial { get; private set; }

    public void Build(FrameGraph current, FrameGraph previous)
    {
        if (ReferenceEquals(current, _current)
            && ReferenceEquals(previous, _previousGraph)
            && current.Tris.Count == _currentTris
            && previous.Tris.Count == _previousTris) return;

        _current         = current;
        _previousGraph   = previous;
        _currentTris     = current.Tris.Count;
        _previousTris    = previous.Tris.Count;
        Tracked          = Identified = Paired = Rejected = Spatial = 0;
        if (_sources.Length < _currentTris)
        {
            _sources = new int[_currentTris];
            _offsets = new Vector3[_currentTris];
            _modes   = new Mode[_currentTris];
        }
        // A source of -1 marks an unpaired triangle. Only the live prefix is reset.
        Array.Fill(_sources, -1, 0, _currentTris);
        Array.Clear(_modes, 0, _currentTris);
        // History only matches when this build's previous graph is the graph that history was
        // measured on.
        if (!ReferenceEquals(_motionGraph, previous)) _motion.Clear();
        _nextMotion.Clear();
        _motionGraph = current;

        Collect(previous, _previous);
        Collect(current, _currentEntries);
        // This counts distinct ids in the current frame, not triangles.
        Identified = _currentEntries.Count;
        // With nothing to pair, history is dropped and the arrays stay unpaired.
        if (_previous.Count == 0)
        {
            _motion.Clear();
            return;
        }

        // This is the median motion of every id present in both frames, taken before the size and
        // material filters. It is the expectation for ids without history.
        var flow = Flow();
        foreach (var (id, entry) in _currentEntries)
        {
            // Equal count, material and similar size let triangles pair by their position inside
            // the run.
            if (!_previous.TryGetValue(id, out var old)
                || old.Count != entry.Count
                || old.Material != entry.Material
                || !SimilarSize(old.Half, entry.Half))
            {
                continue;
            }
            ++Paired;
            var observed = entry.Center - old.Center;
            var half     = MathF.Max(entry.Half, old.Half);
            bool known   = _motion.TryGetValue(id, out var prior);
            // Example: a first sighting with half 3 allows max(8, 6) = 8 px around the flow, so an
            // error of 5 passes.
            if (!Plausible(known, known ? prior : flow, observed, half))
            {
                // A rejected new id still records its motion as history. A rejected known id is
                // left out of _nextMotion and so loses its history.
                if (!known) _nextMotion[id] = observed;
                ++Rejected;
                continue;
            }
            _nextMotion[id] = observed;
            // Space mode needs every triangle in the group to get an offset.
            bool spatial = true;
            for (int i = 0; i < entry.Count; ++i)
            {
                _sources[entry.First + i] = old.First + i;
                if (!Offset(current, previous, entry.First + i, old.First + i,
                    out _offsets[entry.First + i]))
                {
                    spatial = false;
                }
            }
            var mode = spatial ? Mode.Space : Mode.Screen;
            for (int i = 0; i < entry.Count; ++i)
                _modes[entry.First + i] = mode;
            // Spatial and Tracked count groups, not triangles.
            if (spatial) ++Spatial;
            ++Tracked;
        }
        (_motion, _nextMotion) = (_nextMotion, _motion);
    }

    /// <summary>
    /// Returns None with blended equal to tri when index lies beyond the last Build, the triangle
    /// is unpaired, or previous is not the graph Build used.
    /// </summary>
    public Mode TryBlend(
        int index, in TriRecord tri, FrameGraph previous,
        float weight, out TriRecord blended)
    {
        blended = tri;
        if (index >= _currentTris || _modes[index] == Mode.None
            || !ReferenceEquals(previous, _previousGraph))
        {
            return Mode.None;
        }
        if (_modes[index] == Mode.Space)
        {
            // The triangle's Transform is stored one-based.
            int transform = tri.Transform - 1;
            var xform = _current!.Transforms[transform];
            // The offset scales by 1 - weight. Weight 1 keeps the current position, and weight
            // 0.25 applies 75% of the offset.
            var offset = _offsets[index] * (1 - weight);
            if (Shift(ref blended.A, offset, xform)
                && Shift(ref blended.B, offset, xform)
                && Shift(ref blended.C, offset, xform))
            {
                return Mode.Space;
            }
            // If any vertex fails, the partly shifted copy is discarded and the screen lerp is
            // used instead.
            blended = tri;
        }
        ref readonly var before = ref CollectionsMarshal.AsSpan(previous.Tris)[_sources[index]];
        blended.A = Blend(before.A, tri.A, weight);
        blended.B = Blend(before.B, tri.B, weight);
        blended.C = Blend(before.C, tri.C, weight);
        return Mode.Screen;
    }
    /// <summary>
    /// True only when all three vertices share one positive transform and one camera with positive
    /// Z, and all depths are positive.
    /// </summary>
    static bool HasSpace(in TriRecord tri) =>
        tri.Transform > 0 && tri.Transform == tri.TransformB
        && tri.Transform == tri.TransformC
        && tri.A.Camera.Z > 0
        && tri.A.Camera == tri.B.Camera && tri.A.Camera == tri.C.Camera
        && tri.A.Depth > 0 && tri.B.Depth > 0 && tri.C.Depth > 0;

    /// <summary>
    /// Uses the same adjugate inverse as the shader camera, on fixed-point entries scaled by 4096,
    /// with a looser 1e-6 determinant cut-off.
    /// </summary>
    static bool Invert(in TransformRecord m, Span<float> inverse)
    {
        float r0 = m.R0 / 4096f, r1 = m.R1 / 4096f, r2 = m.R2 / 4096f;
        float r3 = m.R3 / 4096f, r4 = m.R4 / 4096f, r5 = m.R5 / 4096f;
        float r6 = m.R6 / 4096f, r7 = m.R7 / 4096f, r8 = m.R8 / 4096f;
        float cofactor0 = r4 * r8 - r5 * r7;
        float cofactor1 = r5 * r6 - r3 * r8;
        float cofactor2 = r3 * r7 - r4 * r6;
        float det = r0 * cofactor0 + r1 * cofactor1 + r2 * cofactor2;
        if (MathF.Abs(det) < 1e-6f) return false;
        float scale = 1 / det;
        inverse[0] = cofactor0 * scale;
        inverse[1] = (r2 * r7 - r1 * r8) * scale;
        inverse[2] = (r1 * r5 - r2 * r4) * scale;
        inverse[3] = cofactor1 * scale;
        inverse[4] = (r0 * r8 - r2 * r6) * scale;
        inverse[5] = (r2 * r3 - r0 * r5) * scale;
        inverse[6] = cofactor2 * scale;
        inverse[7] = (r1 * r6 - r0 * r7) * scale;
        inverse[8] = (r0 * r4 - r1 * r3) * scale;
        return true;
    }

    /// <summary>
    /// Removes the translation, then applies the inverse rotation, which undoes view = R·world + T.
    /// </summary>
    static Vector3 ToWorld(
        in TransformRecord m, ReadOnlySpan<float> inverse, Vector3 view)
    {
        float x = view.X - m.TX, y = view.Y - m.TY, z = view.Z - m.TZ;
        return new(
            inverse[0] * x + inverse[1] * y + inverse[2] * z,
            inverse[3] * x + inverse[4] * y + inverse[5] * z,
            inverse[6] * x + inverse[7] * y + inverse[8] * z);
    }

    static Vector3 Rotate(in TransformRecord m, Vector3 v) => new(
        (m.R0 * v.X + m.R1 * v.Y + m.R2 * v.Z) / 4096,
        (m.R3 * v.X + m.R4 * v.Y + m.R5 * v.Z) / 4096,
        (m.R6 * v.X + m.R7 * v.Y + m.R8 * v.Z) / 4096);

    /// <summary>
    /// OFX and OFY are 16.16 fixed point.
    /// </summary>
    const float Fixed = 65536;
    /// <summary>
    /// Unprojects the screen position by depth / H, adds the offset and reprojects at the new
    /// depth. Example: H 256, depth 512, x 40 px from centre gives nx 80. With offset.Z +512 the
    /// new depth is 1024 and x lands 20 px from centre.
    /// </summary>
    static bool Shift(
        ref HleVertex vertex, Vector3 offset, in TransformRecord m)
    {
        float depth = vertex.Depth;
        if (!float.IsFinite(depth) || depth <= 0 || m.H <= 0) return false;
        float movedDepth = depth + offset.Z;
        if (!float.IsFinite(movedDepth) || movedDepth < 1) return false;
        float centerX = m.OFX / Fixed, centerY = m.OFY / Fixed;
        float nx = (vertex.X - centerX) * depth / m.H + offset.X;
        float ny = (vertex.Y - centerY) * depth / m.H + offset.Y;
        vertex.X = centerX + nx * m.H / movedDepth;
        vertex.Y = centerY + ny * m.H / movedDepth;
        // Z is replaced only for vertices that carry a GTE depth.
        if (vertex.HasGteZ) vertex.Z = movedDepth;
        vertex.Depth = movedDepth;
        vertex.Camera += offset;
        return true;
    }

    /// <summary>
    /// Nulling _motionGraph also makes the next Build discard motion history.
    /// </summary>
    public void Clear()
    {
        _current = _previousGraph = _motionGraph = null;
        _currentTris = _previousTris = -1;
    }

    static bool Plausible(
        bool known, Vector2 expected, Vector2 motion, float half)
    {
        float error = (motion - expected).Length();
        return known
            ? error <= MathF.Max(Settle, half * SizeSettle)
            : error <= MathF.Max(FirstStep, half * 2);
    }

    /// <summary>
    /// Sorting gives the median, and an even count takes the upper middle: [-1, 0, 2, 5] yields 2.
    /// </summary>
    Vector2 Flow()
    {
        _flowX.Clear();
        _flowY.Clear();
        foreach (var (id, entry) in _currentEntries)
        {
            if (!_previous.TryGetValue(id, out var old)) continue;
            var motion = entry.Center - old.Center;
            _flowX.Add(motion.X);
            _flowY.Add(motion.Y);
        }
        if (_flowX.Count == 0) return Vector2.Zero;
        _flowX.Sort();
        _flowY.Sort();
        return new(_flowX[_flowX.Count / 2], _flowY[_flowY.Count / 2]);
    }

    /// <summary>
    /// Scans runs of equal id. Id-0 triangles are skipped one at a time. TryAdd keeps only the
    /// first run of an id and ignores later runs with the same id.
    /// </summary>
    static void Collect(FrameGraph graph, Dictionary<uint, Entry> into)
    {
        into.Clear();
        var tris = CollectionsMarshal.AsSpan(graph.Tris);
        int i = 0;
        while (i < tris.Length)
        {
            uint id = Id(tris[i]);
            if (id == 0) { ++i; continue; }
            int first = i;
            var min = new Vector2(float.MaxValue);
            var max = new Vector2(float.MinValue);
            for (; i < tris.Length && Id(tris[i]) == id; ++i)
            {
                ref var tri = ref tris[i];
                Extend(tri.A, ref min, ref max);
                Extend(tri.B, ref min, ref max);
                Extend(tri.C, ref min, ref max);
            }
            var size = max - min;
            var flags = tris[first].Flags;
            // For textured runs the top bit is set, so the key can never equal the untextured 0.
            uint material = flags.Textured
                ? (uint)(flags.TPage & 0x19F | flags.Clut << 16 | 0x80000000)
                : 0;
            into.TryAdd(id, new Entry(
                first, i - first, (min + max) * 0.5f,
                MathF.Max(size.X, size.Y) * 0.5f, material));
        }
    }

    /// <summary>
    /// Example: halves 3 and 7 give 2.33 and fail. Both below 1 always pass. The smaller half is
    /// clamped to 0.5, so 0.2 against 1 gives 2 and passes.
    /// </summary>
    static bool SimilarSize(float a, float b)
    {
        if (a < 1 && b < 1) return true;
        return MathF.Max(a, b) / MathF.Max(MathF.Min(a, b), 0.5f) <= FirstSizeStep;
    }

    /// <summary>
    /// An id is nonzero only when all three vertices share it and A is not Native.
    /// </summary>
    static uint Id(in TriRecord tri)
    {
        uint id = tri.A.Prim;
        return id != 0 && tri.B.Prim == id && tri.C.Prim == id
            && !tri.A.Native
            ? id : 0;
    }

    static void Extend(in HleVertex v, ref Vector2 min, ref Vector2 max)
    {
        min = Vector2.Min(min, new(v.X, v.Y));
        max = Vector2.Max(max, new(v.X, v.Y));
    }

    /// <summary>
    /// Starts from the current vertex so its other fields are kept. Z and Depth are lerped only
    /// when both sides are valid, and otherwise keep the current values.
    /// </summary>
    static HleVertex Blend(in HleVertex before, in HleVertex after, float weight)
    {
        var value = after;
        value.X = before.X + (after.X - before.X) * weight;
        value.Y = before.Y + (after.Y - before.Y) * weight;
        if (before.HasGteZ && after.HasGteZ)
        {
            value.Z = before.Z + (after.Z - before.Z) * weight;
        }
        if (before.Depth > 0 && after.Depth > 0)
        {
            value.Depth = before.Depth
                + (after.Depth - before.Depth) * weight;
        }
        return value;
    }
}
