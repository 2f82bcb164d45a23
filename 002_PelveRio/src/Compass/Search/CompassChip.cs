using PelveRio.Compass.Search;

namespace PelveRio.Compass.Search
{
    /// <summary>
    /// View model for one filter chip in the bucket bar. Bucket count applies to the current search
    /// query (the full query results before the user clicks a chip); switching chips only re-slices.
    /// </summary>
    internal sealed class CompassChip
    {
        public string Label { get; set; }
        public int Count { get; set; }
        public CompassFilter Filter { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Two spaces separate the label from the count, for example "Views  12".
        /// </summary>
        public string Display => Label + "  " + Count;
    }
}
