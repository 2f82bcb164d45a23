using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;
namespace PelveRio.Commands.Coordination.ColumnSwap
{
    internal partial class ColumnSwapResultWindow : Window
    {
        private readonly UIApplication _uiapp;

        public ColumnSwapResultWindow(UIApplication uiapp, ColumnSwapResult result, IntPtr ownerHandle)
        {
            InitializeComponent();
            _uiapp = uiapp;
            try
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                // A zero handle leaves the window unowned, and CenterOwner then has nothing to
                // centre on. Any failure to attach the owner is ignored so the dialog still opens.
                if (ownerHandle != IntPtr.Zero) helper.Owner = ownerHandle;
            }
            catch { }
            // A null result is shown as an empty run, which lands in the "Column Swap finished"
            // headline with all counters at zero.
            Populate(result ?? new ColumnSwapResult());
        }

        private void Populate(ColumnSwapResult result)
        {
            // Abort path: hide the stat/section blocks and just show the
            // message. Any populated AbortMessage comes with zeroed
            // counters, so a single branch handles it.
            if (!string.IsNullOrEmpty(result.AbortMessage))
            {
                TxtHeadline.Text = "Nothing to do";
                AbortBox.Visibility = Visibility.Visible;
                TxtAbortMessage.Text = result.AbortMessage;
                StatsRow.Visibility = Visibility.Collapsed;
                AutoCreatedSection.Visibility = Visibility.Collapsed;
                ErrorSection.Visibility = Visibility.Collapsed;
                TxtFooterHint.Text = string.Empty;
                return;
            }

            // ── Stat tiles ──────────────────────────────────────────
            TxtCreated.Text = result.CreatedCount.ToString();
            TxtDeleted.Text = result.DeletedCount.ToString();
            TxtParams.Text = result.ParametersCopied.ToString();
            TxtUnjoin.Text = result.UnjoinCount.ToString();

            // A null ErrorItems counts as zero failures. Every later branch reads errCount rather
            // than the list itself.
            int errCount = result.ErrorItems?.Count ?? 0;
            // The headline order matters: successes with no errors, then mixed, then errors only.
            // Zero created with zero errors falls through to the neutral "finished".
            if (errCount == 0 && result.CreatedCount > 0)
            {
                TxtHeadline.Text = "Column Swap completed successfully";
            }
            else if (errCount > 0 && result.CreatedCount > 0)
            {
                TxtHeadline.Text = "Column Swap completed with some failures";
            }
            else if (errCount > 0)
            {
                TxtHeadline.Text = "Column Swap failed";
            }
            else
            {
                TxtHeadline.Text = "Column Swap finished";
            }

            // ── Annotations section ────────────────────────────────
            // Surface "X tags transferred · Y lost" in one section so
            // the user sees the round-trip summary in a single glance,
            // with the loss counts highlighted.
            int totalTransferred = result.TagsTransferred + result.DimensionsTransferred;
            int totalLost = result.TagsLost + result.DimensionsLost;
            if (totalTransferred > 0 || totalLost > 0)
            {
                var transferParts = new List<string>();
                if (result.TagsTransferred > 0)       transferParts.Add($"{result.TagsTransferred} tag(s) re-hosted");
                if (result.DimensionsTransferred > 0) transferParts.Add($"{result.DimensionsTransferred} dimension(s) rebuilt");

                // Loss counts can exist with nothing transferred, so this placeholder keeps the
                // section from showing a blank line.
                TxtAnnotationsLine.Text = transferParts.Count > 0
                    ? string.Join(" · ", transferParts)
                    : "No annotations could be re-hosted.";

                // TxtAnnotationsLost starts collapsed in XAML and is only ever made visible here,
                // never hidden again. This relies on Populate running once per window.
                if (totalLost > 0)
                {
                    var lostParts = new List<string>();
                    if (result.TagsLost > 0)       lostParts.Add($"{result.TagsLost} tag(s)");
                    if (result.DimensionsLost > 0) lostParts.Add($"{result.DimensionsLost} dimension(s)");
                    TxtAnnotationsLost.Text = "Could not transfer " + string.Join(" and ", lostParts) + " — review manually.";
                    TxtAnnotationsLost.Visibility = Visibility.Visible;
                }

                AnnotationsSection.Visibility = Visibility.Visible;
            }

            // ── Auto-created types sub-list ─────────────────────────
            if (result.AutoCreatedTypes != null && result.AutoCreatedTypes.Count > 0)
            {
                TxtAutoCreatedHeader.Text = $"AUTO-CREATED TYPES ({result.AutoCreatedTypes.Count})";
                // The list is bound directly, not copied, so its items are rendered with their
                // ToString text.
                AutoCreatedList.ItemsSource = result.AutoCreatedTypes;
                AutoCreatedSection.Visibility = Visibility.Visible;
            }
            else
            {
                AutoCreatedSection.Visibility = Visibility.Collapsed;
            }

            // ── Failed section ──────────────────────────────────────
            if (errCount > 0)
            {
                TxtErrorHeader.Text = $"FAILED ({errCount})";
                // Each error item is rendered through ErrorItemTemplate, whose Show button binds
                // its Tag to the item's NewColumnId.
                ErrorList.ItemsSource = result.ErrorItems;
                ErrorSection.Visibility = Visibility.Visible;
            }
            else
            {
                ErrorSection.Visibility = Visibility.Collapsed;
            }

            // ── Footer hint text — collapses success + partial-success
            // into one short line so the eye lands somewhere stable.
            string footer;
            // With zero errors and zero created, this still reads "All 0 column(s) swapped."
            if (errCount == 0)
                footer = $"All {result.CreatedCount} column(s) swapped.";
            else if (result.CreatedCount > 0)
                footer = $"{result.CreatedCount} swapped · {errCount} failed.";
            else
                footer = "No columns were swapped.";

            TxtFooterHint.Text = footer;
        }

