/*
 * Two view-model types for filters. FilterRuleRow holds one rule as parameter, operator and value
 * text and builds a one-line label from them. FilterWrapper pairs a filter's name and Revit
 * element id with four view flags, and each flag raises PropertyChanged only when its value really
 * changes, so bound controls don't refresh for no reason.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace PelveRio.FilterStudio.Models
{
    public class FilterRuleRow
    {
        public ParameterWrapper Parameter { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }

        public string Display
        {
            get
            {
                // A missing parameter, or one with no name, is labelled "?" rather than failing.
                string p = Parameter?.Name ?? "?";
                // These two operators take no operand, so Value is left off. For example, "Mark"
                // with "Has Value" gives "Mark  Has Value", while "Mark" with "Equals" and "A1"
                // gives "Mark  Equals  A1".
                if (Operator == "Has Value" || Operator == "Has No Value")
                    return p + "  " + Operator;
                return p + "  " + Operator + "  " + Value;
            }
        }
    }

    public class FilterWrapper : INotifyPropertyChanged
    {
        public string   Name { get; set; }
        public ElementId Id   { get; set; }

        private bool _isAppliedInView;
        public bool IsAppliedInView
        {
            get { return _isAppliedInView; }
            set
            {
                // Setting the same value again fires no notification.
                if (_isAppliedInView != value)
                {
                    _isAppliedInView = value;
                    OnPropertyChanged("IsAppliedInView");
                }
            }
        }

        private bool _isVisibleInView;
        public bool  IsVisibleInView
        {
            get { return _isVisibleInView; }
            set { if (_isVisibleInView != value) { _isVisibleInView = value; OnPropertyChanged("IsVisibleInView"); } }
        }

        private bool _isEnabledInView;
        public bool  IsEnabledInView
        {
            get { return _isEnabledInView; }
            set { if (_isEnabledInView != value) { _isEnabledInView = value; OnPropertyChanged("IsEnabledInView"); } }
        }

        private bool _isSelected;
        public bool  IsSelected
        {
            get { return _isSelected; }
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged("IsSelected"); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The setters pass their names explicitly, so the CallerMemberName default is not relied
        /// on here.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
