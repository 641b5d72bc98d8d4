namespace ZalriVel.Runtime.Memory;

/// <summary>The game's view of the console's address space, by guest address.</summary>
public interface IMemory
{
    byte ReadU8(uint addr);
    ushort ReadU16(uint addr);
    uint ReadU32(uint addr);
    void WriteU8(uint addr, byte value);
    void WriteU16(uint addr, ushort value);
    void WriteU32(uint addr, uint value);
}
