/*
 * Exports each selected view to its own IFC file in the output folder. Outcomes are recorded in
 * the run result's Warnings, Errors and Files lists rather than thrown. For each view the code
 * builds a file name, builds IFC options limited to that view, exports inside a transaction, and
 * then confirms the file is on disk. A failure on one view is logged and the loop moves to the
 * next. Cancellation is checked only between views.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using PelveRio.Deliver.Core.Naming;
using PelveRio.Deliver.Presets;

namespace PelveRio.Deliver.Export.Ifc
{
    internal static class IfcExportService
    {
        /// <summary>
        /// When SetupModel is set it takes precedence. SetupName and Override are then not used.
        /// </summary>
        public class Request
        {
            public List<View> Views = new List<View>();
            public string OutputFolder;
            public NamingRule NamingRule;
            public string IfcMode = "Saved";
            public string SetupName = "<In-Session Setup>";
            public IfcSetupModel SetupModel;
            public DeliverIfcOverride Override;
        }

        public static void Run(Document doc, Request req, DeliverRunResult res, System.Threading.CancellationToken cancel = default)
        {
            // Null arguments return without recording anything, because there is no result object
            // to write to.
            if (doc == null || req == null || res == null) return;
            if (req.Views == null || req.Views.Count == 0)
            {
                res.Warnings.Add("IFC export skipped — no 3D/plan views in selection.");
                return;
            }

            string outDir = req.OutputFolder;
            if (string.IsNullOrWhiteSpace(outDir))
            {
                res.Errors.Add("IFC export failed — output folder is empty.");
                return;
            }
            try { Directory.CreateDirectory(outDir); }
            catch (Exception ex)
            {
                res.Errors.Add("IFC export failed — cannot create folder: " + ex.Message);
                return;
            }

            // This only adds a warning; the export still goes ahead with the built-in options.
            if (!IfcExporterBridge.IsAvailable)
                res.Warnings.Add("Revit IFC Open Source Exporter not detected — using built-in IFC options. "
                               + "Saved-setup management is unavailable until you install the IFC add-in.");

            var naming = new NamingEngine();
            foreach (View v in req.Views)
            {
                // Checked before each view, so a view already exporting finishes. Files written
                // before cancellation stay listed in res.Files.
                if (cancel.IsCancellationRequested)
                {
                    res.Warnings.Add("IFC export cancelled by user; remaining views were skipped.");
                    return;
                }

                // Null entries and view templates are skipped without any message.
                if (v == null || v.IsTemplate) continue;

                string safeName;
                try
                {
                    safeName = naming.BuildNameForView(v, req.NamingRule);
                    // An empty name from the naming rule, or an exception while building it, falls
                    // back to the sanitized view name.
                    if (string.IsNullOrWhiteSpace(safeName)) safeName = NamingEngine.MakeSafeFileName(v.Name);
                }
                catch { safeName = NamingEngine.MakeSafeFileName(v.Name); }

                IFCExportOptions opts;
                try
                {
                    if (req.SetupModel != null)
                    {
                        opts = IfcExporterBridge.BuildOptionsFromModel(doc, req.SetupModel);
                    }
                    else
                    {
                        opts = IfcExporterBridge.BuildOptions(doc, req.SetupName);
                        // The custom override is applied only on the setup-name path and only when
                        // IfcMode is "Custom", in any letter case.
                        if (string.Equals(req.IfcMode, "Custom", StringComparison.OrdinalIgnoreCase))
                            IfcExporterBridge.ApplyOverride(opts, req.Override);
                    }
                    // Limits the export to elements of this view, which gives one file per view.
                    opts.FilterViewId = v.Id;
                }
                catch (Exception ex)
                {
                    res.Errors.Add("IFC options build failed for " + safeName + ": " + ex.Message);
                    continue;
                }
                try
                {
                    bool ok;
                    // The transaction is committed before the export result is checked. A false
                    // result records an error, and continue leaves the using block, which disposes
                    // the transaction.
                    using (Transaction t = new Transaction(doc, "Deliver IFC Export"))
                    {
                        t.Start();
                        ok = doc.Export(outDir, safeName, opts);
                        t.Commit();
                        if (!ok)
                        {
                            res.Errors.Add("IFC export returned false for " + safeName + ".");
                            continue;
                        }
                    }
                    // The expected path is the safe name plus ".ifc". If the exporter wrote under
                    // another name, a warning is recorded instead of a file.
                    string path = System.IO.Path.Combine(outDir, safeName + ".ifc");
                    if (File.Exists(path)) res.Files.Add(path);
                    else res.Warnings.Add("IFC file not found on disk after export: " + safeName);
                }
                catch (Exception ex)
                {
                    res.Errors.Add("IFC export failed for " + safeName + ": " + ex.Message);
                }
            }
        }
    }
}
