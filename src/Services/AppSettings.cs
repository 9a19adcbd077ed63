namespace TracerWPF.Services;

/// <summary>
/// Costanti di distribuzione condivise: l'URL dell'API e l'obbligo di attivazione della licenza.
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// This is the base address used for license calls.
    /// </summary>
    public const string ApiBaseUrl = "https://licensing.example";

    /// <summary>
    /// Indica se è richiesta l'attivazione della licenza.
    /// </summary>
    public const bool RequireLicenseActivation = true;
}
