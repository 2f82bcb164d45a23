using System;
using System.Windows;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.Commands.Formwork
{
    /// <summary>
    /// Handles "Create" clicks from the formwork parameter picker.
    ///
    /// The target parameter must be a project-wide, instance-bound, Area-typed
    /// binding. It may have any name. A same-named binding of another kind cannot
    /// be used, and Revit will not create a second one with the same name.
    ///
    /// Runs on an external event, because the document can only be changed from
    /// Revit's API context. The handler holds the name to create in
    /// <see cref="ParamName"/>. It reports the outcome through
    /// <see cref="OnCreated"/> or <see cref="OnFailed"/>, and always calls
    /// <see cref="OnFinished"/> at the end.
    /// </summary>
    internal class FormworkParamCreateEventHandler : IExternalEventHandler
    {
        internal string ParamName { get; set; }

        /// <summary>
        /// The first string is the name actually used, after trimming; the second is the message to
        /// show.
        /// </summary>
        internal Action<string, string> OnCreated { get; set; }

        /// <summary>
        /// Called when the parameter could not be created. The first string is the
        /// short cause; the second carries the details.
        /// </summary>
        internal Action<string, string> OnFailed { get; set; }

        internal Action OnFinished { get; set; }

        public string GetName() => "FormworkParamCreateEventHandler";

        public void Execute(UIApplication app)
        {
            try
            {
                Document doc = app?.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    Fail("No active document.", string.Empty);
                    return;
                }

                // Project parameters only exist in projects, not in family documents.
                if (doc.IsFamilyDocument)
                {
                    Fail("Project parameters cannot be created in the Family Editor.",
                         "Open the project that hosts these elements and try again.");
                    return;
                }

                // The name is trimmed before every check, so names that differ only in surrounding
                // whitespace are treated as the same name.
                string name = (ParamName ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    Fail("Enter a name for the parameter.", string.Empty);
                    return;
                }

                // An existing Area instance binding is reused as it is. A same-named
                // binding of any other kind blocks the name.
                if (FormworkParamCreator.IsAreaInstanceParam(doc, name))
                {
                    Created(name, $"'{name}' already exists in this project and is now the target parameter.");
                    return;
                }
                // This check runs only after IsAreaInstanceParam returned false. A match here
                // therefore means a binding that is the wrong type or the wrong kind.
                if (FormworkParamCreator.IsBound(doc, name))
                {
                    Fail(
                        $"A parameter named '{name}' already exists in this project.",
                        "It is not an Area instance parameter, so Formwork cannot write to it, and Revit " +
                        "will not create a second parameter with the same name. Choose a different name.");
                    return;
                }

                string error;
                // Create's return only says whether the transaction committed. The binding check
                // below decides success, because a commit can happen without the binding.
                bool transactionCommitted = FormworkParamCreator.Create(doc, name, out error);

                // The binding itself, not the commit, is what shows that the parameter exists.
                if (FormworkParamCreator.IsAreaInstanceParam(doc, name))
                {
                    Created(name, $"Created '{name}' as a project-wide Area parameter and selected it as the target. Undo with Ctrl+Z.");
                    return;
                }

                // Refused: either with an error message, or silently after a commit.
                Fail(
                    $"Revit did not create the parameter '{name}'.",
                    string.IsNullOrWhiteSpace(error)
                        ? (transactionCommitted
                            ? "The parameter binding was refused without an error message. This usually means the name collides with a built-in Revit parameter on one of the target categories - try a more distinctive name."
                            : "The operation was refused.")
                        : error);
            }
            catch (Exception ex)
            {
                // Fail is wrapped a second time because the OnFailed callback may itself throw. If
                // that escaped, Revit would see an unhandled exception from the external event.
                try { Fail("Could not create the parameter.", ex.ToString()); }
                catch { }
            }
            finally
            {
                // Cleared so a later raise works only on a freshly set name.
                ParamName = null;
                // OnFinished runs after every outcome, including exceptions, so the caller can
                // re-enable its UI. A throwing callback is swallowed here.
                try { OnFinished?.Invoke(); } catch { }
            }
        }

        private void Created(string name, string message) { if (OnCreated != null) OnCreated(name, message); }

        private void Fail(string mainInstruction, string details) { if (OnFailed != null) OnFailed(mainInstruction, details); }
    }
}
