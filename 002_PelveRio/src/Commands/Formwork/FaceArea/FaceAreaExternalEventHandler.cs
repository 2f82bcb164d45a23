using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace PelveRio.Commands.Formwork.FaceArea
{
    /// <summary>
    /// Runs requests from the modeless window inside a valid Revit API context. The window sets
    /// Request and the name properties before it raises the event.
    /// </summary>
    internal class FaceAreaExternalEventHandler : IExternalEventHandler
    {
        private readonly FaceAreaWindow _window;
        private readonly FaceAreaState _state;

        internal enum RequestId
        {
            None = 0,
            StartSelection = 1,
            Clear = 2,
            Undo = 3,
            FinishWrite = 4,
            CreateParameter = 5
        }

        /// <summary>
        /// Reset to None after every run, even a failed one, so a stray raise of the event does
        /// nothing.
        /// </summary>
        internal RequestId Request { get; set; }
        internal string SelectedParamName { get; set; }
        internal string NewParamName { get; set; }

        internal FaceAreaExternalEventHandler(FaceAreaWindow window, FaceAreaState state)
        {
            _window = window;
            _state = state;
        }

        public string GetName() => "FaceAreaExternalEventHandler";

        public void Execute(UIApplication app)
        {
            try
            {
                switch (Request)
                {
                    case RequestId.StartSelection:
                        DoPickMultiple(app);
                        break;

                    case RequestId.Clear:
                        _state.Clear();
                        _window.RefreshUI(app, _state);
                        break;

                    case RequestId.Undo:
                        _state.UndoLast();
                        _window.RefreshUI(app, _state);
                        break;

                    case RequestId.FinishWrite:
                        DoWrite(app);
                        _window.RefreshUI(app, _state);
                        break;

                    case RequestId.CreateParameter:
                        DoCreateParameter(app);
                        break;
                }
            }
            catch (Exception ex)
            {
                // If posting to the window fails too, the error still reaches the user through a
                // task dialog.
                try { _window.PostError("An error occurred while processing the request.", ex.ToString()); } catch { TaskDialog.Show("Surface Area - Handler ERROR", ex.ToString()); }
            }
            finally
            {
                // Clear the busy state set while the parameter was being created.
                if (Request == RequestId.CreateParameter)
                    try { _window.SetCreateBusy(false); } catch { }

                Request = RequestId.None;
            }
        }

        // ---------------------------------------------------------------------
        // Pick (multi)
        // ---------------------------------------------------------------------
        private void DoPickMultiple(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            var doc = uidoc.Document;

            IList<Reference> refs;
            try
            {
                // Stay in pick mode until the user explicitly presses Finish (Enter)
                refs = uidoc.Selection.PickObjects(
                    ObjectType.Face,
                    new FaceOnlyFilter(),
                    "Select faces (Finish from Revit Options Bar when done).");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                _window.ShowAndActivate();
                return;
            }
            catch (Exception ex)
            {
                _window.ShowAndActivate();
                _window.PostInfo("Selection error: " + ex.Message);
                return;
            }

            if (refs == null || refs.Count == 0)
            {
                _window.ShowAndActivate();
                return;
            }

            foreach (var r in refs)
            {
                // The same element can show up in many references; each face adds to that
                // element's running total.
                if (r == null) continue;

                // Host faces only; linked refs are skipped
                if (r.LinkedElementId != ElementId.InvalidElementId)
                {
                    _window.PostInfo("Linked model faces are not supported in this version.");
                    continue;
                }

                var host = doc.GetElement(r.ElementId);
                if (host == null) continue;

                if (!(host.GetGeometryObjectFromReference(r) is Face face))
                    continue;

                double areaInternal = face.Area;
                // Faces with zero or negative area are dropped, so they add nothing and are not
                // counted.
                if (areaInternal <= 0) continue;

                _state.AddPick(host.Id, areaInternal);
            }

            _window.ShowAndActivate();
            _window.RefreshUI(uiapp, _state);
        }

        // ---------------------------------------------------------------------
        // Write
        // ---------------------------------------------------------------------
        private void DoWrite(UIApplication uiapp)
        {
            var doc = uiapp.ActiveUIDocument.Document;

            // Both checks run before any transaction starts, so an empty request leaves no entry
            // in the undo list.
            if (_state.HostTotals.Count == 0) { _window.PostInfo("No faces selected."); return; }
            if (string.IsNullOrWhiteSpace(SelectedParamName)) { _window.PostInfo("Please select a target Area parameter."); return; }

            // Family editor: there is no per-element write. Parameter values on a family
            // are per TYPE, not per instance, so the honest action is to sum every selected
            // face and write the total into the chosen family parameter ONCE.
            if (doc.IsFamilyDocument)
            {
                WriteToFamilyParameter(doc);
                return;
            }

            // All elements are written in one transaction, so one Ctrl+Z undoes the whole batch.
            int ok = 0, skipped = 0;

            using (var tx = new Transaction(doc, "Face Area - Write to Parameter"))
            {
                tx.Start();

                foreach (var kv in _state.HostTotals)
                {
                    var host = doc.GetElement(kv.Key);
                    if (host == null) { skipped++; _state.MarkSkipped(kv.Key, "Host not found"); continue; }

                    var p = host.LookupParameter(SelectedParamName);
                    if (p == null) { skipped++; _state.MarkSkipped(kv.Key, "Param not found"); continue; }
                    if (p.IsReadOnly) { skipped++; _state.MarkSkipped(kv.Key, "Read-only"); continue; }
                    // Area values are stored as doubles; any other storage type cannot take the
                    // total.
                    if (p.StorageType != StorageType.Double) { skipped++; _state.MarkSkipped(kv.Key, "Wrong type"); continue; }

                    // Write internal value (ft²)
                    p.Set(kv.Value.Area);
                    ok++;
                    _state.MarkWritten(kv.Key);
                }

                tx.Commit();
            }

            _window.PostInfo(string.Format(
                CultureInfo.InvariantCulture, "Done ✅ Updated: {0} | Skipped: {1}", ok, skipped));
        }

        // ---------------------------------------------------------------------
        // Write - family editor branch
        // ---------------------------------------------------------------------
        /// <summary>
        /// In the Family Editor the selection is geometry, not model elements, so there is
        /// nothing to write per element. A family parameter holds ONE value per family type,
        /// so the only honest action is to write the summed total of every selected face into
        /// the chosen family parameter — once — on the current family type.
        /// </summary>
        private void WriteToFamilyParameter(Document doc)
        {
            var fm = doc.FamilyManager;
            if (fm == null)
            {
                _window.PostInfo("Family parameters are unavailable in this document.");
                return;
            }

            // Resolve the target by name against this family's own parameters.
            FamilyParameter targetFp = null;
            foreach (FamilyParameter fp in fm.Parameters)
            {
                if (fp?.Definition == null) continue;
                // Names are matched ignoring case, and the first match wins.
                if (!string.Equals(fp.Definition.Name, SelectedParamName, StringComparison.OrdinalIgnoreCase))
                    continue;

                targetFp = fp;
                break;
            }

            if (targetFp == null) { _window.PostInfo("Param not found in this family."); return; }
            if (targetFp.IsReadOnly) { _window.PostInfo("That family parameter is read-only."); return; }
            if (targetFp.IsDeterminedByFormula)
            { _window.PostInfo("That family parameter is driven by a formula — remove the formula to write into it."); return; }
            if (targetFp.StorageType != StorageType.Double)
            { _window.PostInfo("Wrong type — pick an Area parameter."); return; }

            // Values are per type. With no current type there is nowhere to put the number.
            if (fm.CurrentType == null)
            {
                _window.PostInfo(
                    "This family has no types yet, so parameter values have nowhere to live. " +
                    "Create a family type first (Family Types → New), then run this again.");
                return;
            }

            // Sum every selected face. 'Total' is the internal value (ft²).
            double total = 0;
            int elementCount = 0;
            foreach (var kv in _state.HostTotals)
            {
                total += kv.Value.Area;
                elementCount++;
            }

            using (var tx = new Transaction(doc, "Face Area - Write to Family Parameter"))
            {
                tx.Start();
                // This sets the value only on the current family type; other types keep their own
                // values.
                fm.Set(targetFp, total);
                tx.Commit();
            }

            // Nothing was skipped — mark all as written for the summary counters.
            foreach (var kv in _state.HostTotals)
                _state.MarkWritten(kv.Key);

            string typeName = fm.CurrentType.Name;
            if (string.IsNullOrEmpty(typeName)) typeName = "(unnamed)";

            _window.PostInfo(string.Format(CultureInfo.InvariantCulture,
                "Done ✅ Wrote the total of {0} element(s) into the family parameter '{1}' on type '{2}'. " +
                "A family has one value per type, not one per element.",
                elementCount, SelectedParamName, typeName));
        }

        /// <summary>
        /// In the Family Editor, creating the parameter is a FamilyManager operation against
        /// the document's own parameters. The new parameter is an Area type parameter in the
        /// "Dimensions" group; an existing parameter of the same name is adopted when it can
        /// be written to.
        /// </summary>
        private void DoCreateFamilyParameter(Document doc, string name)
        {
            var fm = doc.FamilyManager;
            if (fm == null) { _window.PostInfo("Family parameters are unavailable in this document."); return; }

            foreach (FamilyParameter fp in fm.Parameters)
            {
                if (fp?.Definition == null) continue;
                if (!string.Equals(fp.Definition.Name, name, StringComparison.OrdinalIgnoreCase)) continue;

                // If reading a property throws, usable stays false and the parameter is reported
                // as unusable.
                bool usable = false;
                try
                {
                    usable = !fp.IsReadOnly && !fp.IsDeterminedByFormula
                             && fp.StorageType == StorageType.Double;
                }
                catch { }

                _window.ReloadParameters(usable ? name : null);
                _window.PostInfo(usable
                    ? "'" + name + "' already exists in this family and is now the target parameter."
                    : "'" + name + "' already exists in this family but cannot be written to. Pick another name.");
                return;
            }

            try
            {
                using (var tx = new Transaction(doc, "Face Area - Create Family Parameter"))
                {
                    tx.Start();
                    fm.AddParameter(
                        name,
                        GroupTypeId.Geometry,
                        SpecTypeId.Area,
                        false);
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                _window.PostError("Could not create the family parameter.", ex.Message);
                return;
            }

            _window.ReloadParameters(name);
            _window.PostInfo("Created the family type parameter '" + name + "' (Area, under Dimensions) and selected it as the target.");
        }

        private void DoCreateParameter(UIApplication uiapp)
        {
            var doc = uiapp?.ActiveUIDocument?.Document;
            if (doc == null) { _window.PostInfo("No active document."); return; }

            string name = (NewParamName ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(name)) { _window.PostInfo("Enter a name for the parameter."); return; }

            // Family editor: family parameters are owned by FamilyManager against this
            // family's own Parameters collection, so the project binding path is not used.
            if (doc.IsFamilyDocument)
            {
                DoCreateFamilyParameter(doc, name);
                return;
            }

            // Revit folds parameter names case-insensitively, and rejects a second insert.
            if (FaceAreaParamCreator.IsAreaInstanceParam(doc, name))
            {
                // Already exists as the kind we want - just adopt it.
                _window.ReloadParameters(name);
                _window.PostInfo("'" + name + "' already exists in this project and is now the target parameter.");
                return;
            }

            if (FaceAreaParamCreator.IsBound(doc, name))
            {
                _window.PostError(
                    "A parameter named '" + name + "' already exists in this project.",
                    "It is not an Area instance parameter, so Surface Area cannot write to it, and " +
                    "Revit will not create a second parameter with the same name. Choose a different name.");
                return;
            }

            // The bound categories follow what was actually selected, so the column shows up on
            // exactly the elements that were picked.
            var categories = new System.Collections.Generic.List<ElementId>();
            foreach (var kv in _state.HostTotals)
            {
                try
                {
                    Element host = doc.GetElement(kv.Key);
                    if (host != null && host.Category != null)
                        categories.Add(host.Category.Id);
                }
                catch { }
            }

            string error;
            bool bindAccepted = FaceAreaParamCreator.Create(doc, name, categories, out error);

            // Success is judged by looking the parameter up again afterwards, not by the return
            // value of Create. Revit can accept the binding and still not create the parameter.
            if (FaceAreaParamCreator.IsAreaInstanceParam(doc, name))
            {
                _window.ReloadParameters(name);
                _window.PostInfo("Created '" + name + "' as a project-wide Area parameter and selected it as the target. Undo with Ctrl+Z.");
                return;
            }

            _window.ReloadParameters(null);

            _window.PostError(
                "Revit did not create the parameter '" + name + "'.",
                string.IsNullOrWhiteSpace(error)
                    ? (bindAccepted
                        ? "The parameter binding was refused without an error message. This usually means the name collides with a built-in Revit parameter on one of the target categories - try a more distinctive name."
                        : "The operation was refused.")
                    : error);
        }



        // ---------------------------------------------------------------------
        // Helper filter: allow any Reference to a face (host or linked)
        // ---------------------------------------------------------------------
        private class FaceOnlyFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => true;

            public bool AllowReference(Reference reference, XYZ position)
            {
                if (reference == null) return false;
                // Allow host + linked faces
                return true;
            }
        }
    }
}
