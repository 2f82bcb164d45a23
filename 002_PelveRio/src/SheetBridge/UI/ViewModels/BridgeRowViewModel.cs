using System;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.UI.ViewModels
{
    /// <summary>
    /// Per-source grid row in the bridge manager. Wraps a single
    /// <see cref="BridgeLink"/> and surfaces only the columns the
    /// user sees (Source, Sheet/Page, Mode, View Name, Auto-sync).
    /// </summary>
    public sealed class BridgeRowViewModel : ViewModelBase
    {
        /// <summary>
        /// A null link is replaced with an empty BridgeLink, so the property getters never
        /// dereference null.
        /// </summary>
        public BridgeRowViewModel(BridgeLink link)
        {
            _link = link ?? new BridgeLink();
        }

        private readonly BridgeLink _link;
        public BridgeLink Link => _link;

        private bool _isSelected;

        /// <summary>
        /// Bound to the row-selection CheckBox in the first grid column.
        /// Drives Select All / Refresh / Remove button enabled state and
        /// the multi-row operation list passed to the controller.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// The setters write straight through to the shared BridgeLink and notify only when the
        /// value changes, so edits made here reach the model without a separate save.
        /// </summary>
        public SourceType Source
        {
            get => _link.Source;
            set { if (_link.Source != value) { _link.Source = value; OnPropertyChanged(nameof(Source)); } }
        }

        public BridgeMode Mode
        {
            get => _link.Mode;
            set { if (_link.Mode != value) { _link.Mode = value; OnPropertyChanged(nameof(Mode)); } }
        }

        public ViewKind ViewKind
        {
            get => _link.ViewKind;
            set { if (_link.ViewKind != value) { _link.ViewKind = value; OnPropertyChanged(nameof(ViewKind)); } }
        }

        public string ViewName
        {
            get => _link.ViewName;
            set { if (_link.ViewName != value) { _link.ViewName = value; OnPropertyChanged(nameof(ViewName)); } }
        }

        public string SourcePath
        {
            get => _link.SourcePath;
            set { if (_link.SourcePath != value) { _link.SourcePath = value; OnPropertyChanged(nameof(SourcePath)); } }
        }

        public string WorksheetName
        {
            get => _link.WorksheetName;
            set { if (_link.WorksheetName != value) { _link.WorksheetName = value; OnPropertyChanged(nameof(WorksheetName)); } }
        }

        public event Action<BridgeRowViewModel> AutoSyncChanged;
        /// <summary>
        /// AutoSyncChanged fires after the model is updated and only on a real change, so handlers
        /// see the new value.
        /// </summary>
        public bool AutoSync
        {
            get => _link.AutoSync;
            set
            {
                if (_link.AutoSync == value) return;
                _link.AutoSync = value;
                OnPropertyChanged(nameof(AutoSync));
                AutoSyncChanged?.Invoke(this);
            }
        }

        // ------------------------------------------------------------------
        // Status (UI color + apply gating)
        // ------------------------------------------------------------------

        public LinkStatus Status
        {
            get => _link.Status;
            // IsPending and CanEditSettings are computed from Status, so they must be notified
            // here along with it.
            set
            {
                if (_link.Status == value) return;
                _link.Status = value;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(IsPending));
                OnPropertyChanged(nameof(CanEditSettings));
            }
        }

        public bool IsPending => _link.Status == LinkStatus.Pending;

        /// <summary>
        /// Settings (Filter, Print Area, Named Range, etc.) are locked for a
        /// Pending row because their only meaning is "the source file
        /// disappeared" — committing them would create an auto-sync link
        /// pointing at a missing path. The user must recover the file first.
        /// </summary>
        public bool CanEditSettings => !IsPending;
    }
}
