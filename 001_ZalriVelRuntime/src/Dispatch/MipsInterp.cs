using ZalriVel.Runtime.Context;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Runtime.Dispatch;

/// <summary>
/// MIPS interpreter for code that has no recompiled counterpart.
///
/// Instructions are decoded and executed one word at a time, with a one-slot branch delay model:
///   - Transfers (j/jal/jr/jalr/branches) do NOT switch pc immediately: the slot (the next word) is
///     executed first, then pc switches to the target.
///   - Linking transfers write the link register after the slot, even when a branch is not taken.
///   - Load-delay slots are modelled with a one-instruction delay: the slot reads the old register value
///     and the loaded value lands afterwards.
/// </summary>
public static class MipsInterp
{
    /// <summary>Optional instruction trace to stderr.</summary>
    public static bool Trace;

    /// <summary>Safety budget per Interpret invocation when no global budget is set.</summary>
    private const int MaxInsns = 2_000_000;

    /// <summary>Optional process-wide instruction budget; when set, it replaces the per-call budget.</summary>
    public static long GlobalBudget;
    /// <summary>Boot trace rate: one stderr line per N instructions (the current pc).</summary>
    public static long TracePcEvery;
    private static long _globalInsns;
    private static uint _lastPc;
    private static bool _rfe;
    private static bool _excMode;
    private static bool _forceInterpretable;
    public static long GlobalInsns => _globalInsns;
    public static uint LastPc => _lastPc;
    public static void ResetGlobal() { _globalInsns = 0; }

    /// <summary>
    /// Runs a function the way RunFunction runs a recompiled one: until control returns to
    /// <c>c.RA</c> (the value at entry). Returns to the dispatcher.
    /// </summary>
    public static void RunFunction(CpuContext c, IMemory m, uint entry)
    {
        // Captured at entry because interpreted jal/jalr overwrite RA before the final return.
        uint stopRA = c.RA;
        Interpret(c, m, entry, stopRA);
    }

    /// <summary>
    /// Runs an exception handler starting at <paramref name="vector"/> until it executes RFE.
    /// Returns whether the handler reached RFE.
    /// </summary>
    public static bool RunException(CpuContext c, IMemory m, uint vector)
    {
        // Saved and restored so a nested handler run leaves the outer flags intact; _rfe starts
        // false so an earlier RFE cannot end this run at once.
        var savedExcMode = _excMode; var savedRfe = _rfe;
        _excMode = true; _rfe = false;
        try
        {
            // No ordinary return matches this stop value, so the handler ends through RFE, a
            // Dispatcher exit or the budget.
            Interpret(c, m, vector, stopRA: uint.MaxValue);
            return _rfe;
        }
        finally { _excMode = savedExcMode; _rfe = savedRfe; }
    }

    /// <summary>The BIOS ROM range and kernel-dirty RAM run under the interpreter.</summary>
    private static bool IsInterpretable(uint addr)
    {
        if (_forceInterpretable) return true;
        // Dropping the top 3 address bits maps segment mirrors together: 0xBFC00000 and 0x9FC00000
        // both give 0x1FC00000.
        uint phys = addr & 0x1FFFFFFF;
        // A 512 KiB window starting at 0x1FC00000.
        if (phys is >= 0x1fc00000 and < 0x1fc80000) return true;
        return PSMemory.IsKernelDirty(phys);
    }

    /// <summary>Addresses that, reaching a jal/jr target, must go through the Dispatcher
    /// (the BIOS function trampolines at 0xa0/0xb0/0xc0).</summary>
    private static bool IsBiosTrampoline(uint addr)
    {
        uint phys = addr & 0x1FFFFFFF;
        return phys is 0xa0 or 0xb0 or 0xc0;
    }

