/*
 * Holds one parameter row's editable state for data binding, and most setters raise
 * PropertyChanged only when the value actually changes. Editing GroupUnder or IsInstance on an
 * entry already flagged IsExisting also sets IsDirty, so dirty tracking applies only once
 * IsExisting is set; ClearDirty resets the marker. InstanceTypeLabel and SharedLabel are derived
 * from the flags on each read. Clone builds a fresh entry that copies the editable settings but
 * keeps no Guid and no existing, dirty, new or shared status.
 */
using System;
using System.ComponentModel;

namespace PelveRio.DataBuild.Models
{
    public class ParameterEntry : INotifyPropertyChanged
    {
        private string _name = "";
        private string _discipline = "Common";
        private string _parameterType = "Text";
        private string _groupUnder = "General";
        private bool _isInstance = true;
        private bool _isChecked;
        private bool _isExisting;
        private bool _isDirty;
        // Set true ONLY by the ApplyChanges path when it creates a brand-new parameter.
        // Drives the green "NEW" pill in the Parameter cell.
        private bool _isNew;

        public Guid? Guid { get; set; }

        public string Name
        {
            get => _name;
            // Equal strings are skipped, so re-assigning the same value raises no PropertyChanged.
            set { if (_name != value) { _name = value; OnPropertyChanged(nameof(Name)); } }
        }

        public string Discipline
        {
            get => _discipline;
            set { if (_discipline != value) { _discipline = value; OnPropertyChanged(nameof(Discipline)); } }
        }

        public string ParameterType
        {
            get => _parameterType;
            set { if (_parameterType != value) { _parameterType = value; OnPropertyChanged(nameof(ParameterType)); } }
        }

        public string GroupUnder
        {
            get => _groupUnder;
            set { if (_groupUnder != value) { _groupUnder = value; OnPropertyChanged(nameof(GroupUnder));
                // Only rows flagged as existing become dirty here; a row not yet flagged as
                // existing can change group without being marked.
                if (IsExisting) { IsDirty = true; OnPropertyChanged(nameof(IsDirty)); } } }
        }

        public bool IsInstance
        {
            get => _isInstance;
            // InstanceTypeLabel is also notified because it is computed from _isInstance, so a
            // bound "Instance"/"Type" cell refreshes with the flag.
            set { if (_isInstance != value) { _isInstance = value; OnPropertyChanged(nameof(IsInstance)); OnPropertyChanged(nameof(InstanceTypeLabel));
                if (IsExisting) { IsDirty = true; OnPropertyChanged(nameof(IsDirty)); } } }
        }

        public bool IsShared { get; set; }

        public bool UserModifiable { get; set; } = true;

        public bool Visible { get; set; } = true;

        public string Description { get; set; } = "";

        /// <summary>
        /// Hide the parameter from schedule columns / cells when its value is empty.
        /// </summary>
        public bool HideWhenNoValue { get; set; }

        public string CategoriesDisplay { get; set; } = "";

        // ─── Existing parameter detection ───────────────────
        public bool IsExisting
        {
            get => _isExisting;
            set { if (_isExisting != value) { _isExisting = value; OnPropertyChanged(nameof(IsExisting)); } }
        }

        public bool IsDirty
        {
            get => _isDirty;
            set { if (_isDirty != value) { _isDirty = value; OnPropertyChanged(nameof(IsDirty)); } }
        }

        /// <summary>Clear the dirty marker on this entry.</summary>
        public void ClearDirty()
        {
            // Writes the field directly and always raises IsDirty, even when the entry was already
            // clean.
            _isDirty = false;
            OnPropertyChanged(nameof(IsDirty));
        }

        public string? OriginalName { get; set; }

        public bool IsNew
        {
            get => _isNew;
            set { if (_isNew != value) { _isNew = value; OnPropertyChanged(nameof(IsNew)); } }
        }

        // ─── Family scope flags ─────────────────────────────

        public bool IsFamilyScope { get; set; }
        /// <summary>
        /// Affects SharedLabel only when IsFamilyScope is true and IsShared is false.
        /// </summary>
        public bool IsBuiltIn { get; set; }

        public string InstanceTypeLabel => _isInstance ? "Instance" : "Type";

        /// <summary>
        /// Checks in order: shared wins, then family scope picks Built-in or Family, otherwise
        /// Project. Example: IsShared false, IsFamilyScope true, IsBuiltIn true gives "Built-in";
        /// the same flags with IsShared true give "Shared".
        /// </summary>
        public string SharedLabel => IsShared ? "Shared" : IsFamilyScope ? (IsBuiltIn ? "Built-in" : "Family") : "Project";

        public bool IsChecked
        {
            get => _isChecked;
            set { if (_isChecked != value) { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>Deep-copy this entry for row templates / favourites / presets.</summary>
        public ParameterEntry Clone() => new()
        {
            Guid = null, Name = Name + " (Copy)", IsNew = false,
            Discipline = Discipline, ParameterType = ParameterType,
            GroupUnder = GroupUnder, IsInstance = IsInstance,
            IsShared = false, UserModifiable = UserModifiable, Visible = Visible,
            Description = Description, HideWhenNoValue = HideWhenNoValue,
            CategoriesDisplay = "", IsExisting = false, IsDirty = false,
        };

        public override string ToString() => Name;
    }
}
