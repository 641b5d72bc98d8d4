using System;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Runtime;

/// <summary>
///     The camera the renderer projects through.
///     This drives the GTE directly: the same rotation matrix and translation that
///     game code loads into the console with PSYQ's SetRotMatrix and SetTransMatrix,
///     which is what the games' own shaders project through.
/// </summary>
public static class InterpCamera
{
    /// <summary>Set the camera, for example from <see cref="Interpolator.CameraText">the per-frame C the host supplied</see>.</summary>
    public static void Set(ReadOnlySpan<short> rotation, ReadOnlySpan<int> translation)
    {
        Gte.SetCamera(rotation, translation);
    }

    /// <summary>
    ///     Set the camera from the guest's own copy, the MATRIX an instrumented
    ///     game passed to PSYQ's SetRotMatrix and SetTransMatrix.
    /// </summary>
    public static void Set(IMemory m, uint matrix)
    {
        // Fixed sizes on the stack, so setting the camera every frame allocates nothing.
        Span<short> rotation = stackalloc short[9];
        Span<int> translation = stackalloc int[3];
        Read(m, matrix, rotation, translation);
        Gte.SetCamera(rotation, translation);
    }

    public static void Clear()
    {
        Gte.ClearCamera();
    }

    /// <summary>Push the camera for the geometry about to be drawn, which is how PSYQ's own code does it.</summary>
    public static void Push(ReadOnlySpan<short> rotation, ReadOnlySpan<int> translation)
    {
        Gte.PushCamera(rotation, translation);
    }

    /// <summary>Push the camera from the guest's own copy.</summary>
    public static void Push(IMemory m, uint matrix)
    {
        Span<short> rotation = stackalloc short[9];
        Span<int> translation = stackalloc int[3];
        Read(m, matrix, rotation, translation);
        Gte.PushCamera(rotation, translation);
    }

    /// <summary>
    /// Undoes one Push. Set and Clear do not go through the stack.
    /// </summary>
    public static void Pop()
    {
        Gte.PopCamera();
    }

    /// <summary>
    /// A MATRIX is nine 16-bit rotation entries in 18 bytes, then two bytes of padding, so the
    /// three 32-bit translation entries start at offset 20 and end at 32.
    /// </summary>
    private static void Read(IMemory m, uint matrix, Span<short> rotation, Span<int> translation)
    {
        for (int index = 0; index < 9; index++)
            rotation[index] = (short)m.ReadU16(matrix + (uint)(index * sizeof(ushort)));

        for (int index = 0; index < 3; index++)
            translation[index] = (int)m.ReadU32(matrix + 20 + (uint)(index * 4));
    }
}
