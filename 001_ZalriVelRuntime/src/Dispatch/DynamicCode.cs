using ZalriVel.Runtime.Context;
using ZalriVel.Runtime.Hle;
using ZalriVel.Runtime.Memory;
using System;

namespace ZalriVel.Runtime.Dispatch;

/// <summary>
/// Runs PlayStation code that does not exist at build time.
/// <para>
/// Code the game writes into RAM and jumps to has no translation, so it is interpreted here:
/// each word is decoded from memory as it is reached, and calls into translated code go
/// through the dispatcher.
/// </para>
/// </summary>
public static class DynamicCode
{
    // One notice for the run rather than one line a field.
    static bool _announced;

    /// <summary>
    /// Executes the routine at <paramref name="entry"/> until it returns to the caller's
    /// return address.
    /// <para>
    /// Every register is read from the register file, where the caller left it.
    /// </para>
    /// </summary>
    public static void Run(CpuContext c, IMemory m, uint entry)
    {
        if (!_announced)
        {
            _announced = true;
            Console.WriteLine($"[DynamicCode] interpreting runtime-loaded code, first entry at 0x{entry:X8}");
        }

        // The caller's return address marks the exit, so only a jump back to this value ends the
        // run; it is read before the routine can overwrite RA.
        uint entryRa = c.RA;
        uint pc = entry;

        while (true)
        {
            // The word is read from memory each time it is reached, so code rewritten in place
            // takes effect on its next execution.
            uint word = m.ReadU32(pc);
            uint op = word >> 26, fn = word & 63u;
            int rs = (int)(word >> 21) & 31;
            int rt = (int)(word >> 16) & 31;
            int rd = (int)(word >> 11) & 31;
            // The branch offset is counted in words from the delay slot; an immediate of 0xFFFF at
            // pc 0x1000 gives 0x1004 - 4 = 0x1000.
            uint target = (pc + 4u) + ((uint)(short)word << 2);

            switch (op)
            {
                case 0 when fn == 8: // JR
                {
                    uint t = c[rs];
                    // The delay slot runs after the jump register is read, so a delay-slot write
                    // to that register does not change the destination.
                    Execute(c, m, pc + 4u);
                    if (Jump(c, m, t, ref pc, entryRa, isReturn: rs == 31)) continue;
                    return;
                }
                case 0 when fn == 9: // JALR
                {
                    uint t = c[rs];
                    Execute(c, m, pc + 4u);
                    // The link is written after the delay slot, so the slot still sees the old
                    // value of rd.
                    if (rd != 0) c[rd] = pc + 8u;
                    if (rs == 31)
                    {
                        if (Jump(c, m, t, ref pc, entryRa, isReturn: true)) continue;
                        return;
                    }
                    // The callee is called, and control comes back here past the delay slot.
                    Dispatcher.Call(c, m, t);
                    // After the call returns, execution resumes at pc + 8, skipping the delay slot
                    // that has already run.
                    pc += 8u;
                    continue;
                }
                case 1: // REGIMM: BLTZ/BGEZ/BLTZAL/BGEZAL
                {
                    // An even rt selects the less-than-zero test and an odd rt selects
                    // greater-or-equal; the condition is read before the delay slot can change rs.
                    bool ge = ((rt & 1) == 0)
                        ? (int)c[rs] < 0
                        : (int)c[rs] >= 0;
                    // Only rt values 0x10 and 0x11 link; other REGIMM codes are handled as plain
                    // branches.
                    bool link = (rt & 0x1E) == 0x10;
                    Execute(c, m, pc + 4u);
                    // RA is written even when the branch is not taken, so a not-taken link still
                    // clobbers it.
                    if (link) c.RA = pc + 8u;
                    // A taken linking branch is made as a call, and control comes back here past
                    // the delay slot.
                    if (link && ge)
                    {
                        Dispatcher.Call(c, m, target);
                        pc += 8u;
                    }
                    else if (!Branch(c, m, ge, target, ref pc, entryRa))
                    {
                        return;
                    }
                    continue;
                }
                case 2: // J
                {
                    // J keeps the top four bits of the jump's own address and replaces the
                    // remaining 28 with the 26-bit field shifted left by two.
                    uint t = (pc & 0xF0000000) | ((word & 0x03FFFFFFu) << 2);
                    Execute(c, m, pc + 4u);
                    if (Jump(c, m, t, ref pc, entryRa, isReturn: false)) continue;
                    return;
                }
                case 3: // JAL
                {
                    uint t = (pc & 0xF0000000) | ((word & 0x03FFFFFFu) << 2);
                    Execute(c, m, pc + 4u);
                    c.RA = pc + 8u;
                    Dispatcher.Call(c, m, t);
                    pc += 8u;
                    continue;
                }
                case 4:
                case 5:
                case 6:
                case 7:
                {
                    bool taken = op switch
                    {
                        4 => c[rs] == c[rt],
                        5 => c[rs] != c[rt],
                        6 => (int)c[rs] <= 0,
                        _ => (int)c[rs] > 0
                    };
                    Execute(c, m, pc + 4u);
                    if (!Branch(c, m, taken, target, ref pc, entryRa)) return;
                    continue;
                }
                case 18 when rs == 8: // BC2F/BC2T
                {
                    // rt == 1 selects the branch-on-true form; any other rt branches when the
                    // condition is false.
                    bool taken = rt == 1 ? Gte.GetCondition() : !Gte.GetCondition();
                    Execute(c, m, pc + 4u);
                    if (!Branch(c, m, taken, target, ref pc, entryRa)) return;
                    continue;
                }
            }

            // Every non-transfer word, including any opcode that falls out of the switch above, is
            // executed in place.
            Execute(c, m, pc);
            pc += 4u;
        }
    }

