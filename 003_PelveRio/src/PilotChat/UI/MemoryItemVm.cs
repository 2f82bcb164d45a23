/*
 * Wraps a memory item as a bindable row for the Memory tab. From copies the item's id, scope, text
 * and enabled flag, and seeds EditText with the text so an inline edit starts from the current
 * value. Text, Enabled, IsEditing and EditText raise PropertyChanged on every set, even when the
 * value is unchanged; Id and Scope never notify.
 */
using System.ComponentModel;
using PelveRio.PilotChat.Config;

namespace PelveRio.PilotChat.UI
{
    /// <summary>
    /// Memory-tab list view-model — mirrors <see cref="HistoryRowVm"/>'s
    /// inline-edit pattern so the Memory tab gets the same Edit/Delete row UX.
    /// </summary>
    internal sealed class MemoryItemVm : INotifyPropertyChanged
    {
        private string _text;
        private bool _enabled;
        private bool _isEditing;
        private string _editText;

        public string Id { get; set; }
        public MemoryScope Scope { get; set; }
        /// <summary>
        /// Text and EditText are stored separately, so typing into the draft never changes Text and
        /// vice versa.
        /// </summary>
        public string Text { get => _text; set { _text = value; Raise("Text"); } }
        public bool Enabled { get => _enabled; set { _enabled = value; Raise("Enabled"); } }
        public bool IsEditing { get => _isEditing; set { _isEditing = value; Raise("IsEditing"); } }
        public string EditText { get => _editText; set { _editText = value; Raise("EditText"); } }

        public static MemoryItemVm From(MemoryItem item)
        {
            // A null item gives a null view-model instead of throwing, so callers must drop nulls
            // before binding.
            if (item == null) return null;
            return new MemoryItemVm
            {
                Id = item.Id,
                Scope = item.Scope,
                Text = item.Text,
                Enabled = item.Enabled,
                EditText = item.Text
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
