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
        var mem = NewMemory();
        RingWatch.Rearm();
        mem.WriteU32(0x8002472C, 1);
        mem.WriteU16(0xA002482C, 1);
        mem.WriteU8(0x0003E72B, 1);
        mem.WriteU32(0x8001DD2C, 0x1234);
        mem.WriteU32(0xA001DD2C, 0x1234);
        mem.WriteU16(0x8001DD2C, 7);
        Assert.Equal("ring writes: base-window=1 end-window=1 | resumeSlot values: 0x01234x2", RingWatch.Line());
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
        mem.ReadU32(0x80005000);
        Assert.Equal("reads=6 over 2 distinct addresses; hottest:" +
            "\n  0x00002000             3 reads  50.0%\n  0x00005000             1 reads  16.7%", StallProbe.Report());
    }

    [Fact]
    public void TheTransferWatchMeasuresTheShortfallOfOneTransfer()
    {
        var mem = NewMemory();
        mem.WriteU32(0x8009C474, 0xFFFFFFFF);
        mem.WriteU32(0x8009C474, 0);
        mem.WriteU32(0x8009C474, 5);
        mem.WriteU8(0xA009C474, 4);
        mem.WriteU16(0x0009C476, 0);
        mem.WriteU32(0x8009C474, 3);
        mem.WriteU32(0x8009C478, 9);
        Assert.Equal(string.Join("\n",
            "addr=0x0009C474 armed=5 decrementsSinceArm=2 shortfall=3 | arms=2 totalDecrements=2 oddWrites=1",
            "  last 5 transitions, oldest first:",
            "    #1 00000000 -> FFFFFFFF  *** ARM ***",
            "    #2 FFFFFFFF -> 00000000  odd",
            "    #3 00000000 -> 00000005  *** ARM ***",
            "    #4 00000005 -> 00000004  dec",
            "    #5 00000004 -> 00000003  dec"), XferWatch.Report());
    }
}
