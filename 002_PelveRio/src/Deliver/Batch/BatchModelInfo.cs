using System.ComponentModel;

namespace PelveRio.Deliver.Batch
{
    public enum BatchModelReadiness { Ready, WillUpgrade, NewerBlocked, Unreadable }

    public enum BatchPhase { Opening, Exporting, Closing, Done, Warning, Failed, Skipped }

    public enum BatchViewScope { EntireModel, TitlesContain }

    /// <summary>
    /// One queued model: a local file or a cloud model (project/model GUIDs and region), with
    /// what the scan found out about it.
    /// </summary>
    public class BatchModelInfo : INotifyPropertyChanged
    {
        public string Path { get; set; }
        public string FileName => System.IO.Path.GetFileName(Path ?? "");
        public bool IsCloud { get; set; }
        public string ProjectGuid { get; set; }
        public string ModelGuid { get; set; }
        public string Region { get; set; }

        private bool _include = true;
        public bool Include
        {
            get { return _include; }
            set { if (_include == value) return; _include = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Include))); }
        }

        /// <summary>A newer-version or unreadable model can't be opened, so it can't be ticked.</summary>
        public bool CanInclude => Readiness == BatchModelReadiness.Ready || Readiness == BatchModelReadiness.WillUpgrade;
        public BatchModelReadiness Readiness { get; set; }
        public string Detail { get; set; } = "";
        public string SizeText { get; set; } = "";
        public string ModifiedText { get; set; } = "";
        public bool IsWorkshared { get; internal set; }
        public bool IsCentral { get; internal set; }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
