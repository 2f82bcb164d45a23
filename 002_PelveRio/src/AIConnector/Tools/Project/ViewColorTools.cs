/*
 * Provides three view tools run through RevitApiBridge: color_splash gives each matching element
 * in a view a color override chosen by its parameter value, clear_colors resets element overrides
 * in a view, and set_active_view switches the active view. Views are resolved by name, or default
 * to the active one, through ViewTools.ResolveView, and categories are resolved through
 * CategoryResolver aliases. Colors come from a fixed palette handed out in the order each value
 * first appears. A solid fill pattern, when the document has one, makes surfaces and cuts show
 * that color as a fill. The color and clear changes each run in one transaction that is committed
 * only after every element has been processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// Apply color-splash graphic overrides in a view (color elements by a
    /// parameter value) and clear them. Useful for visual QA and presentation.
    /// </summary>
    internal static class ViewColorTools
    {
        // Vivid, high-contrast palette cycled through per distinct value.
        private static readonly byte[][] Palette = new byte[][]
        {
            new byte[]{230,25,75}, new byte[]{60,180,75}, new byte[]{0,130,200}, new byte[]{245,130,48},
            new byte[]{145,30,180}, new byte[]{70,240,240}, new byte[]{240,50,230}, new byte[]{210,245,60},
            new byte[]{250,190,212}, new byte[]{0,128,128}, new byte[]{220,190,255}, new byte[]{170,110,40},
            new byte[]{128,0,0}, new byte[]{170,255,195}, new byte[]{0,0,128}, new byte[]{128,128,128}
        };

        /// <summary>
        /// Only elements returned by the view-scoped collector are colored. Colors are keyed by the
        /// parameter's display text, so within one call the same value maps to one color.
        /// </summary>
        [PilotTool("color_splash",
            "Colors elements in a category by the value of a parameter — each distinct value gets "
            + "its own color override in the view. Great for visual QA (color walls by Type, rooms "
            + "by Department, etc.). Defaults to the active view. Reverse it with clear_colors. "
            + "Use for 'color rooms by department'.",
            ReadOnly = false, Category = "Project",
            Summary = "Colors elements by a parameter value in a view.")]
        public static Task<object> ColorSplash(
            [PilotParam("Category to color (e.g. 'Walls', 'Rooms'). Alias-aware.", Required = true)] string category,
            [PilotParam("Parameter whose value drives the color (case-insensitive).", Required = true)] string parameterName,
            [PilotParam("View name. Default: active view.", Required = false)] string viewName = null)
        {
            return RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return ToolError.NoActiveDocument();

                // ResolveView reports a bad view name through err, which is returned unchanged.
                View view = ViewTools.ResolveView(doc, viewName, out var err);
                if (err != null) return err;

                if (string.IsNullOrWhiteSpace(parameterName))
                    return ToolError.Fail("Parameter name is required.");

                // An alias can map to several built-in categories; each one is processed in turn
                // under the same value-to-color map, so a value shared across categories gets a
                // single color.
                var bics = CategoryResolver.ResolveAliases(category);
                if (bics == null || bics.Count == 0)
                    return ToolError.CategoryNotFound(category);

                // Looked up once before the loop. InvalidElementId means no solid fill was found,
                // and then only the colors are overridden.
                var solidFillId = GetSolidFillPatternId(doc);

                // Keys are case-insensitive, so 'Concrete' and 'concrete' share a color, and the
                // legend shows whichever spelling was met first.
                var assigned = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                int colored = 0;
                // One resolver instance serves every element in every category.
                var resolver = new ParameterNameResolver(parameterName);

                try
                {
                    using (var tx = new Transaction(doc, "Color splash"))
                    {
                        tx.Start();
                        foreach (var bic in bics)
                        {
                            // Passing view.Id limits the collector to elements in that view;
                            // element types are excluded.
                            var elements = new FilteredElementCollector(doc, view.Id)
                                .OfCategory(bic)
                                .WhereElementIsNotElementType();

                            foreach (var el in elements)
                            {
                                var param = resolver.Lookup(el, doc);
                                // Elements that lack the parameter are skipped and are not
                                // counted.
                                if (param == null) continue;
                                // A null display value is grouped under the '<empty>' key.
                                var key = ParamUtil.ReadDisplayValue(param) ?? "<empty>";

                                byte[] rgb;
                                if (!assigned.TryGetValue(key, out rgb))
                                {
                                    // Colors follow the order of first appearance. The first
                                    // distinct value gets entry 0 and each new value takes the
                                    // next entry; with 16 entries the seventeenth distinct value
                                    // wraps back to entry 0, so values beyond sixteen reuse
                                    // colors.
                                    rgb = Palette[assigned.Count % Palette.Length];
                                    assigned[key] = rgb;
                                }

                                var color = new Color(rgb[0], rgb[1], rgb[2]);
                                // A fresh settings object per element replaces any earlier element
                                // override instead of merging with it.
                                var ogs = new Autodesk.Revit.DB.OverrideGraphicSettings();
                                ogs.SetProjectionLineColor(color);
                                ogs.SetCutForegroundPatternColor(color);
                                ogs.SetSurfaceForegroundPatternColor(color);
                                // Without a solid fill pattern, only the line and the two pattern
                                // colors are set.
                                if (solidFillId != ElementId.InvalidElementId)
                                {
                                    ogs.SetSurfaceForegroundPatternId(solidFillId);
                                    ogs.SetCutForegroundPatternId(solidFillId);
                                }

                                view.SetElementOverrides(el.Id, ogs);
                                colored++;
                            }
                        }
                        // Reached only after every category has been processed; an exception
                        // before this point leaves the using block uncommitted and is reported as
                        // a failure.
                        tx.Commit();
                    }
                }
                catch (Exception ex)
                {
                    return ToolError.Fail("Color splash failed: " + ex.Message);
                }

                // The legend lists each distinct value with its RGB triple, in the dictionary's
                // enumeration order.
                var legend = assigned.Select(kv => (object)new
                {
                    value = kv.Key,
                    rgb = new { r = kv.Value[0], g = kv.Value[1], b = kv.Value[2] }
                }).ToList();

                // colored counts overridden elements and distinctValues counts keys; for example,
                // 12 walls spread over 3 type names give colored 12 and distinctValues 3.
                return new
                {
                    success = true,
                    view = view.Name,
                    parameter = parameterName,
                    colored,
                    distinctValues = assigned.Count,
                    legend,
                    message = $"Colored {colored} element(s) by '{parameterName}' across {assigned.Count} value(s) in '{view.Name}'."
                };
            }, "color_splash", timeout: TimeSpan.FromSeconds(90));
        }

        /// <summary>
        /// With no category, every non-type element collected for the view gets its overrides
        /// reset, including elements color_splash never touched; cleared counts the elements
        /// visited, not only those that had overrides.
        /// </summary>
        [PilotTool("clear_colors",
            "Clears element graphic overrides in a view (reverses color_splash). Scope to a category, "
            + "or omit category to clear overrides on all elements visible in the view. Defaults to "
            + "the active view. Use for 'clear the colours', 'reset colors'.",
            ReadOnly = false, Category = "Project",
            Summary = "Clears element color/graphic overrides in a view.")]
        public static Task<object> ClearColors(
            [PilotParam("Category to clear (e.g. 'Walls'). Omit to clear all elements in the view.", Required = false)] string category = null,
            [PilotParam("View name. Default: active view.", Required = false)] string viewName = null)
        {
            return RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return ToolError.NoActiveDocument();

                View view = ViewTools.ResolveView(doc, viewName, out var err);
                if (err != null) return err;

                List<BuiltInCategory> bics = null;
                // A blank category means the whole view, while a non-blank category that resolves
                // to nothing is an error rather than a fallback to the whole view.
                if (!string.IsNullOrWhiteSpace(category))
                {
                    bics = CategoryResolver.ResolveAliases(category);
                    if (bics == null || bics.Count == 0)
                        return ToolError.CategoryNotFound(category);
                }

                int cleared = 0;
                var none = new Autodesk.Revit.DB.OverrideGraphicSettings(); // empty = clear

                try
                {
                    using (var tx = new Transaction(doc, "Clear colors"))
                    {
                        tx.Start();
                        // bics stays null only when no category was given.
                        if (bics == null)
                        {
                            var all = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType();
                            foreach (var el in all)
                            {
                                view.SetElementOverrides(el.Id, none);
                                cleared++;
                            }
                        }
                        else
                        {
                            foreach (var bic in bics)
                            {
                                var els = new FilteredElementCollector(doc, view.Id).OfCategory(bic).WhereElementIsNotElementType();
                                foreach (var el in els)
                                {
                                    view.SetElementOverrides(el.Id, none);
                                    cleared++;
                                }
                            }
                        }
                        tx.Commit();
                    }
                }
                catch (Exception ex)
                {
                    return ToolError.Fail("Clear colors failed: " + ex.Message);
                }

                // scope is either 'allInView' or the category text exactly as it was passed.
                return new
                {
                    success = true,
                    view = view.Name,
                    cleared,
                    scope = bics == null ? "allInView" : category,
                    message = $"Cleared overrides on {cleared} element(s) in '{view.Name}'."
                };
            }, "clear_colors", timeout: TimeSpan.FromSeconds(90));
        }

        // ------ set_active_view ---------------------------------------------

        [PilotTool("set_active_view",
            "Switches Revit's active view to the named view (plan, section, elevation, 3D, drafting, "
            + "or sheet). Use before view-scoped actions or when the user says 'go to', 'open view', "
            + "'switch to'. Returns the new active view.",
            ReadOnly = false, Category = "Project",
            Summary = "Switches the active view by name.")]
        public static Task<object> SetActiveView(
            [PilotParam("Name of the view to activate.", Required = true)] string viewName)
        {
            // The active view is changed through the UI document, so no transaction is opened
            // here.
            return RevitApiBridge.InvokeAsync(app =>
            {
                var uidoc = app.ActiveUIDocument;
                var doc = uidoc?.Document;
                if (doc == null) return ToolError.NoActiveDocument();

                View view = ViewTools.ResolveView(doc, viewName, out var err);
                if (err != null) return err;

                try
                {
                    // Setting ActiveView can throw for views that cannot be shown; the exception
                    // becomes a failure result with a hint.
                    uidoc.ActiveView = view;
                }
                catch (Exception ex)
                {
                    return ToolError.Fail("Could not activate view '" + view.Name + "': " + ex.Message,
                        "Some views (e.g. templates or certain system views) can't be made active.");
                }

                // The returned id is converted through IdUtil.ToLong.
                return new
                {
                    success = true,
                    activeView = new
                    {
                        id = IdUtil.ToLong(view.Id),
                        name = view.Name,
                        viewType = view.ViewType.ToString()
                    },
                    message = "Active view is now '" + view.Name + "'."
                };
            }, "set_active_view");
        }


        /// <summary>
        /// Returns the first fill pattern element whose pattern reports IsSolidFill. Patterns that
        /// throw when read count as non-solid, and any collector failure yields InvalidElementId,
        /// which makes the caller skip the pattern override.
        /// </summary>
        private static ElementId GetSolidFillPatternId(Document doc)
        {
            try
            {
                var pattern = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(f => { try { return f.GetFillPattern().IsSolidFill; } catch { return false; } });
                return pattern?.Id ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }
    }
}
