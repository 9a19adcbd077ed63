namespace TracerWPF.Services.Fanuc;

/// <summary>Stato di salute della macchina, usato per colorare il pallino sulla card.</summary>
public enum MachineHealthStatus
{
    /// <summary>
    /// Unknown is also the default value (0).
    /// </summary>
    Unknown,    // offline o stato non leggibile
    Running,    // ciclo in esecuzione
    Idle,       // connessa ma ferma (non in esecuzione)
    Alarm,      // allarme CNC attivo
    Emergency   // emergenza
}
