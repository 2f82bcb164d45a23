/*
 * Builds a ModelTypeInfo for a Revit document by classifying it as Standalone, Workshared,
 * RevitServer or Cloud and filling in path, version, central/detached and workset details. Probe
 * drives the flow and calls private Safe* helpers, most of which swallow exceptions and return a
 * default, so one failing API call degrades a single field. Kind is refined in order: Workshared
 * first, then RevitServer from the central path, then Cloud, which overrides both. Any exception
 * that reaches Probe's outer catch becomes a note, and the partly filled info is still returned.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace PelveRio.Deliver.Export.Transmit
{
    /// <summary>
    /// Reads a Document's workshared / Cloud / Server status into a ModelTypeInfo.
    /// </summary>
    public static class ModelTypeProbe
    {
        /// <summary>
        /// Callers get warnings through info.Notes rather than exceptions; a Cloud result carries
        /// the project and model Guids when the path exposes them.
        /// </summary>
        public static ModelTypeInfo Probe(Document doc, Application app)
        {
            var info = new ModelTypeInfo();
            // A null document returns immediately with only this note; no field is probed.
            if (doc == null)
            {
                info.Notes.Add("Probe: document is null.");
                return info;
            }

            try
            {
                info.HasUnsavedChanges = doc.IsModified;
                // A null app yields an empty version string instead of failing the probe.
                info.RevitVersion = app?.VersionNumber ?? "";
                info.HostPath = SafePathName(doc);
                info.HostFileName = SafeLeafName(info.HostPath);

                if (doc.IsWorkshared)
                {
                    info.Kind = ModelKind.Workshared;
                    info.IsCentral = SafeIsCentral(doc);
                    info.IsDetached = SafeIsDetached(doc);
                    // Each of these three reads is independent, so a failure in one leaves the
                    // others intact.
                    info.UserWorksetCount = SafeUserWorksetCount(doc);

                    // Server / Cloud detection — both are probed independently from the
                    // central path.
                    var central = SafeGetCentralPath(doc);
                    // With no central path, Kind stays Workshared and neither the server nor the
                    // cloud test runs here.
                    if (central != null)
                    {
                        try
                        {
                            var userVisible = ModelPathUtils.ConvertModelPathToUserVisiblePath(central);
                            // Any conversion failure lands in the catch below and leaves Kind as
                            // Workshared.
                            if (ModelPathUtils.IsValidUserVisibleFullServerPath(userVisible))
                                info.Kind = ModelKind.RevitServer;
                        }
                        catch
                        {
                            // Ignore — not a server path.
                        }

                        // This test runs after the server test, so a path that passes both ends up
                        // as Cloud.
                        if (SafeIsCloudPath(central))
                        {
                            info.Kind = ModelKind.Cloud;
                            PopulateCloudIds(central, info);
                        }
                    }
                }
                else
                {
                    info.Kind = ModelKind.Standalone;
                    // The same -1 comes back from SafeUserWorksetCount on failure, so -1 means "no
                    // count" in both cases.
                    info.UserWorksetCount = -1;  // not workshared — workset count is undefined
                }

                // Cloud detection beyond workshared docs: probe the central path again so a
                // model that came from cloud is still reported as such.
                if (info.Kind != ModelKind.Cloud)
                {
                    // A second chance for documents not yet marked Cloud, including standalone
                    // ones whose central path still reports as cloud; an exception leaves Kind
                    // unchanged.
                    try
                    {
                        var central = doc.GetWorksharingCentralModelPath();
                        if (central != null && SafeIsCloudPath(central))
                        {
                            info.Kind = ModelKind.Cloud;
                            PopulateCloudIds(central, info);
                        }
                    }
                    catch { }
                }

                if (info.HasUnsavedChanges)
                    info.Notes.Add("Document has unsaved changes — save before bundling for an accurate copy.");

                // Only a plain Workshared Kind gets this note; RevitServer and Cloud models skip
                // it even when they are local copies.
                if (info.Kind == ModelKind.Workshared && !info.IsCentral && !info.IsDetached)
                    info.Notes.Add("This is a local copy — bundling will detach from central before save.");
            }
            catch (Exception ex)
            {
                // Fields assigned before the throw keep their values; only the exception type name
                // and message are recorded.
                info.Notes.Add("Probe threw: " + ex.GetType().Name + " — " + ex.Message);
            }

            return info;
        }

        // ------------------------------------------------------------
        // Helpers — every call wrapped so a single failure returns a usable ModelTypeInfo.
        // ------------------------------------------------------------

        private static string SafePathName(Document doc)
        {
            // A null document or a null PathName both give an empty string.
            try { return doc?.PathName ?? ""; }
            catch { return ""; }
        }

        private static string SafeLeafName(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return "";
                return Path.GetFileName(path);
            }
            catch { return ""; }
        }

        private static bool SafeIsCentral(Document doc)
        {
            // The document is the central model when its own path matches the central path.
            try
            {
                // Both paths are compared in user-visible form, case-insensitively: "C:\P\m.rvt"
                // and "c:\p\M.rvt" count as a match, so the document is central.
                var central = doc.GetWorksharingCentralModelPath();
                var local = ModelPathUtils.ConvertUserVisiblePathToModelPath(doc.PathName ?? "");
                if (central == null || local == null) return false;

                var cVis = ModelPathUtils.ConvertModelPathToUserVisiblePath(central);
                var lVis = ModelPathUtils.ConvertModelPathToUserVisiblePath(local);
                return cVis.Equals(lVis, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static bool SafeIsDetached(Document doc)
        {
            try
            {
                if (!doc.IsWorkshared) return false;
                var central = doc.GetWorksharingCentralModelPath();
                // An exception returns false (not detached), while a central path whose visible
                // form is blank counts as detached.
                if (central == null) return true;        // no central path — treated as detached
                var visible = ModelPathUtils.ConvertModelPathToUserVisiblePath(central);
                return string.IsNullOrWhiteSpace(visible);
            }
            catch { return false; }
        }

        private static int SafeUserWorksetCount(Document doc)
        {
            try
            {
                // Filter to user worksets only.
                var collector = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset);
                // A null worksets list counts as 0; any failure gives -1.
                return collector.ToWorksets()?.Count ?? 0;
            }
            catch { return -1; }
        }

        private static ModelPath SafeGetCentralPath(Document doc)
        {
            try { return doc.GetWorksharingCentralModelPath(); }
            catch { return null; }
        }

        /// <summary>
        /// Checks <c>ModelPath.CloudPath</c> first, then falls back to a reflection lookup of
        /// <c>ModelPathUtils.IsCloudPath</c> when it is available.
        /// </summary>
        private static bool SafeIsCloudPath(ModelPath path)
        {
            if (path == null) return false;
            try
            {
                // If the CloudPath property throws or is false, the reflection lookup below gets a
                // chance.
                if (path.CloudPath) return true;
            }
            catch { }

            try
            {
                var t = typeof(ModelPathUtils);
                // The lookup needs a public static IsCloudPath that takes exactly one ModelPath;
                // when none exists, the result is false.
                var m = t.GetMethod("IsCloudPath", new[] { typeof(ModelPath) });
                if (m != null)
                    return (bool)m.Invoke(null, new object[] { path });
            }
            catch { }

            return false;
        }

        private static void PopulateCloudIds(ModelPath cloudPath, ModelTypeInfo info)
        {
            try
            {
                // Both properties are read by reflection and only Guid values are stored; an
                // exception while reading the project id also skips the model id, because both
                // share one try.
                var projectIdProp = typeof(ModelPath).GetProperty("CloudProjectId");
                if (projectIdProp != null)
                {
                    var v = projectIdProp.GetValue(cloudPath);
                    if (v is Guid g) info.CloudProjectGuid = g;
                }

                var modelIdProp = typeof(ModelPath).GetProperty("CloudModelId");
                if (modelIdProp != null)
                {
                    var v = modelIdProp.GetValue(cloudPath);
                    if (v is Guid g) info.CloudModelGuid = g;
                }
            }
            catch { /* opportunistic — unset Guids mean "no value" */ }
        }
    }
}
