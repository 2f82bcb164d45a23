/*
 * Turns each catalog descriptor into one command row, in catalog order. The title is the label
 * with whitespace collapsed. The breadcrumb is a fixed tools prefix plus the panel name. The
 * search blob is the title, breadcrumb and keywords joined and lowercased; null keywords add
 * nothing. The row id is "velmetix:" plus ButtonName, and CommandId is the descriptor's
 * AddinCommandId.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PelveRio.AIConnector.Core;

namespace PelveRio.Compass.Catalog
{
    /// Provides the entire VELMETIX ribbon as command rows. Titles are the ribbon labels
    /// with whitespace collapsed to single spaces.
    internal static class VelmetixCommandProvider
    {
        public static IEnumerable<CompassAction> Provide()
        {
            var list = new List<CompassAction>();
            foreach (VelmetixCommandDescriptor d in VelmetixCommandCatalog.All)
            {
                // A null label becomes an empty title. These rows are not filtered out for empty
                // titles, unlike the rows NavigationProvider builds.
                string title = Regex.Replace(d.Text ?? "", @"\s+", " ").Trim();
                string breadcrumb = "VELMETIX Tools › " + d.Panel;
                string blob = (title + " " + breadcrumb + " " + d.Keywords).ToLowerInvariant();
                list.Add(new CompassAction
                {
                    Kind = CompassActionKind.VelmetixCommand,
                    Id = "velmetix:" + d.ButtonName,
                    Title = title,
                    Breadcrumb = breadcrumb,
                    KindBadge = "VELMETIX Tools",
                    IconKey = d.IconBase,
                    AvailabilityClassName = d.AvailabilityClassName,
                    CommandId = d.AddinCommandId,
                    SearchBlob = blob,
                });
            }
            return list;
        }
    }
}
