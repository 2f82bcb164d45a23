/*
 * Dialog that collects legend settings. Ok_Click accepts only a non-blank name, trims it, and sets
 * DialogResult to true, which closes a modally shown dialog. Rows and scale fall back to 25 and 1
 * when their text isn't a positive integer, so "0" or "abc" in the rows box gives 25.
 */
using System.Windows;

namespace PelveRio.FilterStudio.UI
{
    public partial class LegendOptionsWindow : Window
    {
        public string LegendName { get; private set; }
        public bool SplitColumns { get; private set; }
        public int MaxRowsPerColumn { get; private set; }
        public int Scale { get; private set; }

        public LegendOptionsWindow(string suggestion)
        {
            InitializeComponent();
            TxtName.Text = suggestion ?? "";
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtName.Text)) return;
            LegendName = TxtName.Text.Trim();
            SplitColumns = ChkSplit.IsChecked == true;
            MaxRowsPerColumn = int.TryParse(TxtRows.Text, out int rows) && rows > 0 ? rows : 25;
            Scale = int.TryParse(TxtScale.Text, out int scale) && scale > 0 ? scale : 1;
            DialogResult = true;
        }
    }
}
