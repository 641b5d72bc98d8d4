namespace ZalriVel.Runtime.Context;

/// <summary>
/// The recompiled game's CPU state, handed to each interrupt boundary. The game that fills it is
/// not part of this repository.
/// </summary>
public sealed class CpuContext
{
}
