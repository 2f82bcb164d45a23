using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace PelveRio.Commands.Coordination.ColumnSwap
{
    /// <summary>
    /// Pre-flight summary modal for the Column Swap COMMIT action.
    /// Shows what's about to happen — scope, target family, count,
    /// new types, and any non-matching rows — and asks the user to
    /// confirm before any Revit transaction touches the model.
    /// </summary>
    internal partial class ColumnSwapConfirmDialog : Window
    {
        /// <summary>
        /// False until Confirm is clicked; closing by ✕, Cancel or any other route leaves it false.
        /// </summary>
        public bool IsConfirmed { get; private set; }

        private ColumnSwapConfirmDialog()
        {
            InitializeComponent();
        }

        /// <summary>Static entry point — builds, populates, parents the dialog,
        /// shows modally, returns true if user clicked Confirm.</summary>
        public static bool Show(
            string scope,
            string targetFamily,
            int totalFound,
            int matched,
            ICollection<string> newTypes,
            int problematic,
            bool autoCreateMissing,
            IntPtr ownerHandle)
        {
            // Fields are filled in before the window is shown so the height set by SizeToContent
            // already fits the text.
            var dlg = new ColumnSwapConfirmDialog();
            dlg.PopulateFields(scope, targetFamily, totalFound, matched,
                newTypes, problematic, autoCreateMissing);
            // With a zero handle the dialog has no owner, and CenterOwner cannot center it over
            // Revit.
            if (ownerHandle != IntPtr.Zero)
            {
                try
                {
                    var hook = new System.Windows.Interop.WindowInteropHelper(dlg);
                    hook.Owner = ownerHandle;
                }
                catch { }
            }
            // Blocks until the dialog closes, so this must run on a thread with a WPF dispatcher.
            dlg.ShowDialog();
            return dlg.IsConfirmed;
        }

        private void PopulateFields(
            string scope,
            string targetFamily,
            int totalFound,
            int matched,
            ICollection<string> newTypes,
            int problematic,
            bool autoCreateMissing)
        {
            TxtScope.Text = scope ?? "—";
            TxtFamily.Text = targetFamily ?? "—";
            TxtFound.Text = totalFound.ToString();
            TxtMatched.Text = matched.ToString();

            // A null newTypes counts as zero new types.
            int newCount = newTypes != null ? newTypes.Count : 0;
            TxtNewTypes.Text = newCount.ToString();

            // If auto-create is off, reword the New Types badge to make the
            // outcome crystal-clear: those rows won't be changed.
            if (newCount > 0 && !autoCreateMissing)
            {
                // When auto-create is off, the badge switches from amber to red and the note says
                // the rows are skipped instead of created.
                TxtNewTypesNote.Text = "will be skipped (auto-create is off)";
                NewTypesBadge.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFE, 0xE2, 0xE2));
                TxtNewTypes.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xB9, 0x1C, 0x1C));
            }

            // Show a sample of up to 6 new type names so the user can spot
            // an obviously odd entry.
            if (newCount > 0)
            {
                // Names are sorted case-insensitively before the first six are taken, so the same
                // input always shows the same sample.
                var sample = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Take(
                        System.Linq.Enumerable.OrderBy(
                            newTypes, n => n, System.StringComparer.OrdinalIgnoreCase), 6));
                string preview = string.Join(", ", sample);
                // For example, 9 new types shows six names followed by " … (+3 more)".
                if (newCount > sample.Count)
                    preview += $" … (+{newCount - sample.Count} more)";
                TxtNewTypesPreview.Text = preview;
                TxtNewTypesPreview.Visibility = Visibility.Visible;
            }

            if (problematic > 0)
            {
                TxtProblematic.Text = problematic.ToString();
                ProblematicRow.Visibility = Visibility.Visible;
            }

            // Subheader tone — used only on the first informational line.
            // Stays neutral; the badges below carry any signal.
            string subheader;
            // Branches are checked in order; the final fallback is reached only when there are
            // problematic rows and no new types.
            if (newCount == 0 && problematic == 0)
                subheader = $"All {totalFound} columns match existing arch types.";
            else if (newCount > 0 && autoCreateMissing)
                subheader = $"{matched} match · {newCount} new arch types will be created from sizes.";
            else if (newCount > 0 && !autoCreateMissing)
                subheader = $"{matched} match · {newCount} will be skipped because auto-create is off.";
            else
                subheader = "Review the summary below.";

            TxtSubheader.Text = subheader;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the borderless window be moved by its custom title bar.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            Close();
        }
    }
}
