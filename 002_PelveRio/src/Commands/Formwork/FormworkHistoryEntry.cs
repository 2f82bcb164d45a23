/*
 * Records one past formwork run with raw values in square feet and seconds. Read-only properties
 * convert those units and format text for display. Each new instance gets a fresh Id and the
 * current UTC time unless these are set afterwards.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelveRio.Commands.Formwork
{
    public class FormworkHistoryEntry
    {
        public int SchemaVersion { get; set; } = 1;
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
        public string ProjectName { get; set; } = "";
        public string WindowsUser { get; set; } = "";
        public string RevitUser { get; set; } = "";
        public string ScopeLabel { get; set; } = "";
        public int ElementCount { get; set; }
        public int ProcessedCount { get; set; }
        public int SkippedCount { get; set; }
        public int DirectShapeCount { get; set; }
        public int WroteCount { get; set; }
        public int FailedCount { get; set; }
        public double TotalAreaSqFt { get; set; }
        public Dictionary<string, double> CategoryTotalsSqFt { get; set; }
            = new Dictionary<string, double>();
        public double DurationSeconds { get; set; }
        public string SkipBreakdown { get; set; } = "";

        /// <summary>
        /// Converts with 1 ft² ≈ 0.092903 m², so 1000 ft² gives 92.903 m².
        /// </summary>
        public double TotalAreaSqM => TotalAreaSqFt * 0.092903;

        /// <summary>
        /// Builds a new dictionary on every read, so changing the result has no effect on
        /// CategoryTotalsSqFt.
        /// </summary>
        public Dictionary<string, double> CategoryTotalsSqM
        {
            get
            {
                var d = new Dictionary<string, double>();
                foreach (var kv in CategoryTotalsSqFt) d[kv.Key] = kv.Value * 0.092903;
                return d;
            }
        }

        public DateTime TimestampLocal => TimestampUtc.ToLocalTime();

        public string DisplayTitle
        {
            get
            {
                var ts = TimestampLocal.ToString("MMM d · HH:mm");
                var name = string.IsNullOrEmpty(ProjectName) ? "(untitled)" : ProjectName;
                // Names longer than 20 characters become their first 17 characters plus an
                // ellipsis, so a 25-character name shows as 18 characters.
                if (name.Length > 20) name = name.Substring(0, 17) + "…";
                return ts + "  " + name;
            }
        }

        public string DisplaySubtitle
        {
            get
            {
                return $"{ElementCount:N0} elements  ·  {TotalAreaSqM:N2} m²";
            }
        }

        public string DisplayUser
        {
            get
            {
                var win = string.IsNullOrWhiteSpace(WindowsUser) ? "" : WindowsUser;
                var rvt = string.IsNullOrWhiteSpace(RevitUser)   ? "" : RevitUser;
                // Shows both names only when both are set and differ, as in "winuser (rvtuser)".
                // Otherwise it shows whichever one is set, or an empty string. Whitespace-only
                // names count as unset.
                if (!string.IsNullOrEmpty(win) && !string.IsNullOrEmpty(rvt) && win != rvt)
                    return win + " (" + rvt + ")";
                return string.IsNullOrEmpty(win) ? rvt : win;
            }
        }

        public string DurationText
        {
            get
            {
                // Math.Round rounds halves to even, so 150 s (2.5 min) shows as "2 min". Also,
                // 59.7 s shows as "60s".
                if (DurationSeconds < 60) return $"{Math.Round(DurationSeconds)}s";
                if (DurationSeconds < 3600) return $"{Math.Round(DurationSeconds / 60.0)} min";
                // From one hour on, the text is whole hours plus rounded minutes, so 3700 s gives
                // "1h 2min".
                double h = Math.Floor(DurationSeconds / 3600.0);
                double m = Math.Round((DurationSeconds % 3600) / 60.0);
                return $"{h}h {m}min";
            }
        }
    }
}
