using System.IO;
using System.Text.Json;

namespace TracerWPF.Services;

/// <summary>Impostazioni salvate dell'utente.</summary>
public class AppConfig
{
    public string? LicenseKey { get; set; }
}

/// <summary>
/// Carica e salva le impostazioni dell'utente in un file JSON nella cartella dati dell'applicazione.
/// </summary>
public static class AppConfigService
{
    private static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TracerWPF", "config.json");

    public static AppConfig Load()
    {
        if (!File.Exists(ConfigPath)) return new AppConfig();
        return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
    }

    public static void Save(AppConfig settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(settings));
    }

    /// <summary>Vero se l'attivazione non e' richiesta o se una chiave di licenza e' salvata.</summary>
    public static bool IsConfigured(AppConfig settings)
        => !AppSettings.RequireLicenseActivation || !string.IsNullOrWhiteSpace(settings.LicenseKey);
}
