using System.Numerics;
namespace ZalriVel.Runtime.Hle;
/// <summary>
/// Scripts' shared parameter store. A script computes an animated value in its own terms, once
/// per frame, and the shader reads the result by name.
///
/// The values are shader *uniforms*, keyed by their GLSL name. A value is stored only when it
/// changes.
///
///   ShaderData.Set("WaterLevel", surfaceHeight);
///
/// Writes are serialised by a lock, and every change bumps Version so a frame knows to upload.
/// </summary>
public static class ShaderData
{
    /// <summary>
    /// One lock guards all three dictionaries and both counters, so a Snapshot never sees a
    /// half-applied write.
    /// </summary>
    static readonly Lock Gate = new();
    /// <summary>
    /// Names are compared ordinally, so they are case-sensitive. Set never removes the other kinds,
    /// so one name can sit in Values, Matrices and Textures at once.
    /// </summary>
    static readonly Dictionary<string, Vector4> Values = new(StringComparer.Ordinal);
    static readonly Dictionary<string, Matrix4x4> Matrices = new(StringComparer.Ordinal);
    static readonly Dictionary<string, Texture> Textures = new(StringComparer.Ordinal);
    static int _version;
    static int _textureVersion;

    /// <summary>An RGBA image bound to a named shader sampler.</summary>
    /// <param name="Version">Distinguishes an updated texture from the one the GL side already holds.</param>
    internal readonly record struct Texture(int Width, int Height, float[] Rgba, int Version);

    /// <summary>Raised once per frame before the frame's steps run. A failing subscriber does not
    /// stop the others.</summary>
    public static event Action? BeforeFrame;

    /// <summary>Monotonic revision of the whole set, read with volatile semantics.</summary>
    public static int Version => Volatile.Read(in _version);

    /// <summary>Sets a scalar or vector uniform.</summary>
    public static void Set(string name, float x, float y = 0, float z = 0, float w = 0)
        => Set(name, new Vector4(x, y, z, w));

    /// <summary>Sets a vector2 uniform.</summary>
    public static void Set(string name, Vector2 value) => Set(name, new Vector4(value, 0f, 0f));

    /// <summary>Sets a vector3 uniform.</summary>
    public static void Set(string name, Vector3 value) => Set(name, new Vector4(value, 0f));

    /// <summary>Sets a vector4 uniform.</summary>
    public static void Set(string name, Vector4 value)
    {
        using var _ = Gate.EnterScope();
        // An equal value returns before Version moves, so a script that sets the same value every
        // frame causes no upload. The comparison is exact per component, and a NaN component never
        // compares equal, so such a value bumps Version on every call.
        if (Values.TryGetValue(name, out var existing) && existing == value) return;
        Values[name] = value;
        _version++;
    }

    /// <summary>Sets a mat4 uniform.</summary>
    public static void Set(string name, Matrix4x4 value)
    {
        using var _ = Gate.EnterScope();
        if (Matrices.TryGetValue(name, out var existing) && existing == value) return;
        Matrices[name] = value;
        _version++;
    }

    /// <summary>
    /// Publishes an RGBA image that the named sampler reads. Each call stores a copy with a new
    /// texture version.
    /// </summary>
    /// <param name="rgba">Row-major RGBA, four floats per texel.</param>
    public static void SetTexture(string name, int width, int height, ReadOnlySpan<float> rgba)
    {
        // The size check runs before the lock is taken. Floats beyond width * height * 4 are
        // ignored.
        if (width <= 0 || height <= 0 || rgba.Length < width * height * 4)
            throw new ArgumentException("rgba needs width * height * 4 floats", nameof(rgba));
        using var _ = Gate.EnterScope();
        // The texels are copied, so the caller may reuse its buffer. The texture version rises on
        // every call, even when the pixels are identical.
        Textures[name] = new Texture(width, height, rgba[..(width * height * 4)].ToArray(),
            ++_textureVersion);
        // Version also moves so the frame sees a change; the texture version then tells which
        // sampler needs its image re-sent.
        _version++;
    }

    /// <summary>Removes a parameter of any kind under the given name.</summary>
    public static void Remove(string name)
    {
        using var _ = Gate.EnterScope();
        // The non-short-circuit | removes the name from all three kinds. With ||, removal would
        // stop at the first kind that held it. Version moves only if something was removed.
        if (Values.Remove(name) | Matrices.Remove(name) | Textures.Remove(name)) _version++;
    }

