using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace PelveRio.ModelDoctor.Details
{
    /// <summary>A column to show. Width 0 means "let the grid size it".</summary>
    public sealed class DetailColumn
    {
        public string Key;
        public string Header;
        public double Width;
        public bool RightAlign;

        public DetailColumn() { }
        public DetailColumn(string key, string header, double width = 0, bool rightAlign = false)
        { Key = key; Header = header; Width = width; RightAlign = rightAlign; }
    }

    /// <summary>
    /// One row of a detail table. Cells are a case-sensitive string dictionary keyed by column.Key, so
    /// a provider adds a cell by name and a column the provider has no value for still renders
    /// as empty rather than throwing.
    /// </summary>
    public sealed class DetailRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Keys match case-sensitively, so "name" and "Name" are different cells.
        /// </summary>
        private readonly Dictionary<string, string> _cells = new Dictionary<string, string>(StringComparer.Ordinal);
        private string _group = "";
        private bool _isSelected;

        /// <summary>Elements this row represents. One for a normal row; several for a shared type
        /// that has instances elsewhere.</summary>
        public List<long> Ids = new List<long>();

        public long Id;

        /// <summary>
        /// A null or empty key is ignored. A null value is stored as an empty string, so every
        /// stored cell is non-null.
        /// </summary>
        public void Set(string key, string value) { if (!string.IsNullOrEmpty(key)) _cells[key] = value ?? ""; }

        public string this[string key]
        {
            get
            {
                if (string.IsNullOrEmpty(key)) return "";
                string v; return _cells.TryGetValue(key, out v) ? v : "";
            }
        }

        public string Value(string key) { return this[key]; }

        /// <summary>Empty string when the table is not grouped.</summary>
        public string Group { get { return _group; } set { if (_group != value) { _group = value; Raise("Group"); } } }

        public bool IsSelected { get { return _isSelected; } set { if (_isSelected != value) { _isSelected = value; Raise("IsSelected"); } } }

        /// <summary>Lower-cased concatenation of every cell, built once when the table is frozen.
        /// Search scans this instead of reflecting over N pairs per keystroke.</summary>
        public string SearchBlob { get; private set; }

        /// <summary>
        /// Must be called after the last Set. Cells added afterwards are not searchable until this
        /// is called again.
        /// </summary>
        public void FreezeSearchBlob()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in _cells)
            {
                sb.Append(kv.Value);
                sb.Append(' ');
            }
            SearchBlob = sb.ToString().ToLowerInvariant();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }

    /// <summary>A toolbar button the details window can offer for a table. The engine decides what
    /// "do it" means; the window only shows the button and sends the action key back.</summary>
    public sealed class DetailAction
    {
        public string Key;
        public string Label;
        public bool IsDestructive;
        /// <summary>Needs at least one ticked row to be enabled.</summary>
        public bool NeedsSelection = true;
        public string Tooltip;

        public DetailAction() { }
        public DetailAction(string key, string label, bool destructive = false, string tooltip = null)
        { Key = key; Label = label; IsDestructive = destructive; Tooltip = tooltip; }
    }

    /// <summary>One detail table as handed to the window. Result is kept plain on purpose.</summary>
    public sealed class DetailTable
    {
        public string CheckId;
        public string Title;
        public string Description;
        public List<DetailColumn> Columns = new List<DetailColumn>();
        public List<DetailRow> Rows = new List<DetailRow>();
        public List<DetailAction> Actions = new List<DetailAction>();
        /// <summary>Ordered grouping keys ("Category" then "Family"). Empty means flat list.</summary>
        public List<string> GroupByKeys = new List<string>();
        /// <summary>False when the runtime cannot produce this table (Purge needs 2024+).</summary>
        public bool Supported = true;
        public string UnsupportedReason;
        public bool Cancelled;
        public string ErrorMessage;

        public bool HasError { get { return !string.IsNullOrEmpty(ErrorMessage); } }

        /// <summary>
        /// Id 0 gives a row with an empty Ids list, so an action on that row receives no element.
        /// </summary>
        public DetailRow AddRow(long id)
        {
            DetailRow r = new DetailRow { Id = id };
            if (id != 0) r.Ids.Add(id);
            Rows.Add(r);
            return r;
        }
    }
}
