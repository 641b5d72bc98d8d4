using System.Numerics;
namespace ZalriVel.Runtime.Hle;
/// <summary>
/// Float-precision capture that runs next to the fixed-point GTE projections. RTPT and RTPS also
/// project through a float transform, and the results are kept in a three-entry FIFO that mirrors
/// the screen registers [12],[13],[14]. When a screen word is stored, its float vertex is recorded
/// against the address it was stored to.
/// </summary>
public static class NativeProjection
{
    const uint ScratchpadBase = 0x1F800000;
    const uint ScratchpadSize = 0x400;
    // Stores this far above the stack pointer count as the function's own local state.
    const uint StackWindow = 0x1000;
    /// <summary>
    /// Entries 0..2 line up with screen registers 12..14.
    /// </summary>
    static readonly NativeVertex[] Fifo = new NativeVertex[3];
    // The GTE transform, snapshotted before each float projection.
    static readonly short[] Rotation = new short[9];
    static readonly int[] Translation = new int[3];
    static readonly int[] View = new int[3];
    static int _serial = -1;
    static NativeVertex _first;
    static uint _firstWord;
    static bool _firstValid;

    /// <summary>Turns the float capture on or off.</summary>
    public static bool Enabled { get; set; } = true;
    /// <summary>True when both this capture and the native geometry store are enabled.</summary>
    public static bool Active => Enabled && NativeGeometry.Enabled;

    public static void Reset()
    {
        Array.Clear(Fifo);
        _serial = -1;
        _first = default;
        _firstWord = 0;
        _firstValid = false;
    }

    /// <summary>
    /// Projects three vertices. With an unshifted result the float projection fills the whole FIFO
    /// first; the fixed-point GTE always runs.
    /// </summary>
    public static void Rtpt(int shift, bool lm)
    {
        // An RTPT invalidates any pending RTPS leftover, so a later StoreFirst cannot record a
        // stale vertex.
        _firstValid = false;
        // Only shift 12 takes the float path. Other shifts leave the float FIFO as it was.
        if (Active && shift == 12)
        {
            Refresh();
            LoadInputs(3);
            Gte.RtptFloat();
            for (int i = 0; i < 3; i++) Fifo[i] = Project(i);
        }
        // Always feed the exact GTE.
        Gte.Rtpt(shift, lm);
    }

    /// <summary>
    /// Projects one vertex. The entry about to leave the FIFO is kept together with the screen word
    /// it belongs to, then the FIFO advances and the new float projection enters at the end.
    /// </summary>
    public static void Rtps(int shift, bool lm)
    {
        if (Active && shift == 12)
        {
            Refresh();
            LoadInputs(1);
            _first = Fifo[0];
            // This is read before the fixed RTPS runs, while register 12 still holds the word of
            // the entry leaving the FIFO.
            _firstWord = Gte.Read(12);
            _firstValid = true;
            Gte.RtpsFloat();
            Fifo[0] = Fifo[1];
            Fifo[1] = Fifo[2];
            Fifo[2] = Project(2);
        }
        Gte.Rtps(shift, lm);
    }

    public static void Store(int register, uint address, uint word, bool ignoreDepth = false)
    {
        if (!Active || register < 12 || register > 14) return;
        NativeVertex vertex = ignoreDepth
            ? Fifo[register - 12] with { IgnoreDepth = true }
            : Fifo[register - 12];
        NativeGeometry.Store(address, word, in vertex);
        if (IsLocal(address)) NativeGeometry.Anchor(word, in vertex);
    }

    /// <summary>Scratchpad and the stack window just above the stack pointer are local storage.</summary>
    static bool IsLocal(uint address)
    {
        uint p = address & 0x1FFFFFFF;
        // Unsigned subtraction wraps addresses below the base to large values, so one compare
        // checks both bounds. 0x9F800010 masks to 0x1F800010, which is scratchpad offset 0x10.
        if (p - ScratchpadBase < ScratchpadSize) return true;
        var cpu = Runtime.Cpu;
        // With no CPU, only scratchpad counts as local.
        return cpu != null && p - (cpu.SP & 0x1FFFFFFF) < StackWindow;
    }

    /// <summary>Records the vertex that RTPS pushed out of the FIFO, if the stored word is its screen word.</summary>
    public static void StoreFirst(uint address, uint word)
    {
        if (Active && _firstValid && word == _firstWord) NativeGeometry.Store(address, word, in _first);
    }

    static void Refresh()
    {
        int serial = Gte.TransformSerial;
        Gte.Snapshot(serial, Rotation, Translation, View);
        Span<float> rotation = stackalloc float[9];
        Span<float> translation = stackalloc float[3];
        // Rotation is divided by 4096, so 4096 becomes 1.0 and 2048 becomes 0.5. The two View
        // terms below are divided by 65536.
        for (int i = 0; i < 9; i++) rotation[i] = Rotation[i] / 4096f;
        for (int i = 0; i < 3; i++) translation[i] = Translation[i];
        Gte.SetFloatTransform(rotation, translation, View[0], View[1] / 65536f, View[2] / 65536f);
        _serial = serial;
    }

    static void LoadInputs(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Vertex i uses registers 2i and 2i+1. X is the low half of the first word and Y its
            // high half; Z is the low 16 bits of the second. All three are signed.
            uint xy = Gte.Read(i * 2), z = Gte.Read(i * 2 + 1);
            Gte.LoadVertexFloat(i, (short)xy, (short)(xy >> 16), (short)z);
        }
    }

    static NativeVertex Project(int index)
    {
        Gte.FloatVertex v = Gte.ReadFloatVertex(index);
        return new(new Vector3(v.X, v.Y, v.Z), new Vector2(v.ScreenX, v.ScreenY), _serial);
    }
}
