/*
 * A modeless WPF window for a Revit face-area workflow: the user picks faces, per-host face counts
 * and area totals are listed, and the totals are written into a chosen Area parameter. The button
 * handlers do not touch the model. They set a request id, plus a parameter name where one is
 * needed, on the external event handler and raise the ExternalEvent, so the model work runs in
 * Revit's API context. The window and the handler share one FaceAreaState: the window reads
 * HostTotals, Picks and per-host statuses from it to build grid rows and enable buttons. The
 * internal methods wrap their work in Dispatcher calls so they run on the window's thread. The
 * parameter picker is filled from the FamilyManager in a family document, or from the binding map
 * plus a sample of placed elements in a project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;

namespace PelveRio.Commands.Formwork.FaceArea
{
    public partial class FaceAreaWindow : Window
    {
        /// <summary>
        /// Used to reach the active document on every reload and refresh, and the Revit main window
        /// handle for ownership.
        /// </summary>
        private readonly UIApplication _uiapp;
        /// <summary>
        /// The same instance is passed to the handler in the constructor, so changes the handler
        /// makes show up here on the next RefreshUI.
        /// </summary>
        private readonly FaceAreaState _state = new FaceAreaState();
        private readonly FaceAreaExternalEventHandler _handler;
        /// <summary>
        /// Created once, bound to _handler; each Raise asks Revit to run the handler once, using
        /// whatever Request it holds at that time.
        /// </summary>
        private readonly ExternalEvent _exEvent;

        /// <summary>
        /// Bound to the grid as ItemsSource; RefreshUI clears and rebuilds it, so rows are not kept
        /// across refreshes.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<HostAreaRow> _rows
            = new System.Collections.ObjectModel.ObservableCollection<HostAreaRow>();

        // Parameter picker — one VM, bound in XAML.
        private readonly FaceAreaParamVM _paramVm = new FaceAreaParamVM();

        // Set while a parameter creation is in flight; disables the Create button.
        private bool _createInFlight;

        /// <summary>
        /// InitializeComponent must run first so the named controls exist; the handler is built
        /// after _state exists, and the parameter load and first refresh come last because they
        /// touch the controls and the document.
        /// </summary>
        public FaceAreaWindow(UIApplication uiapp)
        {
            InitializeComponent();
            _uiapp = uiapp;

            // Own the window against the Revit main window.
            try
            {
                // Setting Owner to Revit's window handle keeps this window tied to Revit and lets
                // it centre on it; a zero handle or any interop exception falls back to centring
                // on the screen.
                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                IntPtr revitHwnd = _uiapp.MainWindowHandle;
                if (revitHwnd != IntPtr.Zero)
                {
                    helper.Owner = revitHwnd;
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
            }
            catch
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Rows are bound once here; later refreshes only change the collection's contents.
            GridHosts.ItemsSource = _rows;
            CmbParams.DataContext = _paramVm;
            _handler = new FaceAreaExternalEventHandler(this, _state);
            _exEvent = ExternalEvent.Create(_handler);

            Closed += (s, e) => { };

            LoadWritableAreaParameters();
            RefreshUI(_uiapp, _state);
        }

        /// <summary>
        /// Lets the custom title bar move the window; only the left button starts DragMove.
        /// </summary>
        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// A new interop helper is built on each read; the handle is passed to dialogs as their
        /// owner.
        /// </summary>
        private IntPtr OwnerHandle =>
            new System.Windows.Interop.WindowInteropHelper(this).Handle;

        public void ShowMessage(string msg)
        {
            // Runs on the caller's thread with no Dispatcher call, unlike ShowError and
            // PostDialog; its callers here are UI event handlers.
            VelmetixConfirmDialog.ShowInfo("VELMETIX Tools — Surface Area",
                                      msg, string.Empty, OwnerHandle);
        }

        /// <summary>
        /// Shows an error dialog synchronously on the window's dispatcher.
        /// </summary>
        internal void ShowError(string mainInstruction, string details)
        {
            // Invoke blocks the calling thread until the dialog is closed; a null details value
            // becomes an empty string.
            Dispatcher.Invoke(() => VelmetixConfirmDialog.ShowInfo(
                "VELMETIX Tools — Surface Area",
                mainInstruction, details ?? string.Empty,
                VelmetixConfirmIntent.Danger, OwnerHandle));
        }

        // Queues a result dialog on the dispatcher without blocking the caller.
        private void PostDialog(string mainInstruction, string details, VelmetixConfirmIntent intent)
        {
            // BeginInvoke returns at once and the dialog shows later at Background priority;
            // exceptions thrown while showing it are swallowed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { VelmetixConfirmDialog.ShowInfo(
                    "VELMETIX Tools — Surface Area",
                    mainInstruction, details ?? string.Empty,
                    intent, OwnerHandle); }
                catch { /* owner gone / closing — nothing to show */ }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Info-styled wrapper over PostDialog; details is optional.
        /// </summary>
        internal void PostInfo(string mainInstruction, string details = null)
        {
            PostDialog(mainInstruction, details, VelmetixConfirmIntent.Info);
        }

        /// <summary>
        /// Danger-styled wrapper over PostDialog.
        /// </summary>
        internal void PostError(string mainInstruction, string details)
        {
            PostDialog(mainInstruction, details, VelmetixConfirmIntent.Danger);
        }

        /// <summary>
        /// Disables the Create button while a parameter creation is in flight.
        /// </summary>
        internal void SetCreateBusy(bool busy)
        {
            // The flag and the button state change together on the UI thread, so
            // BtnCreateParam_Click's guard and the button's IsEnabled agree.
            Dispatcher.Invoke(() =>
            {
                _createInFlight = busy;
                if (BtnCreateParam != null) BtnCreateParam.IsEnabled = !busy;
            });
        }

        // Shows the window if hidden, restores it from minimized and brings it forward.
        internal void ShowAndActivate()
        {
            // Show runs only when the window is hidden, for example after BtnSelectFaces_Click hid
            // it; WindowState Normal also restores it from minimized.
            Dispatcher.Invoke(() =>
            {
                if (!IsVisible) Show();
                WindowState = WindowState.Normal;
                Activate();
            });
        }

        // --- Button handlers -------------------------------------------------

        private void BtnSelectFaces_Click(object sender, RoutedEventArgs e)
        {
            // Hide (not Close): the window stays alive while the user picks faces.
            Hide();
            // Request must be set before Raise, because the handler reads it when Revit runs the
            // event.
            _handler.Request = FaceAreaExternalEventHandler.RequestId.StartSelection;
            _exEvent.Raise();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // With no hosts listed there is nothing to clear, so no confirmation is shown and no
            // event is raised.
            if (_state.HostTotals.Count == 0) return;
            if (!VelmetixConfirmDialog.Show("VELMETIX Tools — Surface Area",
                    "Clear all selected faces?",
                    "All picked faces will be removed from the list. This cannot be undone.",
                    "Clear", "Cancel", VelmetixConfirmIntent.Danger, OwnerHandle))
                return;
            // Runs only after the user confirms in the danger dialog.
            _handler.Request = FaceAreaExternalEventHandler.RequestId.Clear;
            _exEvent.Raise();
        }

        private void BtnUndo_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is raised when there are no picks; RefreshUI also disables BtnUndo in that
            // case.
            if (_state.Picks.Count == 0) return;
            _handler.Request = FaceAreaExternalEventHandler.RequestId.Undo;
            _exEvent.Raise();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes the window without raising any handler request.
            Close();
        }

        private void BtnFinish_Click(object sender, RoutedEventArgs e)
        {
            // Read the param name on the UI thread before raising the handler.
            var chosen = _paramVm.SelectedParam;
            // A blank or whitespace selection only shows a message; no write request is sent.
            if (string.IsNullOrWhiteSpace(chosen))
            {
                ShowMessage("Please select a target Area parameter.");
                return;
            }
            // SelectedParamName is copied before Request and Raise, so the handler reads the name
            // captured on the UI thread.
            _handler.SelectedParamName = chosen;
            _handler.Request = FaceAreaExternalEventHandler.RequestId.FinishWrite;
            _exEvent.Raise();
        }

        // Copy the selected row's ElementId / Area / Family Name to the clipboard.
        private void MenuCopyElementId_Click(object sender, RoutedEventArgs e)
        {
            // Copies only when a row is selected and the value is not empty; clipboard exceptions,
            // such as the clipboard being held by another process, are ignored.
            if (GridHosts.SelectedItem is HostAreaRow row && !string.IsNullOrEmpty(row.ElementId))
                try { System.Windows.Clipboard.SetText(row.ElementId); } catch { }
        }

        private void MenuCopyArea_Click(object sender, RoutedEventArgs e)
        {
            // Same guard as the ElementId copy, applied to the formatted area text.
            if (GridHosts.SelectedItem is HostAreaRow row && !string.IsNullOrEmpty(row.TotalAreaFormatted))
                try { System.Windows.Clipboard.SetText(row.TotalAreaFormatted); } catch { }
        }

        private void MenuCopyFamilyName_Click(object sender, RoutedEventArgs e)
        {
            // Same guard, applied to the family name column.
            if (GridHosts.SelectedItem is HostAreaRow row && !string.IsNullOrEmpty(row.FamilyName))
                try { System.Windows.Clipboard.SetText(row.FamilyName); } catch { }
        }

        private void BtnCreateParam_Click(object sender, RoutedEventArgs e)
        {
            // Blocks a second creation while the first is still running; SetCreateBusy(false)
            // clears this flag.
            if (_createInFlight) return;

            Autodesk.Revit.DB.Document doc = null;
            // Any failure while reading the active document counts as no document.
            try { doc = _uiapp?.ActiveUIDocument?.Document; } catch { }
            if (doc == null) { ShowMessage("No active document."); return; }

            // If IsFamilyDocument throws, the project wording is used.
            bool family = false;
            try { family = doc.IsFamilyDocument; } catch { }

            // The note and units strings are only text for the create dialog and do not change
            // which categories the handler binds.
            string note = family
                ? "This family only. A family parameter is not a project parameter — the " +
                  "value travels with the family when it is loaded into a project."
                : "Walls, Floors, Roofs, Ceilings, Structural Framing, Structural Columns, " +
                  "Structural Foundations, Columns, Stairs, Ramps and Generic Models — plus " +
                  "the categories of any host already in the list below.";
            string units = family
                ? "Follows this family's Area unit."
                : "Follows the project's Area unit — set it under Manage > Project Units.";

            // The dialog offers SA_SurfaceArea as the default name and checks input with
            // FaceAreaParamCreator.ValidateName; a null result means the user cancelled.
            var name = FaceAreaCreateParamDialog.Show(this,
                "SA_SurfaceArea", family, note, units,
                FaceAreaParamCreator.ValidateName);
            if (name == null) return;

            // The busy flag is set before the raise so a quick second click
            // cannot start a second creation.
            SetCreateBusy(true);
            // NewParamName is set before Request and Raise, the same order the finish path uses.
            _handler.NewParamName = name;
            _handler.Request = FaceAreaExternalEventHandler.RequestId.CreateParameter;
            _exEvent.Raise();
        }

        /// <summary>
        /// Re-populates the parameter combo from the active document and selects
        /// <paramref name="preferred"/>.
        /// </summary>
        internal void ReloadParameters(string preferred)
        {
            // Callable from other threads; the nested Invoke inside LoadWritableAreaParameters
            // then runs inline because it is already on the dispatcher thread.
            Dispatcher.Invoke(() => LoadWritableAreaParameters(preferred));
        }

        // Populates the picker's source list — writable, non-formula Area
        // parameters — and leaves the selection logic to the VM.
        private void LoadWritableAreaParameters(string preferred = null)
        {
            // Runs the whole load on the UI thread, because it changes the bound VM.
            Dispatcher.Invoke(() =>
            {
                var doc = _uiapp?.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    _paramVm.SetParameters(null, "No active document.", null);
                    return;
                }
                // The case-insensitive set merges names across sources: "Area" then "AREA" keeps
                // one entry, with the casing seen first.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Family document: read the FamilyManager parameters instead of
                // the project's parameter bindings.
                if (doc.IsFamilyDocument)
                {
                    // A family document returns inside this branch, so bindings and the model
                    // sample are never read for it.
                    CollectAreaParamsFromFamilyManager(doc, names);
                    // Sorted with the default string comparer before being handed to the VM.
                    var famNames = names.OrderBy(x => x).ToList();
                    if (famNames.Count == 0)
                    {
                        _paramVm.SetParameters(null,
                            "This family has no Area parameter — click Create to add one.", null);
                        return;
                    }
                    _paramVm.SetParameters(famNames, null, preferred);
                    return;
                }

                // Bindings are always read in a project; the model sample adds to the same set.
                CollectAreaParamsFromBindings(doc, names);
                // The model sample also runs when a preferred name is given
                // (e.g. right after a parameter was created).
                if (names.Count == 0 || preferred != null) CollectAreaParamsFromModelSample(doc, names);

                var sourceNames = names.OrderBy(x => x).ToList();
                if (sourceNames.Count == 0)
                {
                    _paramVm.SetParameters(null,
                        "No writable Area parameters found — click Create to add one.", null);
                    return;
                }
                // A list with no message; the VM chooses the selection, using preferred when it is
                // given.
                _paramVm.SetParameters(sourceNames, null, preferred);
            });
        }

        // Family-document source: the FamilyManager's parameters, writable,
        // not driven by a formula, and of Area spec.
        private static void CollectAreaParamsFromFamilyManager(
            Autodesk.Revit.DB.Document doc, HashSet<string> names)
        {
            // The outer try covers a missing or failing FamilyManager; the inner try skips one
            // unreadable parameter and keeps the rest.
            try
            {
                var mgr = doc.FamilyManager;
                if (mgr == null) return;
                foreach (Autodesk.Revit.DB.FamilyParameter famParam in mgr.Parameters)
                {
                    if (famParam == null) continue;
                    try
                    {
                        if (famParam.IsReadOnly) continue;
                        // Formula-driven parameters cannot be written — skip them.
                        if (famParam.IsDeterminedByFormula) continue;
                        // Besides the Area spec, the value must be stored as a double.
                        if (famParam.StorageType != StorageType.Double) continue;
                        if (!IsAreaDefinition(famParam.Definition)) continue;
                        var enc = famParam.Definition?.Name;
                        if (!string.IsNullOrWhiteSpace(enc)) names.Add(enc);
                    }
                    catch { /* defensive — one unreadable parameter */ }
                }
            }
            catch { /* FamilyManager unavailable — empty source list */ }
        }

        // Source 1 — every instance-bound parameter in the document's binding
        // map that resolves to an Area spec.
        private static void CollectAreaParamsFromBindings(Autodesk.Revit.DB.Document doc, HashSet<string> names)
        {
            try
            {
                // In the forward iterator, Key is the Definition and Current is its Binding; type
                // bindings are skipped, so only instance-bound names are listed.
                var it = doc.ParameterBindings.ForwardIterator();
                while (it.MoveNext())
                {
                    var def = it.Key;
                    if (def == null) continue;
                    if (it.Current is not InstanceBinding) continue;
                    if (!IsAreaDefinition(def)) continue;
                    if (!string.IsNullOrWhiteSpace(def.Name)) names.Add(def.Name);
                }
            }
            catch { /* defensive — no bindings readable */ }
        }

        // Spec gate shared by all sources — the data type compare first, the
        // legacy ParameterType property (read via reflection) as the fallback.
        private static bool IsAreaDefinition(Autodesk.Revit.DB.Definition def)
        {
            // A null definition never matches.
            if (def == null) return false;
            try
            {
                // The spec check comes first; if GetDataType throws, the reflection check below
                // still runs.
                if (def.GetDataType() == SpecTypeId.Area) return true;
            }
            catch { /* defensive */ }
            try
            {
                // Looking the property up by name at runtime means the code does not depend on
                // ParameterType being present in the API; it matches only when the value's text
                // equals "Area", ignoring case.
                var prop = def.GetType().GetProperty("ParameterType",
                    BindingFlags.Public | BindingFlags.Instance);
                if (prop != null)
                {
                    var ptype = prop.GetValue(def, null);
                    if (ptype != null &&
                        ptype.ToString().Equals("Area", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { /* defensive */ }
            return false;
        }

        // Source 2 — bounded sample of placed elements across the main host
        // categories plus Generic Models.
        private static void CollectAreaParamsFromModelSample(Autodesk.Revit.DB.Document doc, HashSet<string> names)
        {
            // Seven categories are sampled, in this order.
            var cats = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_Walls, BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_Roofs
            };
            // At most 160 instances are read per category, and sampling stops once the set holds
            // 120 names; names already added from the bindings count toward that 120.
            const int PerCat = 160, Cap = 120;
            foreach (var bic in cats)
            {
                // Only placed instances are read, not element types; Take stops the collector
                // after PerCat elements.
                var sampled = new FilteredElementCollector(doc).OfCategory(bic)
                    .WhereElementIsNotElementType().Take(PerCat).ToList();
                foreach (var el in sampled)
                {
                    foreach (Autodesk.Revit.DB.Parameter p in el.Parameters)
                    {
                        // Read-only parameters are skipped, as in the other sources.
                        if (p == null || p.IsReadOnly) continue;
                        if (p.StorageType != StorageType.Double) continue;
                        if (!IsAreaDefinition(p.Definition)) continue;
                        if (string.IsNullOrWhiteSpace(p.Definition.Name)) continue;
                        names.Add(p.Definition.Name);
                        if (names.Count >= Cap) break;
                    }
                    // The same Cap test repeats at each loop level, so reaching 120 ends the
                    // parameter, element and category loops together.
                    if (names.Count >= Cap) break;
                }
                if (names.Count >= Cap) break;
            }
        }

        // --- UI refresh ------------------------------------------------------

        internal void RefreshUI(UIApplication uiapp, FaceAreaState state)
        {
            // With no active document this returns before clearing, so the previous rows stay on
            // screen.
            Dispatcher.Invoke(() =>
            {
                var doc = uiapp?.ActiveUIDocument?.Document;
                if (doc == null) return;

                _rows.Clear();

                // HostTotals is keyed by host ElementId; each value's Count is that host's face
                // count, and the sum over all hosts gives the overall face count.
                var totalFaces = state.HostTotals.Sum(kv => kv.Value.Count);
                TxtFaceCount.Text = totalFaces.ToString();
                TxtHostCount.Text = state.HostTotals.Count.ToString();

                // Areas are summed in internal units and converted once, so the grand total is
                // rounded once rather than per row.
                var grandInternal = state.HostTotals.Sum(kv => kv.Value.Area);
                // Format grand total in project units (m² etc.)
                TxtGrandTotal.Text = FormatArea3(doc, grandInternal);

                // One row per host element.
                foreach (var kv in state.HostTotals)
                {
                    // GetElement can return null, for example for a deleted host; the row then
                    // shows "-" for its category and family.
                    var hostElt = doc.GetElement(kv.Key);

                    // "Host Family Name" column: the family name of the host's type.
                    string familyName = "-";
                    if (hostElt != null)
                    {
                        try
                        {
                            // Family instances take the family name from their symbol; other
                            // elements look up their type, using its FamilyName or else its Name.
                            if (hostElt is FamilyInstance fi)
                                familyName = fi.Symbol?.FamilyName ?? "-";
                            else if (doc.GetElement(hostElt.GetTypeId()) is ElementType et)
                                familyName = et.FamilyName ?? et.Name ?? "-";
                        }
                        catch { familyName = "-"; }
                    }

                    // Status merges the write state and its note through StatusText.
                    var row = new HostAreaRow
                    {
                        Category = hostElt?.Category != null ? hostElt.Category.Name : "-",
                        FamilyName = familyName,
                        ElementId = kv.Key.ToString(),
                        FaceCount = kv.Value.Count,
                        TotalAreaFormatted = FormatArea3(doc, kv.Value.Area),
                        Status = StatusText(state.GetStatus(kv.Key), state.GetStatusNote(kv.Key)),
                    };
                    _rows.Add(row);
                }

                // Finish needs at least one host; Undo needs at least one pick.
                BtnFinish.IsEnabled = state.HostTotals.Count > 0;
                BtnUndo.IsEnabled   = state.Picks.Count > 0;
            });
        }

        /// <summary>
        /// Written and Skipped map to fixed text, with a note giving for example "Skipped (x)"; any
        /// other status shows "Pending".
        /// </summary>
        private static string StatusText(HostWriteStatus st, string note)
        {
            if (st == HostWriteStatus.Written) return "Written";
            if (st == HostWriteStatus.Skipped)
                return string.IsNullOrWhiteSpace(note) ? "Skipped" : "Skipped (" + note + ")";
            return "Pending";
        }

        /// <summary>
        /// Converts from Revit's internal area unit to the document's display unit for Area: for
        /// example, 10.7639 in internal square feet becomes 1 in a square-metre project and prints
        /// as "1 m²".
        /// </summary>
        private static string FormatArea3(Autodesk.Revit.DB.Document doc, double areaInternal)
        {
            try
            {
                var fmt = doc.GetUnits().GetFormatOptions(SpecTypeId.Area);
                double areaInDoc = UnitUtils.ConvertFromInternalUnits(areaInternal, fmt.GetUnitTypeId());

                string lblStr = "";
                // The symbol label is preferred; when the format has no symbol, the unit's own
                // label is used.
                if (!fmt.GetSymbolTypeId().Empty())
                    lblStr = LabelUtils.GetLabelForSymbol(fmt.GetSymbolTypeId());
                else
                    lblStr = LabelUtils.GetLabelForUnit(fmt.GetUnitTypeId());

                if (!string.IsNullOrEmpty(lblStr))
                {
                    // Labels that mention meter, or that are m2, become m²; labels that mention
                    // feet, or that are ft2, become ft²; any other label is kept unchanged.
                    if (lblStr.IndexOf("meter", StringComparison.OrdinalIgnoreCase) >= 0 || lblStr == "m2")
                        lblStr = "m²";
                    else if (lblStr.IndexOf("feet", StringComparison.OrdinalIgnoreCase) >= 0 || lblStr == "ft2")
                        lblStr = "ft²";
                }

                // 0.### keeps up to three decimals and drops trailing zeros, so 12.5 prints as
                // "12.5"; if anything above throws, the raw internal value is returned with no
                // unit.
                return $"{areaInDoc:0.###} {lblStr}";
            }
            catch { return areaInternal.ToString("0.###"); }
        }
    }
}
