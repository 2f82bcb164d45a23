using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelveRio.InstantClash.Models
{
    /// <summary>
    /// Outcome of a clash check.
    /// </summary>
    public class ClashCheckResult
    {
        public ClashCheckOutcome Outcome { get; set; } = ClashCheckOutcome.NotRun;
        /// <summary>Human-readable line shown in the status banner.</summary>
        public string Message { get; set; } = "";
        /// <summary>Per-hit rows for the lower list.</summary>
        public List<ClashHit> Hits { get; } = new();
        /// <summary>Wall-clock duration of the check (ms).</summary>
        public double DurationMs { get; set; }
        /// <summary>Time the check was made.</summary>
        public DateTime CheckedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Bounding box of all hits in Revit model coordinates. Returns null if no hits.
        /// </summary>
        public BoundingBoxXYZ CombinedBoundingBox
        {
            get
            {
                if (Hits.Count == 0) return null;
                // The sentinels stay in place only if every hit has a null bounding box. That case
                // is detected below.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                foreach (var h in Hits)
                {
                    var b = h.IntersectionBoundingBox;
                    // Hits without a box are skipped, so the combined box covers only the hits
                    // that have geometry.
                    if (b == null) continue;
                    if (b.Min.X < minX) minX = b.Min.X;
                    if (b.Min.Y < minY) minY = b.Min.Y;
                    if (b.Min.Z < minZ) minZ = b.Min.Z;
                    if (b.Max.X > maxX) maxX = b.Max.X;
                    if (b.Max.Y > maxY) maxY = b.Max.Y;
                    if (b.Max.Z > maxZ) maxZ = b.Max.Z;
                }
                // The minX sentinel is enough to detect the all-null case, because any real box
                // sets all six values together.
                if (minX == double.MaxValue) return null;
                return new BoundingBoxXYZ
                {
                    Min = new XYZ(minX, minY, minZ),
                    Max = new XYZ(maxX, maxY, maxZ)
                };
            }
        }
    }
}
