/*
 * Writes open Revit models to disk in three separate ways: saving in place, saving a copy to a new
 * path, and synchronising a workshared model with central. Each tool runs its work inside
 * RevitApiBridge.InvokeAsync and first calls TryResolve, which picks the target from the active
 * document or a title and supplies the error result when none fits. SaveDocument also asks
 * CheckOnDiskVersion whether the file on disk is in an older format, and refuses to overwrite it
 * unless told to. Every tool returns a ToolError result on refusal or failure and an anonymous
 * success object otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.Tools.Documents
{
    /// <summary>
    /// Writing tools. These change files on disk, so they are deliberately narrow:
    /// no "save everything" in one call, and central write-back is disabled by
    /// default because unlike a save it affects a whole team's model, not one file.
    /// </summary>
    internal static class SaveTools
    {
        /// <summary>
        /// Checks run in order: resolve the target, require a path, then refuse an upgrade unless
        /// allowUpgrade is set. IsModified is recorded before saving so the result can report
        /// whether there were changes.
        /// </summary>
        [PilotTool("save_document",
            "Saves a model to its existing file. Pass title to choose one, or omit it for the active document. REFUSES when the file on disk was saved in an older Revit version, because saving would replace it with an upgraded copy and the original version would be gone — pass allowUpgrade=true only if that is intended. A model with no path (detached or never saved) needs save_document_as instead. On a workshared model this saves the local file only; it does not publish to central. Use for 'save the model', 'save changes'.",
            ReadOnly = false, Category = "Documents",
            Summary = "Saves a model to its own file, guarding against silent version upgrades.")]
        public static Task<object> SaveDocument(
            [PilotParam("Title of the document to save. Omit for the active document.", Required = false)] string title = null,
            [PilotParam("Allow saving when this would upgrade an older file in place, destroying the version that was on disk. Default false.", Required = false)] bool allowUpgrade = false,
            [PilotParam("Compact the file while saving. Slower; shrinks a bloated model. Default false.", Required = false)] bool compact = false)
        {
            return RevitApiBridge.InvokeAsync(uiapp =>
            {
                // On failure TryResolve has already built the error object, so it is returned
                // unchanged as the tool result.
                if (!TryResolve(uiapp, title, out Document doc, out object notFound)) return notFound;

                string path;
                // A PathName that throws is treated like an empty one, so the document is refused
                // as having no file.
                try { path = doc.PathName; } catch { path = null; }

                if (string.IsNullOrEmpty(path))
                    return ToolError.Fail($"'{doc.Title}' has no file on disk — it is detached or has never been saved.",
                        "Use save_document_as with a full path.");

                // Check the version Revit will be about to write over the top of.
                // This is the whole reason an unattended save needs a guard: the
                // submitted file is the thing being evidenced, and a silent upgrade
                // on save replaces it with a DIFFERENT file and records no record of it.
                CheckOnDiskVersion(path, out string onDiskVersion, out bool wouldUpgrade);

                // A file from an older release gives IsSavedInCurrentVersion false, so
                // wouldUpgrade is true and the save is refused unless allowUpgrade is set. If the
                // file's info cannot be read, wouldUpgrade stays false and the save goes ahead.
                if (wouldUpgrade && !allowUpgrade)
                    return ToolError.Fail($"'{Path.GetFileName(path)}' on disk was saved in Revit {onDiskVersion}, older than this session.",
                        $"Saving would overwrite it with an upgraded model and the {onDiskVersion} version would no longer exist. Use save_document_as to write a separate file, or pass allowUpgrade=true if replacing it is genuinely what you want.");

                bool wasModified;
                // Read before the save so it describes the state the save started from; an
                // exception counts as unmodified.
                try { wasModified = doc.IsModified; } catch { wasModified = false; }

                var options = new SaveOptions { Compact = compact };

                // Save writes to the document's existing path, with only Compact taken from the
                // parameters.
                try { doc.Save(options); }
                catch (Exception ex)
                {
                    return ToolError.Fail("Save failed: " + ex.Message);
                }

                // onDiskFormat is filled only when the save upgraded the file, which at this point
                // means allowUpgrade was true. centralWriteBack is always false because this path
                // never synchronises.
                return new
                {
                    success = true,
                    title = doc.Title,
                    path,
                    wasModified,
                    savedInEarlierFormat = wouldUpgrade,
                    onDiskFormat = wouldUpgrade ? onDiskVersion : null,
                    isWorkshared = doc.IsWorkshared,
                    centralWriteBack = false,
                    message = doc.IsWorkshared
                        ? "Saved " + doc.Title + " locally. Not published to central — use sync_with_central for that."
                        : "Saved " + doc.Title + ".",
                };
            }, "save_document", TimeSpan.FromMinutes(10));
        }

        /// <summary>
        /// Validates the target path and appends .rvt when it is missing. It refuses the document's
        /// own source path, and an existing file unless overwrite is set, then creates the folder
        /// and calls SaveAs.
        /// </summary>
        [PilotTool("save_document_as",
            "Saves a model to a NEW .rvt file, leaving the original untouched. This is the right choice for a review workflow: the submitted file stays as it was and the checked copy is a separate artefact. Creates the folder if needed; refuses to overwrite an existing file unless overwrite=true, and refuses to write back over its own source file. Use for 'save a copy as', 'export a corrected version'.",
            ReadOnly = false, Category = "Documents",
            Summary = "Saves a model to a new file, leaving the original untouched.")]
        public static Task<object> SaveDocumentAs(
            [PilotParam("Full path for the new .rvt file.", Required = true)] string filePath,
            [PilotParam("Title of the document to save. Omit for the active document.", Required = false)] string title = null,
            [PilotParam("Overwrite the target if it already exists. Default false.", Required = false)] bool overwrite = false,
            [PilotParam("Compact the file while saving. Slower; shrinks a bloated model. Default false.", Required = false)] bool compact = false)
        {
            return RevitApiBridge.InvokeAsync(uiapp =>
            {
                // The document is resolved before filePath is checked, so with no documents open
                // the error concerns that rather than the missing path.
                if (!TryResolve(uiapp, title, out Document doc, out object notFound)) return notFound;

                if (string.IsNullOrWhiteSpace(filePath))
                    return ToolError.Fail("filePath is required.", "Pass a full path ending in .rvt.");

                string full;
                try { full = Path.GetFullPath(filePath.Trim('"')); }
                catch (Exception ex) { return ToolError.Fail("Not a usable path: " + ex.Message); }

                // The extension is appended rather than replaced, so 'copy.txt' becomes
                // 'copy.txt.rvt' and 'copy' becomes 'copy.rvt'. The source and existence checks
                // below use this final path.
                if (!string.Equals(Path.GetExtension(full), ".rvt", StringComparison.OrdinalIgnoreCase))
                    full += ".rvt";

                // Never allow write-back over the source. That is what "save" is for, and
                // it exists precisely so an unattended check cannot quietly mutate the
                // submitted file. Keeping "save" and "save as" as separate tools is the point.
                string sourcePath = null;
                try { sourcePath = doc.PathName; } catch { }
                // A file-system source path is normalised the same way as the target, so a relative or
                // differently cased source still matches. Case-insensitive equality assumes a
                // case-insensitive file system.
                string sourceFull = sourcePath;
                // If normalising throws, the raw PathName is compared as it is. A document with no
                // path has nothing to match, so it skips this refusal.
                try { if (!string.IsNullOrEmpty(sourcePath)) sourceFull = Path.GetFullPath(sourcePath); } catch { }
                if (!string.IsNullOrEmpty(sourceFull) &&
                    string.Equals(sourceFull, full, StringComparison.OrdinalIgnoreCase))
                    return ToolError.Fail("That is the file the model was opened from.",
                        "Saving over the source is what save_document does, and it checks for a version upgrade first. Either use save_document, or choose a different path here.");

                // This refusal runs before the folder is created, so a refused call leaves the
                // disk unchanged.
                if (File.Exists(full) && !overwrite)
                    return ToolError.Fail("A file already exists at " + full + ".",
                        "Pass overwrite=true to replace it, or choose another path.");

                try
                {
                    string dir = Path.GetDirectoryName(full);
                    // A path with no directory part, or with an existing folder, skips creation.
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                }
                catch (Exception ex)
                {
                    return ToolError.Fail("Could not create the target folder: " + ex.Message);
                }

                try
                {
                    // overwrite is also passed to SaveAsOptions, so Revit's own overwrite setting
                    // agrees with the File.Exists check above.
                    doc.SaveAs(full, new SaveAsOptions
                    {
                        OverwriteExistingFile = overwrite,
                        Compact = compact
                    });
                }
                catch (Exception ex)
                {
                    return ToolError.Fail("Save as failed: " + ex.Message);
                }

                // written re-checks the disk after SaveAs. sourcePath is the raw PathName before
                // normalisation, so it may be null or empty.
                return new
                {
                    success = true,
                    title = doc.Title,
                    path = full,
                    written = File.Exists(full),
                    sourcePath,
                    savedTo = full,
                    message = "Saved a copy to " + full + ". The original was not modified.",
                };
            }, "save_document_as", TimeSpan.FromMinutes(10));
        }

        /// <summary>
        /// After resolving the document, it requires a non-blank comment and a workshared document.
        /// It then makes one SynchronizeWithCentral call with default transact options, and any
        /// exception becomes the failure result.
        /// </summary>
        [PilotTool("sync_with_central",
            "Publishes local changes to the central model of a workshared project, so every other user receives them. Requires a comment, which lands in the project's sync history. This tool ships DISABLED and must be enabled per machine in Connector settings, because unlike saving it affects a whole team rather than one file. Use for 'sync with central', 'publish my changes'.",
            ReadOnly = false, Category = "Documents",
            Summary = "Synchronises a workshared model with central (ships disabled).")]
        public static Task<object> SyncWithCentral(
            [PilotParam("Comment recorded in the project's synchronisation history. Required — it is the audit trail for what was published.", Required = true)] string comment,
            [PilotParam("Title of the document to sync. Omit for the active document.", Required = false)] string title = null,
            [PilotParam("Relinquish everything owned after syncing, so others can edit. Default true.", Required = false)] bool relinquish = true,
            [PilotParam("Compact the central file while syncing. Slow on a large model. Default false.", Required = false)] bool compact = false)
        {
            return RevitApiBridge.InvokeAsync(uiapp =>
            {
                if (!TryResolve(uiapp, title, out Document doc, out object notFound)) return notFound;

                // A whitespace-only comment counts as missing; an accepted comment is passed
                // through untrimmed.
                if (string.IsNullOrWhiteSpace(comment))
                    return ToolError.Fail("A comment is required.",
                        "It is written to the project's sync history and is the only record of what this publish contained.");

                bool isWorkshared;
                // If IsWorkshared throws, the document is treated as not workshared and refused.
                try { isWorkshared = doc.IsWorkshared; } catch { isWorkshared = false; }

                if (!isWorkshared)
                    return ToolError.Fail($"'{doc.Title}' is not workshared, so there is no central model to sync with.",
                        "Use save_document for a non-workshared file.");

                try
                {
                    var txOptions = new TransactWithCentralOptions();
                    // The local file is saved both before and after the sync, and the compact flag
                    // applies to this sync.
                    var syncOptions = new SynchronizeWithCentralOptions
                    {
                        Comment = comment,
                        Compact = compact,
                        SaveLocalBefore = true,
                        SaveLocalAfter = true
                    };
                    // RelinquishOptions is built from the single relinquish flag, so true
                    // relinquishes every category and false none.
                    syncOptions.SetRelinquishOptions(new RelinquishOptions(relinquish));

                    doc.SynchronizeWithCentral(txOptions, syncOptions);
                }
                catch (Exception ex)
                {
                    return ToolError.Fail("Sync failed: " + ex.Message,
                        "Central may be locked by another user syncing, or elements you changed may be owned by someone else. Nothing was published.");
                }

                // relinquished echoes the requested flag rather than anything read back from
                // Revit.
                return new
                {
                    success = true,
                    title = doc.Title,
                    path = doc.PathName,
                    comment,
                    relinquished = relinquish,
                    message = $"Synchronised {doc.Title} with central. Comment: \"{comment}\".",
                };
            }, "sync_with_central", TimeSpan.FromMinutes(30));
        }

        // ----- Helpers -----

        /// <summary>Resolve a document by title, or the active one. Never writes.</summary>
        private static bool TryResolve(UIApplication uiapp, string title, out Document doc, out object error)
        {
            // Both outs are cleared first, so on every return exactly one of doc and error is
            // non-null.
            doc = null;
            error = null;

            // Null and linked documents are dropped, and a document whose IsLinked throws is
            // skipped rather than failing the lookup.
            var projects = new System.Collections.Generic.List<Document>();
            try
            {
                foreach (Document d in uiapp.Application.Documents)
                {
                    if (d == null) continue;
                    try { if (d.IsLinked) continue; } catch { continue; }
                    projects.Add(d);
                }
            }
            catch { }

            if (projects.Count == 0)
            {
                error = ToolError.Fail("No documents are open.");
                return false;
            }

            // A blank title means the active document, which is used without checking it against
            // the list. The list then only feeds the error hint.
            if (string.IsNullOrWhiteSpace(title))
            {
                doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    error = ToolError.Fail("No active document.",
                        "Pass title to name one. Open documents: " + string.Join(", ", System.Linq.Enumerable.Select(projects, d => d.Title)));
                    return false;
                }
                return true;
            }

            string want = title.Trim();
            // The exact case-insensitive match is tried first, so an exact title is never reported
            // as ambiguous by the substring step.
            doc = System.Linq.Enumerable.FirstOrDefault(projects, d => string.Equals(d.Title, want, StringComparison.OrdinalIgnoreCase));
            if (doc != null) return true;

            // Substring only when unambiguous — saving the wrong model under the wrong name is not recoverable.
            var partial = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(projects, d => (d.Title ?? "").IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0));
            if (partial.Count > 1)
            {
                error = ToolError.Fail($"'{want}' matches {partial.Count} open documents: " + string.Join(", ", System.Linq.Enumerable.Select(partial, d => d.Title)) + ".",
                    "Pass the exact title.");
                return false;
            }
            // Here partial holds zero or one document, so FirstOrDefault yields the single match
            // or null.
            doc = System.Linq.Enumerable.FirstOrDefault(partial);

            if (doc == null)
            {
                error = ToolError.NotFound("document", want,
                    System.Linq.Enumerable.Select(projects, d => d.Title));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts from no version and no upgrade. A missing file, null file info or any exception
        /// leaves those defaults, so such cases never trigger the upgrade refusal. For a file
        /// already in the current format, onDiskVersion is still set but wouldUpgrade is false.
        /// </summary>
        private static void CheckOnDiskVersion(string path, out string onDiskVersion, out bool wouldUpgrade)
        {
            onDiskVersion = null;
            wouldUpgrade = false;
            try
            {
                if (!File.Exists(path)) return;
                BasicFileInfo info = BasicFileInfo.Extract(path);
                if (info == null) return;
                onDiskVersion = info.Format;
                wouldUpgrade = !info.IsSavedInCurrentVersion;
            }
            catch { }
        }
    }
}
