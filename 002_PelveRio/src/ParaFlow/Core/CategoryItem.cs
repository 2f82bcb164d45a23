/*
 * A checklist entry for one Revit category, holding its name, id and built-in enum. Only IsChecked
 * raises change notification, and only when the value actually changes, so bound check boxes
 * refresh when code toggles them.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace PelveRio.ParaFlow.Core
{
    public class CategoryItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public string Name { get; set; }
        public ElementId CategoryId { get; set; }

        public BuiltInCategory Bic { get; set; }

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

        public override string ToString() => Name;
    }
}
