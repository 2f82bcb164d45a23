using System.IO;
using System.Collections.Generic;
using PelveRio.Deliver.Core.Naming;
using D = Autodesk.Revit.DB;

namespace PelveRio.Deliver.Export.Transmit
{
    /// <summary>Orchestrator for the engine-level RVT-package: bundle linked content
    /// alongside the host, optionally flip link paths to relative, and emit a
    /// transmittal report. Operates on the raw Revit Document.</summary>
    public class TransmitService
    {
        /// <summary>All bundle parameters in one object so callers can pass them
        /// along without threading several positional args.</summary>
        public class Request
        {
            public string OutputFolder { get; set; } = "";
            public bool UseSubfolder { get; set; } = true;
            public NamingRule HostNamingRule { get; set; } = new NamingRule();
            public TransmitOptions Options { get; set; } = new TransmitOptions();
        }
        /// <summary>Run the RVT-package engine for one source document. Side effects:
        /// (1) optionally creates a subfolder under the supplied output path, (2) saves the host
        /// copy plus link copies into the bundle, (3) optionally cleans the host copy and
        /// rewrites link paths, (4) writes a transmittal report. Failures
        /// are reported via the result.</summary>
        public static void Run(D.Document doc, Request req, DeliverRunResult res,
            System.IProgress<TransmitProgress> progress = null,
            System.Threading.CancellationToken cancel = default)
        {
            // A null result object means failures here go unrecorded; the run still stops before
            // touching disk.
            if (doc == null) { res?.Errors.Add("RVT Package: document is null."); return; }
            if (req == null) { res?.Errors.Add("RVT Package: request is null."); return; }
            // Whitespace-only paths are rejected here so nothing is created relative to the
            // current working directory.
            if (string.IsNullOrWhiteSpace(req.OutputFolder)) { res.Errors.Add("RVT Package: output folder is empty."); return; }

            // STEP A — compute bundle root path. Optional subfolder keeps the
            // delivery folder tidy when multiple bundles share a parent directory.
            string bundleRoot;
            try
            {
                // With UseSubfolder, the bundle always lands in a fixed "RVT_Package" child, so
                // repeated runs into the same output folder reuse and overwrite that folder.
                bundleRoot = req.UseSubfolder
                    ? System.IO.Path.Combine(req.OutputFolder, "RVT_Package")
                    : req.OutputFolder;

                // CreateDirectory does nothing when the folder already exists and creates any
                // missing parents, so it fails only on bad paths or permissions.
                System.IO.Directory.CreateDirectory(bundleRoot);
                res.Infos.Add("RVT Package: bundle root = " + bundleRoot);
            }
            catch (System.Exception ex)
            {
                res.Errors.Add("RVT Package: bundle root creation failed — " + ex.Message);
                return;
            }

            // STEP B — resolve the live Revit.Application that owns this document.
            // We borrow it from the source doc instead of expecting callers to
            // thread it through every signature.
            Autodesk.Revit.ApplicationServices.Application app = null;
            // The app stays null if the document cannot supply it. Every later consumer receives
            // that null, and the cleanup step is skipped without it.
            try { app = doc.Application; } catch { }

            // STEP B.5 — PROBE MODEL TYPE
            // Classify the source model before anything is saved; the
            // classification drives the save path and the pre-flight checks.
            if (progress != null)
                progress.Report(new TransmitProgress { Phase = "Probe", Status = "Inspecting source model…" });
            // Each cancellation point returns immediately. Work already done stays on disk, such
            // as the bundle folder or a saved host copy, and no transmittal is written.
            if (cancel.IsCancellationRequested) { res.Warnings.Add("RVT Package: cancelled by user."); return; }

            // The probe runs before any save, because the save path and the pre-flight checks both
            // depend on its Kind, IsDetached and file-name fields.
            ModelTypeInfo modelType = ModelTypeProbe.Probe(doc, app);
            res.Infos.Add(
                  $"RVT Package: model kind = {modelType.Kind}, "
                + $"host = '{modelType.HostFileName}', "
                + $"worksets = {modelType.UserWorksetCount}, "
                + $"unsaved = {modelType.HasUnsavedChanges}");
            foreach (string note in modelType.Notes)
                res.Warnings.Add("RVT Package: " + note);

            // Pre-flight checks against the probe and the destination disk. Any pre-flight
            // error stops the run before anything is saved.
            int errorsBeforePreflight = res.Errors.Count;
            PreflightCheck(bundleRoot, modelType, req.Options, res);
            if (res.Errors.Count > errorsBeforePreflight) return;

            // STEP C — BUILD INVENTORY
            // Read the links and assets BEFORE the host save.
            if (progress != null)
                progress.Report(new TransmitProgress { Phase = "Inventory", Status = "Walking links + assets…" });
            if (cancel.IsCancellationRequested) { res.Warnings.Add("RVT Package: cancelled by user."); return; }

            // A null Options falls back to defaults here. PreflightCheck receives the raw
            // req.Options and substitutes its own defaults in the same way.
            var options = req.Options ?? new TransmitOptions();
            // The links are walked on the source document before the host is saved, so the
            // inventory reflects the links as they stood before the save.
            InventoryResult inventory = LinkInventory.Walk(doc, options);
            // This is the sum of the inventory's candidate sizes, used only as the progress total.
            // It can differ from the bytes actually copied, which are reported from
            // copyResult.TotalBytes.
            long totalCandidateBytes = inventory.TotalSizeBytes;
            foreach (string w in inventory.Warnings) res.Warnings.Add("RVT Package: " + w);
            res.Infos.Add(
                  $"RVT Package: inventory — RVT {inventory.CountByKind(LinkContentKind.LinkedRvt)}, "
                + $"CAD {inventory.CountByKind(LinkContentKind.LinkedCad)}, "
                + $"Image {inventory.CountByKind(LinkContentKind.LinkedImage)}, "
                + $"PDF {inventory.CountByKind(LinkContentKind.LinkedPdf)}, "
                + $"PointCloud {inventory.CountByKind(LinkContentKind.PointCloud)}, "
                + $"Keynote {inventory.CountByKind(LinkContentKind.KeynoteFile)}, "
                + $"SharedParam {inventory.CountByKind(LinkContentKind.SharedParameterFile)}");

            // STEP D — SAVE HOST COPY INTO BUNDLE
            // Save the source document into the bundle under the composed host file name.
            string hostFileName = BuildHostFileName(doc, modelType, req.HostNamingRule);
            string hostSavePath = HostSaver.BuildHostBundlePath(bundleRoot, hostFileName);

            if (progress != null)
                progress.Report(new TransmitProgress { Phase = "Host", Status = "Saving host model to bundle…", BytesTotal = totalCandidateBytes });
            if (cancel.IsCancellationRequested) { res.Warnings.Add("RVT Package: cancelled by user."); return; }

            // Cloud sources go through the downloader; all other kinds use HostSaver.
            HostSaver.SaveResult saveResult;
            // Cloud-hosted models cannot be saved locally through HostSaver, so they are
            // downloaded to the same bundle path instead.
            if (modelType.Kind == ModelKind.Cloud)
            {
                var cloudResult = CloudDownloader.Download(
                    doc, app, modelType, options, hostSavePath);

                // Fan the downloader result into the same shape the orchestrator
                // expects so the rest of the pipeline sees a uniform outcome.
                saveResult = new HostSaver.SaveResult
                {
                    HostBundlePath = cloudResult.HostBundlePath,
                    Saved          = cloudResult.Saved,
                };
                // The warnings and errors are copied into the uniform result, so the loops below
                // report them once for either branch.
                saveResult.Warnings.AddRange(cloudResult.Warnings);
                saveResult.Errors.AddRange(cloudResult.Errors);
            }
            else
            {
                saveResult = HostSaver.Save(doc, app, modelType, options, hostSavePath);
            }
            foreach (string w in saveResult.Warnings) res.Warnings.Add("RVT Package: " + w);
            foreach (string e in saveResult.Errors) res.Errors.Add("RVT Package: " + e);

            // When the save fails, the host is neither listed nor announced. Link copying still
            // runs with the returned HostBundlePath, while cleanup and path rewrite are skipped.
            if (saveResult.Saved)
            {
                res.Files.Add(saveResult.HostBundlePath);
                res.Infos.Add("RVT Package: host saved to " + saveResult.HostBundlePath);
            }

            // STEP E — COPY LINK + ASSET FILES
            // Run AFTER the host save so the bundle contains the host and its links.
            if (progress != null)
                progress.Report(new TransmitProgress { Phase = "Copying links", Status = "Copying linked content…", BytesDone = 0, BytesTotal = totalCandidateBytes });
            if (cancel.IsCancellationRequested) { res.Warnings.Add("RVT Package: cancelled by user."); return; }

            // Copying runs after the host save, so the bundle contains the host before its links.
            PackageCopier.CopyResult copyResult = PackageCopier.CopyLinksAndAssets(
                bundleRoot,
                saveResult.HostBundlePath,
                inventory,
                options,
                app,
                doc,
                progress,
                cancel);
            foreach (string w in copyResult.Warnings) res.Warnings.Add("RVT Package: " + w);
            foreach (string e in copyResult.Errors) res.Errors.Add("RVT Package: " + e);
            foreach (string f in copyResult.CopiedFiles) res.Files.Add(f);
            // Skipped items are only counted here; their reasons are already among the copier
            // warnings forwarded above.
            if (copyResult.SkippedItems.Count > 0)
            {
                res.Infos.Add($"RVT Package: {copyResult.SkippedItems.Count} item(s) skipped "
                    + $"(see warnings for details).");
            }
            res.Infos.Add(
                  $"RVT Package: copied {copyResult.CopiedFiles.Count} link/asset(s), "
                + $"total {FormatBytes(copyResult.TotalBytes)}.");

            // STEP F — HOST CLEANUP (optional, post-Save host mutations)
            // Strip unused Design Options, View Filters, View Templates, and
            // purge unused content on the HOST COPY (not the source document).
            if (saveResult.Saved && app != null)
            {
                bool wantAnyCleanup =
                    options.StripNonPrimaryDesignOptions ||
                    options.RemoveViewFiltersTemplates ||
                    options.PurgeUnused;

                if (wantAnyCleanup)
                {
                    if (progress != null)
                        progress.Report(new TransmitProgress { Phase = "Cleanup", Status = "Stripping unused content from host…" });
                    // This cancellation message differs from the others, showing that the host was
                    // saved and links were copied before the stop.
                    if (cancel.IsCancellationRequested)
                        { res.Warnings.Add("RVT Package: cancelled before cleanup."); return; }

                    HostCleaner.CleanResult clean = HostCleaner.Apply(
                        app, saveResult.HostBundlePath, options);
                    foreach (string w in clean.Warnings) res.Warnings.Add("RVT Package: " + w);
                    foreach (string e in clean.Errors)   res.Errors.Add("RVT Package: " + e);
                    if (clean.Ran)
                        res.Infos.Add($"RVT Package: cleanup ran — "
                                    + $"{clean.DesignOptionsRemoved} design option(s), "
                                    + $"{clean.ViewFiltersRemoved} filter(s), "
                                    + $"{clean.ViewTemplatesRemoved} template(s), "
                                    + $"{clean.PurgedElements} purged element(s).");
                }
            }

            // STEP G — LINK PATH REWRITE (optional, post-copy host mutations)
            // Flip the host copy's internal link entries to relative.
            if (saveResult.Saved && options.SetLinkPathsRelative)
            {
                if (progress != null)
                    progress.Report(new TransmitProgress { Phase = "Path rewrite", Status = "Flipping link paths to relative…" });
                if (cancel.IsCancellationRequested)
                    { res.Warnings.Add("RVT Package: cancelled before path rewrite."); return; }

                // RewriteLinkPaths appends to the same warning list that was forwarded after
                // copying. Forwarding only entries from this index onward prevents duplicate
                // warnings.
                var beforeWarnCount = copyResult.Warnings.Count;
                PackageCopier.RewriteLinkPaths(saveResult.HostBundlePath, copyResult, options);
                for (int i = beforeWarnCount; i < copyResult.Warnings.Count; i++)
                    res.Warnings.Add("RVT Package: " + copyResult.Warnings[i]);
            }

            // Copier infos are forwarded only after the path rewrite, so any infos added by the
            // rewrite are included. A cancellation earlier in the run drops them all.
            foreach (string info in copyResult.Infos)
                res.Infos.Add("RVT Package: " + info);

            // STEP H — WRITE TRANSMITTAL
            try
            {
                if (progress != null)
                    progress.Report(new TransmitProgress { Phase = "Report", Status = "Writing transmittal…" });
                // A transmittal failure is recorded as a warning rather than an error, because the
                // bundle files are already in place.
                TransmittalReport.Write(bundleRoot, modelType, inventory, copyResult,
                    options, saveResult.HostBundlePath, res);
            }
            catch (System.Exception ex)
            {
                res.Warnings.Add("RVT Package: transmittal write failed — " + ex.Message);
            }

            if (progress != null)
                progress.Report(new TransmitProgress { Phase = "Done", Status = "Bundle complete." });
        }
        /// <summary>Build the host file name the bundle will use. Honours the
        /// caller-supplied naming rule (Prefix+Suffix from Core.Naming) around the
        /// probed host file name, falling back to "Host" when no name is available.
        /// Always returns a single bare file name ending in '.rvt'.</summary>
        private static string BuildHostFileName(D.Document doc, ModelTypeInfo modelType, NamingRule rule)
        {
            // A missing host name falls back to "Host". Example: "Tower.rvt" with prefix "A_" and
            // suffix "_v1" gives "A_Tower_v1.rvt".
            string sourceName = Path.GetFileNameWithoutExtension(
                !string.IsNullOrWhiteSpace(modelType?.HostFileName)
                    ? modelType.HostFileName
                    : "Host.rvt");

            string prefix = rule?.Prefix ?? "";
            string suffix = rule?.Suffix ?? "";

            // Expand naming tokens against the live doc state.
            try
            {
                var eng = new NamingEngine();
                var warns = new List<string>();
                // Tokens are expanded only in a non-blank prefix or suffix. Expansion warnings are
                // collected in a local list and then discarded.
                if (!string.IsNullOrWhiteSpace(prefix)) prefix = eng.ExpandTokens(prefix, doc, null, warns);
                if (!string.IsNullOrWhiteSpace(suffix)) suffix = eng.ExpandTokens(suffix, doc, null, warns);
            }
            catch { /* host save still works with raw rule */ }

            string composite = (prefix + sourceName + suffix).Trim();
            // The name falls back to "Host" if trimming leaves nothing. In practice this is
            // reachable only when the source name itself is whitespace.
            if (string.IsNullOrWhiteSpace(composite)) composite = "Host";
            // The safe name is made before ".rvt" is appended, so the extension is never altered
            // by sanitising.
            string safe = NamingEngine.MakeSafeFileName(composite);
            return safe + ".rvt";
        }

