// Stand-in for Revit's API (RevitAPIUI): UI events, written from this add-in's calls.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : RevitAPISingleEventArgs { }
    public class RevitAPISingleEventArgs : RevitAPIEventArgs { }

    public class ViewActivatedEventArgs : RevitAPIPostEventArgs
    {
        public ViewActivatedEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }

    public class DialogBoxShowingEventArgs : RevitAPIPreEventArgs
    {
        public DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        public string DialogId { get; }
        /// <summary>
        /// Returns true and keeps nothing; Revit dismisses the dialog as if the given result had
        /// been chosen.
        /// </summary>
        public bool OverrideResult(int result) => true;
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }

    public class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
    {
        public MessageBoxShowingEventArgs(string message) : base("") { Message = message; }
        public string Message { get; }
    }

    public class ApplicationClosingEventArgs : RevitAPIPreEventArgs { }
}
