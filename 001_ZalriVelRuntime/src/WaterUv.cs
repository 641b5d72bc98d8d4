/*
 * Recovers world x and z for water-polygon vertices so texture coordinates follow world position
 * instead of the polygon's own UVs. SetCamera must run first: World uses the inverted rotation and
 * position it stores, and Matches stays false until then. Orientation chooses one of four texture
 * rotations per triangle, sharing the strongest choice per world cell through a locked cache, and
 * Map turns world coordinates into texels.
 */
namespace ZalriVel.Runtime;

/// <summary>
/// Rebuilds world-space texture coordinates for polygons whose CLUT and
/// texture page select the water texture, using the inverse of the camera
/// rotation matrix and the camera position recorded each frame.
/// </summary>
public static class WaterUv
{
    public static bool Enabled;
    public static int Clut = -1;
    public static int TexPage = -1;
    public static int Size = 32;
    public static float Period = 2048f;
    public static int U0;
    public static int V0;
    public static int Flow;
    /// <summary>
    /// Rows 0 and 2 of the inverse rotation, suffixed by their column-major index; only world x and
    /// z are needed.
    /// </summary>
    private static float _r0, _r2, _r3, _r5, _r6, _r8, _cx, _cz;
    private static bool _camera;
    public static float CamX => _cx;
    public static float CamZ => _cz;

    public static void SetCamera(ReadOnlySpan<short> r, float camX, float camZ)
    {
        double det = (double)r[0] * (r[4] * r[8] - r[5] * r[7]) - (double)r[1] * (r[3] * r[8] - r[5] * r[6])
            + (double)r[2] * (r[3] * r[7] - r[4] * r[6]);
        // A near-singular matrix is ignored, keeping the previous camera.
        if (Math.Abs(det) < 1.0) return;
        // The 4096 factor yields the inverse of r/4096, so entries with 4096 as one give an
        // unscaled rotation.
        double inv = 4096.0 / det;
        _r0 = (float)((r[4] * r[8] - r[5] * r[7]) * inv);
        _r3 = (float)((r[2] * r[7] - r[1] * r[8]) * inv);
        _r6 = (float)((r[1] * r[5] - r[2] * r[4]) * inv);
        _r2 = (float)((r[3] * r[7] - r[4] * r[6]) * inv);
        _r5 = (float)((r[1] * r[6] - r[0] * r[7]) * inv);
        _r8 = (float)((r[0] * r[4] - r[1] * r[3]) * inv);
        _cx = camX;
        _cz = camZ;
        _camera = true;
    }

    /// <summary>
    /// Only texture-page bits 0x019F are compared.
    /// </summary>
    public static bool IsWater(int clut, int tpage) =>
        clut == Clut && (tpage & 0x019F) == (TexPage & 0x019F);
    public static bool Matches(int clut, int tpage) => Enabled && _camera
        && clut == Clut && (tpage & 0x019F) == (TexPage & 0x019F);

    public static bool Record;
    public static readonly long[] Orient = new long[4];
    public static int DebugN;
    public static readonly HashSet<(int X, int Z)> Corners = new();

    public static void World(float vx, float vy, float vz, out float wx, out float wz)
    {
        wx = _r0 * vx + _r3 * vy + _r6 * vz + _cx;
        wz = _r2 * vx + _r5 * vy + _r8 * vz + _cz;
        if (!Record) return;
        // Corners are kept at quarter resolution, capped at 4096; the lock guards concurrent
        // callers.
        lock (Corners)
            if (Corners.Count < 4096)
                Corners.Add((
                    (int)MathF.Round(wx / 4.0f),
                    (int)MathF.Round(wz / 4.0f)));
    }

    public static void Window(out int maskX, out int maskY, out int offX, out int offY)
    {
        // For a power-of-two Size, these are the bits above the tile in 8-texel units: 32 gives
        // 0xE0 >> 3 = 28.
        int block = ~(Size - 1) & 0xFF;
        maskX = maskY = block >> 3;
        offX = (U0 >> 3) & 31;
        offY = (V0 >> 3) & 31;
    }

    public static int Orientation(
        ReadOnlySpan<float> wx, ReadOnlySpan<float> wz, ReadOnlySpan<int> v)
    {
        // Flow 1 and 2 force an orientation and skip the cache.
        if (Flow == 1) return 0;
        if (Flow == 2) return 2;
        float ax = wx[1] - wx[0], az = wz[1] - wz[0];
        float bx = wx[2] - wx[0], bz = wz[2] - wz[0];
        float du = v[1] - v[0], dv = v[2] - v[0];
        // (u, w) is the gradient of v over world x and z, so u*ax + w*az equals du.
        float det = ax * bz - az * bx;
        int orient = 0;
        float confidence = 0f;
        if (MathF.Abs(det) >= 1.0f)
        {
            float u = (du * bz - dv * az) / det;
            float w = (ax * dv - bx * du) / det;
            float au = MathF.Abs(u), aw = MathF.Abs(w);
            // The larger component picks the axis, and its sign the direction.
            orient = aw >= au ? (w >= 0 ? 0 : 1) : (u >= 0 ? 2 : 3);
            // Axis dominance times triangle size, saturating once det reaches 5% of Period
            // squared.
            confidence = MathF.Abs(aw - au) / MathF.Max(aw + au, 1e-6f)
                * MathF.Min(1.0f, MathF.Abs(det) / (Period * Period * 0.05f));
        }
        // Identify the tile by its world cell and reuse the strongest
        // decision of recent frames.
        float cx = (wx[0] + wx[1] + wx[2]) / 3.0f;
        float cz = (wz[0] + wz[1] + wz[2]) / 3.0f;
        var key = ((int)MathF.Floor(cx / Period), (int)MathF.Floor(cz / Period));
        lock (_tiles)
        {
            // A cached entry under 600 frames old wins unless the new confidence is higher, and it
            // is restamped; zero-confidence degenerate triangles always defer to it.
            if (_tiles.TryGetValue(key, out var old)
                && Frame - old.Frame < 600 && old.Confidence >= confidence)
            {
                _tiles[key] = (old.Orient, old.Confidence, Frame);
                return old.Orient;
            }
            _tiles[key] = (orient, confidence, Frame);
            if (_tiles.Count > 4096) _tiles.Clear();
        }
        return orient;
    }

    public static void Map(
        float wx, float wz, int orient, out float u, out float v)
    {
        // One Period spans Size texels: 32 and 2048 turn wx 4096 into u 64; orientations 1 to 3
        // rotate this by quarter or half turns.
        float inv = Size / Period;
        switch (orient)
        {
            case 1: u = -wx * inv; v = -wz * inv; break;
            case 2: u = -wz * inv; v = wx * inv; break;
            case 3: u = wz * inv; v = -wx * inv; break;
            default: u = wx * inv; v = wz * inv; break;
        }
    }

    private static readonly Dictionary<(int X, int Z), (int Orient, float Confidence, int Frame)> _tiles = new();
    public static bool Defer = true;
    public static long Mapped;
    public static long NoView;
    public static long Deferred;
    public static int Frame;
}
