using System;

namespace PelveRio.InstantClash.Models
{
    /// <summary>One row in the Compact History list. Re-useable historical result snapshot.</summary>
    public class CheckHistoryEntry
    {
        public DateTime CheckedAt { get; set; } = DateTime.Now;
        public ClashCheckResult Result { get; set; }
        public string Label { get; set; }   // e.g. "Walls ↔ Ducts · CLASH 320mm" or "Walls → Links · 3 hits"
        public bool WasPairMode { get; set; }

        /// <summary>"just now" / "2 min ago" / "3 hr ago" / "14:32" depending on age.</summary>
        public string TimeAgoDisplay
        {
            get
            {
                // The age is measured against local time, so it can shift across a clock change.
                // Anything 24 hours or older shows only the time of day, without a date.
                var age = DateTime.Now - CheckedAt;
                if (age.TotalSeconds < 60) return "just now";
                // The minutes are truncated, so an age of 119 seconds reads "1 min ago".
                if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes} min ago";
                if (age.TotalHours < 24)   return $"{(int)age.TotalHours} hr ago";
                return CheckedAt.ToString("HH:mm");
            }
        }
    }
}
