// Stand-in for Revit's API (RevitAPIUI): UI events, written from this add-in's calls.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : RevitAPISingleEventArgs { }
    public class RevitAPISingleEventArgs : RevitAPIEventArgs { }

    public class ViewActivatedEventArgs : RevitAPIPostEventArgs
    {
        public ViewActivatedEventArgs(Document doc, View previous, View current) { Document = doc; PreviousActiveView = previous; CurrentActiveView = current; }
        public Document Document { get; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
    }

    public class DialogBoxShowingEventArgs : RevitAPIPreEventArgs
    {
        public DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        public string DialogId { get; }
        public int OverriddenResult { get; private set; } = -1;
        public bool OverrideResult(int result) { OverriddenResult = result; return true; }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }

    public class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
    {
        public MessageBoxShowingEventArgs(string message, int style) : base("") { Message = message; DialogType = style; }
        public string Message { get; }
        public int DialogType { get; }
    }

    public class ApplicationClosingEventArgs : RevitAPIPreEventArgs { }
}
