using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelveRio.Commands.Join
{
    /// <summary>
    /// Central allowlist of categories whose elements can be passed to
    /// JoinGeometryUtils.
    /// </summary>
    public static class JoinableCategories
    {
        /// <summary>
        /// Membership test against BuiltInCategory values; a category missing here makes IsJoinable
        /// false even if Revit could join its elements.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> _allowed = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_StructuralTruss,
            BuiltInCategory.OST_StructuralStiffener,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StairsRuns,
            BuiltInCategory.OST_StairsLandings,
            BuiltInCategory.OST_StairsSupports,
            (BuiltInCategory)(-2000123),
            BuiltInCategory.OST_Ramps,
            (BuiltInCategory)(-2000175),
            (BuiltInCategory)(-2001392),
            (BuiltInCategory)(-2001390),
            (BuiltInCategory)(-2001391),
            (BuiltInCategory)(-2000181),
            (BuiltInCategory)(-2001393),
            BuiltInCategory.OST_GenericModel,
            (BuiltInCategory)(-2000269),
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting
        };
        public static bool IsJoinable(Category cat)
        {
            if (cat == null) return false;
            BuiltInCategory bic = GetBuiltInCategory(cat);
            // -1 is the no-match sentinel returned by GetBuiltInCategory; it must never be added
            // to the allowlist.
            if (bic == (BuiltInCategory)(-1)) return false;
            return _allowed.Contains(bic);
        }
        private static BuiltInCategory GetBuiltInCategory(Category cat)
        {
            long val = ElementIdCompat.GetIdValue(cat.Id);
            // Guard: Revit built-in category id values fit in a signed 32-bit
            // range. ElementIds outside that range (e.g. value==0 or absurd
            // numbers) cannot be checked against BuiltInCategory — return the
            // "no match" sentinel without parsing.
            if (val == 0 || val > int.MaxValue || val < int.MinValue) return (BuiltInCategory)(-1);
            int code = (int)val;

            // Built-in categories have negative ids; a non-negative id belongs
            // to a user-defined category, which has no BuiltInCategory value.
            if (code >= 0) return (BuiltInCategory)(-1);

            // Casting an int to an enum never throws in C#, so the catch only keeps the sentinel
            // contract if this body changes.
            try
            {
                return (BuiltInCategory)code;
            }
            catch
            {
                return (BuiltInCategory)(-1);
            }
        }
    }
}
