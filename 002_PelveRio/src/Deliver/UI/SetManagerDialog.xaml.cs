/*
 * Lists a Revit document's View Sheet Sets and lets the user rename, delete, or create them, with
 * every change going through the static ViewSheetSetOps helpers. SetManagerDialog reads the
 * document directly to fill its lists. It sends each change as a SetMutateRequest through
 * MutateActionSync and reloads the list after each success. SetManagerHostHandler opens the dialog
 * modally inside an external event, so each mutation runs within that Execute call. It binds the
 * hook to ViewSheetSetOps and wraps everything in PrintWarningSuppressor.
 * ViewSheetSetCreateHandler applies one operation per Execute from fields set beforehand and
 * passes the resulting error, or null, to OnComplete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using PelveRio.Common.UI;

namespace PelveRio.Deliver.UI
{
    /// <summary>
    /// Manager for View Sheet Sets. Lists every set in the project, lets the
    /// user rename/delete, and — if the caller wired up a <c>GetTickedItemIds</c>
    /// delegate — saves a NEW set out of the wizard's current ticked
    /// selection without applying anything locally.
    /// </summary>
    public partial class SetManagerDialog : Window
    {
        /// <summary>
        /// The document the dialog reads set names and contents from; changes to it go through
        /// MutateActionSync, not through this field.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// Snapshot of one set taken at refresh time: Count is not live, and Id is kept so the
        /// selected set can be re-fetched to list its contents.
        /// </summary>
        private sealed class SetEntry
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public ElementId Id { get; set; }
        }

        /// <summary>
        /// Bound as the list box's ItemsSource, so Clear/Add in RefreshSets update the visible list
        /// directly; it is also what the rename and create duplicate-name checks search.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<SetEntry> _sets
            = new System.Collections.ObjectModel.ObservableCollection<SetEntry>();

        /// <summary>
        /// Optional: returns the currently ticked item ids in the wizard so
        /// the "New from selection" button can save them as a set. Null if
        /// the caller doesn't support that.
        /// </summary>
        public Func<List<ElementId>> GetTickedItemIds;

        /// <summary>
        /// Synchronous set-mutation hook run on the Revit API thread.
        /// Returns an error message, or null on success.
        /// </summary>
        public Func<SetMutateRequest, string> MutateActionSync;

        /// <summary>
        /// InitializeComponent must run before SetsListBox is touched; the first fill waits for
        /// Loaded, so the list is read once the window is shown.
        /// </summary>
        public SetManagerDialog(Document doc)
        {
            InitializeComponent();
            _doc = doc;
            SetsListBox.ItemsSource = _sets;
            Loaded += (s, e) => RefreshSets(null);
        }

        /// <summary>
        /// Rebuilds the whole list from the document; selectAfter names the entry to reselect
        /// (exact, case-sensitive match), and null or an unmatched name leaves no selection.
        /// </summary>
        private void RefreshSets(string selectAfter)
        {
            _sets.Clear();
            try
            {
                // Sorted case-insensitively, so "alpha", "Beta", "gamma" list in that order
                // regardless of capitalisation.
                var sets = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewSheetSet))
                    .Cast<ViewSheetSet>()
                    .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (var s in sets)
                {
                    // The count is found by enumerating the set's Views, since the entry stores
                    // only a number.
                    int n = 0;
                    try { foreach (View _ in s.Views) n++; }
                    catch { /* unreadable set; list it with 0 */ }
                    _sets.Add(new SetEntry { Name = s.Name, Count = n, Id = s.Id });
                }
            }
            catch { /* leave the list with what was collected */ }

            // Used after rename/create so the affected set stays selected and its contents
            // reappear.
            if (!string.IsNullOrWhiteSpace(selectAfter))
            {
                var match = _sets.FirstOrDefault(s => string.Equals(s.Name, selectAfter, StringComparison.Ordinal));
                if (match != null) SetsListBox.SelectedItem = match;
            }
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            StatusText.Text = _sets.Count == 0
                ? "No saved sets in this project yet."
                : $"{_sets.Count} set(s) total";
        }

        /// <summary>
        /// With no selection, the editing controls are disabled and the contents pane is cleared;
        /// otherwise the set is re-read from the document.
        /// </summary>
        private void SetsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SetsListBox.SelectedItem is not SetEntry sel)
            {
                NameTextBox.Text = "";
                NameTextBox.IsEnabled = false;
                BtnSaveName.IsEnabled = false;
                BtnDelete.IsEnabled = false;
                ContentsListBox.ItemsSource = null;
                ContentsLabel.Text = "Contents";
                return;
            }

            NameTextBox.Text = sel.Name;
            NameTextBox.IsEnabled = true;
            BtnSaveName.IsEnabled = true;
            BtnDelete.IsEnabled = true;

            var rows = new List<string>();
            try
            {
                // If the id no longer resolves to a ViewSheetSet, rows stays empty and the label
                // reads "Contents (0 items)".
                if (_doc.GetElement(sel.Id) is ViewSheetSet vss)
                {
                    foreach (View v in vss.Views)
                    {
                        // Sheets show as number plus name (for example "A101  Ground Floor");
                        // other views show a bracketed type label, for example "[Floor Plan]
                        // Level 1".
                        if (v is ViewSheet vs) rows.Add(vs.SheetNumber + "  " + vs.Name);
                        else rows.Add("[" + FriendlyViewType(v.ViewType) + "]  " + v.Name);
                    }
                }
            }
            catch { /* show whatever rows were collected */ }
            ContentsListBox.ItemsSource = rows;
            // Pluralises the count: 1 gives "Contents (1 item)", 3 gives "Contents (3 items)".
            ContentsLabel.Text = $"Contents ({rows.Count} item{(rows.Count == 1 ? "" : "s")})";
        }

        private void BtnSaveName_Click(object sender, RoutedEventArgs e)
        {
            if (SetsListBox.SelectedItem is not SetEntry sel) return;
            // The name is trimmed first, so "  Set A  " is compared and saved as "Set A"; blank
            // input or an unchanged name does nothing.
            var newName = (NameTextBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(newName)) return;
            // Comparisons are ordinal, so a case-only change such as "Set A" to "set a" counts as
            // a real rename, and the duplicate check below skips the selected entry itself.
            if (string.Equals(newName, sel.Name, StringComparison.Ordinal)) return;

            // Don't allow renaming onto a name another set already uses.
            if (_sets.Any(s => !ReferenceEquals(s, sel) && string.Equals(s.Name, newName, StringComparison.Ordinal)))
            {
                VelmetixConfirmDialog.ShowInfo("VELMETIX Deliver — Rename",
                    "Name already in use",
                    $"A set named \"{newName}\" already exists. Pick a different name.",
                    ownerHandle: GetOwnerHandle());
                return;
            }

            // The user must confirm before anything reaches the document; Cancel returns with no
            // change.
            if (!VelmetixConfirmDialog.Show("VELMETIX Deliver — Rename set",
                $"Rename \"{sel.Name}\" to \"{newName}\"?",
                "The saved set keeps its sheets and views — only its name changes.",
                "Rename", "Cancel", GetOwnerHandle()))
                return;

            // On success the list reloads and reselects the set under its new name.
            Mutate(new SetMutateRequest { Op = ViewSheetSetOp.Rename, OldName = sel.Name, NewName = newName },
                onComplete: _ => RefreshSets(newName));
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (SetsListBox.SelectedItem is not SetEntry sel) return;
            if (!VelmetixConfirmDialog.Show("VELMETIX Deliver — Delete set",
                $"Delete \"{sel.Name}\"?",
                "This removes the set from the project. The sheets and views inside the set are NOT deleted — only the saved selection is removed.",
                "Delete", "Cancel", GetOwnerHandle()))
                return;

            // On success the list reloads with nothing selected, because the deleted set is gone.
            Mutate(new SetMutateRequest { Op = ViewSheetSetOp.Delete, TargetName = sel.Name },
                onComplete: _ => RefreshSets(null));
        }

        private void BtnNewFromSelection_Click(object sender, RoutedEventArgs e)
        {
            // With no GetTickedItemIds delegate this becomes an empty list, so the user sees the
            // "Nothing ticked" message.
            var ticked = GetTickedItemIds?.Invoke() ?? new List<ElementId>();
            if (ticked.Count == 0)
            {
                VelmetixConfirmDialog.ShowInfo("VELMETIX Deliver — New set",
                    "Nothing ticked",
                    "Tick at least one sheet or view in the wizard's Selection step before creating a set from it.",
                    ownerHandle: GetOwnerHandle());
                return;
            }
            const string title = "VELMETIX Deliver — New set from selection";
            // Prompts with "New Set" as the default text and shows how many items will go into the
            // set.
            var name = VelmetixInputDialog.Show(title,
                $"Name for the new set ({ticked.Count} item{(ticked.Count == 1 ? "" : "s")}):",
                "New Set",
                owner: this);
            // A cancelled or blank input ends the flow; otherwise the name is trimmed before the
            // duplicate check.
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();

            // Refuse duplicates.
            if (_sets.Any(s => string.Equals(s.Name, name, StringComparison.Ordinal)))
            {
                VelmetixConfirmDialog.ShowInfo("VELMETIX Deliver — New set",
                    "Name already in use",
                    $"A set named \"{name}\" already exists. Pick a different name.",
                    ownerHandle: GetOwnerHandle());
                return;
            }

            // The host's hook creates with overwrite off, so a name clash that this local check
            // misses still comes back as an error message.
            Mutate(new SetMutateRequest { Op = ViewSheetSetOp.Create, Name = name, ViewIds = ticked },
                onComplete: _ => RefreshSets(name));
        }

        /// <summary>
        /// Runs the hook synchronously on the calling thread; a thrown exception becomes an error
        /// message like a returned one, and onComplete runs only on success, always with null.
        /// </summary>
        private void Mutate(SetMutateRequest req, Action<string> onComplete)
        {
            if (MutateActionSync == null)
            {
                VelmetixConfirmDialog.ShowInfo("VELMETIX Deliver", "Internal wiring missing",
                    "Set mutate handler not wired by host. Restart the Deliver command.",
                    ownerHandle: GetOwnerHandle());
                return;
            }
            // Only the rename/delete controls and the name box are disabled here; they stay
            // disabled until the hook returns.
            SetButtonsEnabled(false);
            StatusText.Text = "Working…";
            string error = null;
            try { error = MutateActionSync(req); }
            catch (Exception ex) { error = ex.Message; }
            SetButtonsEnabled(true);
            if (!string.IsNullOrEmpty(error))
            {
                StatusText.Text = "Last operation failed.";
                VelmetixConfirmDialog.ShowInfo("VELMETIX Deliver", "Operation failed", error,
                    ownerHandle: GetOwnerHandle());
                return;
            }
            StatusText.Text = "Done.";
            onComplete?.Invoke(null);
        }

        /// <summary>
        /// Re-enabling still depends on a selection, so with nothing selected the three controls
        /// stay disabled.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            BtnSaveName.IsEnabled = enabled && SetsListBox.SelectedItem != null;
            BtnDelete.IsEnabled = enabled && SetsListBox.SelectedItem != null;
            NameTextBox.IsEnabled = enabled && SetsListBox.SelectedItem != null;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Window handle used to parent the message dialogs; IntPtr.Zero is returned if it can't be
        /// obtained.
        /// </summary>
        private nint GetOwnerHandle()
        {
            try { return new System.Windows.Interop.WindowInteropHelper(this).Handle; }
            catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Maps known view types to display labels; any other value falls back to CamelSplit of the
        /// enum name.
        /// </summary>
        private static string FriendlyViewType(ViewType vt)
        {
            switch (vt)
            {
                case ViewType.ThreeD:           return "3D View";
                case ViewType.FloorPlan:        return "Floor Plan";
                case ViewType.CeilingPlan:      return "Ceiling Plan";
                case ViewType.Elevation:        return "Elevation";
                case ViewType.Section:          return "Section";
                case ViewType.DrawingSheet:     return "Sheet";
                case ViewType.DraftingView:     return "Drafting View";
                case ViewType.AreaPlan:         return "Area Plan";
                // EngineeringPlan is labelled "Structural Plan".
                case ViewType.EngineeringPlan:  return "Structural Plan";
                case ViewType.Detail:           return "Detail";
                case ViewType.Legend:           return "Legend";
                case ViewType.Schedule:         return "Schedule";
                case ViewType.Report:           return "Report";
                case ViewType.Rendering:        return "Rendering";
                case ViewType.Walkthrough:      return "Walkthrough";
                default:                        return CamelSplit(vt.ToString());
            }
        }

        /// <summary>
        /// Inserts a space before every uppercase letter that follows a
        /// non-uppercase character. Fallback only — known view types above are
        /// already friendly.
        /// </summary>
        private static string CamelSplit(string s)
        {
            // Worked example: "CostReport" gives "Cost Report"; a run of capitals stays together,
            // so "ABCDef" is unchanged because each capital follows another capital.
            if (string.IsNullOrEmpty(s)) return s;
            // The extra 4 is only an initial capacity; the builder grows if more spaces are
            // needed.
            var sb = new System.Text.StringBuilder(s.Length + 4);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(s[i - 1])) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Request passed to the Set Manager dialog's synchronous mutate hook.
    /// </summary>
    public sealed class SetMutateRequest
    {
        /// <summary>
        /// Which fields matter depends on Op: Create reads Name and ViewIds, Rename reads OldName
        /// and NewName, and Delete reads TargetName.
        /// </summary>
        public ViewSheetSetOp Op;
        public string Name;
        public string OldName;
        public string NewName;
        public string TargetName;
        public List<ElementId> ViewIds;
    }

    /// <summary>
    /// External-event host that shows the modal SetManagerDialog on the
    /// Revit API thread; mutations inside the dialog run synchronously
    /// through its <c>MutateActionSync</c> hook.
    /// </summary>
    public class SetManagerHostHandler : IExternalEventHandler
    {
        /// <summary>
        /// These fields are read when Execute runs, so they must be set before the external event
        /// is raised; Document serves both the dialog and the mutate hook.
        /// </summary>
        public Document Document;
        public nint OwnerHandle;
        public Func<List<ElementId>> GetTickedItemIds;
        public Action OnClosed;

        /// <summary>
        /// ShowDialog blocks inside Execute, so every mutation the dialog requests runs during this
        /// one external-event call, with the print-settings suppression attached throughout.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                PrintWarningSuppressor.Run(app, () =>
                {
                    var dlg = new SetManagerDialog(Document)
                    {
                        GetTickedItemIds = GetTickedItemIds,
                        MutateActionSync = (req) =>
                        {
                            switch (req.Op)
                            {
                                case ViewSheetSetOp.Create:
                                    // Create is called with overwrite false, so an existing name
                                    // comes back as an error instead of replacing that set.
                                    return ViewSheetSetOps.Create(Document, req.Name, req.ViewIds, false);
                                case ViewSheetSetOp.Rename:
                                    return ViewSheetSetOps.Rename(Document, req.OldName, req.NewName);
                                case ViewSheetSetOp.Delete:
                                    return ViewSheetSetOps.Delete(Document, req.TargetName);
                                default:
                                    return "Unknown operation.";
                            }
                        }
                    };
                    try
                    {
                        var helper = new System.Windows.Interop.WindowInteropHelper(dlg);
                        // Parents the dialog to the caller's window when a handle was given,
                        // otherwise to Revit's main window.
                        helper.Owner = OwnerHandle != IntPtr.Zero ? OwnerHandle : app.MainWindowHandle;
                    }
                    catch { /* fall through with default owner */ }
                    dlg.ShowDialog();
                });
            }
            catch (Exception ex)
            {
                // Tell the user why the dialog didn't open; guard so a failing
                // message box can't propagate to Revit.
                try
                {
                    VelmetixConfirmDialog.ShowInfo("VELMETIX Deliver — Manage sets", "Could not open",
                        ex.Message,
                        ownerHandle: OwnerHandle);
                }
                catch { /* dialog itself failed; nothing more we can do */ }
            }
            finally
            {
                // Runs in finally, so the host is notified whether the dialog opened and closed
                // normally or failed to open.
                try { OnClosed?.Invoke(); } catch { /* closing hook failed; ignore */ }
            }
        }

        public string GetName() => "VELMETIX Deliver — Set Manager Host";
    }

    /// <summary>
    /// Runs a body while automatically accepting Revit dialogs whose message
    /// mentions print settings.
    /// </summary>
    public static class PrintWarningSuppressor
    {
        /// <summary>
        /// With a null body nothing runs; with a null app the body runs without the dialog hook.
        /// </summary>
        public static void Run(UIApplication app, Action body)
        {
            if (body == null) return;
            if (app == null)
            {
                body();
                return;
            }

            EventHandler<DialogBoxShowingEventArgs> handler = (s, e) =>
            {
                try
                {
                    // Only task dialogs and message boxes supply a message; other dialog kinds
                    // leave it empty and are not overridden.
                    var message = "";
                    if (e is TaskDialogShowingEventArgs taskDialog)
                        message = taskDialog.Message ?? "";
                    else if (e is MessageBoxShowingEventArgs messageBox)
                        message = messageBox.Message ?? "";

                    // A case-insensitive substring match, so "Print Settings" or "print settings"
                    // anywhere in the message makes the dialog return result 1.
                    if (message.IndexOf("print settings", StringComparison.OrdinalIgnoreCase) >= 0)
                        e.OverrideResult(1); // IDOK
                }
                catch { /* never let the dialog hook throw into Revit */ }
            };

            // The handler is attached only for the body's duration and detached in finally, so it
            // doesn't outlive the body even if the body throws.
            app.DialogBoxShowing += handler;
            try
            {
                body();
            }
            finally
            {
                try { app.DialogBoxShowing -= handler; } catch { /* already detached */ }
            }
        }
    }

    /// <summary>
    /// View Sheet Set operations shared by <see cref="ViewSheetSetCreateHandler"/>
    /// and the Set Manager dialog. All entry points run on the Revit API
    /// thread and return an error message, or null on success. Each one
    /// re-resolves the set by name so it's safe against the user kicking
    /// off two operations back-to-back.
    /// </summary>
    public static class ViewSheetSetOps
    {
        /// <summary>
        /// An exact, case-sensitive name match; if several sets share a name, the first one
        /// collected is returned.
        /// </summary>
        public static ViewSheetSet FindByName(Document doc, string name)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheetSet))
                .Cast<ViewSheetSet>()
                .FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal));
        }

        /// <summary>
        /// Create a new set containing the given views; if a set with the
        /// same name already exists and <paramref name="overwrite"/> is true
        /// it's deleted first, otherwise an error message is returned.
        /// </summary>
        public static string Create(Document doc, string name,
            List<ElementId> viewIds, bool overwrite)
        {
            // Input is checked before any transaction starts, so bad input leaves the document
            // untouched.
            if (doc == null) return "Active document missing.";
            if (string.IsNullOrWhiteSpace(name)) return "Set name is empty.";
            if (viewIds == null || viewIds.Count == 0)
                return "Nothing selected — tick at least one sheet or view first.";

            using (var t = new Transaction(doc, "Deliver — Save View Sheet Set"))
            {
                t.Start();
                var existing = FindByName(doc, name);
                if (existing != null)
                {
                    if (!overwrite)
                    {
                        t.RollBack();
                        return $"A set named \"{name}\" already exists. Pick a different name.";
                    }
                    // With overwrite on, the old set is deleted inside the same transaction before
                    // the new one is saved under its name.
                    doc.Delete(existing.Id);
                }

                var pm = doc.PrintManager;
                // The ViewSheetSetting is used with the print range set to Select, so the range is
                // switched before the setting is read.
                pm.PrintRange = PrintRange.Select;
                var setting = pm.ViewSheetSetting;
                var viewSet = new ViewSet();
                // Ids that don't resolve to a View are skipped, so the saved set can hold fewer
                // items than were passed in.
                foreach (var id in viewIds)
                {
                    if (doc.GetElement(id) is View v) viewSet.Insert(v);
                }
                // The current set's views are replaced, and SaveAs then stores that selection as a
                // named set.
                setting.CurrentViewSheetSet.Views = viewSet;
                setting.SaveAs(name);
                t.Commit();
            }
            return null;
        }

        /// <summary>
        /// Rename an existing set through ViewSheetSetting.Rename on the
        /// PrintManager.
        /// </summary>
        public static string Rename(Document doc, string oldName, string newName)
        {
            if (doc == null) return "Active document missing.";
            if (string.IsNullOrWhiteSpace(oldName)) return "Old name is empty.";
            if (string.IsNullOrWhiteSpace(newName)) return "New name is empty.";
            // Identical names count as success with no transaction.
            if (string.Equals(oldName, newName, StringComparison.Ordinal)) return null;
            var existing = FindByName(doc, oldName);
            if (existing == null)
                return $"Set \"{oldName}\" no longer exists in the project.";
            // Both name checks happen outside the transaction, so a missing source or a taken
            // target name never starts one.
            if (FindByName(doc, newName) != null)
                return $"A set named \"{newName}\" already exists.";

            using (var t = new Transaction(doc, "Deliver — Rename View Sheet Set"))
            {
                t.Start();
                var pm = doc.PrintManager;
                pm.PrintRange = PrintRange.Select;
                var setting = pm.ViewSheetSetting;
                // Rename acts on the current set, so the found set is made current first.
                setting.CurrentViewSheetSet = existing;
                setting.Rename(newName);
                t.Commit();
            }
            return null;
        }

        /// <summary>
        /// Delete an existing set by deleting its element from the document —
        /// no PrintManager involvement.
        /// </summary>
        public static string Delete(Document doc, string name)
        {
            if (doc == null) return "Active document missing.";
            if (string.IsNullOrWhiteSpace(name)) return "Set name is empty.";
            var existing = FindByName(doc, name);
            if (existing == null)
                return $"Set \"{name}\" no longer exists.";

            using (var t = new Transaction(doc, "Deliver — Delete View Sheet Set"))
            {
                t.Start();
                // Deleting the element removes only the saved set; the views and sheets it lists
                // are separate elements.
                doc.Delete(existing.Id);
                t.Commit();
            }
            return null;
        }
    }

    /// <summary>
    /// External-event handler that applies one View Sheet Set mutation on
    /// the Revit API thread and reports the error (or null) through
    /// <see cref="OnComplete"/>.
    /// </summary>
    public class ViewSheetSetCreateHandler : IExternalEventHandler
    {
        /// <summary>
        /// The operation and its inputs are fields set before the external event is raised; one
        /// operation runs per Execute.
        /// </summary>
        public Document Document;
        /// <summary>
        /// Defaults to an empty list, so a Create with no ids returns the "Nothing selected"
        /// message instead of failing on null.
        /// </summary>
        public List<ElementId> ViewIds = new List<ElementId>();
        public ViewSheetSetOp Op;
        public string SetName;
        public bool OverwriteIfExists;
        public string OldName;
        public string NewName;
        public string DeleteTargetName;
        public Action<string> OnComplete;

        /// <summary>
        /// Any exception from the operation or the suppressor becomes the error message, so
        /// OnComplete always receives either a message or null.
        /// </summary>
        public void Execute(UIApplication app)
        {
            string error = null;
            try
            {
                PrintWarningSuppressor.Run(app, () =>
                {
                    switch (Op)
                    {
                        case ViewSheetSetOp.Create:
                            error = ViewSheetSetOps.Create(Document, SetName, ViewIds, OverwriteIfExists);
                            break;
                        case ViewSheetSetOp.Rename:
                            error = ViewSheetSetOps.Rename(Document, OldName, NewName);
                            break;
                        case ViewSheetSetOp.Delete:
                            error = ViewSheetSetOps.Delete(Document, DeleteTargetName);
                            break;
                        default:
                            error = "Unknown operation.";
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                // Runs in finally, so the callback fires exactly once per Execute, including after
                // an exception.
                try { OnComplete?.Invoke(error); }
                catch { /* callback failed; don't propagate into Revit */ }
            }
        }

        public string GetName() => "VELMETIX Deliver — View Sheet Set Mutate";
    }
}
