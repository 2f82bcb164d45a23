using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelveRio.DataBuild.Models
{
    /// <summary>
    /// WPF data model for one row in a SharedParameter.txt file.
    ///
    /// INotifyPropertyChanged so a bound grid can push edits back to the source list.
    /// Every setter raises PropertyChanged so the grid updates the moment the user
    /// commits an edit.
    ///
    /// Format reference:
    ///   *META  VERSION  MINVERSION
    ///   *GROUP ID  NAME
    ///   *PARAM GUID  NAME  DATATYPE  DATACATEGORY  GROUP  VISIBLE  DESCRIPTION  USERMODIFIABLE  HIDEWHENNOVALUE
    /// </summary>
    public class SharedParamEntry : INotifyPropertyChanged
    {
        private string _name = string.Empty;
        private string _dataType = "TEXT";
        private string _group = "Default Group";
        private bool _visible = true;
        private bool _userModifiable = true;
        private bool _hideWhenNoValue = false;
        private string _description = string.Empty;
        /// <summary>
        /// Each new instance gets a fresh GUID, so a row built without an explicit Guid never
        /// shares an identity with another row.
        /// </summary>
        private Guid _guid = Guid.NewGuid();
        private bool _isChecked = false;
        private bool _isDirty = false;
        private bool _isNew = false;

        public Guid Guid
        {
            get => _guid;
            // GuidDisplay is derived from this field, so it gets its own change notice or a bound
            // GUID column would show the old value.
            set { if (_guid != value) { _guid = value; MarkDirty(); OnPropertyChanged(); OnPropertyChanged(nameof(GuidDisplay)); } }
        }

        public string Name
        {
            get => _name;
            set { if (_name != value) { _name = value; MarkDirty(); OnPropertyChanged(); } }
        }

        /// <summary>Data category as read from the .txt file.</summary>
        public string DataCategory { get; set; } = string.Empty;

        public string DataType
        {
            get => _dataType;
            // DataTypeDisplay depends on this field, so both names are raised; without the second
            // notice a grid showing the label would not refresh.
            set { if (_dataType != value) { _dataType = value; MarkDirty(); OnPropertyChanged(); OnPropertyChanged(nameof(DataTypeDisplay)); } }
        }

        /// <summary>
        /// Friendly data-type label ("Text", "Length", "Currency", ...). Falls back to a
        /// smart title-case stripping of underscores when the enum value isn't in our mapping
        /// — so verbose data types like <c>MASS_DENSITY</c> display cleanly
        /// as <c>Mass Density</c> rather than the raw enum.
        /// </summary>
        public string DataTypeDisplay
        {
            get
            {
                // Null or empty is shown as "Text", which matches the default value of _dataType.
                if (string.IsNullOrEmpty(_dataType)) return "Text";
                // Matching is case-insensitive, so "length" and "LENGTH" both show as "Length";
                // anything unmapped goes to SmartTitleCase.
                switch (_dataType.ToUpperInvariant())
                {
                    case "TEXT":               return "Text";
                    case "INTEGER":            return "Integer";
                    case "NUMBER":             return "Number";
                    case "LENGTH":             return "Length";
                    case "AREA":               return "Area";
                    case "VOLUME":             return "Volume";
                    case "ANGLE":              return "Angle";
                    case "YESNO":              return "Yes/No";
                    case "URL":                return "URL";
                    case "MULTILINETEXT":      return "Multiline Text";
                    case "MATERIAL":           return "Material";
                    case "IMAGE":              return "Image";
                    case "CURRENCY":           return "Currency";
                    case "MASS_DENSITY":       return "Mass Density";
                    case "FORCE":              return "Force";
                    case "LINEAR_FORCE":       return "Linear Force";
                    case "AREA_FORCE":         return "Area Force";
                    case "MOMENT":             return "Moment";
                    case "LINEAR_MOMENT":      return "Linear Moment";
                    case "STRESS":             return "Stress";
                    case "UNIT_WEIGHT":        return "Unit Weight";
                    case "THERMAL_EXPANSION":  return "Thermal Expansion";
                    case "LINEAR_VELOCITY":    return "Linear Velocity";
                    case "ACCELERATION":       return "Acceleration";
                    case "PIPE_SIZE":          return "Pipe Size";
                    case "DUCT_SIZE":          return "Duct Size";
                    case "ELECTRICAL_CURRENT": return "Electrical Current";
                    case "ELECTRICAL_POTENTIAL": return "Electrical Potential";
                    case "ELECTRICAL_FREQUENCY": return "Electrical Frequency";
                    case "ELECTRICAL_POWER":   return "Electrical Power";
                    case "HVAC_PRESSURE":      return "HVAC Pressure";
                    case "HVAC_VELOCITY":      return "HVAC Velocity";
                    case "SLOPE":              return "Slope";
                    default:                   return SmartTitleCase(_dataType);
                }
            }
        }

        /// <summary>
        /// Convert any underscore-separated enum-style label into a space-separated
        /// title-case form. "MASS_DENSITY" → "Mass Density", "REBAR_COVER_DISTANCE" → "Rebar
        /// Cover Distance". Strings without underscores are treated as a single word.
        /// </summary>
        private static string SmartTitleCase(string raw)
        {
            // Guard for callers other than DataTypeDisplay, which already handles null and empty
            // before calling this.
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            var parts = raw.Split('_');
            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i];
                // Empty pieces come from doubled, leading or trailing underscores; they are left
                // empty, so "A__B" joins as "A  B" with two spaces.
                if (string.IsNullOrEmpty(p)) continue;
                // Preserve known all-caps acronyms ("URL", "HVAC", etc.) only when they look like
                // an acronym (≤ 4 chars all uppercase). Otherwise lower-then-first-cap.
                if (p.Length <= 4 && p.Equals(p.ToUpperInvariant()))
                    parts[i] = p;
                else
                    parts[i] = char.ToUpperInvariant(p[0]) + p.Substring(1).ToLowerInvariant();
            }
            // Example: "LINEAR_MOMENT" becomes "Linear Moment", and "HVAC_FLOW" becomes "HVAC
            // Flow" because "HVAC" is four chars or fewer and already uppercase.
            return string.Join(" ", parts);
        }

        public string Group
        {
            get => _group;
            set { if (_group != value) { _group = value; MarkDirty(); OnPropertyChanged(); } }
        }

        public bool Visible
        {
            get => _visible;
            set { if (_visible != value) { _visible = value; MarkDirty(); OnPropertyChanged(); } }
        }

        public bool UserModifiable
        {
            get => _userModifiable;
            set { if (_userModifiable != value) { _userModifiable = value; MarkDirty(); OnPropertyChanged(); } }
        }

        public bool HideWhenNoValue
        {
            get => _hideWhenNoValue;
            set { if (_hideWhenNoValue != value) { _hideWhenNoValue = value; MarkDirty(); OnPropertyChanged(); } }
        }

        public string Description
        {
            get => _description;
            set { if (_description != value) { _description = value; MarkDirty(); OnPropertyChanged(); } }
        }

        /// <summary>
        /// Per-row checkbox state for multi-select workflows. Not persisted to the .txt file
        /// and does not mark the row dirty.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            // Selection is UI state only, so MarkDirty is not called here.
            set { if (_isChecked != value) { _isChecked = value; OnPropertyChanged(); } }
        }

        /// <summary>True when the row has been edited since the flag was last cleared.</summary>
        public bool IsDirty
        {
            get => _isDirty;
            set { if (_isDirty != value) { _isDirty = value; OnPropertyChanged(); } }
        }

        /// <summary>Clear the dirty flag AND the new-row flag.</summary>
        public void ClearDirty()
        {
            // Backing fields are set directly, so PropertyChanged is raised by hand for IsDirty,
            // IsNew and the derived IsExisting.
            _isDirty = false;
            _isNew = false;
            OnPropertyChanged(nameof(IsDirty));
            OnPropertyChanged(nameof(IsNew));
            OnPropertyChanged(nameof(IsExisting));
        }

        /// <summary>
        /// Goes through the IsDirty setter so the notice fires only on the first edit after a
        /// clear.
        /// </summary>
        private void MarkDirty() => IsDirty = true;

        /// <summary>
        /// True for rows that were added by the user rather than loaded from the file.
        /// </summary>
        public bool IsNew
        {
            get => _isNew;
            // IsExisting reads _isNew but raises no notice here; only ClearDirty announces
            // IsExisting.
            set { if (_isNew != value) { _isNew = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Inverse of IsNew — true for rows loaded from the .txt file on disk.
        /// </summary>
        public bool IsExisting => !_isNew;

        /// <summary>
        /// Uppercase display form of the GUID for the grid column.
        /// </summary>
        public string GuidDisplay => Guid.ToString().ToUpperInvariant();

        /// <summary>
        /// Copy for the Duplicate operation — same field values but a brand-new GUID so
        /// it doesn't collide on save.
        /// </summary>
        public SharedParamEntry Clone() => new SharedParamEntry
        {
            Guid             = System.Guid.NewGuid(),
            Name             = Name,
            DataType         = DataType,
            DataCategory     = DataCategory,
            Group            = Group,
            Visible          = Visible,
            UserModifiable   = UserModifiable,
            HideWhenNoValue  = HideWhenNoValue,
            Description      = Description,
        };

        /// <summary>
        /// Every field setter compares before raising, so assigning the same value fires no event
        /// and does not mark the row dirty.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Used as the display text when the row is shown without a template.
        /// </summary>
        public override string ToString() => Name;
    }
}
