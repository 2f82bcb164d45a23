/*
 * Holds the element chosen for one slot in a form a bound UI can observe. Each setter raises
 * PropertyChanged only when its value actually changes, along with change notices for the computed
 * DisplayText, IdDisplay and HasValue that depend on it. IsEmpty gates every computed text, so the
 * slot shows a placeholder until Populate sets it to false. Clear and Populate both change IsEmpty
 * last, so listeners see the switch between empty and filled only after the other fields are in
 * place.
 */
using System.Linq;

namespace PelveRio.InstantClash.Models
{
    public class PickedElement : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Empty for host elements, otherwise the link instance's UniqueId. A plain property, so it
        /// raises no notification.
        /// </summary>
        public string LinkInstanceUniqueId { get; set; } = "";

        private long _elementIdValue;
        public long ElementIdValue
        {
            get => _elementIdValue;
            set
            {
                // Equal values return early, so setting the same id twice raises nothing.
                if (_elementIdValue == value) return;
                _elementIdValue = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(IdDisplay));
            }
        }
        /// <summary>
        /// Stays empty while the slot is empty, even if an id is stored.
        /// </summary>
        public string IdDisplay => _isEmpty ? "" : _elementIdValue.ToString();

        private string _categoryName = "";
        public string CategoryName
        {
            get => _categoryName;
            set
            {
                if (_categoryName == value) return;
                _categoryName = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayText));
            }
        }

        private string _familyName = "";
        public string FamilyName
        {
            get => _familyName;
            set
            {
                if (_familyName == value) return;
                _familyName = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayText));
            }
        }

        private string _typeName = "";
        public string TypeName
        {
            get => _typeName;
            set
            {
                if (_typeName == value) return;
                _typeName = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayText));
            }
        }

        private string _sourceLabel = "";
        public string SourceLabel
        {
            get => _sourceLabel;
            set
            {
                if (_sourceLabel == value) return;
                _sourceLabel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts true, so a new instance shows the placeholder text until Populate runs.
        /// </summary>
        private bool _isEmpty = true;
        public bool IsEmpty
        {
            get => _isEmpty;
            set
            {
                if (_isEmpty == value) return;
                _isEmpty = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasValue));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(IdDisplay));
            }
        }
        public bool HasValue => !_isEmpty;
        /// <summary>
        /// Family is not part of the text, and empty parts are skipped: category "Walls", an empty
        /// type and id 42 give "Walls · ID 42". The id part is never empty, so an id of 0 shows as
        /// "ID 0".
        /// </summary>
        public string DisplayText => _isEmpty
            ? "No element selected yet"
            : string.Join(" · ", new[] { _categoryName, _typeName, $"ID {_elementIdValue}" }.Where(s => !string.IsNullOrEmpty(s)));

        /// <summary>
        /// Resets to the same state as a new instance, with IsEmpty set last.
        /// </summary>
        public void Clear()
        {
            CategoryName = "";
            FamilyName = "";
            TypeName = "";
            ElementIdValue = 0;
            LinkInstanceUniqueId = "";
            SourceLabel = "";
            IsEmpty = true;
        }

        /// <summary>
        /// Null arguments become empty strings, so every stored string is non-null.
        /// </summary>
        public void Populate(string category, string family, string typeName, long idValue, string linkInstanceUniqueId, string sourceLabel)
        {
            CategoryName = category ?? "";
            FamilyName = family ?? "";
            TypeName = typeName ?? "";
            ElementIdValue = idValue;
            LinkInstanceUniqueId = linkInstanceUniqueId ?? "";
            SourceLabel = sourceLabel ?? "";
            IsEmpty = false;
            // Raise the derived properties once more after the whole state is consistent.
            OnPropertyChanged(nameof(DisplayText));
            // HasValue and IsEmpty are raised once more here even if IsEmpty was already false,
            // since its setter returns early on an unchanged value.
            OnPropertyChanged(nameof(HasValue));
            OnPropertyChanged(nameof(IsEmpty));
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
        }
    }
}