    /// <summary>Interprets from <paramref name="pc"/> until a <c>jr</c> returns to <paramref name="stopRA"/>,
    /// control leaves through the Dispatcher, an RFE ends an exception handler, or the budget runs out.</summary>
    private static void Interpret(CpuContext c, IMemory m, uint pc, uint stopRA)
    {
        int loadReg = 0; uint loadVal = 0; bool loadPending = false;
        int budget = MaxInsns;
        // With a global budget the per-call budget is ignored; the shared counter only resets
        // through ResetGlobal, so once spent every run exits at once.
        bool budgeted = GlobalBudget > 0;
        while (budgeted ? _globalInsns < GlobalBudget : budget-- > 0)
        {
            if (budgeted)
            {
                _globalInsns++;
                _lastPc = pc;
                if (TracePcEvery > 0 && _globalInsns % TracePcEvery == 0)
                    Console.Error.WriteLine($"[boottrace] n={_globalInsns} pc=0x{pc:X8}");
            }
            uint inst = m.ReadU32(pc);
            uint op = inst >> 26;
            bool isTransfer = op is 0x02 or 0x03 || (op == 0 && (((inst & 0x3f) is 0x08 or 0x09))) ||
                              op is 0x04 or 0x05 or 0x06 or 0x07 or 0x01;
            if (isTransfer)
            {
                // decode the transfer and its slot WITHOUT committing a PC switch
                DecodeTransfer(c, inst, pc, op, out uint target, out bool taken, out int kind, out bool isReturn, out int linkReg);
                FlushLoad(c, ref loadReg, ref loadVal, ref loadPending);
                uint slotInst = m.ReadU32(pc + 4);
                ExecNormal(c, m, slotInst, pc + 4, ref loadReg, ref loadVal, ref loadPending);
                // A load in the delay slot lands before control moves, so the first instruction at
                // the target already sees it.
                FlushLoad(c, ref loadReg, ref loadVal, ref loadPending);
                if (_excMode && _rfe) return;   // RFE in the slot: the transfer is ignored
                // linking transfers write the link register even when not taken
                if (kind == 2) c[linkReg] = pc + 8;
                if (!taken)
                {
                    pc += 8;                    // the slot already ran
                    continue;
                }
                if (kind == 0)  // branch: the slot has run, switch to the target
                {
                    pc = target;
                    continue;
                }
                // jump: target register vs immediate
                if (kind == 2) // jal: linkReg = pc + 8 was set above (pc is the transfer PC); bios stubs run natively
                {
                    if (IsBiosTrampoline(target)) { Dispatcher.Call(c, m, target); pc += 8; continue; }
                    if (IsInterpretable(target))
                    {
                        uint savedRa = c.RA;
                        // Each interpreted call nests one host Interpret frame, stopping when the
                        // callee returns to pc + 8.
                        Interpret(c, m, target, pc + 8);
                        // Whatever the callee left in RA is dropped; for a jalr linking a register
                        // other than 31 this keeps the caller's RA.
                        c.RA = savedRa;
                    }
                    else
                    {
                        Dispatcher.Call(c, m, target);
                    }
                    pc += 8;
                    continue;
                }
                // j/jr
                if (isReturn && target == stopRA) return;
                // A tail jump into a trampoline finishes this interpreted function once the
                // Dispatcher returns.
                if (IsBiosTrampoline(target)) { Dispatcher.Call(c, m, target); return; }
                // A tail jump stays in this loop with stopRA unchanged; any other target leaves
                // through the Dispatcher and ends this run.
                if (IsInterpretable(target)) { pc = target; continue; }
                Dispatcher.Call(c, m, target);
                return;
            }
            ExecNormal(c, m, inst, pc, ref loadReg, ref loadVal, ref loadPending);
            if (_excMode && _rfe) return; // RFE ends the exception handler
            pc += 4;
        }
        // Reached only when the budget runs out; every other exit returns from inside the loop.
        Console.Error.WriteLine($"[interp] budget/return miss at pc=0x{pc:X8} (stopRA=0x{stopRA:X8})");
    }

