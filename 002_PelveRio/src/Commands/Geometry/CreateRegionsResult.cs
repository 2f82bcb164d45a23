using System.Collections.Generic;

namespace PelveRio.Commands.Geometry
{
    internal class SuccessItem
    {
        public string Name { get; set; }
        public string IdText { get; set; }
        public string RegionText { get; set; }
    }

    internal class ErrorItem
    {
        public string Name { get; set; }
        public string IdText { get; set; }
        public string Reason { get; set; }
    }

    internal class CreateRegionsResult
    {
        public int TotalRegions { get; set; }
        public List<SuccessItem> SuccessItems { get; } = new List<SuccessItem>();
        public List<ErrorItem> ErrorItems { get; } = new List<ErrorItem>();
    }
}
