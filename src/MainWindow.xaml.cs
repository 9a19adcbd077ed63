/*
 * Main window that lists machine cards, adds them through a dialog or a subnet scan, and polls the
 * Fanuc ones. Each card with a FanucFocasService is connected when it is added. The three-second
 * timer then reads health for connected cards and refreshes the variable list of the selected
 * card, which a selection change also triggers. Closing the window stops the timer before
 * disconnecting and disposing every service.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TracerWPF.Models;
using TracerWPF.Services.Fanuc;

namespace TracerWPF
{
    public partial class MainWindow : Window
    {
        /// <summary>Le chiavi di FanucVariables: una riga per chiave nella lista delle variabili.</summary>
        private static readonly string[] VariableKeys = typeof(FanucVariables)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (string)f.GetValue(null)!)
            .ToArray();

        /// <summary>
        /// Bound as the list's item source, so adding a card shows it; the scan, timer and close
        /// handlers all work from this collection.
        /// </summary>
        private readonly ObservableCollection<MachineCard> _cards = new();
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so Timer_Tick can update cards and controls
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };

        public MainWindow()
        {
            InitializeComponent();
            LstMachines.ItemsSource = _cards;
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        private void BtnAddMachine_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddMachineWindow { Owner = this };
            // Nothing is added when the dialog is cancelled or returns no Result.
            if (dialog.ShowDialog() == true && dialog.Result != null)
                AddMachine(dialog.Result);
        }

        private async void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            string prefix = TxtSubnet.Text.Trim();

            // With a host number after it, the prefix must give a plain IPv4 address (192.168.10.254).
            if (!IPAddress.TryParse(prefix + "254", out IPAddress? lastHost)
                || lastHost.AddressFamily != AddressFamily.InterNetwork
                || lastHost.ToString() != prefix + "254")
            {
                ShowMessage("Inserisci un prefisso di rete valido (es. 192.168.10.).");
                return;
            }

            HideMessage();
            // Disabled so a second scan cannot start while this one runs; it is re-enabled after
            // either outcome.
            BtnScan.IsEnabled = false;
            PrgScan.Value = 0;
            TxtScanStatus.Text = "Scansione in corso...";

            try
            {
                // A Progress<int> created on the UI thread posts each report back to that thread,
                // so setting PrgScan.Value is allowed.
                var found = await FanucScanner.ScanAsync(prefix, progress: new Progress<int>(p => PrgScan.Value = p));
                // Skips machines whose IP already has a card, so repeated scans add no duplicates.
                foreach (var machine in found.Where(m => _cards.All(c => c.Machine.IpAddress != m.IpAddress)))
                    AddMachine(machine);

                // The count includes machines that were already listed and so were not added
                // again.
                TxtScanStatus.Text = $"Trovate {found.Count} macchine Fanuc.";
            }
            catch (Exception ex)
            {
                TxtScanStatus.Text = $"Scansione non riuscita: {ex.Message}";
            }
            BtnScan.IsEnabled = true;
        }

        /// <summary>Aggiunge la card; una macchina Fanuc riceve il proprio servizio FOCAS e viene connessa.</summary>
        private async void AddMachine(MachineInfo machine)
        {
            var card = new MachineCard(machine);
            _cards.Add(card);
            if (card.Service == null) return;

            card.StatusText = "Connessione in corso...";
            try
            {
                // Exceptions must be caught here: this is an async void method, so nothing awaits
                // it to receive them.
                await card.Service.ConnectAsync(machine.IpAddress);
                card.StatusText = "Connessa";
            }
            catch (Exception ex)
            {
                // The card stays in the list, marked offline with the error text.
                machine.IsOnline = false;
                card.StatusText = $"Offline: {ex.Message}";
            }
        }

        /// <summary>
        /// Refreshes at once on selection instead of waiting for the next tick.
        /// </summary>
        private async void LstMachines_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => await RefreshVariablesAsync();

        /// <summary>Mostra CncInfo e le variabili della macchina Fanuc selezionata.</summary>
        private async Task RefreshVariablesAsync()
        {
            var card = LstMachines.SelectedItem as MachineCard;
            // No selection and non-Fanuc cards both clear the panel.
            if (card?.Service == null)
            {
                TxtCncInfo.Text = "";
                LstVariables.ItemsSource = null;
                return;
            }

            // Keys are read one after another, in the order of VariableKeys, and each read is
            // awaited before the next starts.
            var nodes = new List<VariableNode>();
            foreach (string key in VariableKeys)
                nodes.Add(new VariableNode { Name = key, Value = await card.Service.ReadValueAsync(key), IsLeaf = true });

            // Another card may have been selected while the values were read.
            if (LstMachines.SelectedItem != card) return;
            TxtCncInfo.Text = card.Service.CncInfo ?? "";
            LstVariables.ItemsSource = nodes;
        }

        private async void Timer_Tick(object? sender, EventArgs e)
        {
            // ToList takes a snapshot: the awaits let AddMachine add cards in the meantime, and
            // changing the collection during enumeration would throw.
            foreach (var card in _cards.Where(c => c.Service?.IsConnected == true).ToList())
                card.Health = await card.Service!.ReadHealthStatusAsync();

            await RefreshVariablesAsync();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Stopped first so no tick starts reads on services that are about to be disposed.
            _timer.Stop();
            // OfType drops the null services of non-Fanuc cards.
            foreach (var service in _cards.Select(c => c.Service).OfType<FanucFocasService>())
            {
                // Wait blocks until the disconnect finishes, so Dispose runs after it.
                service.DisconnectAsync().Wait();
                service.Dispose();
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
    }

    /// <summary>Card di una macchina: il servizio FOCAS (solo Fanuc), lo stato e il colore del pallino.</summary>
    public class MachineCard : INotifyPropertyChanged
    {
        private MachineHealthStatus _health;
        private string _statusText = "";

        public MachineCard(MachineInfo machine)
        {
            Machine = machine;
            // Only the exact, case-sensitive protocol string "Fanuc" gets a service; any other
            // card keeps Service null.
            if (machine.Protocol == "Fanuc") Service = new FanucFocasService();
        }

        public MachineInfo Machine { get; }
        public FanucFocasService? Service { get; }

        public MachineHealthStatus Health
        {
            get => _health;
            // Only DotBrush is announced, and it is recomputed from _health on each read.
            set { _health = value; OnPropertyChanged(nameof(DotBrush)); }
        }

        /// <summary>
        /// Unknown and any value not listed fall back to gray.
        /// </summary>
        public Brush DotBrush => _health switch
        {
            MachineHealthStatus.Running => Brushes.Green,
            MachineHealthStatus.Idle => Brushes.Gold,
            MachineHealthStatus.Alarm => Brushes.Red,
            MachineHealthStatus.Emergency => Brushes.DarkRed,
            _ => Brushes.Gray
        };

        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