    /// <summary>Decodes the transfer instruction at <c>pc</c>: where it goes (<c>kind</c>: 0 branch, 1 jump,
    /// 2 linking), whether it is taken, which register it links, and whether it is the <c>jr ra</c>
    /// flow-end marker.</summary>
    private static void DecodeTransfer(CpuContext c, uint inst, uint pc, uint op, out uint target, out bool taken,
                                       out int kind, out bool isReturn, out int linkReg)
    {
        taken = true; kind = 0; isReturn = false; linkReg = 31; target = 0;
        uint rs = (inst >> 21) & 31, rt = (inst >> 16) & 31;
        short imm = (short)(inst & 0xFFFF);
        // Relative to the slot address: pc 0x100 with imm -3 gives 0x104 - 12 = 0xF8.
        uint npc = pc + 4u + ((uint)imm << 2);
        switch (op)
        {
            // The top 4 bits of pc are kept: pc 0x80012340 with index 0x40 gives 0x80000100.
            case 0x02: target = (pc & 0xF0000000) | ((inst & 0x3FFFFFF) << 2); kind = 1; return;
            case 0x03: target = (pc & 0xF0000000) | ((inst & 0x3FFFFFF) << 2); kind = 2; return;
            case 0x00:
                if ((inst & 0x3f) == 0x08) { target = c[(int)rs]; isReturn = rs == 31; kind = 1; return; } // jr
                // jalr writes the link register AFTER reading the target register, even on `jalr $rd,$rd`
                target = c[(int)rs]; kind = 2; linkReg = (int)(inst >> 11) & 31; return; // jalr rs, target in rs
            case 0x04: taken = c[(int)rs] == c[(int)rt]; target = npc; return;
            case 0x05: taken = c[(int)rs] != c[(int)rt]; target = npc; return;
            case 0x06: taken = (int)c[(int)rs] <= 0; target = npc; return;
            case 0x07: taken = (int)c[(int)rs] > 0; target = npc; return;
            case 0x01:
                bool ge = (rt & 1) != 0;
                taken = ge ? (int)c[(int)rs] >= 0 : (int)c[(int)rs] < 0;
                target = npc;
                // rt 16 and 17 are the linking forms; other rt values branch on bit 0 alone
                // without linking.
                if ((rt & 0x1e) == 16) { kind = 2; linkReg = 31; } // bltzal/bgezal link $ra=r31
                return;
        }
    }

    /// <summary>Commits a pending delayed load into its register.</summary>
    private static void FlushLoad(CpuContext c, ref int ldReg, ref uint ldVal, ref bool ldPend)
    {
        if (ldPend) { c[ldReg] = ldVal; ldPend = false; }
    }

