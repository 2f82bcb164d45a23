/*
 * Builds a read-only snapshot of the active Revit view for the get_current_view_info tool. Execute
 * puts all reads in a delegate and hands it to RevitApiBridge.InvokeAsync. The delegate finds the
 * active document and view, then calls one guarded helper per property. Each helper turns an
 * exception into null, a default or an empty list, so one unreadable property does not abort the
 * whole answer. The sheet lookup and the category summary each run a FilteredElementCollector over
 * the document, which makes them the costliest steps. In the result, ok reports whether a document
 * exists and success reports whether a view exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// Reports on the view currently active in the user's Revit session: type, scale,
    /// detail level, view range, and a quick summary of the element categories visible
    /// in it. Useful for "what am I looking at" answers and as a context primer for
    /// agent-driven tools that modify the view.
    /// </summary>
    internal static class GetCurrentViewInfoTool
    {
        [PilotTool(
            name: "get_current_view_info",
            description: "Returns information about the currently active Revit view. Includes view name, " +
                "type (FloorPlan, Section, Elevation, 3D, Schedule, Sheet, etc.), scale, detail level, " +
                "discipline, associated level (for plans/sections), phase, and a summary of element " +
                "counts by category visible in this view. Call this when the user asks about 'this view', " +
                "'what I'm looking at', 'current view', 'active plan', or any context about the visible content.",
            ReadOnly = true,
            Category = "Project",
            Summary = "Info about the currently active view: type, scale, and visible element counts.")]
        public static async Task<object> Execute()
        {
            // Every Revit read happens inside this delegate; Execute itself only awaits the bridge
            // and passes its result back.
            Func<UIApplication, object?> work = app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                // A missing document gives ok=false, while a document with no active view (below)
                // gives ok=true with success=false, so callers can tell the two cases apart.
                if (doc is null)
                {
                    return new { ok = false, error = "No active Revit document. Open a project first." };
                }

                var view = doc.ActiveView;
                if (view is null)
                {
                    return new { ok = true, success = false, message = "Document is open but no active view." };
                }

                // The id is converted by reflection instead of a direct property read; -1 means
                // the id was null or could not be read.
                long viewId = IdToLong(view.Id);
                string? viewName = TryGet(() => view.Name);
                string viewType = view.ViewType.ToString();
                string? viewFamily = TryGetViewFamilyName(view);
                // Scale 0 is the fallback when the read throws, and scaleText below turns it into
                // "n/a" instead of "1:0"; a readable scale of 100 becomes "1:100".
                int scale = TryGetInt(() => view.Scale, defaultValue: 0);
                string? detailLevel = TryGet(() => view.DetailLevel.ToString());
                string? discipline = TryGetDiscipline(view);
                string? associatedLevel = TryGetAssociatedLevelName(doc, view);
                string? phase = TryGetPhaseName(doc, view);
                string? viewTemplate = TryGetViewTemplateName(doc, view);
                bool cropActive = TryGetBool(() => view.CropBoxActive, false);
                bool cropVisible = TryGetBool(() => view.CropBoxVisible, false);

                // Both parts are null when no sheet holds the view, so isPlaced below is true only
                // when a non-empty sheet number was found.
                var (sheetNumber, sheetName) = TryGetHostingSheet(doc, view);

                // Lightweight element count by category — only for view types that
                // actually contain model / annotation elements. Sheets, schedules
                // return zero (well, scheduling views have model data but we don't
                // walk them here).
                var categorySummary = TryBuildCategorySummary(doc, view);

                return new
                {
                    ok = true,
                    success = true,
                    viewId,
                    viewName,
                    viewType,
                    viewFamily,
                    scale,
                    scaleText = scale > 0 ? $"1:{scale}" : "n/a",
                    detailLevel,
                    discipline,
                    associatedLevel,
                    phase,
                    viewTemplate,
                    cropBoxActive = cropActive,
                    cropBoxVisible = cropVisible,
                    isPlaced = !string.IsNullOrEmpty(sheetNumber),
                    sheetNumber,
                    sheetName,
                    visibleCategories = categorySummary,
                };
            };
            return await RevitApiBridge.InvokeAsync(work, "get_current_view_info");
        }

        /// <summary>
        /// Converts an ElementId to a long by looking for a Value property first and IntegerValue
        /// second, and accepts either a long or an int result; for example, a Value of 312 returns
        /// 312. A null id, a missing property, an unexpected value type or any reflection exception
        /// all return the sentinel -1.
        /// </summary>
        private static long IdToLong(ElementId id)
        {
            if (id == null)
                return -1L;
            try
            {
                // Revit 2026 ElementId.Value is Int64, older builds are Int32 - support both.
                var prop = typeof(ElementId).GetProperty("Value");
                if (prop != null)
                {
                    var v = prop.GetValue(id);
                    if (v is long l) return l;
                    if (v is int i) return i;
                }
                var intProp = typeof(ElementId).GetProperty("IntegerValue");
                if (intProp != null)
                {
                    var v = intProp.GetValue(id);
                    if (v is int i) return i;
                }
            }
            catch
            {
                // ignore - return sentinel
            }
            return -1L;
        }

        /// <summary>
        /// Returns the accessor's string and substitutes an empty string for null; it returns null
        /// only when the accessor throws, so null in the output means unreadable rather than blank.
        /// </summary>
        private static string? TryGet(Func<string> accessor)
        {
            try { return accessor() ?? ""; }
            catch { return null; }
        }

        /// <summary>
        /// Returns the accessor's value, or the given default when it throws, so a failed scale
        /// read reports 0 and looks the same as a real default.
        /// </summary>
        private static int TryGetInt(Func<int> accessor, int defaultValue)
        {
            try { return accessor(); }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Same pattern for booleans: the crop flags report false both when the crop box is off and
        /// when the read fails.
        /// </summary>
        private static bool TryGetBool(Func<bool> accessor, bool defaultValue)
        {
            try { return accessor(); }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Looks up the view's type element and returns its name only when it is a ViewFamilyType;
        /// any other element, a missing element or an exception gives null.
        /// </summary>
        private static string? TryGetViewFamilyName(View view)
        {
            try
            {
                if (view.Document.GetElement(view.GetTypeId()) is ViewFamilyType vft)
                    return vft.Name;
            }
            catch { /* skip */ }
            return null;
        }

        private static string? TryGetDiscipline(View view)
        {
            // VIEW_DISCIPLINE parameter is BuiltInParameter.VIEW_DISCIPLINE in Revit 2026
            // (numeric -1005163). Read its integer value and map to the discipline enum
            // names. Independent of whether the property exists in the wrapper assembly.
            try
            {
                // A missing parameter returns null; otherwise the integer is read as a bit mask
                // below.
                var p = view.get_Parameter((BuiltInParameter)(-1005163));
                if (p is null) return null;
                int disciplineValue = p.AsInteger();
                // Each set bit adds one name in a fixed order, so a value of 3 gives
                // "Architectural, Structural" and 12 gives "Mechanical, Electrical". If none of
                // the listed bits is set, as with 0 or 64, the raw number is returned as a string.
                var sb = new System.Collections.Generic.List<string>();
                if ((disciplineValue & 1) != 0) sb.Add("Architectural");
                if ((disciplineValue & 2) != 0) sb.Add("Structural");
                if ((disciplineValue & 4) != 0) sb.Add("Mechanical");
                if ((disciplineValue & 8) != 0) sb.Add("Electrical");
                if ((disciplineValue & 16) != 0) sb.Add("Plumbing");
                if ((disciplineValue & 32) != 0) sb.Add("Coordination");
                return sb.Count > 0 ? string.Join(", ", sb) : disciplineValue.ToString();
            }
            catch { return null; }
        }

        private static string? TryGetAssociatedLevelName(Document doc, View view)
        {
            try
            {
                // Plans take their level from GenLevel; when GenLevel is null, the
                // InvalidElementId lookup yields no Level and the name is null. Plans return here
                // and never try the parameter path.
                if (view is ViewPlan plan)
                {
                    var level = doc.GetElement(plan.GenLevel?.Id ?? ElementId.InvalidElementId);
                    return (level as Level)?.Name;
                }
                // Other views read the level parameter as text; a parameter that is absent or has
                // no value gives null.
                var levelParam = view.get_Parameter((BuiltInParameter)(-1005166)); // VIEW_LEVEL (plan/section), parameter-name agnostic
                if (levelParam is not null && levelParam.HasValue)
                {
                    return levelParam.AsString();
                }
            }
            catch { /* fall through */ }
            return null;
        }

        private static string? TryGetPhaseName(Document doc, View view)
        {
            try
            {
                // The phase parameter holds an element id; the name is returned only when that id
                // resolves to a Phase, otherwise null.
                var p = view.get_Parameter((BuiltInParameter)(-1012102)); // PHASE (view phase), parameter-name agnostic
                if (p is null || !p.HasValue) return null;
                var phaseId = p.AsElementId();
                var phase = doc.GetElement(phaseId);
                return (phase as Phase)?.Name;
            }
            catch { return null; }
        }

        private static string? TryGetViewTemplateName(Document doc, View view)
        {
            try
            {
                // Views without a template report null, and a template id that does not resolve to
                // a View also gives null.
                if (view.ViewTemplateId == null || view.ViewTemplateId == ElementId.InvalidElementId) return null;
                return (doc.GetElement(view.ViewTemplateId) as View)?.Name;
            }
            catch { return null; }
        }

        /// <summary>
        /// Scans every sheet in the document and returns the number and name of the first sheet
        /// whose placed views include this view, so the cost grows with the sheet count. No match,
        /// or any exception, gives (null, null).
        /// </summary>
        private static (string? sheetNumber, string? sheetName) TryGetHostingSheet(Document doc, View view)
        {
            try
            {
                var sheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>();
                foreach (var s in sheets)
                {
                    var placedViews = s.GetAllPlacedViews();
                    if (placedViews?.Contains(view.Id) == true)
                    {
                        return (s.SheetNumber, s.Name);
                    }
                }
            }
            catch { /* hosting lookup is best-effort */ }
            return (null, null);
        }

        private static List<object> TryBuildCategorySummary(Document doc, View view)
        {
            try
            {
                // Sheets, schedules, and internal views don't have model
                // categories visible. Short-circuit for those types.
                if (view.ViewType == ViewType.DrawingSheet
                    || view.ViewType == ViewType.Schedule
                    || (int)view.ViewType == 214)
                {
                    return new List<object>();
                }

                // Passing the view id limits the collector to elements the view shows, and
                // excluding element types keeps only instances in the counts.
                var collector = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType();

                // Keys compare without regard to case, and elements with no category are counted
                // together under "(no category)".
                var byCategory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var el in collector)
                {
                    var cat = el.Category?.Name ?? "(no category)";
                    if (byCategory.TryGetValue(cat, out int n))
                        byCategory[cat] = n + 1;
                    else
                        byCategory[cat] = 1;
                }
                // Only the 15 largest categories are returned, largest first; for example, 40
                // walls, 12 doors and 3 windows give Walls 40, Doors 12, Windows 3.
                return byCategory
                    .OrderByDescending(kv => kv.Value)
                    .Take(15)
                    .Select(kv => (object)new { category = kv.Key, count = kv.Value })
                    .ToList();
            }
            catch
            {
                // A failure anywhere returns an empty list, which looks the same as a view that
                // shows no elements.
                return new List<object>();
            }
        }
    }
}
