using System.Diagnostics;
using System.IO;
using System.Windows;
using PelveRio.Deliver.Export;

namespace PelveRio.Deliver.UI
{
    /// <summary>Shows the run summary (files, errors, warnings, info) and opens the output folder.</summary>
    public partial class DeliverResultWindow : Window
    {
        private readonly string _outputFolder;

        public DeliverResultWindow(DeliverRunResult result, string outputFolder)
        {
            InitializeComponent();
            _outputFolder = outputFolder;
            TxtSummary.Text = result?.Summary ?? "The export did not return a result.";
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_outputFolder) && Directory.Exists(_outputFolder))
                Process.Start(new ProcessStartInfo(_outputFolder) { UseShellExecute = true });
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