    /// <summary>Executes one non-transfer instruction, resolving the pending load delay.</summary>
    private static void ExecNormal(CpuContext c, IMemory m, uint inst, uint pc,
                                   ref int ldReg, ref uint ldVal, ref bool ldPend)
    {
        uint op = inst >> 26, rs = (inst >> 21) & 31, rt = (inst >> 16) & 31, rd = (inst >> 11) & 31;
        uint shamt = (inst >> 6) & 31, funct = inst & 63;
        short imm = (short)(inst & 0xFFFF);
        uint uimm = inst & 0xFFFF;

        // Snapshot the pending load BEFORE the instruction executes; it lands after this instruction.
        bool hadLoad = ldPend;
        // Snapshot first, because a load in this instruction overwrites ldReg and ldVal.
        int loadDestReg = ldReg;
        uint loadDestVal = ldVal;
        int loadTarget = -1;
        uint loadVal = 0;

        // nop: commit the pending load and end the delay
        if (inst == 0)
        {
            if (hadLoad) { c[loadDestReg] = loadDestVal; ldPend = false; }
            return;
        }

        switch (op)
        {
            case 0x00: // SPECIAL
                switch (funct)
                {
                    // A transfer reaching here sits in another transfer's delay slot and is
                    // ignored; syscall and break do nothing.
                    case 0x08: case 0x09: case 0x0c: case 0x0d: break; // jr/jalr here, syscall, break: no effect
                    case 0x00: c[(int)rd] = c[(int)rt] << (int)shamt; break; // sll
                    case 0x02: c[(int)rd] = c[(int)rt] >> (int)shamt; break; // srl
                    case 0x03: c[(int)rd] = (uint)((int)c[(int)rt] >> (int)shamt); break; // sra
                    case 0x04: c[(int)rd] = c[(int)rt] << (int)(c[(int)rs] & 31); break;  // sllv
                    case 0x06: c[(int)rd] = c[(int)rt] >> (int)(c[(int)rs] & 31); break;  // srlv
                    case 0x07: c[(int)rd] = (uint)((int)c[(int)rt] >> (int)(c[(int)rs] & 31)); break; // srav
                    case 0x10: c[(int)rd] = c.HI; break; // mfhi
                    case 0x11: c.HI = c[(int)rs]; break; // mthi
                    case 0x12: c[(int)rd] = c.LO; break; // mflo
                    case 0x13: c.LO = c[(int)rs]; break; // mtlo
                    case 0x18: { long r = (long)(int)c[(int)rs] * (int)c[(int)rt]; c.LO = (uint)r; c.HI = (uint)(r >> 32); break; } // mult
                    case 0x19: { ulong r = (ulong)c[(int)rs] * c[(int)rt]; c.LO = (uint)r; c.HI = (uint)(r >> 32); break; } // multu
                    case 0x1a: // div: LO=quot HI=rem
                    {
                        int n = (int)c[(int)rs], dv = (int)c[(int)rt];
                        // int.MinValue / -1 would throw in C#; a zero divisor gives LO -1 for a
                        // dividend of 0 or more and 1 for a negative one, and HI the dividend.
                        if (dv == -1 && n == int.MinValue) { c.LO = 0x80000000u; c.HI = 0; }
                        else if (dv != 0) { c.LO = (uint)(n / dv); c.HI = (uint)(n % dv); }
                        else { c.LO = n < 0 ? 1u : 0xFFFFFFFFu; c.HI = (uint)n; }
                        break;
                    }
                    case 0x1b: // divu
                    {
                        uint un = c[(int)rs], udv = c[(int)rt];
                        // A zero divisor gives LO 0xFFFFFFFF and HI the dividend.
                        if (udv != 0) { c.LO = un / udv; c.HI = un % udv; }
                        else { c.LO = 0xFFFFFFFFu; c.HI = un; }
                        break;
                    }
                    // The trapping and non-trapping forms share one path: the sum wraps with no
                    // overflow check.
                    case 0x20: case 0x21: c[(int)rd] = c[(int)rs] + c[(int)rt]; break; // add/addu
                    case 0x22: case 0x23: c[(int)rd] = c[(int)rs] - c[(int)rt]; break; // sub/subu
                    case 0x24: c[(int)rd] = c[(int)rs] & c[(int)rt]; break;
                    case 0x25: c[(int)rd] = c[(int)rs] | c[(int)rt]; break;
                    case 0x26: c[(int)rd] = c[(int)rs] ^ c[(int)rt]; break;
                    case 0x27: c[(int)rd] = ~(c[(int)rs] | c[(int)rt]); break; // nor
                    case 0x2a: c[(int)rd] = (uint)((int)c[(int)rs] < (int)c[(int)rt] ? 1 : 0); break;
                    case 0x2b: c[(int)rd] = (uint)(c[(int)rs] < c[(int)rt] ? 1 : 0); break;
                    default: Abort(pc, inst, "special"); break;
                }
                break;
            // The immediate is sign-extended: 0xFFFF adds 0xFFFFFFFF, that is, subtracts 1.
            case 0x08: case 0x09: c[(int)rt] = c[(int)rs] + (uint)imm; break; // addi/addiu
            case 0x0a: c[(int)rt] = (uint)((int)c[(int)rs] < imm ? 1 : 0); break;
            // Sign-extended, then compared unsigned: an immediate of -1 becomes 0xFFFFFFFF.
            case 0x0b: c[(int)rt] = (uint)(c[(int)rs] < (uint)imm ? 1 : 0); break;
            // Logical immediates are zero-extended, unlike the arithmetic ones.
            case 0x0c: c[(int)rt] = c[(int)rs] & uimm; break;
            case 0x0d: c[(int)rt] = c[(int)rs] | uimm; break;
            case 0x0e: c[(int)rt] = c[(int)rs] ^ uimm; break;
            case 0x0f: c[(int)rt] = uimm << 16; break; // lui
            case 0x10: // COP0
                Cop0(c, inst, rs, rt, rd);
                break;
            case 0x20: loadTarget = (int)rt; loadVal = (uint)(sbyte)m.ReadU8(c[(int)rs] + (uint)imm); break; // lb
            case 0x21: loadTarget = (int)rt; loadVal = (uint)(short)m.ReadU16(c[(int)rs] + (uint)imm); break; // lh
            case 0x23: loadTarget = (int)rt; loadVal = m.ReadU32(c[(int)rs] + (uint)imm); break; // lw
            case 0x24: loadTarget = (int)rt; loadVal = m.ReadU8(c[(int)rs] + (uint)imm); break; // lbu
            case 0x25: loadTarget = (int)rt; loadVal = m.ReadU16(c[(int)rs] + (uint)imm); break; // lhu
            // When a load to rt is still pending, lwl/lwr merge into that pending value, so
            // back-to-back lwl/lwr combine both halves.
            case 0x22: loadTarget = (int)rt; loadVal = LoadWordLeft(m, c[(int)rs], imm, hadLoad && loadDestReg == (int)rt ? loadDestVal : c[(int)rt]); break; // lwl
            case 0x26: loadTarget = (int)rt; loadVal = LoadWordRight(m, c[(int)rs], imm, hadLoad && loadDestReg == (int)rt ? loadDestVal : c[(int)rt]); break; // lwr
            // Stores are dropped while SR bit 16 is set.
            case 0x28: if ((c.SR & 0x10000) == 0) m.WriteU8(c[(int)rs] + (uint)imm, (byte)c[(int)rt]); break;
            case 0x29: if ((c.SR & 0x10000) == 0) m.WriteU16(c[(int)rs] + (uint)imm, (ushort)c[(int)rt]); break;
            case 0x2b: if ((c.SR & 0x10000) == 0) m.WriteU32(c[(int)rs] + (uint)imm, c[(int)rt]); break;
            case 0x2a: if ((c.SR & 0x10000) == 0) StoreWordLeft(m, c[(int)rs], imm, c[(int)rt]); break;
            case 0x2e: if ((c.SR & 0x10000) == 0) StoreWordRight(m, c[(int)rs], imm, c[(int)rt]); break;
            default: Abort(pc, inst, "op"); break;
        }

        // Load-delay resolution: the previous load lands now unless this instruction is itself a load to
        // the same register; a load of this instruction is armed as the next pending one.
        if (hadLoad && loadTarget != loadDestReg) c[loadDestReg] = loadDestVal;
        // Without a new load the pending one has just landed above, so nothing stays pending.
        if (loadTarget >= 0) { ldReg = loadTarget; ldVal = loadVal; ldPend = true; }
        else { ldPend = false; }

        if (Trace) Console.Error.WriteLine($"[interp] {pc:X8}: {inst:X8}");
    }

