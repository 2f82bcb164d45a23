/*
 * Two ribbon commands share one runner that sets reinforcement in the active view to unobscured or
 * obscured. The runner checks licensing, collects the targets, applies the state in a single named
 * transaction and then updates the toggle button icon to the state just applied. An empty result
 * shows a dialog and returns Cancelled, and any exception becomes Failed with its message passed
 * back to Revit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Infrastructure;
using System;
using System.Collections.Generic;

namespace PelveRio.Commands.Reinforcement.RebarVisibility
{
    // ==============================================================================
    //  SHARED RUNNER
    // ==============================================================================
    internal static class RebarVisibilityRunner
    {
        /// <summary>
        /// Returns Cancelled without opening a transaction when the license check fails, there is
        /// no active document or view, or no element qualifies.
        /// </summary>
        public static Result Apply(ExternalCommandData data, bool unobscured, ref string message)
        {
            if (!LicenseGate.EnsureActivated(data?.Application)) return Result.Cancelled;

            try
            {
                UIDocument uidoc = data.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;

                Document doc = uidoc.Document;
                View activeView = uidoc.ActiveView;
                if (activeView == null) { Notify("No active view to update."); return Result.Cancelled; }

                // hadSelection only decides which message is shown when no targets are found.
                bool hadSelection = uidoc.Selection.GetElementIds().Count > 0;
                List<Element> targets = RebarVisibilityService.CollectTargets(uidoc, activeView);

                if (targets.Count == 0)
                {
                    Notify(hadSelection
                        ? "The selection has no reinforcement that supports view visibility."
                        : "No reinforcement (rebar, fabric or couplers) found in the active view.");
                    return Result.Cancelled;   // cancel so the action does not count as modifying the project
                }

                using (Transaction tx = new Transaction(doc, unobscured ? "VELMETIX - Rebar Unobscured" : "VELMETIX - Rebar Obscured"))
                {
                    tx.Start();
                    RebarVisibilityService.ApplyState(targets, activeView, unobscured);
                    tx.Commit();
                }

                // Refresh the pushbutton to reflect the state actually applied.
                App.SetRebarVisibilityIcon(unobscured);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // On Failed, Revit reports this ref string to the user.
                message = ex.Message;
                return Result.Failed;
            }
        }

        private static void Notify(string text)
        {
            // Dialog errors are swallowed so that a failed notice cannot turn a Cancelled result
            // into Failed.
            try { new TaskDialog("VELMETIX Tools") { MainInstruction = "Rebar Visibility", MainContent = text }.Show(); }
            catch { /* non-fatal */ }
        }
    }

    // ==============================================================================
    //  COMMANDS
    // ==============================================================================
    [Transaction(TransactionMode.Manual)]
    public class Cmd_RebarUnobscured : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The two commands differ only in the flag they pass to the runner.
            return RebarVisibilityRunner.Apply(data, unobscured: true, ref message);
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class Cmd_RebarObscured : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            return RebarVisibilityRunner.Apply(data, unobscured: false, ref message);
        }
    }
}
