/*
 * Flags parameters that can never be written, either by built-in id or by column header text.
 * IsAlwaysReadOnly checks the built-in set first, then compares the trimmed header against a
 * case-insensitive name list.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelveRio.ParaFlow.Core
{
    /// <summary>
    /// 模型外系统参数 / 伪表头：尚未建 ParamDescriptor 时，
    /// 按 BIP 或表头名提前判定只读，避免被 Set 抛错。
    /// </summary>
    public static class ParamReadOnlyHints
    {
        /// <summary>
        /// 明确只读的 BuiltInParameter。
        /// </summary>
        private static readonly HashSet<BuiltInParameter> AlwaysReadOnlyBuiltIns = new HashSet<BuiltInParameter>
        {
            BuiltInParameter.SYMBOL_ID_PARAM,
            BuiltInParameter.ELEM_FAMILY_PARAM,
            BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM,
            BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM,
            BuiltInParameter.SYMBOL_NAME_PARAM,
            BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM
        };

        /// <summary>
        /// The comparer ignores case, so "FAMILY" and "family" both match.
        /// </summary>
        private static readonly HashSet<string> AlwaysReadOnlyHeaderNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Family and Type",
                "Family & Type",
                "Family",
                "Family Name",
                "Type",
                "Type Name",
                "Count",
                "Cost"
            };

        public static bool IsAlwaysReadOnly(BuiltInParameter? bip, string headerName = null)
        {
            if (bip != null && AlwaysReadOnlyBuiltIns.Contains(bip.Value))
                return true;

            // Example: the header " family & type " is trimmed and matches. A null bip with a
            // blank header returns false.
            if (!string.IsNullOrWhiteSpace(headerName) && AlwaysReadOnlyHeaderNames.Contains(headerName.Trim()))
                return true;

            return false;
        }
    }
}
