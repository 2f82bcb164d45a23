/*
 * Shows the outcome of a Formwork run and can save the same figures to an Excel workbook. The
 * constructor takes the run counts and per-category totals in square feet, converts the totals to
 * square metres, and fills the window's text fields and category list in one pass. The export
 * button reuses the values stored in the fields, so the workbook matches what is on screen.
 * Dialogs are raised through the shared Formwork confirm dialog, with a plain message box as
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace PelveRio.Commands.Formwork
{
    /// <summary>
    /// Post-run result window for Formwork: total area, host element count,
    /// per-category areas (largest first), processed / skipped / DirectShape /
    /// written counts, and an export of the same figures to Excel.
    /// </summary>
    public partial class FormworkResultWindow : Window
    {
        // Category totals arrive in square feet; they are shown and exported in square metres.
        private const double SquareFeetToSquareMeters = 0.092903;

        /// <summary>
        /// Set once in the constructor, after null strings are replaced by empty ones. The export
        /// payload and the suggested file name read these fields. Of them, _failed is used only in
        /// the export payload.
        /// </summary>
        private readonly string _projectName;
        private readonly string _scopeLine;
        private readonly List<CategoryRow> _categoryRows;
        private readonly double _totalM2;
        private readonly int _hostOk;
        private readonly int _hostSkip;
        private readonly int _faceDsCount;
        private readonly int _wrote;
        private readonly int _failed;
        private readonly string _skipBreakdown;

        public FormworkResultWindow(
            int hostOk,
            int hostSkip,
            int faceDsCount,
            int wrote,
            int failed,
            Dictionary<string, double> categoryTotals,
            string projectName,
            string scopeLine,
            string skipBreakdown)
        {
            InitializeComponent();
            _projectName = projectName ?? string.Empty;
            _scopeLine = scopeLine ?? string.Empty;
            _hostOk = hostOk;
            _hostSkip = hostSkip;
            _faceDsCount = faceDsCount;
            _wrote = wrote;
            _failed = failed;
            _skipBreakdown = skipBreakdown ?? string.Empty;

            // With both parts present, for example project "Tower" and scope "Level 1", this gives
            // "Tower  •  Level 1". Otherwise it uses whichever part is non-blank.
            string scope;
            if (!string.IsNullOrWhiteSpace(_projectName) && !string.IsNullOrWhiteSpace(_scopeLine))
                scope = _projectName + "  •  " + _scopeLine;
            else
                scope = !string.IsNullOrWhiteSpace(_scopeLine) ? _scopeLine : _projectName;

            if (string.IsNullOrWhiteSpace(scope))
                TxtScope.Visibility = Visibility.Collapsed;
            else
                TxtScope.Text = scope;

            _categoryRows = new List<CategoryRow>();
            double totalSqFt = 0;
            if (categoryTotals != null)
            {
                foreach (KeyValuePair<string, double> kv in categoryTotals)
                {
                    // For example, 100 sq ft becomes 9.2903 m², which is shown as "9.29" with the
                    // current culture's separators.
                    double areaM2 = kv.Value * SquareFeetToSquareMeters;
                    _categoryRows.Add(new CategoryRow
                    {
                        Category = kv.Key,
                        AreaM2 = areaM2,
                        AreaText = areaM2.ToString("N2"),
                    });
                    totalSqFt += kv.Value;
                }
            }
            // The total is converted once from the raw sum, not summed from the rows.
            _totalM2 = totalSqFt * SquareFeetToSquareMeters;
            // Sorting happens after the totals are summed, so the order does not affect the total.
            // Rows with equal areas keep the dictionary's enumeration order.
            _categoryRows = _categoryRows.OrderByDescending(r => r.AreaM2).ToList();

            LstCategories.ItemsSource = _categoryRows;
            TxtTotal.Text = _totalM2.ToString("N2");

            TxtProcessedHero.Text = _hostOk.ToString("N0");
            TxtProcessed.Text = _hostOk.ToString("N0");
            TxtSkipped.Text = _hostSkip.ToString("N0");
            TxtDsCount.Text = _faceDsCount.ToString("N0");
            TxtWrote.Text = _wrote.ToString("N0");

            // The info icon appears only when something was skipped and a breakdown text was
            // supplied. Without a breakdown, the skipped count shows with no tooltip.
            if (_hostSkip > 0 && !string.IsNullOrWhiteSpace(_skipBreakdown))
            {
                SkipInfoIcon.ToolTip = _skipBreakdown;
                SkipInfoIcon.Visibility = Visibility.Visible;
            }
        }

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "Export Formwork Results",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = BuildSuggestedFileName(),
                AddExtension = true,
            };
            // ShowDialog returns a nullable bool, so both null and false count as a cancel.
            if (!(dlg.ShowDialog(this) ?? false))
                return;

            try
            {
                // The category keys come from a dictionary and are unique, so ToDictionary cannot
                // hit a duplicate key. The areas are the converted m² values, not the raw square
                // feet.
                FormworkExportPayload payload = new FormworkExportPayload
                {
                    ProjectName = _projectName,
                    ScopeLabel = _scopeLine,
                    RunBy = Environment.UserName ?? "",
                    RunTimestamp = DateTime.Now,
                    DurationText = "",
                    ProcessedCount = _hostOk,
                    SkippedCount = _hostSkip,
                    DirectShapeCount = _faceDsCount,
                    WroteCount = _wrote,
                    FailedCount = _failed,
                    SkipBreakdown = _skipBreakdown,
                    CategoryTotalsSqM = _categoryRows.ToDictionary(c => c.Category, c => c.AreaM2),
                };
                // Any I/O failure during export, including a locked file, lands in the IOException
                // branch. All other errors get the generic path message.
                FormworkExcelExporter.Export(dlg.FileName, payload);
                PresentInfo(
                    "Export complete",
                    "Results were saved to:\n" + dlg.FileName,
                    FormworkConfirmDialog.DialogIcon.Info);
            }
            catch (IOException ioEx)
            {
                PresentInfo(
                    "Export failed",
                    "The target Excel file is open in another application. Close it and try again.\n\n" + ioEx.Message,
                    FormworkConfirmDialog.DialogIcon.Warning);
            }
            catch (Exception ex)
            {
                PresentInfo(
                    "Export failed",
                    "Could not write the Excel file. Please check the path and try again.\n\n" + ex.Message,
                    FormworkConfirmDialog.DialogIcon.Warning);
            }
        }

        /// <summary>
        /// Characters that are invalid in a file name become underscores. For example, project
        /// "A/B" yields "A_B_&lt;yyyyMMdd_HHmm&gt;_Formwork.xlsx".
        /// </summary>
        private string BuildSuggestedFileName()
        {
            string stem = string.IsNullOrWhiteSpace(_projectName)
                ? "Project"
                : _projectName;
            foreach (char c in Path.GetInvalidFileNameChars())
                stem = stem.Replace(c, '_');
            return $"{stem}_{DateTime.Now:yyyyMMdd_HHmm}_Formwork.xlsx";
        }

        private void PresentInfo(string header, string message, FormworkConfirmDialog.DialogIcon icon)
        {
            try
            {
                // The Win32 owner handle of this window is passed on, so the dialog stacks with
                // the same owner.
                IntPtr owner = new System.Windows.Interop.WindowInteropHelper(this).Owner;
                FormworkConfirmDialog.Show(
                    header, message,
                    "OK",
                    "VELMETIX Tools — Formwork",
                    icon,
                    owner);
            }
            catch
            {
                // The fallback always uses the Information icon, whatever icon was requested.
                MessageBox.Show(this, message, "VELMETIX Tools — Formwork",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Row type for the category list's ItemsSource. AreaText holds the value already
        /// formatted, while AreaM2 keeps the number for sorting and export.
        /// </summary>
        private class CategoryRow
        {
            public string Category { get; set; }
            public double AreaM2 { get; set; }
            public string AreaText { get; set; }
        }
    }
}
