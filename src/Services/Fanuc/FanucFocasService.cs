/*
 * Reads live values from one Fanuc CNC through FOCAS and turns them into display text or a health
 * status. ConnectAsync must finish before any read; until then, and after DisconnectAsync, reads
 * give an empty string or Unknown. Every public operation is queued on one FocasWorker, so the
 * handle is used from a single thread in submission order. ReadValueAsync never faults, and an
 * empty string covers every failure, while a failed connection faults the task from ConnectAsync.
 */
using System.Globalization;

namespace TracerWPF.Services.Fanuc;

/// <summary>
/// Implementazione FOCAS (CNC Fanuc): legge le variabili della macchina per chiave;
/// le chiamate FOCAS si eseguono sul worker thread dedicato.
/// </summary>
public class FanucFocasService : IDisposable
{
    /// <summary>
    /// Runs jobs one at a time in queue order, so a read queued after ConnectAsync sees the handle
    /// it set.
    /// </summary>
    private readonly FocasWorker _worker = new();
    /// <summary>
    /// Written and read only inside worker jobs, and valid only while _connected is true.
    /// </summary>
    private ushort _handle;
    private bool _connected;

    /// <summary>
    /// Read outside the worker, so it can lag a connect or disconnect that is still queued.
    /// </summary>
    public bool IsConnected => _connected;
    /// <summary>
    /// Stays null until both the connection and cnc_sysinfo succeed, and is not cleared by
    /// DisconnectAsync.
    /// </summary>
    public string? CncInfo { get; private set; }

    // ---------------------------------------------------------------- connessione

    public Task ConnectAsync(string ipAddress, int port = FanucScanner.FocasPort, int timeoutSeconds = 10)
        => _worker.RunAsync(() =>
        {
            // The out argument writes _handle directly. A non-zero code throws, the worker turns
            // that into a faulted task, and _connected stays false.
            int ret = Focas1.cnc_allclibhndl3(ipAddress, (ushort)port, timeoutSeconds, out _handle);
            if (ret != Focas1.EW_OK)
                throw new InvalidOperationException($"Connessione FOCAS non riuscita (codice {ret})");
            _connected = true;

            // System information is optional: if it fails, the connection still counts and CncInfo
            // is just not updated.
            var sys = new Focas1.ODBSYS();
            if (Focas1.cnc_sysinfo(_handle, sys) == Focas1.EW_OK)
                CncInfo = $"CNC {Focas1.DecodeFixedAscii(sys.cnc_type)}, serie {Focas1.DecodeFixedAscii(sys.series)}, " +
                          $"versione {Focas1.DecodeFixedAscii(sys.version)}";
        });

    public Task DisconnectAsync() => _worker.RunAsync(() =>
    {
        // A second disconnect, or one before any connect, does nothing, so the handle is not freed
        // twice.
        if (_connected)
        {
            Focas1.cnc_freelibhndl(_handle);
            _connected = false;
        }
    });

    // ---------------------------------------------------------------- lettura variabili

    /// <summary>Legge una variabile FOCAS per chiave (STATUS_RUN, PROGRAM_NUMBER, AXIS_X, ...).</summary>
    public Task<string> ReadValueAsync(string key) => _worker.RunAsync(() =>
    {
        if (!_connected) return string.Empty;

        try
        {
            // Keys must match the FanucVariables constants exactly, including case. X, Y and Z go
            // to axis indices 1, 2 and 3, and an unmatched key yields an empty string.
            return key switch
            {
                FanucVariables.Status => ReadStatus(),
                FanucVariables.Mode => ReadMode(),
                FanucVariables.ProgramNumber => ReadProgramNumber(),
                FanucVariables.AxisX => ReadAxis(1),
                FanucVariables.AxisY => ReadAxis(2),
                FanucVariables.AxisZ => ReadAxis(3),
                FanucVariables.SpindleSpeed => ReadSpindleSpeed(),
                FanucVariables.PartCount => ReadParameter(6711),
                FanucVariables.PartCountTotal => ReadParameter(6712),
                FanucVariables.Emergency => ReadEmergency(),
                FanucVariables.Alarm => ReadAlarm(),
                FanucVariables.Motion => ReadMotion(),
                FanucVariables.Editing => ReadEditing(),
                FanucVariables.RelativeX => ReadRelativeAxis(1),
                FanucVariables.RelativeY => ReadRelativeAxis(2),
                FanucVariables.RelativeZ => ReadRelativeAxis(3),
                FanucVariables.MachineX => ReadMachineAxis(1),
                FanucVariables.MachineY => ReadMachineAxis(2),
                FanucVariables.MachineZ => ReadMachineAxis(3),
                FanucVariables.FeedRate => ReadFeedRate(),
                FanucVariables.PowerOnTime => ReadTimeHours(6750),
                FanucVariables.OperatingTime => ReadTimeHours(6752),
                FanucVariables.CuttingTime => ReadTimeHours(6754),
                FanucVariables.CncId => ReadCncId(),
                _ => ""
            };
        }
        catch { return ""; }
    });