    /// <summary>COP0 mtc0/mfc0/rfe (SR/Cause/EPC/BadVAddr/PRId).</summary>
    private static void Cop0(CpuContext c, uint inst, uint rs, uint rt, uint rd)
    {
        switch (rs)
        {
            // Unlisted COP0 registers read as 0.
            case 0: c[(int)rt] = rd switch { 12 => c.SR, 13 => c.Cause, 14 => c.EPC, 8 => c.BadVAddr, 15 => c.PRId, _ => 0 }; break; // mfc0
            case 4: // mtc0
                switch (rd)
                {
                    case 12: c.SR = c[(int)rt]; break;
                    case 13: c.Cause = c[(int)rt]; break;
                    case 14: c.EPC = c[(int)rt]; break;
                    default: break; // BadVAddr/PRId writes ignored
                }
                break;
            case 16: // rfe: pop the KU/IE stack in SR
                // Bits 2-5 shift down into bits 0-3; bits 4-5 keep their value, so SR low bits
                // 0x0C become 0x03.
                c.SR = (c.SR & ~0xFu) | ((c.SR >> 2) & 0xFu);
                _rfe = true;
                break;
        }
    }

    // Unaligned loads/stores (little-endian), preserving the untouched lanes.
    private static uint LoadWordLeft(IMemory m, uint baseReg, short off, uint cur)
    {
        // For addr & 3 == 1 the mask is 0x0000FFFF and word << 16 fills the top two bytes.
        uint addr = baseReg + (uint)off; uint word = m.ReadU32(addr & ~3u); int sh = (int)(addr & 3) * 8;
        uint mask = 0x00FFFFFFu >> sh;

        return (cur & mask) | (word << ((3 - (int)(addr & 3)) * 8));

    }
    private static uint LoadWordRight(IMemory m, uint baseReg, short off, uint cur)
    {
        uint addr = baseReg + (uint)off; uint word = m.ReadU32(addr & ~3u); int sh = (int)(addr & 3) * 8;
        // For addr & 3 == 1 the top byte of cur survives and word >> 8 fills the lower three.
        uint mask = 0xFFFFFFFFu >> sh; return (cur & ~mask) | (word >> sh);
    }
    private static void StoreWordLeft(IMemory m, uint baseReg, short off, uint val)
    {
        int addr = (int)baseReg + off; uint a = (uint)(addr & ~3); uint m32 = m.ReadU32(a);
        // For addr & 3 == 1 the mask is 0x0000FFFF and the top half of val goes into the low two
        // bytes.
        int sh = (addr & 3) * 8; uint mask = 0xFFFFFFFFu >> (24 - sh); m.WriteU32(a, (m32 & ~mask) | (val >> (24 - sh)));
    }
    private static void StoreWordRight(IMemory m, uint baseReg, short off, uint val)
    {
        int addr = (int)baseReg + off; uint a = (uint)(addr & ~3); uint m32 = m.ReadU32(a);
        // For addr & 3 == 1 the mask is 0xFFFFFF00 and val << 8 fills the upper three bytes.
        int sh = (addr & 3) * 8; uint mask = 0xFFFFFFFFu << sh; m.WriteU32(a, (m32 & ~mask) | (val << sh));
    }

