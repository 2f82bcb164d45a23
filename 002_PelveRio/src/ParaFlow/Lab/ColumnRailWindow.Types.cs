/*
 * Holds the window's nested helper types and the row and column models its lists and sheets bind
 * to. A fill-series controller passes grid fill-copies to its owner. Two Revit external-event
 * handlers let code outside Revit's API context run an action inside it: one runs a standing
 * action and ignores errors, the other runs queued work once and reports the result. ParamRow,
 * RailField, SchedRow and CatRow raise PropertyChanged only when a value actually changes, and
 * SchedField is fixed once built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Syncfusion.UI.Xaml.CellGrid;
using Syncfusion.UI.Xaml.Spreadsheet;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.ParaFlow.Core;

using PelveRio.ParaFlow.Profiles;
using PelveRio.ParaFlow.UI;
using PelveRio.ParaFlow.LiveEdit;

namespace PelveRio.ParaFlow.Lab
{
    public partial class ColumnRailWindow : Window
    {
        private sealed partial class FormulaFillSeriesController : FillSeriesController
        {
            /// <summary>
            /// When an owner is set, it gets the grid, both ranges and a callback that does the
            /// base copy. The method returns right after that call, so the plain copy happens only
            /// if the owner invokes the callback. With no owner, the plain copy runs directly.
            /// </summary>
            protected override void CopyCells(GridRangeInfo sourceRange, GridRangeInfo fillRange)
            {
                if (_owner != null)
                {
                    // The owner decides how the fill copies; the plain copy
                    // is handed over as the fallback.
                    _owner.FillCopyCells(_grid, sourceRange, fillRange, () =>
                        base.CopyCells(sourceRange, fillRange));
                    return;
                }
                base.CopyCells(sourceRange, fillRange);
            }
        }

        /// <summary>
        /// Execute runs whatever Action holds with Revit's application. Action is never cleared, so
        /// each raise of the event runs the same action again.
        /// </summary>
        private sealed class ApiActionHandler : IExternalEventHandler
        {
            public Action<UIApplication> Action;

            public void Execute(UIApplication app)
            {
                // An exception from the action ends Execute quietly, and nothing reports that it
                // failed.
                try { Action?.Invoke(app); } catch { }
            }

            public string GetName()
            {
                return "VELMETIX Column Rail API Action";
            }
        }

        /// <summary>
        /// Groups a kind code with a string slot, a number slot and a date slot for one cell's
        /// content.
        /// </summary>
        private struct CellContent
        {
            public int Kind;
            public string S;
            public double Num;
            public DateTime Dt;
        }

        private enum LiveEditSource
        {
            /// <summary>
            /// Being zero, None is also the value of an unset LiveEditSource field.
            /// </summary>
            None = 0,
            Categories = 1,
            Schedules = 2,
        }
    }
    /// <summary>
    /// Lets a modeless window hand Revit its work: the work is queued and
    /// Execute() runs it in Revit's own context.
    /// </summary>
    public class LabActionHandler : IExternalEventHandler
    {
        /// <summary>The work to run, given Revit's own app right then.</summary>
        public Action<UIApplication> Queue { get; set; }
        /// <summary>
        /// Fires once, after the queued work's done.
        /// success is false (with reason) if the work threw.
        /// </summary>
        public Action<bool, string> Completed { get; set; }
        public string GetName() { return "ParaFlow Lab Action"; }

        public void Execute(UIApplication app)
        {
            // The work is taken and Queue cleared before it runs, so each queued piece runs once.
            // Work queued while it runs is kept for the next raise.
            var work = Queue;
            Queue = null;
            // A raise with nothing queued returns without calling Completed.
            if (work == null) return;
            try
            {
                work(app);
                // This call is inside the try, so if Completed itself throws, the catch reports
                // that exception through Completed(false, message).
                Completed?.Invoke(true, null);
            }
            catch (Exception ex)
            {
                // Only the exception's message is passed on.
                Completed?.Invoke(false, ex.Message);
            }
        }
    }


    /// <summary>A source parameter's name with its behavior:
    /// Instance, Type or Read-Only.</summary>
    public class ParamRow : INotifyPropertyChanged
    {
        private bool _isChosen;
        public ParamDescriptor Descriptor { get; private set; }
        public ParamRow(ParamDescriptor d)
        {
            Descriptor = d;
            Name = d.Name;
            // The prefix keeps instance and type parameters of the same name apart. For example,
            // an instance "Width" gets "I|Width" and a type "Width" gets "T|Width". Read-only has
            // no effect on the key.
            Key = (d.IsInstance ? "I|" : "T|") + d.Name;   // lookup map key
            IsInstance = d.IsInstance;
            IsReadOnly = d.IsReadOnly;
            Origin = d.IsShared ? "Shared" : "";
            // Read-only takes priority, so a read-only instance parameter is labeled "Read-Only",
            // not "Instance".
            string beh = IsReadOnly ? "Read-Only" : (IsInstance ? "Instance" : "Type");
            // For example, a shared type parameter "Mark" gives "Mark  ·  Type  ·  Shared
            // parameter".
            ToolTipText = Name + "  ·  " + beh + (d.IsShared ? "  ·  Shared parameter" : "");
        }
        public string Name { get; private set; }
        public string Key { get; private set; }
        /// <summary>"Shared" for a shared parameter, otherwise "".</summary>
        public string Origin { get; private set; }
        public bool IsInstance { get; private set; }
        public bool IsReadOnly { get; private set; }
        /// <summary>The hover note: the behavior in plain words, the shared nature noted.</summary>
        public string ToolTipText { get; private set; }
        /// <summary>Checked = chosen.</summary>
        public bool IsChosen
        {
            get { return _isChosen; }
            // Setting the current value again raises nothing.
            set { if (_isChosen != value) { _isChosen = value; Raise("IsChosen"); } }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string p) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(p)); }
    }

    /// <summary>One sheet column — a header over values.</summary>
    public class RailField : INotifyPropertyChanged
    {

        /// <summary>The permanent ID column.</summary>
        public static RailField IdColumn(string name, bool hidden, string tip)
        {
            // An ID column has no Source, and IsInstance and IsReadOnly stay false. Its "@" key is
            // kept apart from the "I|" and "T|" keys built by ParamRow.
            return new RailField
            {
                Name = name,
                Key = "@" + name,     // "@" can't collide with a parameter key
                IsLocked = true,
                IsHiddenColumn = hidden,
                ToolTipText = tip
            };
        }

        /// <summary>A Field built from a source parameter.</summary>
        public static RailField From(ParamRow row)
        {
            // Name, Key, the flags and the tooltip are copied from the row at this moment. Later
            // changes through Bind do not refresh them.
            return new RailField
            {
                Source = row,
                Name = row.Name,
                Key = row.Key,
                IsInstance = row.IsInstance,
                IsReadOnly = row.IsReadOnly,
                ToolTipText = row.ToolTipText
            };
        }

        /// <summary>The source parameter this Field is built from.</summary>
        public ParamRow Source { get; private set; }
        /// <summary>Rebind a live Field to a different ParamRow.</summary>
        public void Bind(ParamRow row)
        {
            // Only Source changes here, and no PropertyChanged is raised. Name, Key and the flags
            // keep the values of the first row.
            Source = row;
        }

        public string Name { get; private set; }
        public string ToolTipText { get; private set; }
        public bool IsLocked { get; private set; }
        public bool IsHiddenColumn { get; private set; }
        public bool IsInstance { get; private set; }
        public bool IsReadOnly { get; private set; }
        public string Key { get; private set; }
        public string Letter { get { return _letter; } set { if (_letter != value) { _letter = value; Raise("Letter"); } } }
        /// <summary>
        /// Each field shows "A" until a letter is assigned.
        /// </summary>
        private string _letter = "A";
        public bool IsDimmed { get { return _isDimmed; } set { if (_isDimmed != value) { _isDimmed = value; Raise("IsDimmed"); } } }
        private bool _isDimmed;

        private bool _dropBefore;
        private bool _dropAfter;
        public bool DropBefore
        { get { return _dropBefore; } set { if (_dropBefore != value) { _dropBefore = value; Raise("DropBefore"); Raise("DropBeforeVisibility"); } } }
        public bool DropAfter
        { get { return _dropAfter; } set { if (_dropAfter != value) { _dropAfter = value; Raise("DropAfter"); Raise("DropAfterVisibility"); } } }
        public System.Windows.Visibility DropBeforeVisibility
        { get { return _dropBefore ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden; } }
        public System.Windows.Visibility DropAfterVisibility
        { get { return _dropAfter ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden; } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string p) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(p)); }
    }


    /// <summary>
    /// A schedule in the schedule list, with its count of visible columns.
    /// </summary>
    public class SchedRow : INotifyPropertyChanged
    {
        private bool _isChecked;
        private bool _isAnchor;

        public SchedRow(ViewSchedule s)
        {
            Schedule = s;
            // A null schedule or a null name both give "Unnamed".
            Name = (s != null ? s.Name : null) ?? "Unnamed";
            int visible = 0;
            try
            {
                // A null schedule or a null definition gives a count of zero.
                ScheduleDefinition def = s != null ? s.Definition : null;
                int count = def == null ? 0 : def.GetFieldCount();
                for (int i = 0; i < count; i++)
                {
                    // A field that throws is skipped and the count goes on. A failure in the outer
                    // try keeps whatever count was reached by then.
                    try { if (!def.GetField(i).IsHidden) visible++; } catch { }
                }
            }
            catch { }
            VisibleFieldCount = visible;
            // For example, 1 gives "1 column", and 0 or 3 give "0 columns" or "3 columns".
            FieldSummary = visible == 1 ? "1 column" : visible.ToString() + " columns";
        }

        public ViewSchedule Schedule { get; private set; }
        public string Name { get; private set; }
        public string FieldSummary { get; private set; }
        public int VisibleFieldCount { get; private set; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set { if (_isChecked != value) { _isChecked = value; Raise("IsChecked"); } }
        }

        /// <summary>
        /// Anchor state is separate from the check state. Both notify only on change.
        /// </summary>
        public bool IsAnchor
        {
            get { return _isAnchor; }
            set { if (_isAnchor != value) { _isAnchor = value; Raise("IsAnchor"); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string p) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(p)); }
    }

    /// <summary>
    /// One header column of the schedules sheet.
    /// </summary>
    public class SchedField
    {
        /// <summary>
        /// Every value is set only here and never changes, so unlike RailField it needs no change
        /// notification.
        /// </summary>
        public SchedField(string letter, string name,
            bool hidden, bool locked,
            bool isInstance, bool isReadOnly)
        {
            Letter = letter;
            Name = name;
            IsHiddenColumn = hidden;
            IsLocked = locked;
            IsInstance = isInstance;
            IsReadOnly = isReadOnly;
        }

        public string Letter { get; private set; }
        public string Name { get; private set; }
        public bool IsHiddenColumn { get; private set; }
        public bool IsLocked { get; private set; }
        public bool IsInstance { get; private set; }
        public bool IsReadOnly { get; private set; }
    }

    /// <summary>A category in the category list.</summary>
    public class CatRow : INotifyPropertyChanged
    {
        private bool _isChecked;
        private bool _isAnchor;

        /// <summary>
        /// The name, id and built-in category are stored as given, with no checks.
        /// </summary>
        public CatRow(string name, ElementId id, BuiltInCategory bic)
        {
            Name = name;
            CategoryId = id;
            Bic = bic;
        }

        public string Name { get; private set; }
        public ElementId CategoryId { get; private set; }
        public BuiltInCategory Bic { get; private set; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set { if (_isChecked != value) { _isChecked = value; Raise("IsChecked"); } }
        }

        public bool IsAnchor
        {
            get { return _isAnchor; }
            set { if (_isAnchor != value) { _isAnchor = value; Raise("IsAnchor"); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string p) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(p)); }
    }
}
