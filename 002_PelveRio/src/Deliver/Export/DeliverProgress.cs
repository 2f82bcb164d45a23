/*
 * Plain data holders for export progress: one snapshot per report through IProgress, carrying
 * done/total counts, the current format, item, state and phase, plus a plan listing each format
 * with its planned item total.
 */
namespace PelveRio.Deliver.Export
{
    public class DeliverProgress
    {
        public int Done { get; set; }
        public int Total { get; set; }
        public string Format { get; set; } = "";
        public string CurrentItem { get; set; } = "";
        public DeliverFormatState State { get; set; } = DeliverFormatState.Active;
        public string Phase { get; set; } = "";
    }
    public class DeliverProgressPlan
    {
        public System.Collections.Generic.List<PlannedFormat> Formats { get; } = new System.Collections.Generic.List<PlannedFormat>();
        public class PlannedFormat
        {
            public string Format { get; set; } = "";
            public int Total { get; set; }
        }
    }
}
