#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using PelveRio.Deliver.Core.Naming;

namespace PelveRio.Deliver.Export.Nwc
{
    /// <summary>
    /// Headless NWC export. Uses Revit's public
    /// <see cref="Document.Export(string, string, NavisworksExportOptions)"/>
    /// overload with a strongly-typed <see cref="NavisworksExportOptions"/>.
    ///
    /// Scope, view and coordinates are set directly; all other option setting is
    /// reflective (TrySet) so the code compiles even if this specific
    /// Autodesk.Revit.DB build exposes slightly different property names.
    ///
    /// <see cref="IsExporterAvailable"/> probes for the NavisworksExportOptions
    /// type as a cheap pre-flight check for the Navisworks NWC add-in.
    /// </summary>
    internal static class NwcExportService
    {
        /// <summary>
        /// Input for one export run. Views may contain nulls and templates; both are skipped per
        /// view rather than rejecting the whole request.
        /// </summary>
        public class Request
        {
            public List<View> Views = new List<View>();
            public NamingRule NamingRule;
            public string OutputFolder;
            public NwcProfile Profile;
        }

        /// <summary>
        /// Tri-state cache: null means not yet probed. Once set it is never reset, so installing
        /// the add-in mid-session needs a restart to be seen.
        /// </summary>
        private static bool? _exporterAvailable;
        private static readonly object _gate = new object();

        public static bool IsExporterAvailable()
        {
            if (_exporterAvailable.HasValue) return _exporterAvailable.Value;
            lock (_gate)
            {
                // Second check inside the lock so two threads that both saw null probe only once.
                if (_exporterAvailable.HasValue) return _exporterAvailable.Value;
                try
                {
                    // Constructing the options type is the probe; if the exporter assembly is
                    // absent this throws (type load), which the catch turns into false.
                    var probe = new NavisworksExportOptions();
                    _exporterAvailable = probe != null;
                }
                catch { _exporterAvailable = false; }
                return _exporterAvailable.Value;
            }
        }

