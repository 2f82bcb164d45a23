using System;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Core
{
    /// <summary>
    /// Creates the target Revit view (or a view placed on a sheet) for a Sync Link.
    /// Designed for use INSIDE a TransactionGroup opened by the calling ExternalCommand —
    /// do NOT open a Transaction here; the caller owns Commit/Rollback.
    /// </summary>
    public static class ViewBuilder
    {
        public static View CreateView(Document doc, BridgeLink link, out string error)
            => CreateView(doc, link, out error, out _);

        /// <summary>
        /// Same as <see cref="CreateView(Document,BridgeLink,out string)"/> but also reports a
        /// non-fatal <paramref name="warning"/> — e.g. a Legend or Schedule kind was requested
        /// but the project had nothing suitable to copy/duplicate, so a plain Drafting view
        /// was created in its place and the link's kind was adjusted to match.
        /// </summary>
        public static View CreateView(Document doc, BridgeLink link, out string error, out string warning)
        {
            error = null;
            warning = null;

            try
            {
                // No Transaction is opened here; every creation call relies on one the caller
                // already holds open.
                switch (link.ViewKind)
                {
                    case ViewKind.Drafting:
                        return CreateDraftingView(doc, link, out error);

                    case ViewKind.Legend:
                    {
                        var legend = CreateLegendView(doc, link, out error);
                        if (legend != null) return legend;

                        // No Legend view to duplicate — fall back to a blank drafting view
                        // instead of failing DoAnchor outright.
                        SheetBridgeLog.Write("ViewBuilder",
                            "Legend kind requested but no template legend exists — falling back to Drafting");
                        // The link's kind is changed before the fallback is tried, so it stays
                        // Drafting even if the fallback also fails.
                        link.ViewKind = ViewKind.Drafting;
                        var fallback = CreateDraftingView(doc, link, out string fallbackError);
                        if (fallback != null)
                        {
                            // Clears the Legend error so a successful fallback reports only a
                            // warning.
                            error = null;
                            warning = "this project has no Legend view to copy, so a Drafting view was created instead";
                        }
                        else
                        {
                            error = fallbackError;
                        }
                        return fallback;
                    }

                    case ViewKind.Schedule:
                    {
                        // A Schedule kind is served by a blank drafting view rather than
                        // failing DoAnchor outright.
                        link.ViewKind = ViewKind.Drafting;
                        var fallback = CreateDraftingView(doc, link, out string fallbackError);
                        if (fallback != null)
                            warning = "Schedule output needs an Excel or CSV source, so a Drafting view was created instead";
                        else
                            error = fallbackError;
                        return fallback;
                    }

                    default:
                        // A kind outside the handled cases gives null plus an error, never an
                        // exception.
                        error = $"Unknown view kind: {link.ViewKind}";
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Revit API exceptions from any branch come back as the error text with a null
                // view.
                error = ex.Message;
                return null;
            }
        }

        private static ViewDrafting CreateDraftingView(Document doc, BridgeLink link, out string error)
        {
            error = null;
            // Takes the first Drafting view type the collector yields; which one is used when
            // there are several depends on collector order.
            var viewType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting);

            if (viewType == null)
            {
                error = "No Drafting ViewFamilyType found in this project.";
                return null;
            }

            var view = ViewDrafting.Create(doc, viewType.Id);
            ApplyCommonViewSettings(view, link);
            return view;
        }

        private static View CreateLegendView(Document doc, BridgeLink link, out string error)
        {
            error = null;
            var template = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(v => v.ViewType == ViewType.Legend && !v.IsTemplate);

            if (template == null)
            {
                error = "Project has no existing Legend view — create one manually first, then retry.";
                return null;
            }

            // Duplicate(ViewDuplicateOption.Duplicate) copies the original view
            // instead of referencing it.
            var dupId = template.Duplicate(ViewDuplicateOption.Duplicate);
            // Both null and InvalidElementId are treated as a failed duplicate.
            if (dupId == null || dupId == ElementId.InvalidElementId)
            {
                error = "Failed to duplicate the existing legend.";
                return null;
            }

            var newView = doc.GetElement(dupId) as View;
            ApplyCommonViewSettings(newView, link);
            return newView;
        }

        private static void ApplyCommonViewSettings(View view, BridgeLink link)
        {
            if (view == null || link == null) return;

            try
            {
                // An empty ViewName falls back to a fixed default, which is then made unique.
                string desired = string.IsNullOrEmpty(link.ViewName) ? "SheetBridge View" : link.ViewName;
                view.Name = ResolveUniqueName(view.Document, desired, view.ViewType);
            }
            catch { /* naming failure is non-fatal */ }

            try
            {
                // Zero or negative scales leave the view's default scale in place.
                if (link.ViewScale > 0) view.Scale = link.ViewScale;
            }
            catch { /* some view types disallow explicit scale; non-fatal */ }
        }

        internal static string ResolveUniqueName(Document doc, string desired, ViewType viewType)
        {
            string candidate = desired;
            int attempt = 1;
            // Example: if "Plan" and "Plan (2)" exist, the result is "Plan (3)"; numbering starts
            // at 2.
            while (NameExists(doc, candidate, viewType))
            {
                attempt++;
                candidate = $"{desired} ({attempt})";
                // Stops after 200 attempts and returns the last candidate even if that name is
                // still taken, so the rename may fail and is then ignored by the caller.
                if (attempt > 200) break;
            }
            return candidate;
        }

        private static bool NameExists(Document doc, string name, ViewType viewType)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Any(v => v.ViewType == viewType &&
                              string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // A failed lookup counts as no clash, so the first candidate is used as is.
                return false;
            }
        }
    }
}
