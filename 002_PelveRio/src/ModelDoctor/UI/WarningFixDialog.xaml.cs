/*
 * Modal picker for warning fixes. The static Show method builds one row per fix option from an
 * existing analysis, with each row's checkbox preset from the option's default. Show then blocks
 * on ShowDialog. Apply collects the keys of the rows still checked into _result and closes with a
 * true result; Cancel or any other close leads Show to return null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using PelveRio.ModelDoctor.Warnings;

namespace PelveRio.ModelDoctor.UI
{
    public partial class WarningFixDialog : System.Windows.Window
    {
        private List<WarningOptionVm> _options;
        private List<string> _result;

        /// <summary>
        /// The constructor is private, so the dialog can only be opened through Show.
        /// </summary>
        private WarningFixDialog()
        {
            InitializeComponent();
        }

        // Opens the fix picker for an already computed analysis.
        // Returns the keys of the checked fixes, or null if the user cancelled.
        public static List<string> Show(WarningAnalysis a, System.Windows.Window owner, string title = "Fix Warnings")
        {
            WarningFixDialog dlg = new WarningFixDialog();
            if (dlg.TxtBanner != null && !string.IsNullOrEmpty(title)) dlg.TxtBanner.Text = title;

            // A null analysis or option list gives no rows. The empty-state text is then shown and
            // Apply is disabled, which leaves Cancel as the only way out.
            List<WarningFixOption> opts = (a != null && a.Options != null) ? a.Options : new List<WarningFixOption>();
            dlg._options = opts.Select(o => new WarningOptionVm
            {
                Key = o.Key,
                DisplayName = o.DisplayName,
                FixDescription = o.FixDescription,
                Count = o.Count,
                IsDestructive = o.IsDestructive,
                IsChecked = o.DefaultChecked
            }).ToList();
            dlg.OptionsList.ItemsSource = dlg._options;

            int manual = (a != null) ? a.ManualCount : 0;
            // With no manual-review count, the text is cleared rather than left at its XAML
            // default.
            dlg.TxtManual.Text = manual > 0 ? manual.ToString() + " other warning(s) need manual review." : "";

            if (dlg._options.Count == 0)
            {
                dlg.TxtEmpty.Visibility = Visibility.Visible;
                dlg.BtnApply.IsEnabled = false;
            }

            if (owner != null) dlg.Owner = owner;
            else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            bool? ok = dlg.ShowDialog();
            // Only a true dialog result returns the keys. An Apply with nothing checked returns an
            // empty list, which callers can tell apart from a cancel.
            return (ok == true) ? dlg._result : null;
        }

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove needs the left button down, so other buttons are ignored.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // The keys are read from the row objects at click time, so unchecking a row in the
            // list drops its key.
            _result = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(_options, o => o.IsChecked), o => o.Key));
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    // Row view-model for the warning fix picker (theme-colored list rows).
    public sealed class WarningOptionVm
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public string FixDescription { get; set; }
        public int Count { get; set; }
        public bool IsDestructive { get; set; }
        public bool IsChecked { get; set; }
        public string CountText { get { return Count.ToString(); } }
        public Visibility DestructiveVisibility
        {
            get { return IsDestructive ? Visibility.Visible : Visibility.Collapsed; }
        }
    }
}
