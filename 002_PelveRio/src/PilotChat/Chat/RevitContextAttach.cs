/*
 * Gathers context about the active Revit document and wraps it as a chat attachment: a PNG of the
 * active view, a text card or CSV of the current selection, or a numbered list of document
 * warnings. Each public method passes a lambda to RevitApiBridge.InvokeAsync. The lambda always
 * returns null and writes its result into captured locals, which are read only after the await
 * completes and then handed to AttachmentStore. Any early exit leaves those locals null, and the
 * method then returns null. The private Safe* helpers turn per-element exceptions into empty
 * strings, so one unreadable element does not abort the whole attachment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;
using PelveRio.PilotChat.Llm;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.PilotChat.Chat
{
    internal static class RevitContextAttach
    {
        /// <summary>Export the active view to a PNG and return it as a vision attachment — lets the user ask
        /// "what is this?" / "is the layout ok?" about what they're looking at. Null when the export fails
        /// (no view open, export error) or produces no image bytes.</summary>
        public static async Task<LlmAttachment> AttachCurrentViewAsImageAsync()
        {
            // viewName keeps its default only if the lambda exits before a view is found, and in
            // that case pngBytes is still null, so the default is never used in a filename.
            byte[] pngBytes = null; string viewName = "current view";
            await RevitApiBridge.InvokeAsync<object>(uiApp =>
            {
                var doc = uiApp?.ActiveUIDocument?.Document;
                if (doc == null) return null;
                var view = doc.ActiveView;
                if (view == null) return null;
                // An unnamed view falls back to "view" so the attachment name is never just
                // ".png".
                viewName = string.IsNullOrEmpty(view.Name) ? "view" : view.Name;
                string folder = Path.Combine(Path.GetTempPath(), "PelveRio", "PilotChat", "view-export");
                Directory.CreateDirectory(folder);
                // Twelve hex characters of a fresh GUID make the stub unique to this export, so
                // the wildcard search below matches only this call's file and not leftovers from
                // earlier exports in the shared folder.
                string stub = "pilot-view-" + Guid.NewGuid().ToString("N").Substring(0, 12);
                string basePathEx = Path.Combine(folder, stub);
                var opts = new ImageExportOptions
                {
                    FilePath = basePathEx,
                    ExportRange = ExportRange.SetOfViews,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_150,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = 1600, // long-edge cap; Revit picks the actual aspect ratio.
                };
                // With ExportRange.SetOfViews and a single id, only the active view is rendered.
                opts.SetViewsAndSheets(new List<ElementId> { view.Id });
                doc.ExportImage(opts);
                // Revit writes <stub>.png for single-view exports. Older versions write <stub><viewName>.png.
                // Tolerate either and pick whatever PNG ended up in the folder for our stub.
                string produced = null;
                // The loop takes the first PNG whose name starts with the stub and stops there.
                foreach (var f in Directory.GetFiles(folder, stub + "*.png"))
                {
                    produced = f;
                    break;
                }
                if (produced == null) return null;
                // A failed read is treated the same as no image. The delete is still attempted
                // afterwards, and if it fails the file is left in the temp folder without any
                // error.
                try { pngBytes = File.ReadAllBytes(produced); } catch { pngBytes = null; }
                try { File.Delete(produced); } catch { }
                return null;
            }, "Pilot Chat: export active view to PNG").ConfigureAwait(true);

            // A zero-length file also yields null, so callers never receive an empty image
            // attachment.
            if (pngBytes == null || pngBytes.Length == 0) return null;
            return AttachmentStore.BuildImage(pngBytes, viewName + ".png", "image/png");
        }
        /// <summary>P1.2 Phase E — attach the active selection's *parameter table* (or a single-element
        /// "card" when only one is picked) as plain text. Useful for "what's wrong with this batch of rooms"
        /// style questions where Excel's own formatting would just be noise. Returns null when nothing's
        /// selected or the doc is gone.</summary>
        public static async Task<LlmAttachment> AttachSelectionInfoAsync()
        {
            string label = "selection.txt";
            string payload = null;
            await RevitApiBridge.InvokeAsync<object>(uiApp =>
            {
                var uiDoc = uiApp?.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (doc == null) return null;
                var ids = uiDoc.Selection?.GetElementIds();
                // With a null or empty selection, payload stays null and the method returns null.
                if (ids == null || ids.Count == 0) return null;
                var elements = new List<Element>();
                foreach (var id in ids)
                {
                    var el = doc.GetElement(id);
                    // Ids that no longer resolve to an element are skipped. If none resolve, the
                    // lambda returns before any payload is built.
                    if (el != null) elements.Add(el);
                }
                if (elements.Count == 0) return null;
                // One element produces a key/value card saved as selection.txt. Two or more
                // produce one CSV row each, saved as selection.csv.
                if (elements.Count == 1)
                {
                    label = "selection.txt";
                    payload = BuildSingleElementCard(doc, elements[0]);
                }
                else
                {
                    label = "selection.csv";
                    payload = BuildSelectionCsv(doc, elements);
                }
                return null;
            }, "Pilot Chat: read current selection").ConfigureAwait(true);

            if (string.IsNullOrEmpty(payload)) return null;
            // The MIME type follows the label chosen inside the lambda, so a CSV label yields
            // text/csv and anything else yields text/plain.
            var ext = label.EndsWith(".csv") ? "text/csv" : "text/plain";
            return AttachmentStore.BuildText(payload, label, ext);
        }

        /// <summary>P1.2 Phase E — snapshot of the active Revit document's warnings list (the yellow
        /// triangle in the status bar). Plain-text dump of each warning's description and failing-element
        /// count. Returns null when the doc has no warnings or the snapshot fails.</summary>
        public static async Task<LlmAttachment> AttachActiveWarningsAsync()
        {
            string payload = null;
            await RevitApiBridge.InvokeAsync<object>(uiApp =>
            {
                var doc = uiApp?.ActiveUIDocument?.Document;
                if (doc == null) return null;
                var warnings = doc.GetWarnings();
                if (warnings == null || warnings.Count == 0) return null;
                var sb = new StringBuilder();
                sb.Append("Active warnings (").Append(warnings.Count).AppendLine("):");
                sb.AppendLine();
                // The counter advances only for non-null warnings. With three warnings, one of
                // them null, the header reads "(3)" but the items are numbered 1 and 2.
                int i = 1;
                foreach (var w in warnings)
                {
                    if (w == null) continue;
                    string desc = w.GetDescriptionText() ?? "(no description)";
                    // When the failing-element count is zero or unavailable, the bracketed element
                    // count is left off that line.
                    int n = w.GetFailingElements()?.Count ?? 0;
                    sb.Append(i++).Append(". ").Append(desc);
                    if (n > 0) sb.Append("  [").Append(n).Append(" element(s)]");
                    sb.AppendLine();
                }
                payload = sb.ToString();
                return null;
            }, "Pilot Chat: read active warnings").ConfigureAwait(true);
            if (string.IsNullOrEmpty(payload)) return null;
            return AttachmentStore.BuildText(payload, "warnings.txt", "text/plain");
        }

        private static string BuildSingleElementCard(Document doc, Element el)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Selected element:");
            sb.AppendLine();
            sb.Append("  Id        : ").AppendLine(SafeId(el));
            sb.Append("  Name      : ").AppendLine(el.Name ?? "");
            sb.Append("  Category  : ").AppendLine(el.Category?.Name ?? "");
            sb.Append("  Family    : ").AppendLine(SafeFamily(el));
            sb.Append("  Type      : ").AppendLine(SafeTypeName(doc, el));
            sb.AppendLine();
            sb.AppendLine("Parameters:");
            // Parameters with blank names are skipped. A parameter whose value cannot be read
            // still appears, as "name = " with nothing after it.
            foreach (Parameter p in el.Parameters)
            {
                if (p == null) continue;
                var name = p.Definition?.Name ?? "";
                var val = SafeParamValue(p);
                if (!string.IsNullOrWhiteSpace(name)) sb.Append("  ").Append(name).Append(" = ").AppendLine(val);
            }
            return sb.ToString();
        }

        private static string BuildSelectionCsv(Document doc, List<Element> elements)
        {
            var sb = new StringBuilder();
            // The header and each row must keep the same column order. Every field goes through
            // Csv so commas or quotes in names do not shift columns.
            sb.AppendLine("Id,Category,Family,Type,Name");
            foreach (var el in elements)
            {
                sb.Append(Csv(SafeId(el))).Append(',');
                sb.Append(Csv(el.Category?.Name)).Append(',');
                sb.Append(Csv(SafeFamily(el))).Append(',');
                sb.Append(Csv(SafeTypeName(doc, el))).Append(',');
                sb.Append(Csv(el.Name));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        private static string SafeId(Element el)
        {
            // Any exception becomes an empty string, so one bad element leaves a blank field
            // instead of aborting the card or CSV.
            try { var id = PelveRio.Core.Utils.IdUtil.ToLong(el.Id); return id.ToString(); }
            catch { return ""; }
        }

        private static string SafeFamily(Element el)
        {
            // Only FamilyInstance elements report a family. Any other element gets "".
            try { return (el as FamilyInstance)?.Symbol?.Family?.Name ?? ""; }
            catch { return ""; }
        }

        private static string SafeTypeName(Document doc, Element el)
        {
            try
            {
                var typeId = el.GetTypeId();
                // Elements without a type, where GetTypeId gives InvalidElementId, report an empty
                // type name.
                if (typeId == null || typeId == ElementId.InvalidElementId) return "";
                var t = doc.GetElement(typeId);
                return t?.Name ?? "";
            }
            catch { return ""; }
        }

        private static string SafeParamValue(Parameter p)
        {
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString() ?? "";
                    case StorageType.Integer: return p.AsInteger().ToString();
                    // AsValueString gives the display-formatted value. If it returns null, the raw
                    // stored double is used with up to three decimals, so 1.23456 becomes "1.235"
                    // and 2.5 stays "2.5".
                    case StorageType.Double: return p.AsValueString() ?? p.AsDouble().ToString("0.###");
                    // ElementId parameters are written as the numeric id from IdUtil.ToLong, not
                    // the referenced element's name.
                    case StorageType.ElementId: { var id = p.AsElementId(); return PelveRio.Core.Utils.IdUtil.ToLong(id).ToString(); }
                    default: return "";
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// A field is quoted only when it contains a comma, a double quote, CR or LF, and inner
        /// quotes are doubled, so a"b,c becomes "a""b,c". Null or empty input gives an empty field.
        /// </summary>
        private static string Csv(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
