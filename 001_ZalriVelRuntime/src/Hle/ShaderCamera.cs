/*
 * Captures a camera rotation and translation, using the backend's shown camera first and the GTE
 * registers as a fallback, then precomputes the inverse rotation. Call Capture before reading
 * Rotation, Inverse or Translation. Available says whether all three can be used. CopyFrom copies
 * another instance's arrays and flag into this one.
 */
namespace ZalriVel.Runtime.Hle;

// Shared GTE camera and its inverse, for world-aligned shader passes.
internal sealed class ShaderCamera
{
    /// <summary>
    /// GTE rotation entries are fixed point with 4096 as 1.0, so a raw 2048 becomes 0.5f.
    /// </summary>
    const float Unit = 4096f;
    public bool Available;
    readonly short[] _gteRotation = new short[9];
    readonly int[] _gteTranslation = new int[3];
    public readonly float[] Rotation = new float[9];
    public readonly float[] Inverse = new float[9];
    public readonly float[] Translation = new float[3];

    public void Capture()
    {
        var backend = ZalriVel.Runtime.Interp.Interp.Backend;
        Available = backend is not null
            && backend.TryShownCamera(Rotation, Translation);
        // This path runs only when there is no backend or the backend declines. Rotation is
        // rescaled from fixed point and translation is copied unscaled.
        if (!Available && Gte.TryGetCamera(_gteRotation, _gteTranslation))
        {
            for (int i = 0; i < Rotation.Length; ++i)
            {
                Rotation[i] = _gteRotation[i] / Unit;
            }
            for (int i = 0; i < Translation.Length; ++i)
            {
                Translation[i] = _gteTranslation[i];
            }
            Available = true;
        }
        if (!Available)
        {
            return;
        }

        // A singular rotation also clears Available. In that case Inverse keeps whatever it held
        // before, so read it only when Available is true.
        Available = Invert();
    }

    public void CopyFrom(ShaderCamera other)
    {
        other.Rotation.AsSpan().CopyTo(Rotation);
        other.Inverse.AsSpan().CopyTo(Inverse);
        other.Translation.AsSpan().CopyTo(Translation);
        Available = other.Available;
    }

    /// <summary>
    /// Computes the inverse as adjugate over determinant. The first-row cofactors c0..c2 give both
    /// the determinant and the inverse's first column. Returns false when |det| &lt; 1e-8.
    /// </summary>
    bool Invert()
    {
        var r = Rotation;
        float c0 = r[4] * r[8] - r[5] * r[7];
        float c1 = r[5] * r[6] - r[3] * r[8];
        float c2 = r[3] * r[7] - r[4] * r[6];
        float det = r[0] * c0 + r[1] * c1 + r[2] * c2;
        if (MathF.Abs(det) < 0.00000001f) return false;
        float scale = 1 / det;
        Inverse[0] = c0 * scale;
        Inverse[1] = (r[2] * r[7] - r[1] * r[8]) * scale;
        Inverse[2] = (r[1] * r[5] - r[2] * r[4]) * scale;
        Inverse[3] = c1 * scale;
        Inverse[4] = (r[0] * r[8] - r[2] * r[6]) * scale;
        Inverse[5] = (r[2] * r[3] - r[0] * r[5]) * scale;
        Inverse[6] = c2 * scale;
        Inverse[7] = (r[1] * r[6] - r[0] * r[7]) * scale;
        Inverse[8] = (r[0] * r[4] - r[1] * r[3]) * scale;
        return true;
    }
}
