/*
 * Describes a parameter by its name and storage type for pick lists. IsSelected notifies only when
 * it changes.
 */
using System;
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace PelveRio.FilterStudio.Models
{
    public class ParameterWrapper : INotifyPropertyChanged, IEquatable<ParameterWrapper>
    {
        public string       Name        { get; set; }
        public StorageType StorageType { get; set; }
        
        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged("IsSelected"); } }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        // Two wrappers are equal when they name the same parameter.
        public bool Equals(ParameterWrapper other)
        {
            // Only Name is compared, so two wrappers with different StorageType values still count
            // as the same parameter.
            if (other == null) return false;
            return Name == other.Name;
        }
        /// <summary>
        /// The hash uses Name alone, matching Equals, so hash-based lookups treat wrappers with the
        /// same name as one entry.
        /// </summary>
        public override int GetHashCode() { return Name.GetHashCode(); }
    }
}
