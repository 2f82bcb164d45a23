/*
 * Copies or re-saves the active Revit document to a target path inside a bundle, and reports the
 * outcome through a SaveResult instead of throwing. Save checks its inputs, replaces null options
 * or model type with defaults, creates the target folder and then branches on ModelKind.
 * Standalone models are copied file-to-file. Workshared and server models are reopened from their
 * central path detached, saved with SaveAs and then closed. Cloud models only get a warning.
 * BuildHostBundlePath works out the same target path on its own, so callers can show it before
 * anything is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace PelveRio.Deliver.Export.Transmit
{
    /// <summary>
    /// Re-save the active document into the bundle so the recipient gets a standalone copy.
    /// Worksharing settings follow the transmit options.
    /// </summary>
    public static class HostSaver
    {
        /// <summary>
        /// Saved becomes true only after a copy or SaveAs succeeds. Messages pile up in Warnings
        /// and Errors, so a result can have Saved false with no error at all, as in the cloud
        /// branch, which only adds a warning.
        /// </summary>
        public class SaveResult
        {
            public bool Saved { get; set; }
            public string HostBundlePath { get; set; } = "";
            public List<string> Warnings { get; } = new List<string>();
            public List<string> Errors { get; } = new List<string>();
        }

        /// <summary>
        /// Build the path the host file would land at, even before saving.
        /// </summary>
        public static string BuildHostBundlePath(string bundleRoot, string hostFileName)
        {
            // An empty root gives an empty path, which Save then rejects as an empty target. For
            // example, ("C:\Out", "Tower") gives "C:\Out\Tower.rvt", while "Tower.RVT" is kept as
            // is because the extension check ignores case.
            if (string.IsNullOrWhiteSpace(bundleRoot)) return string.Empty;
            if (string.IsNullOrWhiteSpace(hostFileName)) hostFileName = "Host.rvt";
            if (!hostFileName.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                hostFileName += ".rvt";
            return Path.Combine(bundleRoot, hostFileName);
        }

        public static SaveResult Save(
            Document doc, Application app, ModelTypeInfo modelType, TransmitOptions options, string targetPath)
        {
            // The target path is echoed back even when the save fails early, so the caller can
            // still report where the host was meant to go.
            var res = new SaveResult { HostBundlePath = targetPath };
            if (doc == null) { res.Errors.Add("HostSaver: document is null."); return res; }
            if (app == null) { res.Errors.Add("HostSaver: application is null."); return res; }
            if (string.IsNullOrWhiteSpace(targetPath)) { res.Errors.Add("HostSaver: target path is empty."); return res; }
            options = options ?? new TransmitOptions();
            // The default enum value is the first member, Standalone, so a null model type leads
            // to a plain file copy.
            modelType = modelType ?? new ModelTypeInfo();

            try
            {
                string parent = Path.GetDirectoryName(targetPath) ?? string.Empty;
                // Does nothing when the folder already exists. A bare file name gives an empty
                // parent, and the resulting exception is caught below and recorded as an error.
                Directory.CreateDirectory(parent);

                switch (modelType.Kind)
                {
                    case ModelKind.Standalone:
                        SaveStandalone(doc, targetPath, res);
                        break;

                    case ModelKind.Workshared:
                    case ModelKind.RevitServer:
                        SaveWorksharedDetached(doc, app, modelType, options, targetPath, res);
                        break;

                    case ModelKind.Cloud:
                        res.Warnings.Add("Cloud host — download-to-local is Phase 6; the host file was NOT saved into the bundle.");
                        break;

                    default:
                        res.Errors.Add($"HostSaver: unknown model kind '{modelType.Kind}'.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Every exception from the branches ends up here as one Errors entry, so callers
                // only ever inspect the result.
                res.Errors.Add($"HostSaver threw: {ex.GetType().Name} — {ex.Message}");
            }
            return res;
        }

        private static void SaveStandalone(Document doc, string targetPath, SaveResult res)
        {
            // The original file isn't touched; the host is a plain file copy.
            string src = "";
            // An unsaved document has no path, and any exception from reading it also leaves the
            // path empty; either way the check below records an error.
            try { src = doc.PathName ?? ""; } catch { /* */ }
            if (string.IsNullOrWhiteSpace(src) || !File.Exists(src))
            {
                res.Errors.Add($"Standalone host: source path empty or missing on disk: {src}");
                return;
            }
            try
            {
                // File.Copy carries the source's read-only attribute onto the destination,
                // so clear it before and after copying to leave a writable host file.
                ClearReadOnly(targetPath);
                // With overwrite set, a host left over from an earlier run at the same target is
                // replaced.
                File.Copy(src, targetPath, overwrite: true);
                ClearReadOnly(targetPath);
                res.Saved = true;
            }
            catch (Exception ex)
            {
                res.Errors.Add($"Standalone host copy failed: {ex.Message}");
            }
        }

        /// <summary>Clear a file's read-only attribute (best effort, never throws).</summary>
        internal static void ClearReadOnly(string filePath)
        {
            try
            {
                // The first call can run before the target exists, so a missing file is a quiet
                // no-op rather than an error.
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;
                FileAttributes a = File.GetAttributes(filePath);
                // Only the ReadOnly bit is cleared and other bits are kept; for example,
                // ReadOnly|Archive becomes Archive.
                if ((a & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(filePath, a & ~FileAttributes.ReadOnly);
            }
            catch { /* attributes not critical */ }
        }

        /// <summary>
        /// Works from the model at the central path rather than from the in-memory active document,
        /// and opens it with the detach choice taken from the options.
        /// </summary>
        private static void SaveWorksharedDetached(
            Document doc, Application app, ModelTypeInfo modelType, TransmitOptions options, string targetPath, SaveResult res)
        {
            ModelPath centralPath = null;
            try { centralPath = doc.GetWorksharingCentralModelPath(); }
            catch (Exception ex)
            {
                res.Errors.Add($"Workshared host: failed to read central path: {ex.Message}");
                return;
            }
            // A document with no central path is handled by the plain-copy branch, so the result
            // can hold both this warning and the outcome of the copy.
            if (centralPath == null)
            {
                res.Warnings.Add("Workshared host but no central path — treating as standalone copy.");
                SaveStandalone(doc, targetPath, res);
                return;
            }

            // The detach mode chosen here also decides, further down, whether SaveAs must mark the
            // file as central.
            DetachFromCentralOption detachOpt = DetachOptionFromString(options.WorksharingMode);
            var openOpts = new OpenOptions { DetachFromCentralOption = detachOpt };
            if (options.AuditOnOpen)
            {
                try { openOpts.Audit = true; } catch { /* audit flag may be a no-op; not critical */ }
            }

            Document detached = null;
            try
            {
                // This opens a second document in the session, which the finally block below
                // closes.
                detached = app.OpenDocumentFile(centralPath, openOpts);
            }
            catch (Exception ex)
            {
                res.Errors.Add($"Workshared host: re-open with detach failed: {ex.Message}");
                return;
            }
            if (detached == null)
            {
                res.Errors.Add("Workshared host: detached open returned null.");
                return;
            }

            try
            {
                SaveAsOptions saveAsOpts = new SaveAsOptions { OverwriteExistingFile = true };
                if (options.CompactCentral)
                {
                    try { saveAsOpts.Compact = true; } catch { /* not always settable */ }
                }
                // A detached copy that keeps its worksets is still workshared, and Revit requires
                // a SaveAs of such a document to be marked as central.
                if (detachOpt == DetachFromCentralOption.DetachAndPreserveWorksets)
                {
                    saveAsOpts.SetWorksharingOptions(new WorksharingSaveAsOptions { SaveAsCentral = true });
                }
                try
                {
                    // A failed SaveAs returns without setting Saved, but the finally block still
                    // runs and closes the detached copy.
                    detached.SaveAs(targetPath, saveAsOpts);
                }
                catch (Exception ex)
                {
                    res.Errors.Add($"Workshared host: SaveAs failed: {ex.Message}");
                    return;
                }
                res.Saved = true;
            }
            finally
            {
                // Passing false closes without saving, and this runs on every path once the open
                // has succeeded, so the detached document is not left open.
                try { detached.Close(false); } catch { /* closing the detached copy is best effort */ }
            }
        }

        /// <summary>
        /// Matching ignores case: "DetachAndDiscard" maps to discarding worksets and "Standalone"
        /// to not detaching. Any other text, including null or empty, maps to detaching with
        /// worksets kept, so "detachanddiscard" discards while "Discard" keeps them.
        /// </summary>
        private static DetachFromCentralOption DetachOptionFromString(string mode)
        {
            if (string.Equals(mode, "DetachAndDiscard", StringComparison.OrdinalIgnoreCase))
                return DetachFromCentralOption.DetachAndDiscardWorksets;
            if (string.Equals(mode, "Standalone", StringComparison.OrdinalIgnoreCase))
                return DetachFromCentralOption.DoNotDetach;
            return DetachFromCentralOption.DetachAndPreserveWorksets;
        }
    }
}
