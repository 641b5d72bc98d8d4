/*
 * Walks a GPU packet chain and throws as soon as an address repeats. It records visited addresses
 * in a pooled bitmap with one bit per 4-byte word. Dispose returns the buffer to the pool.
 */
using System;
using System.Buffers;

namespace ZalriVel.Runtime.Memory;

/// <summary>
/// Bounded cycle detection for self-terminating GPU packet chains.
/// </summary>
internal sealed class GpuPacketChain : IDisposable
{
    private readonly uint _start;
    private readonly uint[] _seen;
    private int _packets;
    private readonly int _length;

    public GpuPacketChain(uint start)
    {
        _start = start & Runtime.RamWordMask;
        // The bitmap holds one uint for each 128 bytes of masked address space, because each of
        // its 32 bits covers one 4-byte word.
        _length = checked((int)((Runtime.RamWordMask >> 7) + 1));
        _seen = ArrayPool<uint>.Shared.Rent(_length);
        Array.Clear(_seen, 0, _length);
    }

    public void Visit(uint address)
    {
        address &= Runtime.RamWordMask;
        int bucket = (int)(address >> 7);
        // For example, address 0x84 maps to bucket 1 and bit 1<<1, and addresses inside the same
        // word share that bit.
        uint bit = 1u << (int)((address >> 2) & 31);
        if ((_seen[bucket] & bit) != 0) throw new InvalidOperationException($"cyclic GPU packet chain: start=0x{_start:X8} repeated=0x{address:X8} packets={_packets}");
        _seen[bucket] |= bit;
        _packets++;
    }

    public void Dispose() => ArrayPool<uint>.Shared.Return(_seen);
}
