/*
 * Runs LinkHub requests inside the Revit external-event callback. The caller sets the public
 * fields (operation, document, targets, path, option values and callbacks) before Execute runs.
 * Execute dispatches to LinkEngine or LinkManageEngine and hands the result to the callback for
 * that operation. A missing document or any thrown exception goes to OnFailed instead.
 * CopyLinksFrom opens another model, sorts its link paths into empty, not on disk or present, and
 * returns the present ones through OnCopied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using PelveRio.LinkHub.Core;

namespace PelveRio.LinkHub.Events
{
    /// <summary>Main-thread dispatcher for everything the LinkHub does
    /// (links + link management). One variant, one external event.</summary>
    public sealed class LinkHubRequestHandler : IExternalEventHandler
    {
        /// <summary>
        /// Each value picks one engine call and one callback: Link uses OnLinked, Inventory uses
        /// OnInventory, CopyLinksFrom uses OnCopied, and all others use OnManaged.
        /// </summary>
        public enum Op
        {
            Link,
            Inventory,
            Reload,
            Unload,
            Remove,
            Attachment,
            PathType,
            ReloadFrom,
            AutoRepair
            ,
            CopyLinksFrom
        }

        /// <summary>
        /// These fields are read only when Execute runs and keep their values afterwards, so each
        /// request must set every field it depends on.
        /// </summary>
        public Op Operation;
        public Autodesk.Revit.DB.Document Doc;

        // link-run inputs/outputs
        public LinkRequest Request;
        public System.Collections.Generic.List<ManagedLink> Targets;
        /// <summary>
        /// Serves as the new source for ReloadFrom, as the AutoRepair argument, and as the
        /// user-visible path of the model to open for CopyLinksFrom.
        /// </summary>
        public string PathArg;
        public Action<LinkProgress> Progress;
        public CancellationToken Cancel = CancellationToken.None;

        public Action<LinkRunResult> OnLinked;
        public Action<ManageResult> OnManaged;
        public Action<List<ManagedLink>> OnInventory;
        public Action<List<string>, int, int> OnCopied; // validPaths, missing, noPath
        public Action<Exception> OnFailed;

        /// <summary>
        /// The defaults apply unless they are overwritten. AttachmentValue is read only by
        /// Attachment, PathTypeValue only by PathType, and Recursive only by AutoRepair.
        /// </summary>
        public Autodesk.Revit.DB.AttachmentType AttachmentValue = AttachmentType.Overlay;
        public Autodesk.Revit.DB.PathType PathTypeValue = PathType.Relative;
        public bool Recursive = true;

        public string GetName() { return "VELMETIX LinkHub"; }

        public void Execute(UIApplication app)
        {
            // Exceptions thrown by the engines or by the callbacks themselves end up in OnFailed.
            // If OnFailed throws as well, that error is swallowed so nothing escapes to Revit.
            try
            {
                var doc = Doc;
                if (doc == null)
                {
                    OnFailed?.Invoke(new InvalidOperationException("No document."));
                    return;
                }

                switch (Operation)
                {
                    case Op.Link:
                        OnLinked?.Invoke(LinkEngine.Run(app, doc, Request, Progress, Cancel)); break;
                    case Op.Inventory:
                        OnInventory?.Invoke(LinkManageEngine.Inventory(doc)); break;
                    case Op.Reload:
                        OnManaged?.Invoke(LinkManageEngine.Reload(app, doc, Targets, Progress, Cancel)); break;
                    case Op.Unload:
                        OnManaged?.Invoke(LinkManageEngine.Unload(app, doc, Targets, Progress, Cancel)); break;
                    case Op.Remove:
                        OnManaged?.Invoke(LinkManageEngine.Remove(doc, Targets)); break;
                    case Op.Attachment:
                        OnManaged?.Invoke(LinkManageEngine.SetAttachment(doc, Targets, AttachmentValue)); break;
                    case Op.PathType:
                        OnManaged?.Invoke(LinkManageEngine.SetPathType(doc, Targets, PathTypeValue)); break;
                    case Op.ReloadFrom:
                        OnManaged?.Invoke(LinkManageEngine.ReloadFrom(app, doc,
                            Targets != null && Targets.Count > 0 ? Targets[0] : null, PathArg)); break;
                    case Op.AutoRepair:
                        OnManaged?.Invoke(LinkManageEngine.AutoRepair(app, doc, Targets, PathArg, Recursive, Progress, Cancel)); break;
                    case Op.CopyLinksFrom:
                        CopyLinksFrom(app); break;
                }
            }
            catch (Exception ex) { try { OnFailed?.Invoke(ex); } catch { } }
        }

        /// <summary>
        /// Opens the source model TRANSIENTLY (detached, all worksets closed,
        /// dialogs suppressed), harvests its link paths, closes it immediately,
        /// and hands the valid paths back so the normal Link path runs against
        /// the currently ACTIVE model. The source is never left open.
        /// </summary>
        private void CopyLinksFrom(UIApplication app)
        {
            var validPaths = new List<string>();
            int missing = 0, noPath = 0;
            Autodesk.Revit.DB.Document src = null;

            // Scope dialog suppression to this operation and guarantee unsubscribe.
            EventHandler<DialogBoxShowingEventArgs> suppress = (s, ev) =>
            {
                // Every dialog shown while the handler is attached is answered with the fixed
                // result code 1. Any failure to override is ignored.
                try { ev.OverrideResult(1); } catch { }
            };
            try
            {
                // Subscribing inside the try lets the finally block remove the handler even when
                // opening fails.
                app.DialogBoxShowing += suppress;

                var mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(PathArg);
                var oo = new OpenOptions
                {
                    DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets,
                    Audit = false
                };
                // All worksets closed, so workshared links on them are not loaded.
                oo.SetOpenWorksetsConfiguration(new WorksetConfiguration(
                    WorksetConfigurationOption.CloseAllWorksets));
                // Any exception thrown here skips the inventory loop and OnCopied, and reaches the
                // catch in Execute after cleanup.
                src = app.Application.OpenDocumentFile(mp, oo);

                // Null entries are skipped and not counted. For example, links with paths "", a
                // deleted file and an existing file give noPath 1, missing 1 and one valid path.
                foreach (var l in LinkManageEngine.Inventory(src))
                {
                    if (l == null) continue;
                    if (string.IsNullOrWhiteSpace(l.Path)) { noPath++; continue; }
                    if (!File.Exists(l.Path)) { missing++; continue; }
                    validPaths.Add(l.Path);
                }
            }
            finally
            {
                // The model is closed without saving. Each cleanup step has its own try so that
                // one failure does not skip the others.
                try { if (src != null) src.Close(false); } catch { }
                try { app.DialogBoxShowing -= suppress; } catch { }
                try { GC.Collect(); GC.WaitForPendingFinalizers(); } catch { }
            }

            // This runs only after the source has been closed and the dialog handler removed.
            OnCopied?.Invoke(validPaths, missing, noPath);
        }
    }
}
