using System.Diagnostics;

namespace TracerWPF.Tests;

/// <summary>Runs the stand-in CNC (stubs/focas/cncsim) on one loopback address until disposed.</summary>
internal sealed class CncSim : IDisposable
{
    private readonly Process _process;

    public CncSim(string ip, params string[] state)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "cncsim")) { RedirectStandardOutput = true };
        info.ArgumentList.Add(ip);
        foreach (string item in state) info.ArgumentList.Add(item);
        _process = Process.Start(info)!;
        // cncsim prints its one line once it listens, and exits at once when it cannot.
        if (_process.StandardOutput.ReadLine() == null)
            throw new InvalidOperationException($"cncsim did not start on {ip}");
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
