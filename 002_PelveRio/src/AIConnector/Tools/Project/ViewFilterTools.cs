/*
 * Creates named view filters and applies view templates in the active document. create_view_filter
 * resolves a view, one category and a parameter found on a sample element of that category, then
 * builds a single equals or contains rule on that parameter. In one transaction it creates a
 * ParameterFilterElement, adds it to the view and optionally sets a color override.
 * apply_view_template finds a template by case-insensitive name and assigns it to the view in its
 * own transaction; problems are reported through ToolError results.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Project
{
    /// <summary>
    /// Create rule-based view filters (a category + a "parameter equals/contains" rule)
    /// and optionally add them to a view with color overrides.
    /// </summary>
    internal static class ViewFilterTools
    {
        /// <summary>
        /// Parameter lookup and rule building happen before any transaction, so failures there
        /// leave the document unchanged.
        /// </summary>
        [PilotTool("create_view_filter",
            "Creates a rule-based view filter for a category (parameter equals/contains a value) and "
            + "adds it to a view, optionally with a color override. Unlike color_splash (per-element "
            + "overrides), a filter is a reusable, rule-driven graphic rule. Provide colorR/G/B "
            + "(0-255) to color matching elements. Defaults to the active view. "
            + "Use for 'filter walls where Type contains beton and color them red'.",
            ReadOnly = false, Category = "Project",
            Summary = "Creates a rule-based view filter (optionally with a color).")]
        public static Task<object> CreateViewFilter(
            [PilotParam("Filter name.", Required = true)] string name,
            [PilotParam("Category to filter (e.g. 'Walls', 'Doors').", Required = true)] string category,
            [PilotParam("Parameter name the rule tests (case-insensitive).", Required = true)] string parameterName,
            [PilotParam("Value to match.", Required = true)] string value,
            [PilotParam("Operator: 'equals' (default) or 'contains'.", Required = false)] string op = "equals",
            [PilotParam("View name. Default: active view.", Required = false)] string viewName = null,
            [PilotParam("Override red 0-255 (omit/-1 for no color).", Required = false)] int colorR = -1,
            [PilotParam("Override green 0-255.", Required = false)] int colorG = -1,
            [PilotParam("Override blue 0-255.", Required = false)] int colorB = -1)
        {
            return RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return ToolError.NoActiveDocument();

                View view = ViewTools.ResolveView(doc, viewName, out var err);
                if (err != null) return err;

                // Unlike color_splash, a single category is taken from CategoryResolver.Resolve
                // here.
                var bic = CategoryResolver.Resolve(category);
                if (bic == BuiltInCategory.INVALID) return ToolError.CategoryNotFound(category);

                // GetCategory returns null when the built-in category is not present in this
                // document.
                var cat = Category.GetCategory(doc, bic);
                if (cat == null)
                    return ToolError.Fail("Category '" + category + "' is not available in this document.");

                // The sample comes from the whole document, not the view, and only the first
                // element is examined. A parameter present on other elements of the category but
                // not on this one is therefore reported as not found.
                var sample = new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().FirstElement();
                if (sample == null)
                    return ToolError.Fail($"No {category} elements exist to resolve parameter '{parameterName}'.",
                        "Create at least one element of this category first.");

                var resolver = new ParameterNameResolver(parameterName);
                // The rule is built on the id of the parameter found on the sample, so the filter
                // tests that same parameter on every element of the category.
                var param = resolver.Lookup(sample, doc);
                if (param == null)
                    return ToolError.ParameterNotFound(sample, parameterName, doc);

                // Any operator other than 'contains', after trimming and lower-casing, becomes
                // equals; for example 'Contains ' gives contains and 'startswith' gives equals.
                var rule = (op ?? "equals").Trim().ToLowerInvariant();
                FilterRule filterRule;
                try
                {
                    // The factory calls can throw when the value does not suit the parameter; the
                    // hint in the catch points to string rules.
                    if (rule == "contains")
                        filterRule = ParameterFilterRuleFactory.CreateContainsRule(param.Id, value);
                    else
                        filterRule = ParameterFilterRuleFactory.CreateEqualsRule(param.Id, value);
                }
                catch (Exception ex)
                {
                    return ToolError.Fail($"Could not build a '{rule}' rule for '{parameterName}': {ex.Message}",
                        "This tool supports string-valued 'equals'/'contains' rules. For numeric rules use execute_revit_code.");
                }

                ParameterFilterElement filter;
                try
                {
                    using (var tx = new Transaction(doc, "Create view filter"))
                    {
                        tx.Start();
                        var elementFilter = new ElementParameterFilter(filterRule);
                        // An exception here, for instance for a filter name already in use, lands
                        // in the catch below before Commit, so no filter is kept.
                        filter = ParameterFilterElement.Create(doc, name, new[] { cat.Id }, elementFilter);

                        // In a view that disallows graphic overrides, the filter is still created
                        // in the document but is not added to the view.
                        if (view.AreGraphicsOverridesAllowed())
                        {
                            view.AddFilter(filter.Id);
                            // A color is applied only when all three channels are non-negative, so
                            // a single -1 disables it. Clamp then only trims values above 255; for
                            // example 300 becomes 255.
                            if (colorR >= 0 && colorG >= 0 && colorB >= 0)
                            {
                                var color = new Color((byte)Clamp(colorR), (byte)Clamp(colorG), (byte)Clamp(colorB));
                                var ogs = new OverrideGraphicSettings();
                                ogs.SetProjectionLineColor(color);
                                ogs.SetSurfaceForegroundPatternColor(color);
                                ogs.SetCutForegroundPatternColor(color);
                                // The solid fill id is looked up inside the transaction just
                                // before use; when none exists, only the colors are set.
                                var solid = GetSolidFillPatternId(doc);
                                if (solid != ElementId.InvalidElementId)
                                {
                                    ogs.SetSurfaceForegroundPatternId(solid);
                                    ogs.SetCutForegroundPatternId(solid);
                                }
                                view.SetFilterOverrides(filter.Id, ogs);
                            }
                        }

                        tx.Commit();
                    }
                }
                catch (Exception ex)
                {
                    return ToolError.Fail("Filter creation failed: " + ex.Message);
                }

                // Evaluated again after commit to report whether the filter was added.
                // colorApplied repeats the channel check above, so it is true only when the filter
                // was added with all three channels given.
                bool applied = view.AreGraphicsOverridesAllowed();
                return new
                {
                    success = true,
                    filterId = IdUtil.ToLong(filter.Id),
                    filter = name,
                    category = bic.ToString(),
                    viewApplied = applied,
                    view = applied ? view.Name : null,
                    colorApplied = applied && (colorR >= 0 && colorG >= 0 && colorB >= 0),
                    message = applied
                        ? $"Created filter '{name}' and added it to view '{view.Name}'."
                        : $"Created filter '{name}' (view '{view.Name}' doesn't accept graphic filters)."
                };
            }, "create_view_filter");
        }

        // ------ ApplyViewTemplate -------------------------------------------

        [PilotTool("apply_view_template",
            "Applies a view template to a view by name. Defaults the target to the active view. "
            + "Use for 'apply a view template', 'apply the template X to this view', standardizing a "
            + "view's graphics in one step.",
            ReadOnly = false, Category = "Project",
            Summary = "Applies a view template to a view.")]
        public static Task<object> ApplyViewTemplate(
            [PilotParam("Name of the view template to apply.", Required = true)] string templateName,
            [PilotParam("Target view name. Default: active view.", Required = false)] string viewName = null)
        {
            return RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return ToolError.NoActiveDocument();

                View view = ViewTools.ResolveView(doc, viewName, out var err);
                if (err != null) return err;

                var templates = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate).ToList();
                // Matching is case-insensitive on the trimmed name. A null templateName trims to
                // null and matches nothing, which gives a not-found result listing the template
                // names.
                var template = templates.FirstOrDefault(v => string.Equals(v.Name, templateName?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (template == null)
                    return ToolError.NotFound("View template", templateName, templates.Select(t => t.Name), "Pick an existing view template below.");

                try
                {
                    using (var tx = new Transaction(doc, "Apply view template"))
                    {
                        tx.Start();
                        // An exception here, for instance from a template made for another view
                        // type, is reported with a hint, and the assignment is not committed.
                        view.ViewTemplateId = template.Id;
                        tx.Commit();
                    }
                }
                catch (Exception ex)
                {
                    return ToolError.Fail("Could not apply template to '" + view.Name + "': " + ex.Message,
                        "The template's view type may be incompatible with the target view.");
                }

                return new
                {
                    success = true,
                    view = view.Name,
                    template = template.Name,
                    message = $"Applied template '{template.Name}' to view '{view.Name}'."
                };
            }, "apply_view_template");
        }


        /// <summary>
        /// Limits a channel to 0–255: -5 gives 0, 300 gives 255, and 128 stays 128.
        /// </summary>
        private static int Clamp(int v) => v < 0 ? 0 : (v > 255 ? 255 : v);

        /// <summary>
        /// Returns the first fill pattern whose pattern is solid. Unreadable patterns are skipped,
        /// and any collector failure returns InvalidElementId, which makes the caller set colors
        /// only.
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
