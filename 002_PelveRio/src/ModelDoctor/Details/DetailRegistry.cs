/*
 * Maps each check id to the provider that builds its detail table. It also holds DetailUtil, which
 * turns an element into display strings for table cells. The map is filled once by a static
 * initializer and only read afterwards. Each DetailUtil helper catches Revit exceptions and
 * returns a placeholder or an empty string, so one unreadable element leaves a blank cell rather
 * than aborting a table build.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.ModelDoctor.Details.Providers;

namespace PelveRio.ModelDoctor.Details
{
    /// <summary>Maps a check id to the provider that builds its detail table.</summary>
    public static class DetailRegistry
    {
        private static readonly Dictionary<string, IDetailProvider> _byId = Build();

        private static Dictionary<string, IDetailProvider> Build()
        {
            Dictionary<string, IDetailProvider> d = new Dictionary<string, IDetailProvider>(StringComparer.Ordinal);
            Add(d, new WarningsDetailProvider());
            Add(d, new UnusedDetailProvider());
            Add(d, new DuplicateTypesDetailProvider());
            Add(d, new UntaggedDetailProvider());
            Add(d, new ParameterHealthDetailProvider());
            Add(d, new CadImportsDetailProvider());
            Add(d, new InPlaceFamiliesDetailProvider());
            Add(d, new UnplacedRoomsDetailProvider());
            Add(d, new NamingDetailProvider());
            Add(d, new UnplacedViewsDetailProvider());
            Add(d, new ViewsNoTemplateDetailProvider());
            Add(d, new UnusedViewTemplatesDetailProvider());
            Add(d, new EmptySheetsDetailProvider());
            return d;
        }

        private static void Add(Dictionary<string, IDetailProvider> d, IDetailProvider p)
        {
            // A later provider with the same CheckId replaces the earlier one, and a provider
            // without an id is never registered. Lookup is ordinal, so it is case-sensitive.
            if (p != null && !string.IsNullOrEmpty(p.CheckId)) d[p.CheckId] = p;
        }

        /// <summary>
        /// Returns null for a null or empty id and for any unregistered id; Has is the boolean form
        /// of the same lookup.
        /// </summary>
        public static IDetailProvider For(string checkId)
        {
            if (string.IsNullOrEmpty(checkId)) return null;
            IDetailProvider p;
            return _byId.TryGetValue(checkId, out p) ? p : null;
        }

        public static bool Has(string checkId) { return For(checkId) != null; }
    }

    internal static class DetailUtil
    {
        /// <summary>
        /// Any exception from the getter becomes null, which the helpers below map to their own
        /// placeholder.
        /// </summary>
        public static string SafeStr(Func<string> f) { try { return f(); } catch { return null; } }

        public static string NameOf(Element el)
        {
            // A missing element reads "(deleted)", and an empty or unreadable name reads
            // "(unnamed)".
            if (el == null) return "(deleted)";
            string n = SafeStr(() => el.Name);
            return string.IsNullOrEmpty(n) ? "(unnamed)" : n;
        }

        public static string CategoryOf(Element el)
        {
            if (el == null) return "";
            // A null element gives an empty cell, while an element without a category gives
            // "(uncategorized)".
            return SafeStr(() => el.Category != null ? el.Category.Name : null) ?? "(uncategorized)";
        }

        /// <summary>
        /// Types report their family name and family instances their symbol's family; other
        /// elements and failures give an empty string.
        /// </summary>
        public static string FamilyOf(Element el)
        {
            if (el == null) return "";
            ElementType et = el as ElementType;
            if (et != null) return SafeStr(() => et.FamilyName) ?? "";
            FamilyInstance fi = el as FamilyInstance;
            if (fi != null) return SafeStr(() => fi.Symbol != null && fi.Symbol.Family != null ? fi.Symbol.Family.Name : null) ?? "";
            return "";
        }

        /// <summary>
        /// Tries the element's LevelId first, then the Schedule Level parameter, and returns empty
        /// when neither names a level.
        /// </summary>
        public static string LevelOf(Document doc, Element el)
        {
            if (doc == null || el == null) return "";
            try
            {
                ElementId lid = el.LevelId;
                if (lid != null && lid != ElementId.InvalidElementId)
                {
                    Element lvl = doc.GetElement(lid);
                    string n = SafeStr(() => lvl != null ? lvl.Name : null);
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch { }
            try
            {
                Parameter p = el.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
                if (p != null)
                {
                    Element lvl = doc.GetElement(p.AsElementId());
                    string n = SafeStr(() => lvl != null ? lvl.Name : null);
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch { }
            return "";
        }

        public static string WorksetOf(Document doc, Element el)
        {
            if (doc == null || el == null) return "";
            try
            {
                // A model without worksharing has no worksets, so the cell stays empty.
                if (!doc.IsWorkshared) return "";
                WorksetTable t = doc.GetWorksetTable();
                if (t == null) return "";
                Workset ws = t.GetWorkset(el.WorksetId);
                return SafeStr(() => ws != null ? ws.Name : null) ?? "";
            }
            catch { return ""; }
        }

        public static string OwnerViewOf(Document doc, Element el)
        {
            if (doc == null || el == null) return "";
            try
            {
                ElementId vid = el.OwnerViewId;
                if (vid == null || vid == ElementId.InvalidElementId) return "";
                View v = doc.GetElement(vid) as View;
                return SafeStr(() => v != null ? v.Name : null) ?? "";
            }
            catch { return ""; }
        }

        public static string HostOf(Element el)
        {
            FamilyInstance fi = el as FamilyInstance;
            if (fi == null) return "";
            try
            {
                Element h = fi.Host;
                if (h == null) return "";
                // Reads as "category: name", for example "Walls: Basic Wall" for a door in a wall.
                return CategoryOf(h) + ": " + NameOf(h);
            }
            catch { return ""; }
        }

        public static string IdText(ElementId id)
        {
            try { return PelveRio.Core.Utils.IdUtil.ToLong(id).ToString(); } catch { return ""; }
        }
    }
}
