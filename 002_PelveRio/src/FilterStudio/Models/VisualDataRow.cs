/*
 * One row of a colour breakdown by family, type and value, with its element count.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;
using System.Windows.Media;

namespace PelveRio.FilterStudio.Models
{
    public class VisualDataRow : INotifyPropertyChanged
    {
        public string FamilyName { get; set; }
        public string TypeName   { get; set; }
        public string ValueName  { get; set; }
        public int    Count      { get; set; }

        private SolidColorBrush _colorBrush;
        public SolidColorBrush ColorBrush
        {
            get { return _colorBrush; }
            // Notifies on every assignment, even when the same brush is set again.
            set { _colorBrush = value; OnPropertyChanged("ColorBrush"); }
        }

        // The colour in Revit's own terms.
        public Autodesk.Revit.DB.Color RevitColor { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
