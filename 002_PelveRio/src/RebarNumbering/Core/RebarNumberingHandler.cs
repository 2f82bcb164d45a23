using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace PelveRio.RebarNumbering.Core
{
    /// <summary>
    /// The Revit pattern for a modeless WPF panel: anything that must touch
    /// the Revit database gets posted here and runs on Revit's main thread.
    /// </summary>
    public class RebarNumberingHandler : IExternalEventHandler
    {
        /// <summary>Runs once, then clears itself.</summary>
        public Action Job { get; set; }

        public void Execute(UIApplication app)
        {
            // Job is taken and cleared before it runs, so a job that throws or posts a new job is
            // never run a second time by the same Raise.
            var job = Job;
            Job = null;
            if (job == null) return;
            // Any exception from the job is swallowed here; the job must report its own failures,
            // because nothing reaches the caller.
            try { job(); }
            catch { }
        }

        public string GetName() => "VELMETIX Tools — Rebar Numbering";
    }
}
