/*
 * Holds one link between a view and an external source file, covering where the source lives,
 * which worksheet, region or page to take, and how to render and sync it.
 */
using System;
using System.Collections.Generic;

namespace PelveRio.SheetBridge.Models
{
    public sealed class BridgeLink
    {
        /// <summary>
        /// MemberwiseClone shares the RenderedElementIds list with the original, so changing that
        /// list's items through the copy changes both; reassigning a string or value property on
        /// the copy does not affect the original.
        /// </summary>
        public BridgeLink ShallowCopy() => (BridgeLink)MemberwiseClone();

        /// <summary>
        /// Each new instance gets a fresh 32-hex-digit Guid without hyphens; deserialised JSON that
        /// carries an Id overwrites it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public long ViewId { get; set; }

        public string ViewName { get; set; } = string.Empty;

        public ViewKind ViewKind { get; set; }

        public SourceType Source { get; set; }

        public int ViewScale { get; set; } = 1;

        public string SourcePath { get; set; } = string.Empty;

        public bool IsRelativePath { get; set; }

        public string WorksheetName { get; set; } = string.Empty;

        public string RegionName { get; set; } = string.Empty;

        public RegionType Region { get; set; }

        public int SelectedPage { get; set; } = 1;

        public BridgeMode Mode { get; set; }

        public string RenderCachePath { get; set; } = string.Empty;

        public RenderMode RenderMode { get; set; }

        public bool BlackAndWhite { get; set; }

        public List<long> RenderedElementIds { get; set; } = new List<long>();

        public int NumberOfCopies { get; set; } = 1;

        // Whether the worksheet's cell-border lines are drawn into the imported image. Default on.
        public bool DrawCellBorders { get; set; } = true;

        /// <summary>
        /// Defaults to 300, while DocumentRasterCache treats any non-positive value as 200.
        /// </summary>
        public int Dpi { get; set; } = 300;

        public string FilterExpression { get; set; } = string.Empty;

        public string SortColumn { get; set; } = string.Empty;

        public bool SortDescending { get; set; }

        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

        public DateTime LastSyncUtc { get; set; }

        public DateTime SourceLastModifiedUtc { get; set; }

        public bool AutoSync { get; set; }

        public LinkStatus Status { get; set; }
    }
}
