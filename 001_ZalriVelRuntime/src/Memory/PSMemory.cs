using System.Buffers.Binary;
using ZalriVel.Runtime.Diagnostics;

namespace ZalriVel.Runtime.Memory;

/// <summary>
/// The console's memory: 2 MiB of RAM, the 512 KiB BIOS ROM and the 1 KiB scratchpad, each seen
/// through the KUSEG, KSEG0 and KSEG1 mirrors. Other addresses read 0 and ignore writes, as do
/// writes to the ROM.
/// </summary>
public sealed class PSMemory : IMemory
{
    const uint BiosBase = 0x1FC00000, ScratchBase = 0x1F800000, ScratchSize = 1024;

    public byte[] Ram { get; } = new byte[Runtime.RamSize];
    public byte[] Bios { get; }
    public byte[] Scratchpad { get; } = new byte[ScratchSize];

    /// <summary>Maps <paramref name="bios"/> as the ROM, so it shows what was loaded into it.</summary>
    public PSMemory(byte[] bios) => Bios = bios;

    // The three segments fold onto one physical address; KSEG2 is left as it is.
    static uint Phys(uint addr) => addr < 0xC0000000 ? addr & 0x1FFFFFFF : addr;

    public byte ReadU8(uint addr) => (byte)Read(addr, 1);
    public ushort ReadU16(uint addr) => (ushort)Read(addr, 2);
    public uint ReadU32(uint addr) => Read(addr, 4);
    public void WriteU8(uint addr, byte value) => Write(addr, 1, value);
    public void WriteU16(uint addr, ushort value) => Write(addr, 2, value);
    public void WriteU32(uint addr, uint value) => Write(addr, 4, value);

    uint Read(uint addr, int size)
    {
        uint phys = Phys(addr);
        if (StallProbe.On) StallProbe.Note(phys);
        if (phys < Runtime.RamSize)
        {
            if (MemoryWatch.WatchingReads) MemoryWatch.Read(phys, size);
            return Load(Ram, phys, size);
        }
        if (phys - BiosBase < (uint)Bios.Length) return Load(Bios, phys - BiosBase, size);
        if (phys - ScratchBase < ScratchSize) return Load(Scratchpad, phys - ScratchBase, size);
        return 0;
    }

    void Write(uint addr, int size, uint value)
    {
        uint phys = Phys(addr);
        if (phys < Runtime.RamSize)
        {
            bool xfer = XferWatch.On && (phys & ~3u) == XferWatch.Addr;
            uint old = xfer ? Load(Ram, XferWatch.Addr, 4) : 0;
            Store(Ram, phys, size, value);
            if (xfer) XferWatch.Note(old, Load(Ram, XferWatch.Addr, 4));
            if (MemoryWatch.Watching) MemoryWatch.Wrote(phys, size);
            if (RingWatch.On) RingWatch.Note(phys, size, value);
        }
        else if (phys - ScratchBase < ScratchSize) Store(Scratchpad, phys - ScratchBase, size, value);
    }

    static uint Load(byte[] a, uint o, int size) => size switch
    {
        1 => a[o],
        2 => BinaryPrimitives.ReadUInt16LittleEndian(a.AsSpan((int)o)),
        _ => BinaryPrimitives.ReadUInt32LittleEndian(a.AsSpan((int)o)),
    };

    static void Store(byte[] a, uint o, int size, uint value)
    {
        if (size == 1) a[o] = (byte)value;
        else if (size == 2) BinaryPrimitives.WriteUInt16LittleEndian(a.AsSpan((int)o), (ushort)value);
        else BinaryPrimitives.WriteUInt32LittleEndian(a.AsSpan((int)o), value);
    }
}