    private static void Abort(uint pc, uint inst, string kind) => throw new InvalidOperationException($"[interp] unsupported {kind} 0x{inst:X8} at pc=0x{pc:X8}");

    // ---- self-test: semantic checks on a small RAM page ----
    public static void SelfTest()
    {
        var m = new FlatMem();
        // sum 5+4+3+2+1 in a branch loop, stored at 0x40
        uint[] loop = { 0x24080005, 0x24090000, 0x01284821, 0x2508FFFF, 0x1500FFFD, 0x00000000, 0xAC090040, 0x03E00008, 0x00000000 };
        for (uint i = 0; i < loop.Length; i++) m.WriteU32(0x100 + i * 4, loop[(int)i]);
        RunNoDirty(new CpuContext { RA = 0xBFC00000 }, m, 0x100);
        uint sum = m.ReadU32(0x40);
        // load-delay hazard: the slot after a load writes the load's target register; result stored at 0x54
        uint[] hazard = { 0x340BABCD, 0xAC0B0050, 0x8C0C0050, 0x340C0011, 0xAC0C0054, 0x03E00008, 0x00000000 };
        for (uint i = 0; i < hazard.Length; i++) m.WriteU32(0x200 + i * 4, hazard[(int)i]);
        RunNoDirty(new CpuContext { RA = 0xBFC00000 }, m, 0x200);
        uint hazardResult = m.ReadU32(0x54);
        Console.Error.WriteLine($"[interp selftest] sum=0x{sum:X} (want 0xF)  hazard=0x{hazardResult:X} (want 0xABCD)  => {(sum == 15 && hazardResult == 0xABCD ? "PASS" : "FAIL")}");
    }

    /// <summary>RunFunction with every address treated as interpretable (the test code lives in plain RAM).</summary>
    private static void RunNoDirty(CpuContext c, IMemory m, uint entry)
    {
        // Keeps test jumps inside the interpreter instead of the Dispatcher; reset in finally even
        // when Abort throws.
        _forceInterpretable = true;
        try { RunFunction(c, m, entry); }
        finally { _forceInterpretable = false; }
    }

    private sealed class FlatMem : IMemory
    {
        private readonly byte[] _b = new byte[64 * 1024];

        /// <summary>
        /// Addresses wrap at 64 KiB.
        /// </summary>
        public byte ReadU8(uint a) => _b[a & 0xffff];
        public ushort ReadU16(uint a) => (ushort)(_b[a & 0xffff] | _b[(a + 1) & 0xffff] << 8);
        public uint ReadU32(uint a) => _b[a & 0xffff] | (uint)_b[(a + 1) & 0xffff] << 8 | (uint)_b[(a + 2) & 0xffff] << 16 | (uint)_b[(a + 3) & 0xffff] << 24;
        public void WriteU8(uint a, byte v) => _b[a & 0xffff] = v;
        public void WriteU16(uint a, ushort v) { _b[a & 0xffff] = (byte)v; _b[(a + 1) & 0xffff] = (byte)(v >> 8); }
        public void WriteU32(uint a, uint v) { WriteU16(a, (ushort)v); WriteU16(a + 2, (ushort)(v >> 16)); }
        public uint ReadWordLeft(uint cur, uint a) => cur;
        public uint ReadWordRight(uint cur, uint a) => cur;
        public void WriteWordLeft(uint a, uint v) { }
        public void WriteWordRight(uint a, uint v) { }
        public void LoadBytes(uint a, byte[] d) { }
        public void ZeroRange(uint a, uint l) { }
        public void SetCd(ZalriVel.Runtime.Cdrom.CdController cd) { }
    }
}
