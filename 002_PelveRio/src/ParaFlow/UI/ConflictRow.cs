using System.ComponentModel;
using PelveRio.ParaFlow.Core;

namespace PelveRio.ParaFlow.UI
{
    /// <summary>
    /// UI view model for one ConflictCell. Wraps the Core object so the
    /// ConflictDiffDialog grid can bind to flat display properties while the
    /// caller still gets the original ConflictCell back at the end for resolution.
    /// </summary>
    public class ConflictRow : INotifyPropertyChanged
    {
        private ConflictResolution _resolution;

        public ConflictCell Source { get; }

        public ConflictRow(ConflictCell src)
        {
            Source = src;
            // A null source defaults to Skip, and display properties fall back to 0 or empty
            // strings.
            _resolution = src?.Resolution ?? ConflictResolution.Skip;
        }

        public long   ElementId       => Source?.ElementId ?? 0;
        public string ParameterName   => Source?.ParameterName ?? "";
        public string ExcelValue      => Source?.ExcelValue ?? "";
        public string RevitValue      => Source?.RevitValue ?? "";
        public string SnapshotValue   => Source?.SnapshotValue ?? "";

        public ConflictResolution Resolution
        {
            get => _resolution;
            set
            {
                // Unchanged values raise no notification, avoiding redundant grid updates.
                if (_resolution == value) return;
                _resolution = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Resolution)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
