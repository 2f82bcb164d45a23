using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;

namespace PelveRio.Commands.Cut
{
    /// <summary>
    /// Decides which model categories may appear as cut targets; everything not in the list is
    /// allowed.
    /// </summary>
    public static class CuttableCategories
    {
        // Non-geometric / host element categories that should never appear as cut targets
        private static readonly HashSet<BuiltInCategory> _excluded = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_SketchLines,
            (BuiltInCategory)(-2000530),
            BuiltInCategory.OST_RoomSeparationLines,
            BuiltInCategory.OST_AreaSchemeLines,
            BuiltInCategory.OST_Rooms,
            BuiltInCategory.OST_Areas,
            BuiltInCategory.OST_MEPSpaces,
            BuiltInCategory.OST_RvtLinks,
            BuiltInCategory.OST_Cameras,
            (BuiltInCategory)(-2000195),
            BuiltInCategory.OST_CLines,
            BuiltInCategory.OST_ReferencePoints,
            BuiltInCategory.OST_PointClouds,
            BuiltInCategory.OST_SectionBox,
            BuiltInCategory.OST_SharedBasePoint,
            BuiltInCategory.OST_ProjectBasePoint,
            (BuiltInCategory)(-2001265),
            (BuiltInCategory)(-2001268),
            (BuiltInCategory)(-2000262),
            (BuiltInCategory)(-2000700)
        };

        /// <summary>
        /// True if <paramref name="cat"/> is a real, cuttable Model category.
        /// </summary>
        public static bool IsCuttable(Category? cat)
        {
            if (cat == null) return false;
            // Annotation, analytical and internal categories are rejected before the exclusion
            // lookup.
            if (cat.CategoryType != CategoryType.Model) return false;

            var bic = GetBuiltInCategory(cat);
            // Custom categories map to -1 and are never in the excluded set, so they pass as
            // cuttable.
            if (bic != (BuiltInCategory)(-1) && _excluded.Contains(bic))
                return false;

            return true;
        }

        /// <summary>
        /// Converts the category's ElementId to a BuiltInCategory,
        /// or -1 when the ID is not a built-in category.
        /// </summary>
        private static BuiltInCategory GetBuiltInCategory(Category cat)
        {
            // Ids are read as 64-bit; anything outside int32 cannot be a built-in category value.
            long idLong = IdUtil.ToLong(cat.Id);

            // Guard: invalid or uninitialised ID
            if (idLong == 0L || idLong > int.MaxValue || idLong < int.MinValue)
                return (BuiltInCategory)(-1);

            int intVal = (int)idLong;

            // Positive int32 IDs are custom/project categories - they are NOT BuiltInCategory.
            if (intVal >= 0)
                return (BuiltInCategory)(-1);

            // Negative int32 IDs are the BuiltInCategory values.
            try
            {
                // Casting an int to an enum never throws, so any negative id becomes a
                // BuiltInCategory value even if undefined.
                return (BuiltInCategory)intVal;
            }
            catch
            {
                return (BuiltInCategory)(-1);
            }
        }
    }
}
