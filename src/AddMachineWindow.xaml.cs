/*
 * Collects an IP address and a protocol choice, checks that the address parses, and builds a
 * MachineInfo for the caller to read from Result once the dialog returns true. Result stays null
 * when the dialog is cancelled or the address is rejected.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using TracerWPF.Models;

namespace TracerWPF
{
    public partial class AddMachineWindow : Window
    {
        public MachineInfo? Result { get; private set; }

        public AddMachineWindow()
        {
            InitializeComponent();
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            string ip = TxtIpAddress.Text.Trim();

            // The parsed value is discarded; the trimmed text is stored exactly as typed.
            if (!IPAddress.TryParse(ip, out _))
            {
                ShowMessage("Inserisci un indirizzo IP valido (es. 192.168.10.100).");
                return;
            }

            // Index 0 means Fanuc; any other selection, including no selection (-1), produces an
            // OPC UA entry.
            bool isOpcUa = CmbProtocol.SelectedIndex != 0;

            // Only the OPC UA entry gets an EndpointUrl, on port 4840; both kinds are marked
            // online without any connection attempt.
            Result = isOpcUa
                ? new MachineInfo
                {
                    Name        = $"Server OPC UA ({ip})",
                    IpAddress   = ip,
                    Protocol    = "OPC UA",
                    EndpointUrl = $"opc.tcp://{ip}:4840",
                    IsOnline    = true
                }
                : new MachineInfo
                {
                    Name      = $"Fanuc CNC ({ip})",
                    IpAddress = ip,
                    Protocol  = "Fanuc",
                    IsOnline  = true
                };

            DialogResult = true;
            Close();
        }

        private void ShowMessage(string text)
        {
            TxtMessage.Text = text;
            TxtMessage.Visibility = Visibility.Visible;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
