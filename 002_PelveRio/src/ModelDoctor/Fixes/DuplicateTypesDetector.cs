using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;

namespace PelveRio.ModelDoctor.Fixes
{
    // ============================================================
    // Model Doctor - Duplicate symbol-TYPE detector data.
    // ============================================================

    /// <summary>One member of a duplicate group (a symbol TYPE).</summary>
    public sealed class DupType
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }   // parent category name
        public int InstanceCount { get; set; }
    }

    /// <summary>A parameter that differs between two types in a group.</summary>
    public sealed class DupParamDiff
    {
        public string Name { get; set; }
        /// <summary>One string per type, parallel to its Members list.</summary>
        public List<string> Values { get; set; }
    }

    /// <summary>
    /// A set of SYMBOL TYPES that look like duplicates: same parent family,
    /// same category, and a base name that only differs by a trailing "(n)" /
    /// " copy" suffix. Advisory: two types grouped here may still be
    /// deliberately different and must be reviewed by a human.
    /// </summary>
    public sealed class DupGroup
    {
        public string Key { get; set; }              // stable group id (family::basename)
        public string BaseName { get; set; }         // normalized base type name
        public string Category { get; set; }         // shared parent category
        public List<DupType> Members { get; set; }
        public long SuggestedKeeperId { get; set; }  // the type suggested to keep

        /// <summary>Parameters present on at least two members whose values differ.
        /// Empty when every shared parameter is identical across the group.</summary>
        public List<DupParamDiff> Differences { get; set; }

        /// <summary>
        /// A null Differences list counts as identical, the same as an empty one.
        /// </summary>
        public bool IsIdentical { get { return Differences == null || Differences.Count == 0; } }
    }
}
