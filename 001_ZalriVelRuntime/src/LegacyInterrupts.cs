using ZalriVel.Runtime.Bios;
using ZalriVel.Runtime.Context;
using ZalriVel.Runtime.Dispatch;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Runtime;

/// <summary>
/// Delivers interrupts to a game that installed its own handlers in the
/// BIOS's interrupt table: handler n in that table is called for irq n.
/// </summary>
public static class LegacyInterrupts
{
    private static readonly bool[] _pending = new bool[16];
    private static bool _inHandler;

    /// <summary>
    /// Runs the game's handler for <paramref name="irq"/>. A request that
    /// comes while a handler is already running waits until that handler
    /// returns, and every request that waited is run after it.
    /// </summary>
    public static void Deliver(int irq, CpuContext cpu, IMemory mem)
    {
        // Channels outside 0..15 are dropped. The unsigned cast also turns negative irqs away.
        if ((uint)irq >= _pending.Length) return;
        if (_inHandler)
        {
            // This is a flag, not a count: the same irq raised twice during one handler runs only
            // once afterwards.
            _pending[irq] = true;
            return;
        }
        _inHandler = true;
        try
        {
            Dispatch(irq, cpu, mem);
            bool more = true;
            while (more)
            {
                more = false;
                // Each pass runs the waiting irqs in ascending order. The loop repeats until a
                // pass finds none, since handlers can raise more.
                for (int i = 0; i < _pending.Length; i++)
                    if (_pending[i]) { _pending[i] = false; Dispatch(i, cpu, mem); more = true; }
            }
        }
        finally { _inHandler = false; }
    }

    /// <summary>Calls the handler the game put in the table for
    /// <paramref name="irq"/>, with the table's in-handler flag raised, and
    /// puts the registers back afterwards.</summary>
    private static void Dispatch(int irq, CpuContext cpu, IMemory mem)
    {
        uint table = BiosB.IntrEnvInInterruptAddr;
        if (table == 0) return;
        // The table starts with the 16-bit in-handler flag, then one 32-bit handler per irq. For
        // example, irq 2 reads table+10.
        uint handler = mem.ReadU32(table + 2 + (uint)(irq * 4));
        if (handler == 0) return;
        var saved = cpu.Snapshot();
        mem.WriteU16(table, 1);
        Dispatcher.Call(cpu, mem, handler);
        mem.WriteU16(table, 0);
        cpu.Restore(saved);
    }
}
