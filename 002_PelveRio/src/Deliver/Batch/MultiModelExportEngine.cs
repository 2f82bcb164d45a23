/*
 * Runs a batch export over a list of Revit models, one at a time. Each model is opened: cloud
 * models by GUID with up to three attempts, local files detached with worksets kept. Its target 3D
 * views are then chosen, the IFC and NWC services export into one shared result, and the document
 * is closed before the next model opens. A DialogBoxShowing handler stays attached for the whole
 * run and is removed at the end; it answers every dialog with OK and records it for a run-level
 * summary and for the current model's open-failure message. Progress goes out through the callback
 * at each phase, and every model reached gets a BatchModelResult in the run result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Deliver.Export;
using PelveRio.Deliver.Export.Ifc;
using PelveRio.Deliver.Export.Nwc;

namespace PelveRio.Deliver.Batch
{
    /// <summary>
    /// Opens each model, resolves a 3D view (or all 3D views) and exports IFC + NWC.
    /// One document at a time; every one is closed even when export fails.
    /// </summary>
    internal static class MultiModelExportEngine
    {
        /// <summary>
        /// Returns an empty result, not null, when the application or request is missing or no
        /// model is included; callers read per-model outcomes from result.Models and run-level
        /// notes from Diagnostics.
        /// </summary>
        public static MultiModelRunResult Run(UIApplication uiapp, MultiModelExportRequest req,
                                              Action<BatchProgress> progress, System.Threading.CancellationToken cancel)
        {
            MultiModelRunResult result = new MultiModelRunResult();
            if (uiapp == null || req == null) return result;

            Application app = uiapp.Application;
            // IncludedModels is materialised once, so the total sent with every progress report
            // matches the list indexed by i.
            List<BatchModelInfo> models = req.IncludedModels.ToList();
            int total = models.Count;
            if (total == 0) return result;

            // True whenever NWC is not requested, so it only blocks NWC when it was asked for and
            // the exporter check fails; the check runs once per run, not once per model.
            bool nwcAvail = !req.ExportNwc || NwcExportService.IsExporterAvailable();
            if (req.ExportNwc && !nwcAvail)
                result.Diagnostics.Add("NWC skipped for all models — the Navisworks NWC Exporter add-in isn't installed for this Revit version. Download it (free) from Autodesk and restart Revit.");

            // Dialogs raised while models are open are recorded and dismissed with OK.
            List<string> dialogIds = new List<string>();
            // Cleared at the start of each model and read only if that model's open throws, so an
            // open-failure message lists only that model's dialogs; dialogIds keeps the
            // deduplicated list for the whole run.
            List<string> perModelDialogs = new List<string>();
            EventHandler<Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs> handler = (s, e) =>
            {
                try
                {
                    string dialogId = e.DialogId ?? "(no id)";
                    // Task dialogs also carry their message, so two dialogs with the same id but
                    // different text are kept as separate entries.
                    if (e is Autodesk.Revit.UI.Events.TaskDialogShowingEventArgs td && !string.IsNullOrEmpty(td.Message))
                        dialogId += " — " + td.Message;

                    lock (dialogIds) { if (!dialogIds.Contains(dialogId)) dialogIds.Add(dialogId); }
                    lock (perModelDialogs) perModelDialogs.Add(dialogId);

                    // Answering with OK lets the open continue without user input; OverrideResult
                    // takes an int, hence the cast of DialogResult.OK.
                    e.OverrideResult((int)System.Windows.Forms.DialogResult.OK);
                }
                catch { /* never let our own handler throw into Revit */ }
            };
            // Subscribed before the loop and removed in the outer finally, so the handler is
            // detached even if something escapes the loop.
            uiapp.DialogBoxShowing += handler;

            try
            {
                for (int i = 0; i < total; i++)
                {
                    // Checked before a result is created, so models after a cancellation do not
                    // appear in result.Models at all.
                    if (cancel.IsCancellationRequested) { result.Cancelled = true; break; }

                    BatchModelInfo info = models[i];
                    var mres = new BatchModelResult
                    {
                        Path      = info.Path,
                        ModelName = Path.GetFileNameWithoutExtension(info.Path ?? ""),
                    };
                    result.Models.Add(mres);

                    lock (perModelDialogs) perModelDialogs.Clear();

                    // Captures i and mres; FilesProduced is read at call time, so the Exporting
                    // reports show the count from before the exports and it rises only after the
                    // files are merged.
                    void Tell(BatchPhase ph, string detail)
                        => progress?.Invoke(new BatchProgress
                        {
                            ModelIndex    = i,
                            ModelTotal    = total,
                            ModelName     = mres.ModelName,
                            Phase         = ph,
                            Detail        = detail,
                            FilesProduced = mres.Files.Count,
                        });

                    Tell(BatchPhase.Opening, info.IsCloud ? "Opening (cloud)…" : "Opening…");

                    Document doc = null;
                    try
                    {
                        if (info.IsCloud)
                        {
                            // Only "US", in any case, selects the US region; any other value,
                            // including null, falls back to EMEA.
                            string region = string.Equals(info.Region, "US", StringComparison.OrdinalIgnoreCase)
                                ? ModelPathUtils.CloudRegionUS
                                : ModelPathUtils.CloudRegionEMEA;
                            // A missing or malformed GUID string throws here, and the open catch
                            // below reports it as an open failure.
                            ModelPath cloudPath = ModelPathUtils.ConvertCloudGUIDsToCloudPath(
                                region, new Guid(info.ProjectGuid), new Guid(info.ModelGuid));

                            var copts = new OpenOptions { Audit = false };
                            copts.SetOpenWorksetsConfiguration(new WorksetConfiguration(req.Worksets));

                            Exception cex = null;
                            // Up to three attempts, with a 2.5 s pause after the first and second
                            // failures only; a model that fails every time waits about 5 s in
                            // total before the last exception is rethrown.
                            for (int attempt = 1; attempt <= 3 && doc == null; attempt++)
                            {
                                try   { doc = app.OpenDocumentFile(cloudPath, copts, new DefaultOpenFromCloudCallback()); }
                                catch (Exception ex)
                                {
                                    cex = ex;
                                    if (attempt < 3)
                                    {
                                        Tell(BatchPhase.Opening, "Cloud open failed — retry " + attempt + "…");
                                        try { System.Threading.Thread.Sleep(2500); } catch { }
                                    }
                                }
                            }
                            if (doc == null && cex != null) throw cex; // flattened into mres.Errors below
                        }
                        else
                        {
                            ModelPath mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(info.Path);
                            // Local models are opened detached from central with worksets
                            // preserved and without an audit.
                            var opts = new OpenOptions
                            {
                                DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets,
                                Audit = false,
                            };
                            // The workset option comes from the request and is applied the same
                            // way to cloud and local opens.
                            opts.SetOpenWorksetsConfiguration(new WorksetConfiguration(req.Worksets));
                            doc = app.OpenDocumentFile(mp, opts);
                        }
                        mres.Opened = doc != null;
                    }
                    catch (Exception ex)
                    {
                        // The open error is suffixed with the distinct dialogs seen for this
                        // model, e.g. "Open failed: IOException: x  [dialogs during open: A / B]";
                        // continue skips the close because no document was obtained.
                        string openDialogs;
                        lock (perModelDialogs)
                            openDialogs = perModelDialogs.Count > 0
                                ? "  [dialogs during open: " + string.Join(" / ", perModelDialogs.Distinct()) + "]"
                                : "";
                        mres.Errors.Add("Open failed: " + Flatten(ex) + openDialogs);
                        mres.FinalPhase = BatchPhase.Failed;
                        Tell(BatchPhase.Failed, "Open failed");
                        continue;
                    }

                    // Reached when the open returns null without throwing; this model also moves
                    // on without a close.
                    if (doc == null)
                    {
                        mres.Errors.Add("Open returned no document.");
                        mres.FinalPhase = BatchPhase.Failed;
                        Tell(BatchPhase.Failed, "Open failed");
                        continue;
                    }

                    // A second cancellation check after the open, which can include retry pauses;
                    // the open model is closed without saving, marked Skipped, and the loop ends.
                    if (cancel.IsCancellationRequested)
                    {
                        // The model is open but untouched: close it and skip the export.
                        try   { doc.Close(false); } catch { }
                        try { System.GC.Collect(); System.GC.WaitForPendingFinalizers(); } catch { }
                        mres.Skipped      = true;
                        mres.SkipReason   = "Cancelled during open.";
                        mres.FinalPhase   = BatchPhase.Skipped;
                        result.Cancelled  = true;
                        Tell(BatchPhase.Skipped, "Cancelled");
                        break;
                    }

                    // From here doc is non-null, so the finally below always has a document to
                    // close.
                    try
                    {
                        List<View> views = CollectTargetViews(doc, req);
                        mres.ViewsMatched = views.Count;
                        // No matching view is a warning, not an error: nothing is exported and
                        // FinalPhase becomes Warning.
                        if (views.Count == 0)
                        {
                            if (req.Scope == BatchViewScope.EntireModel)
                                mres.Warnings.Add("No 3D view found to represent the whole model.");
                            else
                            {
                                // Name the views that are there, so the user sees why none matched.
                                var names = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                                    .Cast<View3D>()
                                    .Where(v => !v.IsTemplate)
                                    .Select(v => v.Name)
                                    .Take(25)
                                    .ToList();
                                // The names query caps the list at 25 names; an empty list gets
                                // its own message instead.
                                string have = names.Count > 0
                                    ? " Available 3D views: " + string.Join(", ", names)
                                    : " This model has no 3D views.";
                                mres.Warnings.Add("No 3D view name contains \"" + req.TitleFilter + "\"." + have);
                            }
                            mres.FinalPhase = BatchPhase.Warning;
                        }
                        else
                        {
                            // With SubfolderPerModel, e.g. OutputFolder "Out" and model "Tower"
                            // export into "Out\Tower"; a null OutputFolder becomes an empty
                            // string.
                            string outDir = req.SubfolderPerModel
                                ? Path.Combine(req.OutputFolder ?? "", SafeFolder(mres.ModelName))
                                : (req.OutputFolder ?? "");

                            // One result collects both exporters' output, so files, warnings and
                            // errors from IFC and NWC are merged into the model's result together.
                            DeliverRunResult er = new DeliverRunResult();

                            // IFC runs only when it is both requested and resolved; a missing
                            // setup skips it without a warning.
                            if (req.ExportIfc && req.IfcSetup != null)
                            {
                                Tell(BatchPhase.Exporting, $"IFC · {views.Count} view(s)");
                                IfcExportService.Run(doc, new IfcExportService.Request
                                {
                                    OutputFolder = outDir,
                                    Views        = views,
                                    NamingRule   = req.NamingRule,
                                    SetupModel   = req.IfcSetup,
                                }, er, cancel);
                            }

                            // NWC also needs the exporter check made at the start of the run.
                            if (req.ExportNwc && nwcAvail && req.NwcProfile != null)
                            {
                                Tell(BatchPhase.Exporting, $"NWC · {views.Count} view(s)");
                                NwcExportService.Run(doc, new NwcExportService.Request
                                {
                                    OutputFolder = outDir,
                                    Views        = views,
                                    NamingRule   = req.NamingRule,
                                    Profile      = req.NwcProfile,
                                }, er, cancel);
                            }

                            mres.Files.AddRange(er.Files);
                            mres.Warnings.AddRange(er.Warnings);
                            mres.Errors.AddRange(er.Errors);
                            // Errors outweigh warnings: 0 errors and 2 warnings give Warning, 1
                            // error with any number of warnings gives Failed, and neither gives
                            // Done.
                            mres.FinalPhase = er.Errors.Count > 0 ? BatchPhase.Failed
                                            : er.Warnings.Count > 0 ? BatchPhase.Warning
                                            : BatchPhase.Done;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from view collection or either exporter is flattened with
                        // its inner exceptions and marks the model Failed; the loop then continues
                        // with the next model.
                        mres.Errors.Add("Export failed: " + Flatten(ex));
                        mres.FinalPhase = BatchPhase.Failed;
                    }
                    finally
                    {
                        // Runs on success, warning and failure alike, so each opened document is
                        // closed without saving; a close failure is only a warning and leaves
                        // FinalPhase unchanged.
                        Tell(BatchPhase.Closing, "Closing…");
                        try { doc.Close(false); }
                        catch (Exception ex) { mres.Warnings.Add("Close warning: " + ex.Message); }

                        // Flush finalizers before the next open.
                        try { System.GC.Collect(); System.GC.WaitForPendingFinalizers(); } catch { }
                    }

                    // Skipped models never reach here because of the break above, so only Failed,
                    // Warning and Done are mapped to text.
                    Tell(mres.FinalPhase, mres.FinalPhase == BatchPhase.Failed ? "Failed"
                                        : mres.FinalPhase == BatchPhase.Warning ? "Done (warnings)" : "Done");
                }
            }
            finally
            {
                // Runs after a cancellation too, and when an exception escapes the loop.
                uiapp.DialogBoxShowing -= handler;

                // The run-level note lists each distinct dialog once, joined with "; ".
                lock (dialogIds) if (dialogIds.Count > 0)
                    result.Diagnostics.Add("Dialogs auto-dismissed during open: " + string.Join("; ", dialogIds));
            }

            return result;
        }

        /// <summary>
        /// Flattens an exception chain, from the outermost to the innermost message.
        /// </summary>
        private static string Flatten(Exception ex)
        {
            var sb = new System.Text.StringBuilder();
            // Walks InnerException to the end, e.g. an InvalidOperationException "open" wrapping
            // an IOException "locked" gives "InvalidOperationException: open  ←  IOException:
            // locked".
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append("  ←  ");
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Selected 3D views for a model. In "contains" mode only 3D views whose NAME
        /// contains the title count as targets.
        /// </summary>
        private static List<View> CollectTargetViews(Document doc, MultiModelExportRequest req)
        {
            // Templates are excluded in both modes, so a view template is never returned as a
            // target.
            List<View3D> all3D = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .Where(v => v != null && !v.IsTemplate)
                .ToList();

            if (req.Scope == BatchViewScope.EntireModel)
            {
                // Prefer the canonical {3D}, else a non-perspective 3D view, else any.
                // The title filter only applies outside EntireModel mode.
                View3D pick = all3D.FirstOrDefault(v => string.Equals(v.Name, "{3D}", StringComparison.OrdinalIgnoreCase))
                           ?? all3D.FirstOrDefault(v => !v.IsPerspective)
                           ?? all3D.FirstOrDefault();
                // Returns an empty list, not null, when the model has no non-template 3D view.
                return pick != null ? new List<View> { pick } : new List<View>();
            }

            IEnumerable<View3D> q = all3D;
            // The filter is trimmed, and an empty or whitespace-only filter returns every
            // non-template 3D view; matching is a case-insensitive substring test, e.g. "
            // 3d_export " matches "L1 3D_Export A".
            string meta = req.TitleFilter?.Trim();
            if (!string.IsNullOrEmpty(meta))
                q = q.Where(v => (v.Name ?? "").IndexOf(meta, StringComparison.OrdinalIgnoreCase) >= 0);

            return q.Cast<View>().ToList();
        }

        private static string SafeFolder(string name)
        {
            // Null or whitespace names fall back to "Model"; otherwise each invalid file-name
            // character becomes '_' and the result is trimmed, e.g. "Tower/A " becomes "Tower_A".
            if (string.IsNullOrWhiteSpace(name)) return "Model";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }
    }
}
