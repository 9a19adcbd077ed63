/*
 * Finds hosts in a range that accept TCP on the FOCAS port and then a FOCAS handle, returning one
 * MachineInfo for each. A semaphore caps concurrent probes, and each host runs in a pool task.
 * Found hosts are added to a shared list under a lock, and progress is reported whether or not a
 * CNC was found.
 */
using System.Net.Sockets;
using TracerWPF.Models;

namespace TracerWPF.Services.Fanuc;

/// <summary>
/// Scopre controlli Fanuc (FOCAS) su una subnet: per ogni IP prova il TCP sulla porta CNC (8193)
/// e, se risponde, conferma con un'inizializzazione FOCAS (cnc_allclibhndl3). Le connessioni vengono
/// aperte in parallelo.
/// </summary>
public static class FanucScanner
{
    internal const int FocasPort = 8193;
    private const int ConnectTimeoutMs = 1000;
    private const int ProbeTimeoutSeconds = 3;
    private const int MaxParallelScans = 40;

    public static async Task<List<MachineInfo>> ScanAsync(
        string subnetPrefix,
        int startHost = 1,
        int endHost = 254,
        IProgress<int>? progress = null)
    {
        var found = new List<MachineInfo>();
        using var semaphore = new SemaphoreSlim(MaxParallelScans);
        var tasks = new List<Task>();
        // If endHost is below startHost, the loop never runs and an empty list is returned without
        // any progress report.
        int total = endHost - startHost + 1;
        int completed = 0;

        for (int i = startHost; i <= endHost; i++)
        {
            // The prefix is joined to the host number as plain text, so it must end with its own
            // separator.
            string ip = $"{subnetPrefix}{i}";
            // Waiting before each task starts keeps at most MaxParallelScans probes running.
            await semaphore.WaitAsync();

            var task = Task.Run(async () =>
            {
                try
                {
                    if (!await IsPortOpenAsync(ip, FocasPort, ConnectTimeoutMs)) return;
                    if (!TryProbe(ip)) return;

                    lock (found)
                    {
                        found.Add(new MachineInfo
                        {
                            Name = $"Fanuc CNC ({ip})",
                            IpAddress = ip,
                            Protocol = "Fanuc",
                            IsOnline = true
                        });
                    }
                }
                finally
                {
                    semaphore.Release();
                    int done = Interlocked.Increment(ref completed);
                    // Integer percent: with 254 hosts, 127 finished gives 50 and the last gives
                    // 100. Reports can arrive out of order.
                    progress?.Report(done * 100 / total);
                }
            });

            tasks.Add(task);
        }

        await Task.WhenAll(tasks);
        return found;
    }

    private static async Task<bool> IsPortOpenAsync(string ip, int port, int timeoutMs)
    {
        using var client = new TcpClient();
        try
        {
            var address = System.Net.IPAddress.Parse(ip);
            var connectTask = client.ConnectAsync(address, port);
            var timeoutTask = Task.Delay(timeoutMs);
            var winner = await Task.WhenAny(connectTask, timeoutTask);
            // A refused connect leaves connectTask faulted, which WhenAny does not rethrow, and
            // Connected is then false.
            return winner == connectTask && client.Connected;
        }
        catch { return false; }
    }

    private static bool TryProbe(string ip)
    {
        try
        {
            int ret = Focas1.cnc_allclibhndl3(ip, FocasPort, ProbeTimeoutSeconds, out ushort handle);
            if (ret != Focas1.EW_OK) return false;

            Focas1.cnc_freelibhndl(handle);
            return true;
        }
        // A missing or wrong-bitness library is a setup error, not a host without FOCAS.
        catch (Exception ex) when (ex is not DllNotFoundException and not BadImageFormatException) { return false; }
    }
}
