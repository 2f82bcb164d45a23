using System.ComponentModel;
using Autodesk.Revit.DB;

namespace PelveRio.ParaFlow.UI
{
    /// <summary>
    /// Bindable schedule row; PropertyChanged fires only when IsChecked really changes.
    /// </summary>
    public class ScheduleItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public ViewSchedule Schedule { get; set; }

        public string Name => Schedule?.Name;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
