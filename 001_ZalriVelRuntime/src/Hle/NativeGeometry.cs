using System.Collections.Generic;
using System.Numerics;

namespace ZalriVel.Runtime.Hle;

/// <summary>
/// One vertex as the recompiled matrix stack computed it: its camera-space position, its
/// screen projection and the transform it was accumulated in.
/// </summary>
public readonly record struct NativeVertex(Vector3 Camera, Vector2 Screen, int Transform)
{
    /// <summary>Whether the vertex is drawn without regard to depth.</summary>
    public bool IgnoreDepth { get; init; }
}

/// <summary>
/// Geometry the native backend keeps for the vertices the recompiled code projected, keyed by
/// the guest address the vertex word was stored at.
/// </summary>
public static class NativeGeometry
{
    /// <summary>
    /// Captures are keyed by the masked address, so two stores to mirrors of one location overwrite
    /// each other and only the later one survives.
    /// </summary>
    private static readonly Dictionary<uint, Entry> Vertices = new();

    /// <summary>When on, the scene is drawn against the card's own z-buffer.</summary>
    public static bool DepthBuffer { get; set; }

    static bool _enabled;

    /// <summary>
    /// Whether vertices are captured and handed out. Turning it off drops every stored capture.
    /// </summary>
    public static bool Enabled
    {
        get => _enabled;
        // Clearing on disable means re-enabling never hands out a capture taken before the switch
        // was turned off.
        set { _enabled = value; if (!value) Vertices.Clear(); }
    }

    /// <summary>
    /// Record one vertex: the word stored at the guest address, and the geometry computed for it.
    /// <para>
    /// The address is reduced to its low 29 bits, so every mirror of the same location shares
    /// one capture.
    /// </para>
    /// </summary>
    public static void Store(uint address, uint word, in NativeVertex vertex)
    {
        if (!Enabled) return;
        // Masking with 0x1FFFFFFF drops the top three bits, so 0x80012340 and 0xA0012340 both
        // become key 0x00012340.
        Vertices[address & 0x1FFFFFFF] = new Entry(word, vertex);
    }

    /// <summary>Record the projection for a vertex, as its camera space and projection.</summary>
    public static void Store(uint address, uint word, Vector3 camera, Vector2 screen, int transform)
        => Store(address, word, new NativeVertex(camera, screen, transform));

    /// <summary>
    /// The geometry captured for the vertex at <paramref name="address"/>, when the word stored
    /// there is the one the capture was taken against. A mismatch leaves the capture in place.
    /// </summary>
    public static bool TryTake(uint address, uint word, out NativeVertex vertex)
    {
        vertex = default;
        uint key = address & 0x1FFFFFFF;
        // The word check ties a capture to the exact value stored there; if the guest has since
        // written a different word, the capture is left for a later matching take.
        if (!Enabled || !Vertices.TryGetValue(key, out var entry) || entry.Word != word)
            return false;

        // Removal happens before the validity check, so a capture is consumed at most once even
        // when it is rejected.
        Vertices.Remove(key);
        vertex = entry.Vertex;

        // A capture that does not project to a finite position in front of the camera is
        // removed but not taken.
        return float.IsFinite(vertex.Camera.X) && float.IsFinite(vertex.Camera.Y)
            && float.IsFinite(vertex.Camera.Z) && vertex.Camera.Z > 0
            && float.IsFinite(vertex.Screen.X) && float.IsFinite(vertex.Screen.Y);
    }

    private readonly record struct Entry(uint Word, NativeVertex Vertex);
}