        public static void Run(Document doc, Request req, DeliverRunResult res, System.Threading.CancellationToken cancel = default)
        {
            // Missing inputs return silently with nothing recorded, because there is no result
            // object to write an error into when res is null.
            if (doc == null || req == null || res == null) return;

            if (req.Profile == null)
            {
                res.Errors.Add("NWC export failed — no profile selected.");
                return;
            }
            // An empty view list is a warning, not an error: the run has nothing to do rather than
            // having failed.
            if (req.Views == null || req.Views.Count == 0)
            {
                res.Warnings.Add("NWC export skipped — no 3D views in selection.");
                return;
            }
            if (!IsExporterAvailable())
            {
                res.Errors.Add("Navisworks NWC Exporter add-in is not installed. Download it from Autodesk's website (free) and restart Revit, then try again.");
                return;
            }
            var output = req.OutputFolder;
            if (string.IsNullOrWhiteSpace(output))
            {
                res.Errors.Add("NWC export failed — output folder is empty.");
                return;
            }
            // CreateDirectory is a no-op when the folder already exists, so this only fails on bad
            // paths or permissions.
            try { Directory.CreateDirectory(output); }
            catch (Exception ex)
            {
                res.Errors.Add("NWC export failed — cannot create folder: " + ex.Message);
                return;
            }

            var engine = new NamingEngine();
            foreach (var v in req.Views)
            {
                // Check cancellation between views — each iteration calls the Revit API's
                // synchronous Document.Export which can take seconds on large views. We stop
                // at iteration boundaries rather than killing mid-export to leave .nwc files
                // valid (a half-written file would look like a real failure).
                if (cancel.IsCancellationRequested)
                {
                    res.Warnings.Add("NWC export cancelled by user; remaining views were skipped.");
                    return;
                }
                // Null entries and view templates are skipped without a warning; template views
                // are not exportable views.
                if (v == null || v.IsTemplate) continue;
                string fileName;
                try
                {
                    // A naming rule that throws or yields a blank name falls back to the view's
                    // own name, so every exported view still gets a file name.
                    fileName = engine.BuildNameForView(v, req.NamingRule);
                    if (string.IsNullOrWhiteSpace(fileName))
                        fileName = NamingEngine.MakeSafeFileName(v.Name);
                }
                catch { fileName = NamingEngine.MakeSafeFileName(v.Name); }

                NavisworksExportOptions options;
                // An options failure skips only this view; the loop continues with the next one.
                try { options = BuildOptions(req.Profile, v); }
                catch (Exception ex)
                {
                    res.Errors.Add("NWC options build failed for " + fileName + ": " + ex.Message);
                    continue;
                }
                try
                {
                    doc.Export(output, fileName, options);
                    // Export takes the name without extension; the .nwc suffix is added here to
                    // find the written file. A missing file after a non-throwing export is
                    // reported as a warning only.
                    var path = Path.Combine(output, fileName + ".nwc");
                    if (File.Exists(path)) res.Files.Add(path);
                    else res.Warnings.Add("NWC file not found on disk after export: " + fileName);
                }
                catch (Exception ex)
                {
                    res.Errors.Add("NWC export failed for " + fileName + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Scope, view and coordinates are typed assignments; everything after goes through
        /// TrySet/TrySetEnum, so a property name the API does not expose is silently left at its
        /// default.
        /// </summary>
        private static NavisworksExportOptions BuildOptions(NwcProfile p, View view)
        {
            var opt = new NavisworksExportOptions
            {
                ExportScope = NavisworksExportScope.View,
                ViewId = view.Id,
                Coordinates = ParseCoordinates(p.Coordinates),
            };

            TrySet(opt, "ExportParts", p.ConvertConstructionParts);
            TrySet(opt, "ExportElementIds", p.ConvertElementIds);
            TrySet(opt, "ConvertElementProperties", p.ConvertElementProperties);
            TrySetEnum(opt, "Parameters", ParamEnumName(p.ConvertElementParameters));
            // Both ExportLinks and ExportLinkedFiles receive the same value so whichever name the
            // API exposes gets set; the missing one is ignored.
            TrySet(opt, "ExportLinks", p.ConvertLinkedFiles);
            TrySet(opt, "ExportLinkedFiles", p.ConvertLinkedFiles);
            TrySet(opt, "ConvertLinkedCADFormats", p.ConvertLinkedCADFormats);
            TrySet(opt, "ConvertLights", p.ConvertLights);
            TrySet(opt, "ExportRoomAsAttribute", p.ConvertRoomAsAttribute);
            TrySet(opt, "ExportRoomGeometry", p.ExportRoomGeometry);
            TrySet(opt, "ExportUrls", p.ConvertUrls);
            TrySet(opt, "DivideFileIntoLevels", p.DivideFileIntoLevels);
            TrySet(opt, "FindMissingMaterials", p.TryAndFindMissingMaterials);
            // Clamped to 0.1..15.0 before setting, e.g. 0.05 becomes 0.1 and 20 becomes 15.0.
            TrySet(opt, "FacetingFactor", ClampFacetingFactor(p.FacetingFactor));
            return opt;
        }

        /// <summary>
        /// Best-effort reflective setter: an absent or read-only property, a failed conversion or a
        /// throwing setter all leave the target unchanged with no error.
        /// </summary>
        private static void TrySet(object target, string propertyName, object value)
        {
            if (target == null) return;
            try
            {
                var pi = target.GetType().GetProperty(propertyName);
                if (pi == null || !pi.CanWrite) return;
                // Converts only when the value is not already of the property type, e.g. a bool
                // sent to an int property becomes 1; a null value that fails conversion is
                // dropped.
                if (!pi.PropertyType.IsInstanceOfType(value))
                {
                    try { value = Convert.ChangeType(value, pi.PropertyType); }
                    catch { return; }
                }
                pi.SetValue(target, value);
            }
            catch { }
        }

        private static NavisworksCoordinates ParseCoordinates(string s)
        {
            // Shared (surveyor grid + elevation) is the default; Internal is returned only
            // for profiles that request an explicit Internal origin.
            if (string.IsNullOrWhiteSpace(s)) return NavisworksCoordinates.Shared;
            // "internal", "project", "projectinternal" and "project internal" (any case) yield
            // Internal; any unrecognised string maps to Shared.
            switch (s.ToLowerInvariant())
            {
                case "internal":                            return NavisworksCoordinates.Internal;
                case "projectinternal":
                case "project":
                case "project internal":                    return NavisworksCoordinates.Internal;
                default:                                    return NavisworksCoordinates.Shared;
            }
        }

        // Reflective setter for enum-valued properties; maps string name to the enum constant
        // via Enum.Parse so differing API surfaces (different enum member names across Revit
        // builds) don't break compilation.
        private static void TrySetEnum(object target, string propertyName, string enumMemberName)
        {
            // A null or empty member name means leave the property at its default.
            if (target == null || string.IsNullOrEmpty(enumMemberName)) return;
            try
            {
                var pi = target.GetType().GetProperty(propertyName);
                if (pi == null || !pi.CanWrite) return;
                if (!pi.PropertyType.IsEnum) return;
                // IsDefined is case-sensitive, so the name must match the enum member exactly; an
                // unknown name leaves the property unchanged instead of throwing.
                if (Enum.IsDefined(pi.PropertyType, enumMemberName))
                    pi.SetValue(target, Enum.Parse(pi.PropertyType, enumMemberName));
            }
            catch { }
        }

        private static string ParamEnumName(string mode)
        {
            // The profile uses the short names All, Elements, None; this passes them
            // through with a fallback to All.
            if (string.IsNullOrWhiteSpace(mode)) return "All";
            // Matching ignores case and the output is canonical, e.g. "none" becomes "None" and
            // "everything" becomes "All".
            if (mode.Equals("None", StringComparison.OrdinalIgnoreCase)) return "None";
            if (mode.Equals("Elements", StringComparison.OrdinalIgnoreCase)) return "Elements";
            return "All";
        }

        private static double ClampFacetingFactor(double f)
        {
            if (f < 0.1) return 0.1;
            if (f > 15.0) return 15.0;
            return f;
        }
    }
}
