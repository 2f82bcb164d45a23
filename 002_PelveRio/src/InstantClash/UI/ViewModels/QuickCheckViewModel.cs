/*
 * Drives the quick clash-check panel: user actions become ClashRequest objects queued on the
 * ClashRequestHandler, and each request carries a callback that Dispatch sends back to the WPF
 * dispatcher to update bound state. Picking and check requests set IsBusy before queuing and clear
 * it in a finally block inside their callback. Every command built in the constructor tests
 * !IsBusy, so the panel stays locked until that callback runs. Results pass through ApplyResult
 * into Hits, LastOutcome and a ten-entry History. Many display properties are computed from
 * _lastOutcome and Hits, so their setters raise them by hand.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.InstantClash.Core;
using PelveRio.InstantClash.Events;
using PelveRio.InstantClash.Models;
using System.Windows;

namespace PelveRio.InstantClash.UI.ViewModels
{
    /// <summary>
    /// Serves as the DataContext of a floating window; OpenSettings finds that window by comparing
    /// each open window's DataContext with this instance.
    /// </summary>
    internal class QuickCheckViewModel : ViewModelBase
    {
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Revit-side work such as picking, checking, zooming and clearing markers is sent through
        /// Enqueue on this handler rather than done here.
        /// </summary>
        private readonly ClashRequestHandler _handler;
        /// <summary>
        /// Shared by reference with the handler; assigning through the Settings setter passes the
        /// new object on, so the handler's marker and highlight colors follow the panel's.
        /// </summary>
        private InstantClashSettings _settings;

        public InstantClashSettings Settings
        {
            get => _settings;
            set
            {
                // SetField compares with Equals, so assigning the same instance raises nothing. A
                // new instance re-raises the three color properties, which are computed from
                // _settings and have no notification of their own.
                if (SetField(ref _settings, value))
                {
                    OnPropertyChanged(nameof(HostColorHex));
                    OnPropertyChanged(nameof(LinkColorHex));
                    OnPropertyChanged(nameof(MarkerColorHex));
                    if (_handler != null) _handler.Settings = value;
                }
            }
        }

        /// <summary>
        /// These fallback values apply only while _settings is null or its own property is null.
        /// </summary>
        public string HostColorHex => _settings?.HostColorHex ?? "#378ADD";
        public string LinkColorHex => _settings?.LinkColorHex ?? "#D85A30";
        public string MarkerColorHex => _settings?.MarkerColorHex ?? "#FFC107";

        private bool _isPairMode = true;
        private string _busyMessage = "";
        private string _feedbackMessage = "";
        private ClashCheckOutcome _lastOutcome = ClashCheckOutcome.NotRun;
        private string _lastDetailLine = "";

        public QuickCheckViewModel(UIApplication uiApp, ClashRequestHandler handler)
        {
            _uiApp = uiApp;
            _handler = handler;

            // The backing field is set directly, so no change notifications fire before the view
            // binds.
            _settings = InstantClashSettings.Load();
            // The handler also needs the Settings reference for marker/highlight colors.
            if (_handler != null) _handler.Settings = _settings;

            // A, B and the collections are created once and afterwards only populated or cleared,
            // so bindings made to them stay attached to the same objects.
            A = new PickedElement();
            B = new PickedElement();
            Hits = new ObservableCollection<ClashHit>();
            History = new ObservableCollection<CheckHistoryEntry>();
            SelectedLinkElements = new ObservableCollection<SelectedLinkElement>();

            // These predicates are re-read when CommandManager raises RequerySuggested, which is
            // why the IsBusy, IsPairMode and OtmScope setters call InvalidateRequerySuggested.
            PickACommand = new RelayCommand(_ => PickHostA(), _ => !IsBusy);
            PickBCommand = new RelayCommand(_ => PickLinkB(), _ => !IsBusy);
            ClearCommand = new RelayCommand(_ => ClearAll(), _ => !IsBusy);
            CheckPairCommand = new RelayCommand(_ => CheckPair(),
                _ => !IsBusy && A.HasValue && B.HasValue);
            // Besides A, this needs SelectionIsValid, which in Selection scope requires at least
            // one picked linked element.
            CheckOneCommand = new RelayCommand(_ => CheckOne(),
                _ => !IsBusy && A.HasValue && SelectionIsValid);
            // The parameter is the ClashHit row itself; any other parameter type disables the
            // command.
            ZoomHitCommand = new RelayCommand(p => ZoomHit(p as ClashHit),
                p => !IsBusy && p is ClashHit);
            ModePairCommand = new RelayCommand(_ => IsPairMode = true, _ => !IsBusy);
            ModeOtmCommand = new RelayCommand(_ => IsPairMode = false, _ => !IsBusy);
            PickLinkElementsCommand = new RelayCommand(_ => PickLinkElementsForSelection(), _ => !IsBusy);
            OpenSettingsCommand = new RelayCommand(_ => OpenSettings(), _ => !IsBusy);
            // Zero is inside the range the ToleranceMm setter allows, so it is stored unchanged.
            ResetToleranceCommand = new RelayCommand(_ => ToleranceMm = 0, _ => !IsBusy);
        }

        public ICommand ResetToleranceCommand { get; }
        public ICommand OpenSettingsCommand { get; }

        private ICommand _copyIdCommand;
        /// <summary>
        /// Created on first access and cached. It has no CanExecute predicate, so it stays usable
        /// while busy. The parameter goes through ToString, so an ID given as a number or as text
        /// both work, and a null or blank value does nothing.
        /// </summary>
        public ICommand CopyIdCommand => _copyIdCommand ??= new RelayCommand(p =>
        {
            try
            {
                string txt = p?.ToString();
                if (string.IsNullOrWhiteSpace(txt)) return;
                // Any exception from SetText or ShowFeedback is swallowed by the empty catch, so a
                // failed copy leaves FeedbackMessage as it was.
                System.Windows.Clipboard.SetText(txt);
                ShowFeedback($"Element ID {txt} copied to clipboard.", false);
            }
            catch { /* clipboard can fail if Revit holds it */ }
        });

        private void OpenSettings()
        {
            try
            {
                // The dialog receives the current settings object; a null Result after ShowDialog
                // means nothing is applied or saved.
                var dlg = new UI.SettingsWindow(_settings);
                // Parent to the floating window so modal blocking works correctly.
                var owner = Application.Current?.Windows?
                    .OfType<Window>()
                    .FirstOrDefault(w => w.DataContext == this);
                // If no open window has this view model as its DataContext, the dialog opens
                // without an owner.
                if (owner != null) dlg.Owner = owner;
                dlg.ShowDialog();
                if (dlg.Result != null)
                {
                    // Replace in place so any other bound references update too.
                    Settings = dlg.Result;
                    // Save runs after the setter has already handed the new object to the handler,
                    // so if Save throws, the new settings remain in use while the catch reports
                    // the error.
                    _settings.Save();
                    ShowFeedback("Preferences saved.", false);
                }
            }
            catch (System.Exception ex)
            {
                ShowFeedback("Could not save preferences: " + ex.Message, true);
            }
        }

        // ---------------- Mode ----------------

        public bool IsPairMode
        {
            get => _isPairMode;
            set
            {
                // IsOneToManyMode has no backing field, so it is raised here, and the requery
                // makes WPF re-read every command's CanExecute after the switch.
                if (SetField(ref _isPairMode, value))
                {
                    OnPropertyChanged(nameof(IsOneToManyMode));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsOneToManyMode => !_isPairMode;

        // ---------------- Picked elements ----------------

        public PickedElement A { get; }
        public PickedElement B { get; }

        private double _toleranceMm;
        public double ToleranceMm
        {
            get => _toleranceMm;
            set
            {
                // Clamps to the range 0 to 1000 mm before storing; for example -5 stores 0 and
                // 2500 stores 1000.
                if (value < 0) value = 0;
                if (value > 1000) value = 1000; // sanity cap
                SetField(ref _toleranceMm, value);
            }
        }

        // ---------------- Results ----------------

        public ObservableCollection<ClashHit> Hits { get; }
        public ObservableCollection<CheckHistoryEntry> History { get; }

        public ClashCheckOutcome LastOutcome
        {
            get => _lastOutcome;
            set
            {
                // Every result-card property below is computed from _lastOutcome, so each must be
                // raised here; a new computed property needs adding to this list.
                if (SetField(ref _lastOutcome, value))
                {
                    OnPropertyChanged(nameof(LastOutcomeLabel));
                    OnPropertyChanged(nameof(LastOutcomeColorHex));
                    OnPropertyChanged(nameof(HasResult));
                    OnPropertyChanged(nameof(IsLastClear));
                    OnPropertyChanged(nameof(IsLastClash));
                    OnPropertyChanged(nameof(IsLastWithinTol));
                    OnPropertyChanged(nameof(LastIsClashOrWarn));
                    OnPropertyChanged(nameof(LastResultBigText));
                    OnPropertyChanged(nameof(ResultIconChar));
                    OnPropertyChanged(nameof(HitsHeaderText));
                }
            }
        }

        /// <summary>
        /// Copied from ClashCheckResult.DurationMs in ApplyResult and reset to 0 by ClearAll.
        /// </summary>
        private double _lastDurationMs;
        public double LastDurationMs
        {
            get => _lastDurationMs;
            set => SetField(ref _lastDurationMs, value);
        }

        /// <summary>
        /// Holds the message of the last applied result, or an empty string after ClearAll.
        /// </summary>
        public string LastDetailLine
        {
            get => _lastDetailLine;
            set => SetField(ref _lastDetailLine, value);
        }

        // ---------------- Result-card derived flags ----------------

        public bool HasResult => _lastOutcome != ClashCheckOutcome.NotRun;
        /// <summary>
        /// Each flag tests a single outcome; HasResult above is false only for NotRun, and
        /// LastIsClashOrWarn is true for both Clash and WithinTolerance.
        /// </summary>
        public bool IsLastClear => _lastOutcome == ClashCheckOutcome.Clear;
        public bool IsLastClash => _lastOutcome == ClashCheckOutcome.Clash;
        public bool IsLastWithinTol => _lastOutcome == ClashCheckOutcome.WithinTolerance;
        public bool LastIsClashOrWarn => _lastOutcome == ClashCheckOutcome.Clash
                                       || _lastOutcome == ClashCheckOutcome.WithinTolerance;

        /// <summary>Hero banner text — penetration depth or interference count.</summary>
        public string LastResultBigText
        {
            get
            {
                // For a Clash, one hit shows its depth rounded to whole millimetres (320.4 gives
                // "320 mm"), several hits show a count such as "3 interferences", and no hits
                // shows nothing.
                if (_lastOutcome == ClashCheckOutcome.Clash)
                {
                    if (Hits.Count == 1) return $"{Hits[0].PenetrationMm:F0} mm";
                    if (Hits.Count > 1) return $"{Hits.Count} interferences";
                    return "";
                }
                if (_lastOutcome == ClashCheckOutcome.WithinTolerance)
                {
                    // WithinTolerance shows the depth of the first hit. Because these texts read
                    // Hits, ApplyResult raises them again after refilling Hits, even when the
                    // outcome has not changed.
                    return Hits.Count > 0 ? $"{Hits[0].PenetrationMm:F0} mm" : "";
                }
                return "";
            }
        }

        /// <summary>Single unicode glyph that pairs with the LastOutcome enum without brushing a colour into the template.</summary>
        public string ResultIconChar
        {
            get
            {
                // NotRun and any other value fall through to the default glyph.
                switch (_lastOutcome)
                {
                    case ClashCheckOutcome.Clear:           return "✓";
                    case ClashCheckOutcome.Clash:           return "!";
                    case ClashCheckOutcome.WithinTolerance: return "~";
                    default:                                return "·";
                }
            }
        }

        /// <summary>Pluralised subheader inside the hits list.</summary>
        public string HitsHeaderText
        {
            get
            {
                // Hits[0] is labelled as the deepest, so this text depends on the order in which
                // the result's hits were added. For example, 3 hits with the first at 45.6 mm
                // gives "3 interferences · deepest 46 mm".
                if (Hits.Count == 0) return "";
                if (Hits.Count == 1) return "1 interference detected";
                return $"{Hits.Count} interferences · deepest {Hits[0].PenetrationMm:F0} mm";
            }
        }

        public string LastOutcomeLabel
        {
            get
            {
                // Any outcome other than these three, NotRun included, gives an empty label.
                switch (_lastOutcome)
                {
                    case ClashCheckOutcome.Clear: return "No Interference";
                    case ClashCheckOutcome.Clash: return "Interference";
                    case ClashCheckOutcome.WithinTolerance: return "Within Tolerance";
                    default: return "";
                }
            }
        }
        public string LastOutcomeColorHex
        {
            get
            {
                // Any outcome other than these three, NotRun included, falls back to the default
                // color.
                switch (_lastOutcome)
                {
                    case ClashCheckOutcome.Clear: return "#3B6D11";
                    case ClashCheckOutcome.Clash: return "#D32F2F";
                    case ClashCheckOutcome.WithinTolerance: return "#E65100";
                    default: return "#666666";
                }
            }
        }

        private ClashHit _selectedHit;
        /// <summary>Setting this zooms to the hit so user can single-click each hit row.</summary>
        public ClashHit SelectedHit
        {
            get => _selectedHit;
            set
            {
                // Only a non-null value that differs from the current one triggers a zoom, so
                // selecting the same row again does nothing. Execute is called directly, without
                // consulting CanExecute.
                if (SetField(ref _selectedHit, value) && value != null)
                    ZoomHitCommand.Execute(value);
            }
        }

        /// <summary>
        /// The default is Selection, so CheckOneCommand stays disabled until linked elements have
        /// been picked.
        /// </summary>
        private OneToManyScope _otmScope = OneToManyScope.Selection;
        public OneToManyScope OtmScope
        {
            get => _otmScope;
            set
            {
                // IsSelectionScope and IsScopeSelection test the same value, and both are raised.
                // The requery re-reads CheckOneCommand, whose predicate depends on the scope
                // through SelectionIsValid.
                if (SetField(ref _otmScope, value))
                {
                    OnPropertyChanged(nameof(IsSelectionScope));
                    OnPropertyChanged(nameof(IsScopeActiveView));
                    OnPropertyChanged(nameof(IsScopeSelection));
                    OnPropertyChanged(nameof(IsScopeWholeModel));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }
        public bool IsSelectionScope
        {
            get => _otmScope == OneToManyScope.Selection;
        }

        public bool IsScopeActiveView => _otmScope == OneToManyScope.ActiveView;
        public bool IsScopeSelection => _otmScope == OneToManyScope.Selection;
        public bool IsScopeWholeModel => _otmScope == OneToManyScope.WholeModel;
        public System.Collections.ObjectModel.ObservableCollection<SelectedLinkElement> SelectedLinkElements { get; }

        public string SelectionSummary
        {
            get
            {
                if (SelectedLinkElements.Count == 0) return "No elements picked yet";
                // Counts distinct link instances by LinkInstanceUniqueId and skips null or empty
                // IDs. For example, three elements where two share one ID and one has none give "3
                // elements from 1 link". This is computed rather than stored, so code that changes
                // SelectedLinkElements raises SelectionSummary itself.
                int distinctLinks = SelectedLinkElements
                    .Where(s => !string.IsNullOrEmpty(s.LinkInstanceUniqueId))
                    .Select(s => s.LinkInstanceUniqueId)
                    .Distinct()
                    .Count();
                return $"{SelectedLinkElements.Count} element" +
                       (SelectedLinkElements.Count == 1 ? "" : "s") +
                       $" from {distinctLinks} link" +
                       (distinctLinks == 1 ? "" : "s");
            }
        }

        /// <summary>
        /// ActiveView and WholeModel scopes pass whatever has been picked; only Selection scope
        /// needs a non-empty list.
        /// </summary>
        private bool SelectionIsValid =>
            _otmScope != OneToManyScope.Selection || SelectedLinkElements.Count > 0;

        // ---------------- Busy / feedback ----------------

        public bool IsBusy { get => _isBusy; set { if (SetField(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); } }
        /// <summary>
        /// The IsBusy setter requeries, so every constructor-built command greys out while a
        /// picking or check request is pending.
        /// </summary>
        private bool _isBusy;

        public string BusyMessage { get => _busyMessage; set => SetField(ref _busyMessage, value); }
        public string FeedbackMessage { get => _feedbackMessage; set => SetField(ref _feedbackMessage, value); }
        /// <summary>
        /// ShowFeedback always sets this together with FeedbackMessage.
        /// </summary>
        private bool _feedbackIsError;
        public bool FeedbackIsError { get => _feedbackIsError; set => SetField(ref _feedbackIsError, value); }

        // ---------------- Commands ----------------

        public ICommand PickACommand { get; }
        public ICommand PickBCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand CheckPairCommand { get; }
        public ICommand CheckOneCommand { get; }
        public ICommand ZoomHitCommand { get; }
        public ICommand ModePairCommand { get; }
        public ICommand ModeOtmCommand { get; }
        public ICommand PickLinkElementsCommand { get; }

        // ---------------- Picking ops ----------------

        private void PickHostA()
        {
            // Busy is set before enqueueing, and the callback's finally clears it whether the pick
            // succeeds, is cancelled, fails or throws inside Populate.
            IsBusy = true;
            BusyMessage = "Select the host element in Revit…";
            _handler.Enqueue(new ClashRequest
            {
                Type = ClashRequestType.PickHostA,
                OnPicked = (picked, err) =>
                {
                    Dispatch(() =>
                    {
                        try
                        {
                            // A null pick with err equal to "cancelled" is dropped silently, and
                            // any other non-empty err is shown. The return still runs the finally
                            // block.
                            if (picked == null)
                            {
                                if (!string.IsNullOrEmpty(err) && err != "cancelled")
                                    ShowFeedback("Selection failed: " + err, isError: true);
                                return;
                            }
                            // Once A is filled, the requery in finally lets CheckPairCommand and
                            // CheckOneCommand re-read A.HasValue.
                            A.Populate(picked.CategoryName, picked.FamilyName, picked.TypeName,
                                       picked.ElementIdValue, picked.LinkInstanceUniqueId,
                                       picked.SourceLabel);
                            ShowFeedback($"Element A: {picked.DisplayText}", false);
                        }
                        finally { IsBusy = false; BusyMessage = ""; CommandManager.InvalidateRequerySuggested(); }
                    });
                }
            });
        }

        /// <summary>
        /// Follows the same flow as PickHostA, but fills B and uses the PickLinkB request type.
        /// </summary>
        private void PickLinkB()
        {
            IsBusy = true;
            BusyMessage = "Select the linked element in Revit…";
            _handler.Enqueue(new ClashRequest
            {
                Type = ClashRequestType.PickLinkB,
                OnPicked = (picked, err) =>
                {
                    Dispatch(() =>
                    {
                        try
                        {
                            if (picked == null)
                            {
                                if (!string.IsNullOrEmpty(err) && err != "cancelled")
                                    ShowFeedback("Selection failed: " + err, isError: true);
                                return;
                            }
                            B.Populate(picked.CategoryName, picked.FamilyName, picked.TypeName,
                                       picked.ElementIdValue, picked.LinkInstanceUniqueId,
                                       picked.SourceLabel);
                            ShowFeedback($"Element B: {picked.DisplayText}", false);
                        }
                        finally { IsBusy = false; BusyMessage = ""; CommandManager.InvalidateRequerySuggested(); }
                    });
                }
            });
        }

        private void PickLinkElementsForSelection()
        {
            IsBusy = true;
            BusyMessage = "Select linked elements — click Finish when done.";
            _handler.Enqueue(new ClashRequest
            {
                Type = ClashRequestType.PickLinkElementsForSelection,
                OnSelectionPicked = (list, err) =>
                {
                    Dispatch(() =>
                    {
                        try
                        {
                            // The previous selection is replaced only when the new list is
                            // non-empty; a null or empty list leaves it in place.
                            if (list != null && list.Count > 0)
                            {
                                SelectedLinkElements.Clear();
                                foreach (var it in list) SelectedLinkElements.Add(it);
                                // SelectionSummary is computed from the collection, so it is
                                // raised by hand after refilling.
                                OnPropertyChanged(nameof(SelectionSummary));
                                ShowFeedback(
                                    $"Selected {list.Count} link element{(list.Count == 1 ? "" : "s")}.",
                                    false);
                            }
                            else if (!string.IsNullOrEmpty(err) && err != "cancelled")
                            {
                                ShowFeedback("Selection failed: " + err, isError: true);
                            }
                        }
                        finally { IsBusy = false; BusyMessage = ""; CommandManager.InvalidateRequerySuggested(); }
                    });
                }
            });
        }

        /// <summary>
        /// Resets local state at once without going busy, then queues a ClearMarkers request that
        /// has no callback.
        /// </summary>
        private void ClearAll()
        {
            A.Clear();
            B.Clear();
            Hits.Clear();
            SelectedLinkElements.Clear();
            OnPropertyChanged(nameof(SelectionSummary));
            // Hits is cleared before this, so the texts raised by the LastOutcome setter read the
            // empty list.
            LastOutcome = ClashCheckOutcome.NotRun;
            LastDetailLine = "";
            LastDurationMs = 0;
            ShowFeedback("All selections cleared.", false);
            // Drop any leftover markers.
            _handler.Enqueue(new ClashRequest { Type = ClashRequestType.ClearMarkers });
        }

        private void CheckPair()
        {
            // Repeats the CanExecute test, because Execute can be reached without it.
            if (!A.HasValue || !B.HasValue) return;
            IsBusy = true;
            BusyMessage = "Analyzing interference…";
            // The request carries the A and B objects themselves and the tolerance in effect at
            // the moment of the click.
            _handler.Enqueue(new ClashRequest
            {
                Type = ClashRequestType.CheckPair,
                A = A,
                B = B,
                ToleranceMm = ToleranceMm,
                OnCheckFinished = (res, err) =>
                {
                    Dispatch(() =>
                    {
                        try
                        {
                            // err is not read; ApplyResult returns early on a null result, so the
                            // previous result stays on screen and only the busy state clears.
                            ApplyResult(res, isPair: true);
                        }
                        finally
                        {
                            IsBusy = false;
                            BusyMessage = "";
                            CommandManager.InvalidateRequerySuggested();
                        }
                    });
                }
            });
        }

        private void CheckOne()
        {
            if (!A.HasValue) return;
            // Reports the problem instead of quietly returning when Selection scope has no picked
            // elements.
            if (!SelectionIsValid)
            {
                ShowFeedback("Please select linked elements first.", isError: true);
                return;
            }
            IsBusy = true;
            BusyMessage = "Scanning for interferences…";
            // ToList takes a separate list, so later edits to SelectedLinkElements do not change
            // the request already queued.
            _handler.Enqueue(new ClashRequest
            {
                Type = ClashRequestType.CheckOneToMany,
                A = A,
                ToleranceMm = ToleranceMm,
                OneToManyScope = OtmScope,
                SelectedLinkElements = SelectedLinkElements.ToList(),
                OnCheckFinished = (res, err) =>
                {
                    Dispatch(() =>
                    {
                        try { ApplyResult(res, isPair: false); }
                        finally { IsBusy = false; BusyMessage = ""; CommandManager.InvalidateRequerySuggested(); }
                    });
                }
            });
        }

        /// <summary>
        /// Hits is refilled before LastOutcome is set, because the LastOutcome setter raises texts
        /// that read Hits.
        /// </summary>
        private void ApplyResult(ClashCheckResult res, bool isPair)
        {
            if (res == null) return;
            Hits.Clear();
            foreach (var h in res.Hits) Hits.Add(h);
            LastOutcome = res.Outcome;

            // The detail line is the result message built by the handler.
            LastDetailLine = res.Message ?? "";
            LastDurationMs = res.DurationMs;
            OnPropertyChanged(nameof(LastResultBigText));
            OnPropertyChanged(nameof(HitsHeaderText));

            // A result whose outcome is still NotRun is shown as an error.
            ShowFeedback(res.Message ?? "", isError: res.Outcome == ClashCheckOutcome.NotRun);

            var histLabel = BuildHistoryLabel(res, isPair);
            // History is kept newest-first and trimmed from the end to 10 entries, so the 11th
            // check drops the oldest.
            History.Insert(0, new CheckHistoryEntry
            {
                CheckedAt = DateTime.Now,
                Result = res,
                Label = histLabel,
                WasPairMode = isPair
            });
            while (History.Count > 10) History.RemoveAt(History.Count - 1);
        }

        /// <summary>
        /// Reads A and B's CategoryName when the result is applied, not when the request was
        /// queued. Pair mode gives labels such as "Walls ↔ Ducts · CLASH 320mm"; WithinTolerance
        /// with no hits gives "&lt;tol (mm)". One-to-many mode gives labels such as "Walls → Links
        /// · 3 hits", and any outcome other than Clear is labelled with the hit count.
        /// </summary>
        private string BuildHistoryLabel(ClashCheckResult res, bool isPair)
        {
            if (isPair)
            {
                var a = A.CategoryName;
                var b = B.CategoryName;
                switch (res.Outcome)
                {
                    case ClashCheckOutcome.Clear:   return $"{a} ↔ {b} · Clear";
                    case ClashCheckOutcome.WithinTolerance: return $"{a} ↔ {b} · <tol ({res.Hits.FirstOrDefault()?.PenetrationMm:F0}mm)";
                    case ClashCheckOutcome.Clash:   return $"{a} ↔ {b} · CLASH {res.Hits[0].PenetrationMm:F0}mm";
                    default: return $"{a} ↔ {b}";
                }
            }
            else
            {
                if (res.Outcome == ClashCheckOutcome.Clear)
                    return $"{A.CategoryName} → Links · Clear";
                return $"{A.CategoryName} → Links · {res.Hits.Count} hit{(res.Hits.Count == 1 ? "" : "s")}";
            }
        }

        private void ZoomHit(ClashHit hit)
        {
            if (hit == null) return;
            // IndexOf returns -1 when the hit is not in the current Hits list, and that value is
            // passed on as FocusHitIndex.
            var idx = Hits.IndexOf(hit);
            _handler.Enqueue(new ClashRequest
            {
                Type = ClashRequestType.ZoomToHit,
                TargetHit = hit,
                FocusHitIndex = idx,
                OnZoomCompleted = (ok, msg) =>
                {
                    // A successful zoom produces no feedback; only a failure is sent to the
                    // dispatcher.
                    if (!ok) Dispatch(() => ShowFeedback("Zoom failed: " + msg, isError: true));
                }
            });
        }

        /// <summary>Asks the handler to clear the current focus.</summary>
        public void ClearFocus()
        {
            // Public, so it can be called from outside the view model; the request has no
            // callback.
            _handler.Enqueue(new ClashRequest { Type = ClashRequestType.ClearFocus });
        }

        // ---------------- Helpers ----------------

        public void ShowFeedback(string msg, bool isError)
        {
            // A null message is stored as an empty string.
            FeedbackMessage = msg ?? "";
            FeedbackIsError = isError;
        }

        /// <summary>
        /// BeginInvoke queues the action and returns at once; without a current Application or
        /// Dispatcher the action is not run.
        /// </summary>
        private static void Dispatch(System.Action a) =>
            Application.Current?.Dispatcher?.BeginInvoke(a);
    }
}