    // One taken or untaken PC-relative transfer. Not taken falls through past its delay slot,
    // which has already run at the call site.
    static bool Branch(CpuContext c, IMemory m, bool taken, uint target, ref uint pc, uint entryRa)
    {
        if (taken)
            return Jump(c, m, target, ref pc, entryRa, isReturn: false);
        pc += 8u;
        return true;
    }

    // One taken register transfer. The run stays here for any destination inside dynamic
    // code; a return to the caller is what gives control back.
    static bool Jump(CpuContext c, IMemory m, uint target, ref uint pc, uint entryRa, bool isReturn)
    {
        // Only a jump through RA to the original return address counts as leaving; any other jump
        // to that address keeps interpreting or calls into it.
        if (isReturn && target == entryRa) return false;
        if (Dispatcher.IsDynamic(target))
        {
            // A backward jump is a loop, and gets the interrupt poll a translated loop gets.
            if (target <= pc) Interrupts.Poll(c, m);
            pc = target;
            return true;
        }

        // A jump into translated code is made as a call; the run goes on only when the callee
        // hands back to dynamic code other than the caller's return address.
        if (isReturn) return false;
        Dispatcher.Call(c, m, target);
        // The callee's RA decides whether the run continues: going on requires a dynamic address
        // other than the caller's return address.
        if (c.RA == entryRa || !Dispatcher.IsDynamic(c.RA)) return false;
        pc = c.RA;
        return true;
    }

    // ------------------------------------------------------------------ execution

