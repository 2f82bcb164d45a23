using System;
using System.Windows;
using DrareRa.Clients;
using DrareRa.Profiles;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.UI
{
    /// <summary>
    /// Pilot AI settings: the config.json options, and the Setup Guide that writes this connector
    /// into an AI assistant's configuration through DrareRa's SetupCoordinator.
    /// </summary>
    public partial class PilotSettingsWindow : Window
    {
        private readonly PilotConfiguration _cfg;

        internal PilotSettingsWindow(PilotConfiguration cfg)
        {
            InitializeComponent();
            _cfg = cfg;
            TxtPort.Text = cfg.Port.ToString();
            ChkAutoStart.IsChecked = cfg.AutoStart;
            ChkExecuteCode.IsChecked = cfg.ExecuteCodeEnabled;
            ChkDynamo.IsChecked = cfg.DynamoEnabled;
            try { ClientsList.ItemsSource = SetupCoordinator.DetectedClients(ConnectorProfile.Revit, SetupMode.Single); }
            catch (Exception ex) { TxtSetupStatus.Text = "Could not list AI assistants: " + ex.Message; }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(TxtPort.Text, out int port) || port < 1024 || port > 65535)
            {
                TxtSetupStatus.Text = "The port must be a number between 1024 and 65535.";
                return;
            }
            _cfg.Port = port;
            _cfg.AutoStart = ChkAutoStart.IsChecked == true;
            _cfg.ExecuteCodeEnabled = ChkExecuteCode.IsChecked == true;
            _cfg.DynamoEnabled = ChkDynamo.IsChecked == true;
            TxtSetupStatus.Text = _cfg.Save() ? "Saved. A new port applies the next time the connector starts." : "Could not save config.json.";
        }

        private void BtnConfigure_Click(object sender, RoutedEventArgs e)
        {
            if (!(ClientsList.SelectedItem is ClientOption client))
            {
                TxtSetupStatus.Text = "Pick an AI assistant first.";
                return;
            }
            var outcome = SetupCoordinator.Configure(client.Id, ConnectorProfile.Revit, SetupMode.Single, msg => PilotLog.Info("[Setup] " + msg));
            TxtSetupStatus.Text = outcome.Message;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
