/*
 * Bindable row model for a filter list: it holds a match key, a label and a count, and tells bound
 * views when the count or active flag changes.
 */
using System.ComponentModel;

namespace PelveRio.LinkHub.Core
{
    /// <summary>
    /// One checkbox-popover row. Key is the match value.
    /// </summary>
    public class FilterChip : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }

        public string Key { get; set; } = "";
        public string Label { get; set; } = "All";
        private int _count;
        public int Count
        {
            get { return _count; }
            // Display is built from Count, so both names are raised. Assigning the value already
            // held raises nothing.
            set { if (_count != value) { _count = value; Raise("Count"); Raise("Display"); } }
        }
        private bool _isActive;
        public bool IsActive
        {
            get { return _isActive; }
            set { if (_isActive != value) { _isActive = value; Raise("IsActive"); } }
        }
        /// <summary>
        /// Label "All" with Count 3 gives "All  3", with two spaces.
        /// </summary>
        public string Display { get { return Label + "  " + Count; } }
    }
}