        /// <summary>Quick non-destructive pre-flight: verifies disk free space on the
        /// bundle drive, flags obviously dangerous option combinations (Standalone
        /// for a workshared model, cloud + Error mode, etc.). Issues are surfaced
        /// as warnings or errors on the run result.</summary>
        private static void PreflightCheck(
            string bundleRoot, ModelTypeInfo modelType, TransmitOptions options,
            DeliverRunResult res)
        {
            options = options ?? new TransmitOptions();

            try
            {
                long availableFreeBytes = GetFreeBytesOnDrive(bundleRoot);
                // A negative value means the free space could not be read. In that case the space
                // check is skipped silently.
                if (availableFreeBytes >= 0)
                {
                    res.Infos.Add($"RVT Package: free space on output drive = {FormatBytes(availableFreeBytes)}");
                    // The threshold is 1 GB, which is 1,073,741,824 bytes. It is a fixed floor,
                    // not compared with the inventory size.
                    if (availableFreeBytes < 1L * 1024 * 1024 * 1024) // 1 GB threshold
                        res.Warnings.Add("RVT Package: less than 1 GB free at output folder — bundle may fail mid-write.");
                }

                if (modelType.Kind == ModelKind.Workshared
                    && string.Equals(options.WorksharingMode, "Standalone",
                        System.StringComparison.OrdinalIgnoreCase))
                {
                    res.Warnings.Add("RVT Package: model is workshared but the 'Standalone' mode is "
                        + "selected. Switch to 'Detach & preserve' for a clean recipient experience.");
                }

                if (modelType.Kind == ModelKind.Cloud
                    && string.Equals(options.CloudConvertMode, "Error",
                        System.StringComparison.OrdinalIgnoreCase))
                {
                    // This is recorded as an error, and Run stops before saving when the
                    // pre-flight checks add an error.
                    res.Errors.Add("RVT Package: cloud model + CloudConvertMode=Error — refusing to "
                        + "bundle. Change the cloud handling option or untick RVT Package.");
                }

                if (modelType.IsDetached)
                {
                    res.Warnings.Add("RVT Package: the open document is detached from central; "
                        + "bundle reflects this detached state.");
                }

                // Surface an out-of-range MaxNestedLinkDepth in the run summary.
                if (options.MaxNestedLinkDepth < 0 || options.MaxNestedLinkDepth > 10)
                    res.Warnings.Add($"RVT Package: MaxNestedLinkDepth = {options.MaxNestedLinkDepth} is "
                        + "unusual; clamped to [0, 10].");
            }
            catch (System.Exception ex)
            {
                // Any throw from the checks is reduced to a warning, so the pre-flight step can
                // never abort the run.
                res.Warnings.Add("RVT Package: pre-flight check threw — " + ex.Message);
            }
        }

