/*
 * Gates startup on a configured license: when the loaded settings are not configured, the
 * activation dialog must return true or the app shuts down. It then shows a splash, runs timed
 * status steps, and opens the main window, which becomes Current.MainWindow and ends the
 * application when closed.
 */
using System.Windows;
using TracerWPF.Services;

namespace TracerWPF
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var settings = AppConfigService.Load();

            if (!AppConfigService.IsConfigured(settings))
            {
                var activationWindow = new ActivationWindow();
                // ShowDialog blocks until the activation window closes; null or false both lead to
                // shutdown.
                bool? activated = activationWindow.ShowDialog();

                if (activated != true)
                {
                    Shutdown();
                    return;
                }
            }

            var splash = new SplashWindow();
            splash.Show();

            // Run boot sequence
            InitializeAsync(splash);
        }

        /// <summary>
        /// async void lets OnStartup return while the steps run; the splash stays open until the
        /// main window is shown.
        /// </summary>
        private async void InitializeAsync(SplashWindow splash)
        {
            await RunStepAsync(splash, "Caricamento configurazione", 600);
            await RunStepAsync(splash, "Inizializzazione sessione", 600);
            await RunStepAsync(splash, "Inizializzazione moduli protocollo", 1000);

            var main = new MainWindow();
            Current.MainWindow = main;
            // Closing the main window shuts the app down explicitly, whatever other windows are
            // open.
            main.Closed += (s, e) => Current.Shutdown();
            main.Show();

            // close splash after main window is ready
            splash.Close();
        }

        /// <summary>
        /// Each step only updates the splash text and waits the fixed delay; no work happens in it.
        /// </summary>
        private static async Task RunStepAsync(SplashWindow splash, string message, int delayMs)
        {
            splash.SetStatus(message);
            await Task.Delay(delayMs);
        }
    }
}
