/*
 * Tests FanucFocasService against CncSim processes, each on its own loopback address. The cases
 * cover connecting, value formatting, unknown keys, disconnecting, a failed connect, health
 * priority and queued work in FocasWorker.
 */
using TracerWPF.Services.Fanuc;

namespace TracerWPF.Tests;

public class FanucFocasServiceTests
{
    [Fact]
    public async Task ConnectReadsTheCncState()
    {
        // The assertions trace the scaling: abs1=12345 reads as "12.345", abs2=-500 as "-0.500"
        // and mach1=7 as "0.007".
        using var cnc = new CncSim("127.0.0.11", "run=3", "aut=1", "prgnum=1234", "abs1=12345", "abs2=-500",
            "rel3=2000", "mach1=7", "spindle=1200", "p6711=42", "p6750=90", "id1=0xABCD", "id4=0x12345678",
            "cnc_type=31", "series=D4F1", "version=0010");
        using var service = new FanucFocasService();

        await service.ConnectAsync("127.0.0.11");

        Assert.Equal("CNC 31, serie D4F1, versione 0010", service.CncInfo);
        Assert.Equal("In esecuzione", await service.ReadValueAsync(FanucVariables.Status));
        Assert.Equal("Memoria (MEM)", await service.ReadValueAsync(FanucVariables.Mode));
        Assert.Equal("O1234", await service.ReadValueAsync(FanucVariables.ProgramNumber));
        Assert.Equal("12.345", await service.ReadValueAsync(FanucVariables.AxisX));
        Assert.Equal("-0.500", await service.ReadValueAsync(FanucVariables.AxisY));
        Assert.Equal("2.000", await service.ReadValueAsync(FanucVariables.RelativeZ));
        Assert.Equal("0.007", await service.ReadValueAsync(FanucVariables.MachineX));
        Assert.Equal("1200", await service.ReadValueAsync(FanucVariables.SpindleSpeed));
        Assert.Equal("42", await service.ReadValueAsync(FanucVariables.PartCount));
        Assert.Equal("1.5", await service.ReadValueAsync(FanucVariables.PowerOnTime));
        Assert.Equal("Normale", await service.ReadValueAsync(FanucVariables.Emergency));
        // id2 and id3 are not set and read as zeros; each part is eight hex digits, so 0xABCD
        // becomes 0000ABCD.
        Assert.Equal("0000ABCD-00000000-00000000-12345678", await service.ReadValueAsync(FanucVariables.CncId));
        // An unknown key yields an empty string, not an exception.
        Assert.Equal("", await service.ReadValueAsync("NO_SUCH_KEY"));

        await service.DisconnectAsync();
        // The second call checks that disconnecting twice does not throw.
        await service.DisconnectAsync();
        Assert.False(service.IsConnected);
        // After disconnecting, reads return an empty string as well.
        Assert.Equal("", await service.ReadValueAsync(FanucVariables.AxisX));
    }

    [Fact]
    public async Task ConnectWhereNothingListensFailsAndHealthIsUnknown()
    {
        using var service = new FanucFocasService();

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ConnectAsync("127.0.0.12"));

        Assert.False(service.IsConnected);
        Assert.Null(service.CncInfo);
        Assert.Equal(MachineHealthStatus.Unknown, await service.ReadHealthStatusAsync());
    }

    /// <summary>
    /// Case .21 sets emergency, alarm and run together and still expects Emergency, so emergency
    /// outranks alarm, which in turn outranks the run state.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.21", MachineHealthStatus.Emergency, "emergency=1 alarm=1 run=3")]
    [InlineData("127.0.0.22", MachineHealthStatus.Alarm, "alarm=1 run=3")]
    [InlineData("127.0.0.23", MachineHealthStatus.Running, "run=3")]
    [InlineData("127.0.0.24", MachineHealthStatus.Idle, "run=2")]
    public async Task HealthFollowsEmergencyThenAlarmThenRun(string ip, MachineHealthStatus expected, string state)
    {
        using var cnc = new CncSim(ip, state.Split(' '));
        using var service = new FanucFocasService();
        await service.ConnectAsync(ip);

        Assert.Equal(expected, await service.ReadHealthStatusAsync());
    }

    [Fact]
    public async Task WorkerDisposedDuringALongCallStillRunsWhatWasQueued()
    {
        var worker = new FocasWorker();
        // The long call is still running when Dispose is called, and the second call is queued
        // behind it.
        var slow = worker.RunAsync(() => Thread.Sleep(2500));
        var queued = worker.RunAsync(() => 7);

        worker.Dispose();

        // Both tasks complete, so disposing does not drop work that was already queued.
        await slow;
        Assert.Equal(7, await queued);
    }
}
