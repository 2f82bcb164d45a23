/*
 * Describes one parameter as a name, a scope, a read-only flag and the identifiers used to find it
 * again. ToString gives a short label such as "Mark [I]" or "Width [T] (RO)".
 */
using Autodesk.Revit.DB;

namespace PelveRio.ParaFlow.Core
{
    public class ParamDescriptor
    {
        public string Name { get; set; }

        // 实例参数 vs 类型参数
        public bool IsInstance { get; set; }

        public bool IsReadOnly { get; set; }

        // shared param 信息（用 GUID 最稳）
        public bool IsShared { get; set; }
        /// <summary>
        /// When set, FindOnElement tries this GUID before the built-in id and the name.
        /// </summary>
        public System.Guid? SharedGuid { get; set; }

        // 内建参数（系统参数）
        public BuiltInParameter? BuiltIn { get; set; }

        // 可选参数（阶段 2 支持类型，阶段 1 可以不填）
        public bool IsTextStorage { get; set; }
        public bool IsNumericDouble { get; set; }

        public override string ToString()
        {
            var scope = IsInstance ? "I" : "T";
            var ro = IsReadOnly ? " (RO)" : "";
            return $"{Name} [{scope}]{ro}";
        }
    }
}
