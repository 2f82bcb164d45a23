/*
 * Lists conflicting cells so the user can resolve them one by one or in bulk. When the caller asks
 * for the result, each row's chosen resolution is written back onto its original conflict object.
 */
using System.Linq;
using System.Windows;
using PelveRio.ParaFlow.Core;

namespace PelveRio.ParaFlow.UI
{
    public partial class ConflictDiffDialog : Window
    {
        public System.Collections.Generic.List<ConflictRow> Rows { get; }

        public ConflictDiffDialog(System.Collections.Generic.IEnumerable<ConflictCell> conflicts)
        {
            InitializeComponent();

            // A null input gives an empty grid. The count text reads, for example, "1 conflict" or
            // "3 conflicts".
            Rows = (conflicts ?? new System.Collections.Generic.List<ConflictCell>()).Select(c => new ConflictRow(c)).ToList();
            ConflictGrid.ItemsSource = Rows;
            TxtCount.Text = $"{Rows.Count} conflict{(Rows.Count == 1 ? "" : "s")}";
        }

        public System.Collections.Generic.List<ConflictCell> GetResolvedConflicts()
        {
            // Copies each row's resolution onto its source object and returns those same objects,
            // so the caller's conflicts are changed in place.
            return Rows.Select(r => { r.Source.Resolution = r.Resolution; return r.Source; }).ToList();
        }

        private void SetAll(ConflictResolution resolution)
        {
            foreach (var r in Rows) r.Resolution = resolution;
        }

        private void BtnAllExcel_Click(object sender, RoutedEventArgs e) => SetAll(ConflictResolution.TakeExcel);
        private void BtnAllRevit_Click(object sender, RoutedEventArgs e) => SetAll(ConflictResolution.TakeRevit);
        private void BtnSkipAll_Click(object sender, RoutedEventArgs e) => SetAll(ConflictResolution.Skip);

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
