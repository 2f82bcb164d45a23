/*
 * Finds geometry in a Revit family document that has no category of its own and resolves it to the
 * family's category. GetEffectiveCategoryId looks first at an element's own category. It falls
 * back to the owner family's category only for a GenericForm whose Category is null, which is what
 * IsUncategorizedGeometry tests. The collection methods apply that same test to every GenericForm
 * instance, either in one view or in the whole document. IdUtil converts ElementIds to and from
 * numbers by reflection, so it does not depend on which numeric property or constructor ElementId
 * exposes.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelveRio.Core.Utils
{
    public static class FamilyGeometryUtil
    {
        /// <summary>
        /// Returns the edited family's category id. It returns null for a null document, a project
        /// document, a missing family or category, or any exception raised while reading them.
        /// </summary>
        public static ElementId GetOwnerCategoryId(Document doc)
        {
            if (doc == null)
                return null;
            try
            {
                if (!doc.IsFamilyDocument)
                    return null;
                var family = doc.OwnerFamily;
                if (family == null)
                    return null;
                var fcat = family.FamilyCategory;
                if (fcat == null)
                    return null;
                return fcat.Id;
            }
            catch
            {
                return null;
            }
        }

        public static bool IsOwnerCategory(Document doc, ElementId catId)
        {
            if (catId == null)
                return false;
            var owner = GetOwnerCategoryId(doc);
            // If the document is not a family document, owner is null and the result is false even
            // when catId is set.
            return owner != null && owner == catId;
        }

        public static bool IsUncategorizedGeometry(Element el)
        {
            if (el == null)
                return false;
            // Only GenericForm elements qualify; any other element without a category returns
            // false here.
            if (!(el is GenericForm))
                return false;
            try
            {
                return el.Category == null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An element's own category wins. Only an uncategorized GenericForm inherits the family
        /// category, and anything else without a category yields null.
        /// </summary>
        public static ElementId GetEffectiveCategoryId(Document doc, Element el)
        {
            if (el == null)
                return null;
            try
            {
                var cat = el.Category;
                if (cat != null && cat.Id != null)
                    return cat.Id;
            }
            catch { }
            if (!IsUncategorizedGeometry(el))
                return null;
            return GetOwnerCategoryId(doc);
        }

        public static List<Element> GetUncategorizedGeometry(Document doc, ElementId viewId)
        {
            var list = new List<Element>();
            if (doc == null)
                return list;
            // An exception during collection is swallowed, and the method returns whatever was
            // added before it.
            try
            {
                if (!doc.IsFamilyDocument)
                    return list;
                FilteredElementCollector col;
                // A valid view id limits the search to elements in that view; null or
                // InvalidElementId searches the whole document.
                if (viewId != null && viewId != ElementId.InvalidElementId)
                    col = new FilteredElementCollector(doc, viewId);
                else
                    col = new FilteredElementCollector(doc);
                var instances = col.OfClass(typeof(GenericForm)).WhereElementIsNotElementType();
                foreach (var el in instances)
                {
                    if (IsUncategorizedGeometry(el))
                        list.Add(el);
                }
            }
            catch { }
            return list;
        }

        public static bool HasUncategorizedGeometry(Document doc, ElementId viewId)
        {
            // Builds the full list just to test whether it is non-empty.
            return GetUncategorizedGeometry(doc, viewId).Count > 0;
        }
    }

    internal static class IdUtil
    {
        /// <summary>
        /// Each lookup runs once; a member ElementId lacks is left null, and the methods below skip
        /// it.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo PValue =
            typeof(ElementId).GetProperty("Value", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

        private static readonly System.Reflection.PropertyInfo PIntegerValue =
            typeof(ElementId).GetProperty("IntegerValue", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

        private static readonly System.Reflection.ConstructorInfo CtorLong =
            typeof(ElementId).GetConstructor(new[] { typeof(long) });

        private static readonly System.Reflection.ConstructorInfo CtorInt =
            typeof(ElementId).GetConstructor(new[] { typeof(int) });

        /// <summary>
        /// A null id maps to 0. Value is read before IntegerValue, and a non-null result of another
        /// type goes through Convert.ToInt64.
        /// </summary>
        public static long ToLong(this ElementId id)
        {
            if (id == null)
                return 0L;
            if (PValue != null)
            {
                var v = PValue.GetValue(id, null);
                if (v is long) return (long)v;
                if (v != null) return Convert.ToInt64(v);
            }
            if (PIntegerValue != null)
            {
                var v = PIntegerValue.GetValue(id, null);
                if (v is int) return (int)v;
                if (v != null) return Convert.ToInt64(v);
            }
            return id.GetHashCode();
        }

        public static string ToStringId(ElementId id)
        {
            return ToLong(id).ToString();
        }

        /// <summary>
        /// Tries the long constructor, then the int one; if neither exists or both throw,
        /// InvalidElementId is returned.
        /// </summary>
        public static ElementId FromLong(long value)
        {
            if (CtorLong != null)
            {
                try { return (ElementId)CtorLong.Invoke(new object[] { value }); } catch { }
            }
            if (CtorInt != null)
            {
                try { return (ElementId)CtorInt.Invoke(new object[] { (int)value }); } catch { }
            }
            return ElementId.InvalidElementId;
        }

        public static bool EqualsBuiltInCategory(ElementId id, BuiltInCategory bic)
        {
            if (id == null)
                return false;
            // A built-in category's id carries the enum's numeric value, so comparing numbers
            // identifies the category.
            return ToLong(id) == (long)bic;
        }
    }
}