    private string ReadStatus()
    {
        // Each status reader makes its own cnc_statinfo call, so several STATUS_ keys read in a
        // row may reflect different moments.
        var st = new Focas1.ODBST();
        if (Focas1.cnc_statinfo(_handle, st) != Focas1.EW_OK) return "";
        return st.run switch { 0 => "Reset", 1 => "Stop", 2 => "Hold", 3 => "In esecuzione", 4 => "MSTR", _ => $"Sconosciuto ({st.run})" };
    }

    private string ReadMode()
    {
        var st = new Focas1.ODBST();
        if (Focas1.cnc_statinfo(_handle, st) != Focas1.EW_OK) return "";
        return st.aut switch
        {
            0 => "MDI", 1 => "Memoria (MEM)", 3 => "Edit", 4 => "Manuale (Handle)",
            5 => "Jog", 9 => "Reference", 10 => "Remoto",
            _ => $"Sconosciuta ({st.aut})"
        };
    }

    private string ReadProgramNumber()
    {
        var prg = new Focas1.ODBPRO();
        if (Focas1.cnc_rdprgnum(_handle, prg) != Focas1.EW_OK) return "";
        return $"O{prg.mdata}"; // mdata = numero programma corrente per esteso
    }

    /// <summary>
    /// The three axis readers differ only in the native call, and FormatAxisValue handles the
    /// result for all of them.
    /// </summary>
    private string ReadAxis(short axisIndex)
    {
        var pos = new Focas1.ODBAXIS();
        return FormatAxisValue(Focas1.cnc_absolute2(_handle, axisIndex, 8, pos), pos);
    }

    private string ReadRelativeAxis(short axisIndex)
    {
        var pos = new Focas1.ODBAXIS();
        return FormatAxisValue(Focas1.cnc_relative2(_handle, axisIndex, 8, pos), pos);
    }

    private string ReadMachineAxis(short axisIndex)
    {
        var pos = new Focas1.ODBAXIS();
        return FormatAxisValue(Focas1.cnc_machine(_handle, axisIndex, 8, pos), pos);
    }

    private static string FormatAxisValue(short ret, Focas1.ODBAXIS pos)
    {
        // Only the first of the eight slots is read.
        if (ret != Focas1.EW_OK || pos.data == null || pos.data.Length == 0) return "";
        // Raw 12345 becomes "12.345" and -500 becomes "-0.500", always with a dot because the
        // culture is invariant.
        double valueMm = pos.data[0] / 1000.0;
        return valueMm.ToString("F3", CultureInfo.InvariantCulture);
    }

    private string ReadSpindleSpeed()
    {
        var act = new Focas1.ODBACT();
        if (Focas1.cnc_acts(_handle, act) != Focas1.EW_OK) return "";
        return act.data.ToString(CultureInfo.InvariantCulture); // giri/min senza divisore
    }

