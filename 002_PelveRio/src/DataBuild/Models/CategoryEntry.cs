using System.Collections.ObjectModel;
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace PelveRio.DataBuild.Models
{
    /// <summary>
    /// Tri-state check of an entry in the category tree.
    /// </summary>
    public enum CategoryCheckState
    {
        /// <summary>
        /// Indeterminate is set only through _setCheckStateInternal or the setter, and is never
        /// pushed down to children.
        /// </summary>
        Unchecked,
        Indeterminate,
        Checked
    }

    public class CategoryEntry : INotifyPropertyChanged
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Must be assigned after construction; the null-forgiving default is never valid to read.
        /// </summary>
        public ElementId CategoryId { get; set; } = null!;
        public ObservableCollection<CategoryEntry> Children { get; set; } = new();

        // Revit CategoryType as a lowercase token: "model" / "annotation" / "tag" / "analytical".
        // Empty string for built-ins still resolved via the static lookup table.
        public string Discipline { get; set; } = "";

        public bool HasChildren => Children.Count > 0;

        private CategoryCheckState _checkState = CategoryCheckState.Unchecked;
        public CategoryCheckState CheckState
        {
            get => _checkState;
            set
            {
                // The equality check also ends the recursion on a subtree that already holds the
                // target state.
                if (_checkState == value) return;
                _checkState = value;
                OnPropertyChanged(nameof(CheckState));
                OnPropertyChanged(nameof(IsChecked));
                OnPropertyChanged(nameof(IsIndeterminate));

                // Propagate to children (recursively)
                if (value != CategoryCheckState.Indeterminate)
                {
                    // Checked or Unchecked cascades through the whole subtree; each child runs the
                    // same setter, so grandchildren follow.
                    foreach (var child in Children)
                        child.CheckState = value;
                }
            }
        }

        // Convenience bool for simple binding (maps to CheckState)
        public bool IsChecked
        {
            get => _checkState == CategoryCheckState.Checked;
            // Setting false always gives Unchecked, so a bool binding cannot express
            // Indeterminate.
            set => CheckState = value ? CategoryCheckState.Checked : CategoryCheckState.Unchecked;
        }

        public bool IsIndeterminate => _checkState == CategoryCheckState.Indeterminate;

        /// <summary>
        /// True if this entry itself is Checked.
        /// Used when building the Export Types list.
        /// </summary>
        public bool IsEffectivelyChecked => _checkState == CategoryCheckState.Checked;

        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set { if (_isExpanded != value) { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); } }
        }

        /// <summary>
        /// Reset check state to Unchecked without propagating to children.
        /// </summary>
        public void ResetCheckState()
        {
            // Only this node changes; children keep their current states.
            _checkState = CategoryCheckState.Unchecked;
            OnPropertyChanged(nameof(CheckState));
            OnPropertyChanged(nameof(IsChecked));
            OnPropertyChanged(nameof(IsIndeterminate));
        }

        /// <summary>
        /// Set check state without propagating to children (used by ReconcileParentStates).
        /// </summary>
        public void _setCheckStateInternal(CategoryCheckState state)
        {
            // Skips both the equality check and the downward cascade, so a parent can show
            // Indeterminate without overwriting its children.
            _checkState = state;
            OnPropertyChanged(nameof(CheckState));
            OnPropertyChanged(nameof(IsChecked));
            OnPropertyChanged(nameof(IsIndeterminate));
        }

        // Upward propagation is handled by MainWindow.ReconcileParentStates via VM events

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public override string ToString() => Name;
    }
}
