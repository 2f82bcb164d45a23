/*
 * Bindable category entry holding a name, an element id and a long BicValue. Only IsSelected
 * raises PropertyChanged, and only when its value actually changes. Changes made to Name, Id or
 * BicValue after binding are not shown.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace PelveRio.FilterStudio.Models
{
    public class CategoryWrapper : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public ElementId Id { get; set; }
        public long BicValue { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged("IsSelected"); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
