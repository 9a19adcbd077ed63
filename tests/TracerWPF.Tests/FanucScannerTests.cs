/*
 * Scans loopback ranges with FanucScanner, expecting only the hosts that have a running CncSim,
 * and an empty result for a range whose end is below its start.
 */
using System.Collections.Concurrent;
using TracerWPF.Services.Fanuc;

namespace TracerWPF.Tests;

public class FanucScannerTests
{
    /// <summary>
    /// Records reports synchronously in a thread-safe queue, so every value reported before
    /// ScanAsync returns is present when the assertions run.
    /// </summary>
    private sealed class ProgressRecorder : IProgress<int>
    {
        public readonly ConcurrentQueue<int> Values = new();
        public void Report(int value) => Values.Enqueue(value);
    }

    [Fact]
    public async Task ScanFindsExactlyTheListeningControls()
    {
        using var first = new CncSim("127.0.0.31");
        using var second = new CncSim("127.0.0.33");
        var progress = new ProgressRecorder();

        var found = await FanucScanner.ScanAsync("127.0.0.", 30, 34, progress);

        // Sorted before comparing, since the order of the results is not asserted.
        Assert.Equal(new[] { "127.0.0.31", "127.0.0.33" }, found.Select(m => m.IpAddress).Order());
        Assert.All(found, m => Assert.Equal("Fanuc", m.Protocol));
        // Hosts finish in parallel, so the reports can arrive out of order.
        Assert.Equal(100, progress.Values.Max());
    }

    [Fact]
    public async Task ScanOfAnEmptyRangeFindsNothing()
    {
        Assert.Empty(await FanucScanner.ScanAsync("127.0.0.", 10, 9));
    }
}