    // The semantics of one straight-line instruction, decoded from memory at pc.
    static void Execute(CpuContext c, IMemory m, uint pc)
    {
        uint w = m.ReadU32(pc);
        uint op = w >> 26;
        uint fn = w & 63u;
        int rs = (int)(w >> 21) & 31;
        int rt = (int)(w >> 16) & 31;
        int rd = (int)(w >> 11) & 31;
        int sa = (int)(w >> 6) & 31;
        uint imm = (uint)(short)w;
        uint uimm = w & 0xFFFFu;
        // The effective address is computed for every word; only loads, stores and the ADDI forms
        // use it.
        uint ea = c[rs] + imm;

        switch (op)
        {
            case 0:
                switch (fn)
                {
                    case 0: c[rd] = c[rt] << sa; return;
                    case 2: c[rd] = c[rt] >> sa; return;
                    case 3: c[rd] = (uint)((int)c[rt] >> sa); return;
                    case 4: c[rd] = c[rt] << ((int)c[rs] & 31); return;
                    case 6: c[rd] = c[rt] >> ((int)c[rs] & 31); return;
                    case 7: c[rd] = (uint)((int)c[rt] >> ((int)c[rs] & 31)); return;
                    case 12: Interrupts.Syscall(c, m); return;
                    case 13: Console.WriteLine($"[DynamicCode] break at 0x{pc:X8}"); return;
                    case 16: c[rd] = c.HI; return;
                    case 17: c.HI = c[rs]; return;
                    case 18: c[rd] = c.LO; return;
                    case 19: c.LO = c[rs]; return;
                    case 24:
                    {
                        long p = (long)(int)c[rs] * (int)c[rt];
                        c.LO = (uint)p; c.HI = (uint)(p >> 32);
                        return;
                    }
                    case 25:
                    {
                        ulong p = (ulong)c[rs] * c[rt];
                        c.LO = (uint)p; c.HI = (uint)(p >> 32);
                        return;
                    }
                    case 26:
                        // A zero divisor, register zero included, gives the hardware's results:
                        // LO is -1 for a dividend of 0 or more and 1 for a negative one, HI the
                        // dividend.
                        if (rt == 0 || c[rt] == 0) { c.LO = (int)c[rs] < 0 ? 1u : 0xFFFFFFFFu; c.HI = c[rs]; }
                        else
                        {
                            // MIN_VALUE / -1 is handled separately because C# throws on that
                            // overflow; LO stays 0x80000000 and HI 0.
                            if (c[rs] == 0x80000000u && c[rt] == 0xFFFFFFFF) { c.LO = 0x80000000u; c.HI = 0; }
                            else { int n = (int)c[rs], d = (int)c[rt]; c.LO = (uint)(n / d); c.HI = (uint)(n % d); }
                        }
                        return;
                    case 27:
                        // A zero divisor gives LO 0xFFFFFFFF and HI the dividend.
                        if (rt == 0 || c[rt] == 0) { c.LO = 0xFFFFFFFFu; c.HI = c[rs]; }
                        else { uint n = c[rs], d = c[rt]; c.LO = n / d; c.HI = n % d; }
                        return;
                    case 32: case 33: c[rd] = c[rs] + c[rt]; return;
                    case 34: case 35: c[rd] = c[rs] - c[rt]; return;
                    case 36: c[rd] = c[rs] & c[rt]; return;
                    case 37: c[rd] = c[rs] | c[rt]; return;
                    case 38: c[rd] = c[rs] ^ c[rt]; return;
                    case 39: c[rd] = ~(c[rs] | c[rt]); return;
                    case 42: c[rd] = (int)c[rs] < (int)c[rt] ? 1u : 0u; return;
                    case 43: c[rd] = c[rs] < c[rt] ? 1u : 0u; return;
                }
                break;
            // ADDI and ADDIU are both done with wrapping addition, and neither traps on overflow.
            case 8: case 9: c[rt] = ea; return;
            case 10: c[rt] = (int)c[rs] < (int)imm ? 1u : 0u; return;
            // The sign-extended immediate is compared unsigned, so an immediate of 0xFFFF compares
            // against 0xFFFFFFFF.
            case 11: c[rt] = c[rs] < imm ? 1u : 0u; return;
            case 12: c[rt] = c[rs] & uimm; return;
            case 13: c[rt] = c[rs] | uimm; return;
            case 14: c[rt] = c[rs] ^ uimm; return;
            case 15: c[rt] = uimm << 16; return;
            case 16:
                if (rs == 0)
                {
                    c[rt] = rd switch
                    {
                        8 => c.BadVAddr,
                        12 => c.SR,
                        13 => c.Cause,
                        14 => c.EPC,
                        15 => c.PRId,
                        _ => 0u
                    };
                    return;
                }
                if (rs == 4)
                {
                    switch (rd)
                    {
                        case 8: c.BadVAddr = c[rt]; return;
                        case 12: c.SR = c[rt]; return;
                        case 13: c.Cause = c[rt]; return;
                        case 14: c.EPC = c[rt]; return;
                        case 15: c.PRId = c[rt]; return;
                    }
                    return;
                }
                // This is RFE: it shifts the SR mode and interrupt-enable stack two bits right
                // within its low six bits and keeps the upper bits.
                if (rs == 16 && fn == 16) { c.SR = (c.SR & ~0xFu) | ((c.SR >> 2) & 0xFu); return; }
                break;
            case 18:
                // Bit 25 set marks a GTE command rather than a register move.
                if (((w >> 25) & 1) == 1) { Gte.Execute(w); return; }
                switch (rs)
                {
                    case 0: c[rt] = Gte.Read(rd); return;
                    case 2: c[rt] = Gte.ReadControl(rd); return;
                    case 4: Gte.Write(rd, c[rt]); return;
                    case 6: Gte.WriteControl(rd, c[rt]); return;
                }
                break;
            case 32: c[rt] = (uint)(sbyte)m.ReadU8(ea); return;
            case 33: c[rt] = (uint)(short)m.ReadU16(ea); return;
            case 34: c[rt] = m.ReadWordLeft(c[rt], ea); return;
            case 35: c[rt] = m.ReadU32(ea); return;
            case 36: c[rt] = m.ReadU8(ea); return;
            case 37: c[rt] = m.ReadU16(ea); return;
            case 38: c[rt] = m.ReadWordRight(c[rt], ea); return;
            case 40: m.WriteU8(ea, (byte)c[rt]); return;
            case 41: m.WriteU16(ea, (ushort)c[rt]); return;
            case 42: m.WriteWordLeft(ea, c[rt]); return;
            case 43: m.WriteU32(ea, c[rt]); return;
            case 46: m.WriteWordRight(ea, c[rt]); return;
            case 50: Gte.Write(rt, m.ReadU32(ea)); return;
            case 58: m.WriteU32(ea, Gte.Read(rt)); return;
        }

        // Any encoding not listed here ends emulation with an exception rather than being skipped.
        throw new InvalidOperationException($"[DynamicCode] cannot execute word 0x{w:X8} at 0x{pc:X8}");
    }
}
