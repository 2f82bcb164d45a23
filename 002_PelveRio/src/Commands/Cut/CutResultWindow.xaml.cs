/*
 * Shows the outcome of a batch cut or uncut run, or of a preview dry run, as a results card filled
 * in entirely by the constructor from counts passed in. Preview mode reports only the pairs that
 * would be processed and relabels the main button Run Now, which invokes a callback and closes the
 * card. Otherwise the labels follow the action, rows with nothing to report are hidden, and a
 * status badge reflects errors, success or cancellation. The Select buttons pass processed or
 * failed IDs to a CutSelectElementsEventHandler, raise its ExternalEvent so Revit performs the
 * selection on its API thread, and then close the card.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;

namespace PelveRio.Commands.Cut
{
    /// <summary>
    /// "VELMETIX Cut — Completed" results card.
    /// </summary>
    public partial class CutResultWindow
    {
        // IDs of the elements that WERE processed (for "Select Elements" and the count display)
        private readonly System.Collections.Generic.List<ElementId> _processedIds;
        /// <summary>
        /// True when the run modified nothing; this changes both the layout and what BtnSelect
        /// does.
        /// </summary>
        private readonly bool _preview;
        /// <summary>
        /// Elements that failed; BtnSelectFailed is shown only outside preview and only when this
        /// list is non-empty.
        /// </summary>
        private readonly System.Collections.Generic.List<ElementId> _failedIds;
        /// <summary>
        /// May be null; SelectIds checks both the handler and the event before using them.
        /// </summary>
        private readonly CutSelectElementsEventHandler _selectHandler;
        private readonly ExternalEvent _selectEvent;
        /// <summary>
        /// When null in preview, BtnSelect is disabled instead of being relabelled.
        /// </summary>
        private readonly Action _runForReal;   // preview only: "Run Now"
        public CutResultWindow(
            CutPickerWindow.BulkCutAction action,
            int solidSuccess, int voidSuccess,
            int alreadyCut, int cannotCut, int errorCount,
            int noCuttingVoidsFamilyCount, int overlapCount, int wouldProcess,
            TimeSpan elapsed,
            System.Collections.Generic.List<ElementId>? processedIds,
            System.Collections.Generic.List<ElementId>? failedIds,
            bool cancelled,
            bool preview,
            CutSelectElementsEventHandler? selectHandler,
            ExternalEvent? selectEvent,
            Action? onRunForReal)
        {
            InitializeComponent();
            // Null ID lists become empty lists, so the counts and the selection checks never meet
            // null.
            _processedIds = processedIds ?? new System.Collections.Generic.List<ElementId>();
            _preview = preview;
            _failedIds = failedIds ?? new System.Collections.Generic.List<ElementId>();
            _selectHandler = selectHandler;
            _selectEvent = selectEvent;
            _runForReal = onRunForReal;

            // N0 groups thousands with no decimals in the current culture; for example, 12345
            // shows as 12,345 in an English culture.
            TxtOverlapCount.Text = overlapCount.ToString("N0");
            TxtElapsed.Text = FormatElapsed(elapsed);
            // The processed count is the length of the ID list, not the sum of the success
            // counters.
            TxtProcessedCount.Text = _processedIds.Count.ToString("N0");

            // Preview is handled first and returns early, so the error row, void note and Select
            // Failed button are never configured for a dry run.
            if (preview)
            {
                // Dry-run mode: nothing was modified, so present "would process" instead of success/failure.
                TxtTitle.Text = "VELMETIX Tools - Preview Results";
                // Any action other than Uncut is worded as cut.
                var verb = action == CutPickerWindow.BulkCutAction.Uncut ? "uncut" : "cut";
                TxtMainMessage.Text = "Preview completed. No modifications were applied to the model.";
                TxtSolidLabel.Text = $"Pairs that would be {verb}:";
                // wouldProcess is read only in preview; the success and failure counters are
                // ignored there.
                TxtSolidCount.Text = wouldProcess.ToString("N0");

                // The void-instance breakdown and "already X" are undefined for a dry run.
                VoidRow.Visibility = Visibility.Collapsed;
                TxtAlreadyLabel.Text = "Pairs already in target state:";
                TxtAlreadyCount.Text = "—";
                CannotRow.Visibility = Visibility.Collapsed;

                // Preview always uses the neutral info badge, whatever the counts.
                SetStatus("i", "VelmetixBrand", "VelmetixBrandSoft");
                if (_runForReal != null)
                {
                    BtnSelect.Content = "Run Now";
                    BtnSelect.ToolTip =
                        "Run this operation for real, using the settings you just previewed.";
                }
                else
                {
                    BtnSelect.IsEnabled = false;
                    BtnSelect.ToolTip = "Element selection is not available in Preview mode.";
                }
                // Returning here skips the final check that disables BtnSelect for an empty
                // processed list, so Run Now stays enabled even with zero processed IDs.
                return;
            }
            else
            {
                // Populate labels based on action
                switch (action)
                {
                    // Only Cut and Uncut set texts here; any other action leaves these labels with
                    // whatever text they already had.
                    case CutPickerWindow.BulkCutAction.Cut:
                        TxtTitle.Text        = "VELMETIX Tools - Cut Completed";
                        TxtMainMessage.Text  = "Cut operation completed successfully.";
                        TxtSolidLabel.Text   = "Solid-solid cuts:";
                        TxtVoidLabel.Text    = "Void instance cuts:";
                        TxtAlreadyLabel.Text = "Pairs already cut:";
                        break;

                    case CutPickerWindow.BulkCutAction.Uncut:
                        TxtTitle.Text        = "VELMETIX Tools - Uncut Completed";
                        TxtMainMessage.Text  = "Uncut operation completed successfully.";
                        TxtSolidLabel.Text   = "Solid-solid cuts removed:";
                        TxtVoidLabel.Text    = "Void instance cuts removed:";
                        TxtAlreadyLabel.Text = "Pairs not cut (skipped):";
                        break;
                }

                // Counts are written even for rows that are hidden below.
                TxtSolidCount.Text   = solidSuccess.ToString("N0");
                TxtVoidCount.Text    = voidSuccess.ToString("N0");
                TxtAlreadyCount.Text = alreadyCut.ToString("N0");
                TxtCannotCount.Text  = cannotCut.ToString("N0");

                // Hide void row if zero
                if (voidSuccess == 0)
                    VoidRow.Visibility = Visibility.Collapsed;

                // Hide cannot-cut row if uncut action
                if (action == CutPickerWindow.BulkCutAction.Uncut)
                    CannotRow.Visibility = Visibility.Collapsed;

                // Show error row only when there are errors
                if (errorCount > 0)
                {
                    // This is the only place ErrorRow is made visible; with no errors its
                    // visibility is left as initialised.
                    ErrorRow.Visibility = Visibility.Visible;
                    TxtErrorCount.Text   = errorCount.ToString("N0");
                }

                // NoCuttingVoids note - only relevant for CUT operations.
                if (action == CutPickerWindow.BulkCutAction.Cut && noCuttingVoidsFamilyCount > 0)
                {
                    // With a count of 1 this reads "1 cutter family has no cutting voids…"; with 3
                    // it reads "3 cutter families have…".
                    TxtVoidNote.Text =
                        $"{noCuttingVoidsFamilyCount:N0} cutter " +
                        (noCuttingVoidsFamilyCount == 1 ? "family has" : "families have") +
                        " no cutting voids, so no void cut was applied. In that family enable " +
                        "“Cut with Voids When Loaded” (Family Category and Parameters), reload it, then re-run.";
                    VoidNoteCard.Visibility = Visibility.Visible;
                }

                // Determine status badge
                bool hasSuccess = (solidSuccess + voidSuccess) > 0;
                // Errors take priority over successes, so 5 solid cuts and 1 error still show the
                // warning badge; zero successes and zero errors also warn.
                if (errorCount > 0)
                    SetStatus("!", "VelmetixWarning", "VelmetixWarningTint");
                else if (hasSuccess)
                    SetStatus("✓", "VelmetixSuccess", "VelmetixSuccessTint");
                else
                    SetStatus("!", "VelmetixWarning", "VelmetixWarningTint");

                // Show "Select Failed" button if there are failed elements
                if (_failedIds.Count > 0)
                {
                    BtnSelectFailed.Visibility = Visibility.Visible;
                }

                // Cancellation is applied last, so its title, message and warning badge override
                // those set above, while the counts still describe the work that finished.
                if (cancelled)
                {
                    TxtTitle.Text = "VELMETIX Tools - Cancelled";
                    TxtMainMessage.Text = "Cancelled. Showing what finished before you stopped — a single Undo reverses all of it.";
                    SetStatus("!", "VelmetixWarning", "VelmetixWarningTint");
                }
            }

            // Default select button (disabled if nothing to select)
            if (_processedIds.Count == 0)
            {
                // Reached only outside preview; with no processed IDs the select action would have
                // nothing to do, so it is disabled.
                BtnSelect.IsEnabled = false;
                BtnSelect.ToolTip = "No elements were modified during this operation.";
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static string FormatElapsed(TimeSpan t)
        {
            // Under one second this shows whole milliseconds (0.4567 s gives "457 ms"); under a
            // minute, seconds with two decimals (12.3 s gives "12.30 s"); otherwise truncated
            // minutes plus the seconds component (125.8 s gives "2 min 5 s").
            if (t.TotalSeconds < 1.0)
                return t.TotalMilliseconds.ToString("F0") + " ms";
            if (t.TotalSeconds < 60.0)
                return t.TotalSeconds.ToString("F2") + " s";
            return ((int)t.TotalMinutes).ToString() + " min " + t.Seconds.ToString() + " s";
        }

        /// <summary>
        /// If a resource key is missing, the current brush is left unchanged instead of an
        /// exception being thrown.
        /// </summary>
        private void SetStatus(string glyph, string fillKey, string tintKey)
        {
            StatusGlyph.Text = glyph;

            // Fill key is the glyph's colour brush.
            if (TryFindResource(fillKey) is Brush fill)
                StatusGlyph.Foreground = fill;

            // Tint key is the soft background behind the glyph.
            if (TryFindResource(tintKey) is Brush tint)
                StatusBadge.Background = tint;
        }

        // ── Event Handlers ────────────────────────────────────────────────────

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only the left button starts a drag, because WPF's DragMove requires the left mouse
            // button to be down.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            // In preview the button is either Run Now or disabled, so this branch never selects
            // elements.
            if (_preview)
            {
                // "Run Now": kick off the real operation with the same settings, then close
                // so the user is back on the model.
                if (_runForReal == null) return;
                try
                {
                    // If the callback throws, the card stays open and reports the message instead
                    // of closing.
                    _runForReal.Invoke();
                }
                catch (Exception ex)
                {
                    VelmetixConfirmDialog.ShowInfo(
                        "Batch Cut",
                        "Could not start the run",
                        "Re-open Batch Cut and run it again. (" + ex.Message + ")",
                        VelmetixConfirmIntent.Warning,
                        new System.Windows.Interop.WindowInteropHelper(this).Handle);
                    return;
                }
                Close();
                return;
            }
            SelectIds(_processedIds);
        }

        private void BtnSelectFailed_Click(object sender, RoutedEventArgs e)
        {
            SelectIds(_failedIds);
        }

        private void SelectIds(System.Collections.Generic.List<ElementId>? ids)
        {
            // Null or empty lists return silently and the card stays open.
            if (ids == null || ids.Count == 0) return;

            if (_selectHandler == null || _selectEvent == null)
            {
                VelmetixConfirmDialog.ShowInfo(
                    "Batch Cut",
                    "Selection unavailable",
                    "Selection service is unavailable. Please re-run the command.",
                    VelmetixConfirmIntent.Warning,
                    new System.Windows.Interop.WindowInteropHelper(this).Handle);
                return;
            }

            // Hand the IDs to the handler and raise the ExternalEvent so Revit
            // executes the selection on the API thread.
            try
            {
                // The handler reads IdsToSelect when Revit later runs the event; the list
                // reference is stored, not a copy.
                _selectHandler.IdsToSelect = ids;
                _selectEvent.Raise();
            }
            catch (Exception ex)
            {
                VelmetixConfirmDialog.ShowInfo(
                    "Batch Cut",
                    "Could not select elements",
                    "Unable to initiate selection: " + ex.Message,
                    VelmetixConfirmIntent.Danger,
                    new System.Windows.Interop.WindowInteropHelper(this).Handle);
                return;
            }

            // The card closes only after the event was raised; the failure paths above keep it
            // open.
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
