using System;
using System.Collections.Generic;
using System.Linq;

namespace PelveRio.DataBuild.Models
{
    /// <summary>A group of variants of the same value.</summary>
    public class TypoCluster
    {
        public string CanonicalForm { get; set; }
        public List<ValueBucket> Variants { get; set; } = new List<ValueBucket>();
        /// <summary>
        /// A null Variants list counts as 0 rather than throwing; with variant counts 5 and 2, the
        /// total is 7.
        /// </summary>
        public int TotalCount => Variants?.Sum(v => v.Count) ?? 0;
    }
}
