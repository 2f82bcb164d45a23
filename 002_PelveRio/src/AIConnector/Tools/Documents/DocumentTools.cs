/*
 * Exposes three agent-callable Revit document tools: open, close and list. Each one wraps its work
 * in a lambda handed to RevitApiBridge.InvokeAsync along with the tool name, and open and close
 * also pass a timeout. Every tool returns either a ToolError result or an anonymous object with
 * success = true and the facts the caller needs. The private helpers at the bottom are shared.
 * OpenProjectDocuments builds the non-linked document list the others search, and SameDocument
 * compares two documents by path or, when a path is missing, by title. FindOpenByPath uses that
 * list to stop a model being opened twice, and ParseWorksets maps the worksets text to a Revit
 * option.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Documents
{
    internal static class DocumentTools
    {
        /// <summary>
        /// The path is checked in stages before Revit opens anything: blank, unparseable, missing
        /// and non-.rvt inputs each fail with their own message. Then an already-open copy is
        /// refused, and file info decides whether the on-disk version can be opened at all. Only
        /// after that are the open options built, the dialog listener attached, and the model
        /// opened and activated.
        /// </summary>
        [PilotTool("open_document", "Opens a Revit model (.rvt) and makes it the active document, so every other tool then works on it. Runs with no document open, which is the point — it is how an unattended agent gets a model loaded. Revit's open-time dialogs (missing links, upgrade notices, workset prompts) are dismissed automatically AND returned in 'suppressedDialogs' so they can be recorded. detach=true (default) opens a workshared model detached from central; it has no effect on a non-workshared file, which stays bound to its path. Nothing here ever saves either way. Use for 'open this model', 'load the submitted rvt'.",
                     ReadOnly = false, Category = "Documents",
                     Summary = "Opens an .rvt as the active document, suppressing and reporting dialogs.")]
        public static Task<object> OpenDocument(
            [PilotParam("Full path to the .rvt file to open.", Required = true)] string filePath,
            [PilotParam("Open a workshared model detached from central. Default true — the safe choice, because a detached model cannot be saved back to central. No effect on non-workshared files.", Required = false)] bool detach = true,
            [PilotParam("Worksets to open: 'all' (default), 'none', or 'lastviewed'. Ignored for non-workshared models.", Required = false)] string worksets = "all",
            [PilotParam("Run Revit's audit while opening. Default false — it is slow and rarely wanted for a read-only pass.", Required = false)] bool audit = false)
        {
            return RevitApiBridge.InvokeAsync(ui =>
            {
                if (string.IsNullOrWhiteSpace(filePath))
                    return ToolError.Fail("filePath is required.", "Pass a full path to an .rvt file.");

                string full;
                // Surrounding double quotes are stripped first, so a path pasted in quotes still
                // resolves. GetFullPath also turns a relative path into an absolute one, and the
                // existence, extension and already-open checks all compare against that result.
                try { full = Path.GetFullPath(filePath.Trim('"')); }
                catch (Exception ex) { return ToolError.Fail("Not a usable path: " + ex.Message); }

                if (!File.Exists(full))
                    return ToolError.Fail("File not found: " + full,
                        "Pass a full, existing path to an .rvt file.");

                // The extension test is case-insensitive, so A.RVT passes, while an existing .rfa
                // or .dwg file is refused here.
                if (!string.Equals(Path.GetExtension(full), ".rvt", StringComparison.OrdinalIgnoreCase))
                    return ToolError.Fail("Not a Revit model: " + Path.GetFileName(full),
                        "open_document takes .rvt files. Use link_file for .dwg/.dxf/.dgn.");

                // Already open — refuse rather than opening a second copy of the same model.
                Document existing = FindOpenByPath(ui, full);
                if (existing != null)
                {
                    // Which hint is returned depends on whether the duplicate is the active
                    // document. SameDocument compares paths when both have one and titles
                    // otherwise.
                    bool isActive = SameDocument(ui.ActiveUIDocument?.Document, existing);
                    return ToolError.Fail(
                        $"'{existing.Title}' is already open in this Revit session.",
                        isActive
                            ? "It is already the active document — call the tool you actually need."
                            : "It is open but NOT active, so other tools would run against a different model. Close it first, then open it again.");
                }

                // Find out what version the file was saved in BEFORE opening it. Some
                // 'suppressed dialogs' an unattended open raises are not modal at all —
                // Revit just upgrades the file in place and carries on. The dialog
                // listener below catches the modal ones; this catches the silent ones.
                string onDiskFormat = null;
                // Null means the version could not be read. Only a definite false later marks the
                // model as upgraded, so a file whose info is unreadable is reported as not
                // upgraded.
                bool? savedInCurrentVersion = null;
                // This stays false when file info is unavailable, so detachApplied in the result
                // reports false for such a file even if detach was requested.
                bool fileIsWorkshared = false;
                try
                {
                    // File info is read from the path before any open, so a forward-version file
                    // is rejected here instead of failing inside the open call.
                    BasicFileInfo info = BasicFileInfo.Extract(full);
                    if (info != null)
                    {
                        onDiskFormat = info.Format;
                        fileIsWorkshared = info.IsWorkshared;
                        savedInCurrentVersion = info.IsSavedInCurrentVersion;

                        // Refuse forward versions cleanly rather than letting Revit throw.
                        if (info.IsSavedInLaterVersion)
                            return ToolError.Fail($"'{Path.GetFileName(full)}' was saved in a later Revit version ({info.Format}) than this one.",
                                "Revit cannot open forward. Open it in the version it was saved in, or ask for a downgraded file.");
                    }
                }
                catch { /* not every file yields file info; not fatal */ }

                // Audit comes straight from the parameter; the detach and workset settings are
                // layered onto the same options object afterwards.
                var open = new OpenOptions { Audit = audit };

                // DetachAndPreserveWorksets is set whenever detach is true, whether or not the
                // file is workshared. The result's detachApplied field is what tells the caller
                // whether it mattered.
                if (detach)
                    open.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;

                try
                {
                    // ParseWorksets turns the text into one of three options, defaulting to all
                    // worksets. An exception here is swallowed so the open still proceeds.
                    open.SetOpenWorksetsConfiguration(new WorksetConfiguration(ParseWorksets(worksets)));
                }
                catch { /* workset configuration only applies to workshared models */ }

                // Automation runs through here with nobody to press OK on a dialog.
                // Anything Revit raises is dismissed in the most forward option AND
                // recorded, because which option is "forward" is not knowable in
                // advance and the caller must be able to see what happened.
                var seen = new List<string>();
                // The handler closes over seen, so dialog ids gather across the whole open call.
                // It is held in a local so the same delegate instance can be removed in the
                // finally block.
                EventHandler<DialogBoxShowingEventArgs> handler = (s, e) =>
                {
                    try
                    {
                        // A dialog without an id is recorded as (no id). A task dialog with a
                        // message gets the message appended, so two task dialogs that share an id
                        // but differ in text are both kept.
                        string id = e.DialogId ?? "(no id)";
                        if (e is TaskDialogShowingEventArgs td && !string.IsNullOrEmpty(td.Message))
                            id += " — " + td.Message;
                        // Duplicates are dropped, so a dialog raised three times appears once in
                        // suppressedDialogs, in order of first appearance.
                        if (!seen.Contains(id)) seen.Add(id);

                        // 1 = OK / confirm, the first commit button in these dialogs.
                        e.OverrideResult(1);
                    }
                    catch { }
                };

                // The handler is attached only for the duration of the open. The finally below
                // detaches it on success and failure alike, so later dialogs in the session are
                // not auto-answered.
                ui.DialogBoxShowing += handler;
                UIDocument uidoc;
                try
                {
                    ModelPath mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(full);
                    // The user-visible path is converted to a ModelPath because this
                    // OpenAndActivateDocument overload is the one that accepts the OpenOptions
                    // built above.
                    uidoc = ui.OpenAndActivateDocument(mp, open, false);
                }
                catch (Exception ex)
                {
                    // When dialogs were collected before the exception, they become the hint, so
                    // the caller sees what Revit raised on the way to the failure.
                    return ToolError.Fail("Could not open the model: " + ex.Message,
                        seen.Count > 0
                            ? "Revit raised these dialogs while trying: " + string.Join(" | ", seen)
                            : "Check that the file is not open elsewhere and that you can open it by hand.");
                }
                finally
                {
                    // Removing the handler is wrapped in its own try so that an exception there
                    // cannot replace the result or exception from the open.
                    try { ui.DialogBoxShowing -= handler; } catch { }
                }

                // The null-conditional covers OpenAndActivateDocument returning null, which the
                // check below turns into a failure result.
                Document doc = uidoc?.Document;

                if (doc == null)
                    return ToolError.Fail("Revit returned no document for that path.");

                // Upgraded in place = the validated model is not the byte-for-byte
                // file that was submitted. Say so loudly — for an unattended check
                // this is the single most important fact on the page.
                bool upgraded = savedInCurrentVersion.HasValue && !savedInCurrentVersion.Value;

                // path is what Revit reports after opening, while requestedPath is the normalised
                // input. isWorkshared reads the opened document and fileWasWorkshared the pre-open
                // file info.
                return new
                {
                    success = true,
                    title = doc.Title,
                    path = doc.PathName,
                    requestedPath = full,
                    isWorkshared = doc.IsWorkshared,
                    fileWasWorkshared = fileIsWorkshared,

                    // What the caller asked for vs what Revit actually did.
                    requestedDetach = detach,
                    detachApplied = detach && fileIsWorkshared,
                    onDiskFormat,
                    savedInEarlierVersion = upgraded,
                    suppressedDialogs = seen,
                    message = upgraded
                        ? $"Opened {doc.Title}. NOTE: saved in {onDiskFormat} and upgraded on open — the audited model is not identical to the submitted file."
                        : $"Opened {doc.Title}.",
                };
            }, "open_document", TimeSpan.FromMinutes(10));
        }
        /// <summary>
        /// Resolution order is: the active document when title is blank, then an exact
        /// case-insensitive title, then a substring match that must be unique. After the
        /// unsaved-changes guard, an active target is swapped away from before Close(false) is
        /// called.
        /// </summary>
        [PilotTool("close_document",
            "Closes an open Revit model WITHOUT saving. Pass title to choose one, or omit it to close the active document. A model with unsaved changes is refused unless discardChanges=true — closing it would throw that work away. Use for 'close the model', 'done with this file'.",
            ReadOnly = false, Category = "Documents",
            Summary = "Closes a document without saving (unsaved changes need discardChanges).")]
        public static Task<object> CloseDocument(
            [PilotParam("Title of the document to close. Omit to close the active document.", Required = false)] string title = null,
            [PilotParam("Required to close a document with unsaved changes — those changes are discarded. Default false.", Required = false)] bool discardChanges = false)
        {
            return RevitApiBridge.InvokeAsync(ui =>
            {
                // Linked models are excluded, so a session holding only links counts as having
                // nothing open.
                var projects = OpenProjectDocuments(ui);
                if (projects.Count == 0)
                    return ToolError.Fail("No documents are open.");

                Document doc;
                if (string.IsNullOrWhiteSpace(title))
                {
                    doc = ui.ActiveUIDocument?.Document;
                    if (doc == null)
                        return ToolError.Fail("No active document to close.",
                            "Pass title to name one. Open documents: " + string.Join(", ", System.Linq.Enumerable.Select(projects, d => d.Title)));
                }
                else
                {
                    string want = title.Trim();
                    // An exact match wins before substring matching. With 'Tower' and 'Tower B'
                    // open, 'tower' closes 'Tower' rather than being reported as ambiguous.
                    doc = System.Linq.Enumerable.FirstOrDefault(projects, d => string.Equals(d.Title, want, StringComparison.OrdinalIgnoreCase));
                    if (doc == null)
                    {
                        // Substring only when it is unambiguous — closing the wrong one is irreversible-ish.
                        var partial = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(projects, d => (d.Title ?? "").IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0));
                        // Exactly one substring match is accepted as the target. Zero matches fall
                        // through to NotFound, which is given every open title.
                        if (partial.Count > 1)
                            return ToolError.Fail($"'{want}' matches {partial.Count} open documents: " + string.Join(", ", System.Linq.Enumerable.Select(partial, d => d.Title)) + ".",
                                "Pass the exact title so the right one is closed.");
                        doc = System.Linq.Enumerable.FirstOrDefault(partial);
                    }

                    if (doc == null)
                        return ToolError.NotFound("document", want,
                            System.Linq.Enumerable.Select(projects, d => d.Title));
                }

                bool modified;
                // If IsModified throws, the document is treated as unmodified, so no
                // discardChanges is needed and hadUnsavedChanges reports false.
                try { modified = doc.IsModified; } catch { modified = false; }
                if (modified && !discardChanges)
                    return ToolError.Fail($"'{doc.Title}' has unsaved changes.",
                        "Closing would discard them. Pass discardChanges=true if that is what you want — this tool never saves.");

                // Title and path are captured before Close because the result is built from these
                // copies after the document is closed.
                string closedTitle = doc.Title;
                string closedPath = doc.PathName;

                // The active document cannot be closed from the API, so another open model
                // that has a path is activated first. With none available the close below fails.
                if (SameDocument(ui.ActiveUIDocument?.Document, doc))
                {
                    // The replacement must have a path because it is activated by reopening its
                    // PathName, so a never-saved document cannot be chosen.
                    Document next = System.Linq.Enumerable.FirstOrDefault(projects,
                        d => !SameDocument(d, doc) && !string.IsNullOrEmpty(d.PathName));
                    if (next != null)
                    {
                        // Calling OpenAndActivateDocument with an already-open model's path is how
                        // it is made active here. An exception is ignored and the close is still
                        // attempted, leaving the catch below to report any failure.
                        try { ui.OpenAndActivateDocument(next.PathName); } catch { }
                    }
                }

                // save = false. This tool never writes a file; that belongs to save_document,
                // which is a separate, deliberate step with its own refusals.
                try { doc.Close(false); }
                catch (Exception ex)
                {
                    // The hint uses the count taken before the close: with one or no project open,
                    // there was no other document to switch to.
                    return ToolError.Fail($"Could not close '{closedTitle}': " + ex.Message,
                        projects.Count <= 1
                            ? "Revit will not close the last remaining document from the API. Open the next model first — that activates it — and this one can then be closed."
                            : "Activate a different document and try again.");
                }

                // Best-effort read of what is open AFTER the close.
                try { System.GC.Collect(); System.GC.WaitForPendingFinalizers(); }
                catch { }
                // The list is rebuilt from Revit after the close, not derived by removing the
                // closed title from projects, so it shows what Revit reports now.
                var remainingNow = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(OpenProjectDocuments(ui), d => d.Title));

                return new
                {
                    success = true,
                    closed = closedTitle,
                    path = closedPath,
                    hadUnsavedChanges = modified,
                    remaining = remainingNow,
                    message = "Closed " + closedTitle + " without saving."
                };
            }, "close_document", TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Builds one entry per non-linked document with its active and modified flags, each read
        /// defensively, then wraps the list with a count and the active title.
        /// </summary>
        [PilotTool("list_open_documents",
            "Lists the Revit models open in this session, which is the active one, and whether each has unsaved changes. Works with nothing open (returns an empty list). Linked models are excluded. Use to check session state before opening or closing a model.",
            ReadOnly = true, Category = "Documents",
            Summary = "Lists open documents and which one is active.")]
        public static Task<object> ListOpenDocuments()
        {
            // The work is held in a typed Func, and InvokeAsync is called without a timeout,
            // unlike the open and close tools.
            Func<UIApplication, object> work = ui =>
            {
                Document active = ui.ActiveUIDocument?.Document;
                var docs = OpenProjectDocuments(ui);

                var list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(docs, d =>
                {
                    bool modified;
                    // A document whose IsModified throws is listed as not modified rather than
                    // dropped.
                    try { modified = d.IsModified; } catch { modified = false; }
                    return new
                    {
                        title = d.Title,
                        path = d.PathName,
                        isActive = SameDocument(active, d),
                        isModified = modified,
                        isWorkshared = d.IsWorkshared,
                        isFamily = d.IsFamilyDocument,
                    };
                }));

                // active is null when no UIDocument is active, even if documents are open; count
                // always equals the number of entries in documents.
                return new
                {
                    success = true,
                    count = list.Count,
                    active = active?.Title,
                    documents = list,
                    message = list.Count == 0
                        ? "No documents are open. Use open_document to load one."
                        : $"{list.Count} document(s) open.",
                };
            };
            return RevitApiBridge.InvokeAsync(work, "list_open_documents");
        }

        // ----- Shared helpers -----

        /// <summary>Documents currently open, excluding linked models. Never throws.</summary>
        private static List<Document> OpenProjectDocuments(UIApplication ui)
        {
            var result = new List<Document>();
            try
            {
                // Each IsLinked check is guarded on its own, so a document that throws is skipped
                // while the rest are kept. An exception during enumeration returns whatever was
                // gathered so far.
                foreach (Document d in ui.Application.Documents)
                {
                    if (d == null) continue;
                    try { if (d.IsLinked) continue; } catch { continue; }
                    result.Add(d);
                }
            }
            catch { }
            return result;
        }

        private static Document FindOpenByPath(UIApplication ui, string fullPath)
        {
            string name = null;
            // The file name without extension is the fallback key for documents that have no path,
            // matched against their Title; for a path ending in Tower.rvt the key is 'Tower'.
            try { name = Path.GetFileNameWithoutExtension(fullPath); } catch { }

            foreach (Document d in OpenProjectDocuments(ui))
            {
                string p;
                try { p = d.PathName; } catch { continue; }
                if (!string.IsNullOrEmpty(p))
                {
                    string normalised;
                    // Stored paths are normalised the same way as the input, so relative forms
                    // resolve before the case-insensitive comparison.
                    try { normalised = Path.GetFullPath(p); } catch { continue; }
                    if (string.Equals(normalised, fullPath, StringComparison.OrdinalIgnoreCase))
                        return d;
                }
                else if (!string.IsNullOrEmpty(name) &&
                         string.Equals(d.Title, name, StringComparison.OrdinalIgnoreCase))
                    return d;
            }
            return null;
        }

        /// <summary>
        /// Paths decide when both documents have one; if either lacks a path, the titles are
        /// compared instead, case-insensitively. Any exception from reading the properties yields
        /// false.
        /// </summary>
        private static bool SameDocument(Document a, Document b)
        {
            if (a == null || b == null) return false;
            try
            {
                string pa = a.PathName, pb = b.PathName;
                if (!string.IsNullOrEmpty(pa) && !string.IsNullOrEmpty(pb))
                    return string.Equals(pa, pb, StringComparison.OrdinalIgnoreCase);
                return string.Equals(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static WorksetConfigurationOption ParseWorksets(string worksets)
        {
            // Null means all. Input is trimmed and lower-cased, so ' LastViewed ' maps to
            // OpenLastViewed, and any unrecognised value, such as a typo, opens all worksets.
            switch ((worksets ?? "all").Trim().ToLowerInvariant())
            {
                case "none":
                case "closeall":     return WorksetConfigurationOption.CloseAllWorksets;
                case "lastviewed":
                case "last":         return WorksetConfigurationOption.OpenLastViewed;
                default:             return WorksetConfigurationOption.OpenAllWorksets;
            }
        }
    }
}
