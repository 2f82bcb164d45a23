using System;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace PelveRio.Common.UI
{
    /// <summary>
    /// Closes a modeless tool window when the document it was opened on closes, so it never
    /// works on a document that is gone.
    /// </summary>
    public static class RevitWindowDocGuard
    {
        public static void Attach(Window window, UIApplication uiApp)
        {
            Document doc = uiApp?.ActiveUIDocument?.Document;
            if (window == null || doc == null) return;

            EventHandler<DocumentClosingEventArgs> onClosing = null;
            onClosing = (s, e) =>
            {
                if (e.Document == null || !e.Document.Equals(doc)) return;
                try { window.Dispatcher.BeginInvoke(new Action(window.Close)); } catch { }
            };
            try { uiApp.Application.DocumentClosing += onClosing; } catch { return; }
            window.Closed += (s, e) => { try { uiApp.Application.DocumentClosing -= onClosing; } catch { } };
        }
    }
}