        // ── Handlers ──────────────────────────────────────────────
        private void ShowInView_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(sender is System.Windows.Controls.Button btn) || btn.Tag == null) return;
                // The button's Tag carries the column ElementId value.
                // Pull it back out and use UIDocument.ShowElements.
                long idLong;
                // Tag comes from a binding, so it may be a boxed long, an int or a string.
                // Anything that will not convert means there is nothing to show, not an error.
                try { idLong = Convert.ToInt64(btn.Tag); }
                catch { return; }
                // Zero is treated as "no new column", which covers failure rows that never
                // produced one.
                if (idLong == 0) return;

                UIDocument uidoc = _uiapp?.ActiveUIDocument;
                if (uidoc == null) return;

                var doc = uidoc.Document;
                ElementId eid = PelveRio.Core.Utils.IdUtil.FromLong(idLong);
                if (eid == null || eid == ElementId.InvalidElementId) return;
                // The column may have been deleted or undone since the swap ran. Skip elements the
                // document no longer resolves so ShowElements is never handed a missing id.
                if (doc.GetElement(eid) == null) return;

                // Select + frame in the active view so the user can visually
                // confirm the column's location without leaving the dialog.
                uidoc.Selection.SetElementIds(new List<ElementId> { eid });
                uidoc.ShowElements(eid);
            }
            catch
            {
                // Failed focus is non-fatal — the user just won't see the
                // view jump. Don't spawn another error dialog from the
                // result window itself.
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Title-bar drag for the borderless window.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        // ── Cap the scrollable content height to 75% of the primary
        // screen's work area, minus the fixed chrome. A long
        // auto-created / failed list would otherwise push the dialog
        // off the bottom of the screen — at which point the title bar
        // drops off-screen and you can't drag or close the window. The
        // ScrollViewer wrapping the stack panels handles the actual
        // overflow once its MaxHeight is reached.
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                double workH = SystemParameters.WorkArea.Height;
                if (workH < 400) workH = 400;
                // Worked example: a 1040 px work area gives 1040 * 0.75 - 154 = 626 px for the
                // scroll area. The 400 px floor on the work area and the 220 px floor on the
                // result keep a usable list on very small screens.
                double maxH = workH * 0.75 - 154; // room for title bar, footer and margins
                if (maxH < 220) maxH = 220;
                ContentScroll.MaxHeight = maxH;
            }
            catch
            {
                // Fallback height if reading the work area throws, so the content still scrolls
                // instead of growing without limit.
                ContentScroll.MaxHeight = 600;
            }
        }
    }
}
