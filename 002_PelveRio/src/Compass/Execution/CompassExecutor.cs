using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Compass.Catalog;
using PelveRio.Compass.Persistence;
using PelveRio.PilotChat;
using PelveRio.PilotChat.UI;

namespace PelveRio.Compass.Execution
{
    /// <summary>
    /// Runs the row chosen in the palette on the Revit thread: posts a command by its id, opens a
    /// view / sheet / schedule, or shows the Pilot Chat pane with the query in its input box.
    /// Every run except the Pilot question counts as a launch in the recent store.
    /// </summary>
    internal static class CompassExecutor
    {
        public static void Run(CompassAction action)
        {
            if (action == null) return;
            switch (action.Kind)
            {
                case CompassActionKind.PilotFallback:
                    var question = action.CommandId ?? "";
                    Post(uiApp =>
                    {
                        uiApp.GetDockablePane(ChatPaneIds.PaneId).Show();
                        PilotChatApp.PaneProvider?.Pane?.PrefillInput(question);
                        return true;
                    }, "Compass: ask Pilot");
                    return;

                case CompassActionKind.View:
                case CompassActionKind.Sheet:
                case CompassActionKind.Schedule:
                    CompassRecentStore.Instance.RecordLaunch(action.Id, action.Title);
                    var targetId = action.NavTargetId;
                    Post(uiApp =>
                    {
                        var uidoc = uiApp.ActiveUIDocument;
                        if (!(uidoc?.Document.GetElement(PelveRio.Core.Utils.IdUtil.FromLong(targetId)) is View view)) return false;
                        uidoc.ActiveView = view;
                        return true;
                    }, "Compass: open " + action.Title);
                    return;

                default:
                    CompassRecentStore.Instance.RecordLaunch(action.Id, action.Title);
                    var commandId = action.CommandId;
                    Post(uiApp =>
                    {
                        var id = RevitCommandId.LookupCommandId(commandId);
                        if (id == null || !uiApp.CanPostCommand(id)) return false;
                        uiApp.PostCommand(id);
                        return true;
                    }, "Compass: run " + commandId);
                    return;
            }
        }

        private static void Post(Func<UIApplication, bool> work, string description)
        {
            RevitApiBridge.InvokeAsync(work, description).ContinueWith(t =>
            {
                if (t.IsFaulted) PilotLog.Warn(description + " failed: " + t.Exception?.GetBaseException().Message);
                else if (!t.Result) PilotLog.Warn(description + ": target not found or not available.");
            }, TaskScheduler.Default);
        }
    }
}