    /// <summary>Clears every parameter.</summary>
    public static void Clear()
    {
        using var _ = Gate.EnterScope();
        Values.Clear();
        Matrices.Clear();
        Textures.Clear();
        // Version moves even when the store was already empty.
        _version++;
    }

    internal static void RaiseBeforeFrame()
    {
        // The delegate is copied once, so a concurrent unsubscribe between the null check and the
        // loop cannot null it out.
        var handler = BeforeFrame;
        if (handler is null) return;
        // Each subscriber is invoked on its own. Invoking the multicast delegate directly would
        // stop at the first exception.
        foreach (Action step in handler.GetInvocationList())
        {
            try { step(); }
            catch (Exception ex) { Console.Error.WriteLine("[gpu-pfx] shader data hook failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Fills dictionaries the caller owns and reuses. They are cleared first so removed names
    /// disappear. The Texture structs are copied, but their Rgba arrays are shared with the store.
    /// </summary>
    internal static void Snapshot(Dictionary<string, Vector4> values,
        Dictionary<string, Matrix4x4> matrices, Dictionary<string, Texture> textures)
    {
        using var _ = Gate.EnterScope();
        values.Clear();
        matrices.Clear();
        textures.Clear();
        foreach (var (name, value) in Values) values[name] = value;
        foreach (var (name, value) in Matrices) matrices[name] = value;
        foreach (var (name, value) in Textures) textures[name] = value;
    }
}
/// <summary>
/// Surface materials tagged on texture regions. A region is keyed by its texture page and palette
/// and covers a UV rectangle. Writers rebuild an immutable snapshot, so lookups need no lock.
/// </summary>
public static class ShaderMaterials
{
    public const byte None = 0;
    public const byte Water = 1;
    public const byte Lava = 2;
    public const byte Mud = 3;
    public const byte Metal = 4;
    public const byte Emissive = 5;
    public const byte Glass = 6;
    public const byte Ice = 7;
    public const byte Snow = 8;
    public const byte Sand = 9;
    public const byte Stone = 10;
    public const byte Wood = 11;
    public const byte Foliage = 12;
    public const byte Cloth = 13;
    public const byte Skin = 14;
    public const byte Wet = 15;
    public const byte Translucent = 255;
    const int PageMask = 0x19F;
    static readonly Lock Gate = new();
    /// <summary>
    /// Writers edit these lists under Gate. Readers only ever see the arrays built by Publish.
    /// </summary>
    static readonly Dictionary<uint, List<Region>> Tags = new();
    static volatile Dictionary<uint, Region[]> _current = new();

    /// <summary>True while at least one page carries a tagged region.</summary>
    public static bool Any { get; private set; }

    /// <summary>True for materials that are treated as a surface.</summary>
    public static bool IsSurface(byte material) => material == Water;

    /// <summary>Tags one UV rectangle of a texture page and palette with a material.</summary>
    public static void Tag(int tpage, int clut, int u0, int v0, int u1, int v1, byte material)
    {
        using var _ = Gate.EnterScope();
        uint key = Key(tpage, clut);
        if (!Tags.TryGetValue(key, out var regions)) Tags[key] = regions = new List<Region>();
        // Corners are normalised, so reversed UVs tag the same rectangle. An identical region
        // returns before Publish, so it causes no rebuild.
        var region = new Region(Math.Min(u0, u1), Math.Min(v0, v1), Math.Max(u0, u1), Math.Max(v0, v1), material);
        if (regions.Contains(region)) return;
        regions.Add(region);
        Publish();
    }

    /// <summary>Removes every tag.</summary>
    public static void Clear()
    {
        using var _ = Gate.EnterScope();
        if (Tags.Count == 0) return;
        Tags.Clear();
        Publish();
    }

    /// <summary>Replaces the whole tag set at once.</summary>
    public static void Replace(IEnumerable<(int Tpage, int Clut, int U0, int V0, int U1, int V1, byte Material)> tags)
    {
        using var _ = Gate.EnterScope();
        // Unlike Tag, regions are not deduplicated here. An empty sequence leaves no tags, and a
        // snapshot is still published.
        Tags.Clear();
        foreach (var tag in tags)
        {
            uint key = Key(tag.Tpage, tag.Clut);
            if (!Tags.TryGetValue(key, out var regions)) Tags[key] = regions = new List<Region>();
            regions.Add(new Region(Math.Min(tag.U0, tag.U1), Math.Min(tag.V0, tag.V1),
                Math.Max(tag.U0, tag.U1), Math.Max(tag.V0, tag.V1), tag.Material));
        }
        Publish();
    }

    internal static byte Lookup(int tpage, int clut, float u, float v)
    {
        if (!_current.TryGetValue(Key(tpage, clut), out var regions)) return None;
        foreach (var region in regions)
        {
            // Bounds are inclusive on both ends. Regions are tested in insertion order, so where
            // rectangles overlap the earliest tag wins.
            if (u >= region.U0 && u <= region.U1 && v >= region.V0 && v <= region.V1) return region.Material;
        }
        return None;
    }

    /// <summary>
    /// The low half of the key is the masked tpage and the high half is the clut's low 16 bits.
    /// Tpages that differ only in masked-out bits share one key.
    /// </summary>
    static uint Key(int tpage, int clut) => (uint)((tpage & PageMask) | ((clut & 0xFFFF) << 16));

    /// <summary>
    /// Must run under Gate. It builds fresh arrays and swaps the volatile reference, so a Lookup
    /// already holding the old dictionary keeps a consistent view.
    /// </summary>
    static void Publish()
    {
        var snapshot = new Dictionary<uint, Region[]>(Tags.Count);
        foreach (var (key, regions) in Tags) snapshot[key] = regions.ToArray();
        _current = snapshot;
        Any = snapshot.Count > 0;
    }

    readonly record struct Region(int U0, int V0, int U1, int V1, byte Material);
}
/// <summary>
/// Scene lighting terms, published as shader parameters. The direction is normalised, and a zero
/// direction stays zero.
/// </summary>
public static class ShaderScene
{
    /// <summary>The key directional light: the way it points and its colour.</summary>
    public static void SetSun(Vector3 towardLight, Vector3 color)
    {
        // Directions carry w = 1. The colour goes through the Vector3 overload and so carries w =
        // 0.
        ShaderData.Set("SceneSunDirection", new Vector4(Normalize(towardLight), 1f));
        ShaderData.Set("SceneSunColor", color);
    }

    /// <summary>The second directional light.</summary>
    public static void SetFill(Vector3 towardLight, Vector3 color)
    {
        ShaderData.Set("SceneFillDirection", new Vector4(Normalize(towardLight), 1f));
        ShaderData.Set("SceneFillColor", color);
    }

    /// <summary>Light that reaches every surface from no particular direction.</summary>
    public static void SetAmbient(Vector3 color)
    {
        ShaderData.Set("SceneAmbient", new Vector4(color, 1f));
    }

    /// <summary>Distance fog: its colour and the near and far range.</summary>
    public static void SetFog(Vector3 color, float near, float far)
    {
        ShaderData.Set("SceneFogColor", new Vector4(color, 1f));
        // Stored as (near, far, 0, 0).
        ShaderData.Set("SceneFogRange", near, far);
    }

    /// <summary>How far the scene is indoors, clamped to 0..1.</summary>
    public static void SetIndoor(float amount)
        => ShaderData.Set("SceneIndoor", Math.Clamp(amount, 0f, 1f), 1f);

    /// <summary>The level's view distance, in world units.</summary>
    public static void SetViewDistance(float distance)
        => ShaderData.Set("SceneViewDistance", distance, 1f);

    /// <summary>The height of the level's water surface, in world units.</summary>
    public static void SetWaterLevel(float worldHeight)
        => ShaderData.Set("SceneWaterLevel", worldHeight, 1f);

    /// <summary>Removes every scene term so a later scene that declares none is not lit by this one.</summary>
    public static void Clear()
    {
        // Each Remove takes the lock and bumps Version separately, so a snapshot taken mid-loop
        // can see part of the scene cleared. A name added to the setters but not to Names survives
        // Clear.
        foreach (var name in Names) ShaderData.Remove(name);
    }

    static Vector3 Normalize(Vector3 v)
    {
        var length = v.Length();
        // The threshold turns a near-zero vector into zero instead of dividing by almost nothing.
        // For example, (3, 0, 4) has length 5 and becomes (0.6, 0, 0.8).
        return length > 1e-6f ? v / length : Vector3.Zero;
    }

    static readonly string[] Names =
    {
        "SceneSunDirection", "SceneSunColor", "SceneFillDirection", "SceneFillColor",
        "SceneAmbient", "SceneFogColor", "SceneFogRange", "SceneIndoor",
        "SceneViewDistance", "SceneWaterLevel"
    };
}

/// <summary>One point light: position, colour and radius.</summary>
public readonly record struct SceneLight(Vector3 Position, Vector3 Color, float Radius);
