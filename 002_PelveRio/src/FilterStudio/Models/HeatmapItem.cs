/*
 * One legend entry for a heatmap: a value's name, its element count, optional family and type
 * names, and the brush used to draw it. ColorEngine turns the brush's red, green and blue into a
 * Revit colour and drops the alpha.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace PelveRio.FilterStudio.Models
{
    public class HeatmapItem : INotifyPropertyChanged
    {
        public string ValueName { get; set; }
        public int    Count     { get; set; }

        public string FamilyName { get; set; }
        public string TypeName   { get; set; }

        private SolidColorBrush _colorBrush;
        public SolidColorBrush ColorBrush
        {
            get { return _colorBrush; }
            // Notifies on every assignment, even when the same brush is set again.
            set { _colorBrush = value; OnPropertyChanged("ColorBrush"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
