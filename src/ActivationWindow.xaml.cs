/*
 * Prompts for a license key, checks it against the activation server with a GET that carries the
 * key in a header, and stores it in the app config only when the server accepts it. The click
 * handler disables both buttons while the check is pending and re-enables them after an invalid or
 * unreachable result. A valid key closes the dialog with DialogResult true, which App startup
 * requires in order to continue. ValidateLicenseAsync maps a success status to Valid, any other
 * status to Invalid, and any exception to ServerUnreachable.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using TracerWPF.Services;

namespace TracerWPF
{
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Shared by every validation request; the 10-second timeout makes a stalled server end in
        /// an exception, which is reported as ServerUnreachable.
        /// </summary>
        private static readonly HttpClient HttpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        private enum ActivationResult { Valid, Invalid, ServerUnreachable }

        public ActivationWindow()
        {
            InitializeComponent();
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            string key = TxtLicenseKey.Text.Trim();

            // The key is trimmed first, so input of only spaces is rejected here without a network
            // call.
            if (string.IsNullOrEmpty(key))
            {
                ShowMessage("Inserisci una chiave di licenza.");
                return;
            }

            // Stops the user from starting a second check or pressing Exit while the await below
            // is pending.
            BtnActivate.IsEnabled = false;
            BtnExit.IsEnabled = false;
            BtnActivate.Content = "Verifica in corso...";
            HideMessage();

            ActivationResult result = await ValidateLicenseAsync(key);

            switch (result)
            {
                case ActivationResult.Valid:
                    // The key is written only after the server accepts it, so a rejected key never
                    // reaches the config.
                    var settings = AppConfigService.Load();
                    settings.LicenseKey = key;
                    AppConfigService.Save(settings);

                    DialogResult = true;
                    Close();
                    // Returning here skips the button reset below because the window is closing.
                    return;

                case ActivationResult.Invalid:
                    ShowMessage("Chiave di licenza non valida, disattivata o scaduta.");
                    break;

                case ActivationResult.ServerUnreachable:
                    ShowMessage("Impossibile contattare il server di attivazione. Verifica la connessione e riprova.");
                    break;
            }

            // Reached only for Invalid and ServerUnreachable, restoring the buttons so the user
            // can retry.
            BtnActivate.IsEnabled = true;
            BtnExit.IsEnabled = true;
            BtnActivate.Content = "Attiva";
        }

        private static async Task<ActivationResult> ValidateLicenseAsync(string key)
        {
            try
            {
                // TrimEnd prevents a double slash when ApiBaseUrl ends with '/'.
                string endpoint = AppSettings.ApiBaseUrl.TrimEnd('/') + "/api/license/validate";

                using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Add("X-License-Key", key);

                using HttpResponseMessage response = await HttpClient.SendAsync(request);

                // Every non-2xx status, including server errors, counts as Invalid rather than
                // ServerUnreachable.
                return response.IsSuccessStatusCode ? ActivationResult.Valid : ActivationResult.Invalid;
            }
            catch
            {
                // The activation server is not reachable at all.
                // Any network-level failure (DNS, connection refused, timeout,
                // TLS error, ...) ends up here.
                return ActivationResult.ServerUnreachable;
            }
        }

        private void ShowMessage(string text)
        {
            TxtMessage.Text = text;
            TxtMessage.Visibility = Visibility.Visible;
        }

        private void HideMessage()
        {
            TxtMessage.Visibility = Visibility.Collapsed;
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
