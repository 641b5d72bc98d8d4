/*
 * Exercises the static interrupt controller and three memory diagnostics by calling them directly
 * and comparing counts or report text. The controller tests call Reset first because its channels,
 * mask and pending count outlast a test. TestHost switches the ring and transfer watches on and
 * returns their type plus a memory wired to it, so their reports are read by reflection. The
 * expected reports treat a KSEG0, KSEG1 or physical address of one location as the same place,
 * printed in physical form.
 */
using ZalriVel.Runtime.Diagnostics;
using ZalriVel.Runtime.Interrupts;
using ZalriVel.Runtime.Memory;

namespace ZalriVel.Tests;

public class InterruptWatchTests
{
    static PSMemory NewMemory() => new(new byte[512 * 1024]);

    [Fact]
    public void AMaskKeepsRequestsUntilOneExitUnmasks()
    {
        InterruptController.Reset();
        InterruptController.Raise(Irq.CdRom);
        Assert.True(InterruptController.EnterCritical());
        // Only the call that sets the mask returns true; a nested call returns false, yet the
        // single ExitCritical below still unmasks.
        Assert.False(InterruptController.EnterCritical());
        Assert.Equal(0, InterruptController.Drain(Irq.CdRom));
        InterruptController.ExitCritical();
        Assert.Equal(1, InterruptController.Drain(Irq.CdRom));
        Assert.Equal(0, InterruptController.Pending);
    }

    [Fact]
    public void EachChannelHoldsAtMostFourRequests()
    {
        InterruptController.Reset();
        for (int i = 0; i < 6; i++) InterruptController.Raise(Irq.CdRom);
        InterruptController.Raise(Irq.VBlank);
        // Six CdRom raises keep four, plus the one VBlank: 5 pending.
        Assert.Equal(5, InterruptController.Pending);
        Assert.Equal(4, InterruptController.Drain(Irq.CdRom));
        Assert.Equal(1, InterruptController.Drain(Irq.VBlank));
    }

    [Fact]
    public void AHandlerDrainsNothingOnItsOwnThread()
    {
        InterruptController.Reset();
        InterruptController.Raise(Irq.CdRom);
        InterruptController.Raise(Irq.VBlank);
        using (InterruptController.BeginDelivery())
        {
            Assert.Equal(0, InterruptController.Drain(Irq.CdRom));
            int taken = 0;
            var other = new Thread(() => taken = InterruptController.Drain(Irq.CdRom));
            other.Start();
            other.Join();
            Assert.Equal(1, taken);
        }
        Assert.Equal(1, InterruptController.Drain(Irq.VBlank));
    }

    [Fact]
    public void RingWritesAreCountedPerWindowAndResumeValuesTallied()
    {
        var ring = TestHost.Switched("Diagnostics.RingWatch", ("MOVRING", "1"));
        var mem = TestHost.Memory(ring);
        // The expected line counts one write per window and tallies only the two 32-bit 0x1234
        // stores to the resume slot, through either segment; the halfword 7 is not tallied.
        mem.WriteU32(0x8002472Cu, 1u);
        mem.WriteU16(0xA002482Cu, (ushort)1);
        mem.WriteU8(0x0003E72Bu, (byte)1);
        mem.WriteU32(0x8001DD2Cu, 0x1234u);
        mem.WriteU32(0xA001DD2Cu, 0x1234u);
        mem.WriteU16(0x8001DD2Cu, (ushort)7);
        Assert.Equal("ring writes: base-window=1 end-window=1 | resumeSlot values: 0x01234x2", ring.GetMethod("Line")!.Invoke(null, null));
    }

    [Fact]
    public void TheStallProbeReportsTheHottestReads()
    {
        var mem = NewMemory();
        StallProbe.Arm();
        try
        {
            mem.ReadU32(0x80002000);
            mem.ReadU16(0xA0002000);
            mem.ReadU8(0x00002000);
            mem.ReadU32(0x80001000);
            mem.ReadU32(0x80001000);
            mem.ReadU32(0x80005000);
        }
        finally { StallProbe.Disarm(); }
        // Armed reads hit 0x2000 three times, so 3/6 = 50.0%, and 0x5000 once, 1/6 = 16.7%; this
        // read after Disarm is not counted.
        mem.ReadU32(0x80005000);
        Assert.Equal("reads=6 over 2 distinct addresses; hottest:" +
            "\n  0x00002000             3 reads  50.0%\n  0x00005000             1 reads  16.7%", StallProbe.Report());
    }

    [Fact]
    public void TheTransferWatchMeasuresTheShortfallOfOneTransfer()
    {
        var watch = TestHost.Switched("Diagnostics.XferWatch", ("STALL_STACK", "1"));
        var mem = TestHost.Memory(watch);
        // 0→FFFFFFFF and 0→5 arm, FFFFFFFF→0 is odd, and the byte store of 4 and the store of 3
        // each decrement, so shortfall = 5 − 2 = 3; the upper-halfword 0 and the store to
        // 0x8009C478 add no transition.
        mem.WriteU32(0x8009C474u, 0xFFFFFFFFu);
        mem.WriteU32(0x8009C474u, 0u);
        mem.WriteU32(0x8009C474u, 5u);
        mem.WriteU8(0xA009C474u, (byte)4);
        mem.WriteU16(0x0009C476u, (ushort)0);
        mem.WriteU32(0x8009C474u, 3u);
        mem.WriteU32(0x8009C478u, 9u);
        Assert.Equal(string.Join("\n",
            "addr=0x0009C474 armed=5 decrementsSinceArm=2 shortfall=3 | arms=2 totalDecrements=2 oddWrites=1",
            "  last 5 transitions, oldest first:",
            "    #1 00000000 -> FFFFFFFF  *** ARM ***",
            "    #2 FFFFFFFF -> 00000000  odd",
            "    #3 00000000 -> 00000005  *** ARM ***",
            "    #4 00000005 -> 00000004  dec",
            "    #5 00000004 -> 00000003  dec"), watch.GetMethod("Report")!.Invoke(null, null));
    }
}
