/*
 * Display model for one linked profile in a list, turning the stored path and UTC sync time into
 * short text each time they are read.
 */
using System;
using System.IO;
using System.Windows.Media;

namespace PelveRio.ParaFlow.UI
{
    public class LinkedProfileListItem
    {
        public string ProfileName { get; set; }
        public string FilePath    { get; set; }
        public DateTime? LastSyncUtc { get; set; }
        public Brush StatusBrush { get; set; }

        public string FileName
        {
            get
            {
                try
                {
                    // Path.GetFileName can throw on a malformed path; the catch then shows the raw
                    // path instead.
                    return string.IsNullOrEmpty(FilePath) ? "(no file)" : Path.GetFileName(FilePath);
                }
                catch
                {
                    return FilePath ?? "";
                }
            }
        }

        public string LastSyncText
        {
            get
            {
                if (!LastSyncUtc.HasValue) return "Never synced";
                // Elapsed time is bucketed and truncated. With 90 minutes elapsed, TotalMinutes is
                // 90, so it falls through to hours, where 1.5 shows as "1 h ago". A sync time in
                // the future gives a negative span and reads "just now".
                var elapsed = DateTime.UtcNow - LastSyncUtc.Value;
                if (elapsed.TotalSeconds < 60) return "just now";
                if (elapsed.TotalMinutes < 60) return $"{(int)elapsed.TotalMinutes} min ago";
                if (elapsed.TotalHours < 24) return $"{(int)elapsed.TotalHours} h ago";
                if (elapsed.TotalDays < 7) return $"{(int)elapsed.TotalDays} d ago";
                // A sync a week old or older shows its local calendar date instead.
                return LastSyncUtc.Value.ToLocalTime().ToString("yyyy-MM-dd");
            }
        }
    }
}
