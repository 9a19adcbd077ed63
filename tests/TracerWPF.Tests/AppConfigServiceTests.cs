/*
 * Round-trips a license key through AppConfigService in a temporary configuration folder, checking
 * IsConfigured before and after.
 */
using TracerWPF.Services;

namespace TracerWPF.Tests;

public class AppConfigServiceTests
{
    [Fact]
    public void SavedLicenseKeyIsLoadedBackAndConfigures()
    {
        // On Linux the application-data folder is XDG_CONFIG_HOME: point it away from the real profile.
        string folder = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        try
        {
            // The fresh folder has no config.json, so Load returns an empty AppConfig; this
            // assertion holds only while activation is required.
            Assert.False(AppConfigService.IsConfigured(AppConfigService.Load()));

            var settings = AppConfigService.Load();
            settings.LicenseKey = "KEY-1234";
            AppConfigService.Save(settings);

            var loaded = AppConfigService.Load();
            Assert.Equal("KEY-1234", loaded.LicenseKey);
            Assert.True(AppConfigService.IsConfigured(loaded));
        }
        finally
        {
            // Setting null removes the variable; the recursive delete also removes the TracerWPF
            // folder that Save created.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Directory.Delete(folder, true);
        }
    }
}
