using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;
using PelveRio.Sequencer.Core;
using PelveRio.Sequencer.Models;

namespace PelveRio.Sequencer.UI
{
    /// <summary>
    /// Writes the generated sequence inside Revit's API context. Set Request before raising;
    /// the current selection is numbered; Completed reports the written and skipped counts.
    /// </summary>
    public class SequencerHandler : IExternalEventHandler
    {
        public SequencerRequest Request { get; set; }
        /// <summary>False numbers the selection in selection order, true by element id.</summary>
        public bool SortById { get; set; }
        public Action<int, int, string> Completed { get; set; }

        public void Execute(UIApplication app)
        {
            int written = 0, skipped = 0;
            string error = null;
            try
            {
                var uiDoc = app?.ActiveUIDocument;
                var ids = uiDoc?.Selection.GetElementIds().ToList();
                if (uiDoc == null) error = "No active document.";
                else if (ids.Count == 0) error = "Select elements first.";
                else
                {
                    if (SortById) ids = ids.OrderBy(IdUtil.ToLong).ToList();
                    Apply(uiDoc.Document, ids, Request, out written, out skipped);
                }
            }
            catch (Exception ex) { error = ex.Message; }
            finally { try { Completed?.Invoke(written, skipped, error); } catch { } }
        }

        /// <summary>
        /// Generates the values for ids (in the given order) and writes them in one transaction, to
        /// the instance parameter or, failing that, the type parameter of the same name.
        /// </summary>
        public static List<GeneratedValue> Apply(Document doc, List<ElementId> ids, SequencerRequest request,
            out int written, out int skipped)
        {
            written = 0; skipped = 0;
            var values = SequencerService.GenerateValuesForElements(ids, request, doc);
            using (var t = new Transaction(doc, "VELMETIX Sequencer"))
            {
                t.Start();
                foreach (var v in values)
                {
                    if (v.IsSkipped) { skipped++; continue; }
                    Parameter p = SequencerService.ResolveParameter(doc.GetElement(v.ElementId), request.ParamName, doc, out _);
                    bool ok = v.StorageType == StorageType.Integer ? p.Set(v.NumericValue) : p.Set(v.Value);
                    if (ok) written++;
                    else { skipped++; v.IsSkipped = true; v.SkipReason = "Revit rejected the value"; }
                }
                t.Commit();
            }
            return values;
        }

        public string GetName() => "VELMETIX Tools — Sequencer";
    }
}