        private static long GetFreeBytesOnDrive(string anyPath)
        {
            try
            {
                // -1 is the sentinel for "unknown", covering a blank path, a path with no root, a
                // drive that is not ready, or any exception.
                if (string.IsNullOrWhiteSpace(anyPath)) return -1;
                // GetFullPath resolves relative paths against the working directory before the
                // root is taken.
                string root = Path.GetPathRoot(Path.GetFullPath(anyPath));
                if (string.IsNullOrWhiteSpace(root)) return -1;
                var di = new DriveInfo(root);
                if (di == null || !di.IsReady) return -1;
                return di.AvailableFreeSpace;
            }
            catch { return -1; }
        }

        /// <summary>Format a byte count as B/KB/MB/GB for the run summary.</summary>
        private static string FormatBytes(long bytes)
        {
            // Below 1024 the exact byte count is shown. Above that, the value is scaled by 1024
            // per unit, so 1536 gives "1.5 KB". Formatting follows the current culture's decimal
            // separator.
            if (bytes < 1024L) return bytes + " B";
            if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("F1") + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / (double)(1024 * 1024)).ToString("F1") + " MB";
            // GB values use two decimals, so 1,610,612,736 bytes gives "1.50 GB".
            return (bytes / (double)(1024 * 1024 * 1024)).ToString("F2") + " GB";
        }
    }
}
