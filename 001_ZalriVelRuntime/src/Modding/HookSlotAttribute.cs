/*
 * Marks methods with one integer index, fixed at construction and read-only afterward.
 */
using System;

namespace ZalriVel.Runtime.Modding;

[AttributeUsage(AttributeTargets.Method)]
public sealed class HookSlotAttribute : Attribute
{
    public int Index { get; }

    public HookSlotAttribute(int index)
    {
        Index = index;
    }
}