    private string ReadFeedRate()
    {
        var act = new Focas1.ODBACT();
        if (Focas1.cnc_actf(_handle, act) != Focas1.EW_OK) return "";
        return act.data.ToString(CultureInfo.InvariantCulture); // valore grezzo in mm/min (divisore varia con le unità macchina)
    }

    private string ReadEmergency()
    {
        var st = new Focas1.ODBST();
        if (Focas1.cnc_statinfo(_handle, st) != Focas1.EW_OK) return "";
        return st.emergency != 0 ? "EMERGENZA" : "Normale";
    }

    private string ReadAlarm()
    {
        var st = new Focas1.ODBST();
        if (Focas1.cnc_statinfo(_handle, st) != Focas1.EW_OK) return "";
        return st.alarm != 0 ? "Allarme attivo" : "Nessuno";
    }

    private string ReadMotion()
    {
        var st = new Focas1.ODBST();
        if (Focas1.cnc_statinfo(_handle, st) != Focas1.EW_OK) return "";
        return st.motion switch { 0 => "Fermo", 1 => "In movimento", 2 => "Dwell (sosta temporizzata)", _ => $"Sconosciuto ({st.motion})" };
    }

    private string ReadEditing()
    {
        var st = new Focas1.ODBST();
        if (Focas1.cnc_statinfo(_handle, st) != Focas1.EW_OK) return "";
        return st.edit != 0 ? "In corso" : "Nessuna";
    }

    private string ReadParameter(short paramNumber)
    {
        var psd = new Focas1.IODBPSD();
        if (Focas1.cnc_rdparam(_handle, paramNumber, 0, 8, psd) != Focas1.EW_OK) return "";
        return psd.ldata.ToString(CultureInfo.InvariantCulture);
    }

    private string ReadTimeHours(short paramNumber)
    {
        var psd = new Focas1.IODBPSD();
        if (Focas1.cnc_rdparam(_handle, paramNumber, 0, 8, psd) != Focas1.EW_OK) return "";
        double hours = psd.ldata / 60.0; // parametri CNC in minuti, mostrati come ore
        // One decimal place, so 90 gives "1.5" and 100 rounds to "1.7".
        return hours.ToString("F1", CultureInfo.InvariantCulture);
    }

    private string ReadCncId()
    {
        var cncId = new uint[4];
        if (Focas1.cnc_rdcncid(_handle, cncId) != Focas1.EW_OK) return "";
        // Each word becomes eight zero-padded upper-case hex digits (10 gives "0000000A"), giving
        // four groups joined by dashes.
        return string.Join("-", cncId.Select(v => v.ToString("X8", CultureInfo.InvariantCulture)));
    }

    // ---------------------------------------------------------------- semaforo salute (pallino)

    /// <summary>Determina lo stato di salute della macchina a partire da una singola lettura FOCAS.</summary>
    public Task<MachineHealthStatus> ReadHealthStatusAsync() => _worker.RunAsync(() =>
    {
        if (!_connected) return MachineHealthStatus.Unknown;

        var st = new Focas1.ODBST();
        // Nothing catches here, so an exception from the native call faults the task instead of
        // becoming Unknown.
        if (Focas1.cnc_statinfo(_handle, st) != Focas1.EW_OK) return MachineHealthStatus.Unknown;

        // Priority order: emergency with an alarm reports Emergency, and an alarm while running
        // reports Alarm. Run code 3 is the value ReadStatus labels as running, and every other
        // code counts as Idle.
        if (st.emergency != 0) return MachineHealthStatus.Emergency;
        if (st.alarm != 0) return MachineHealthStatus.Alarm;
        if (st.run == 3) return MachineHealthStatus.Running;
        return MachineHealthStatus.Idle;
    });

    // ---------------------------------------------------------------- dispose

    public void Dispose()
    {
        // The handle is freed on the worker after the calls already queued, and any exception is
        // swallowed so Dispose never throws.
        try { _ = DisconnectAsync(); } catch { }
        // The worker is disposed after the disconnect is queued, so it drains that job first. In
        // the reverse order Add would throw after CompleteAdding, and the handle would not be
        // freed.
        _worker.Dispose();
    }
}
