/*
 * Produces local RVT copies of cloud-resident models. Download checks its inputs in order and
 * honours CloudConvertMode. It then resolves a cloud ModelPath: the central model path first, then
 * the document's PathName, and finally a path rebuilt from GUIDs when both are set. It opens the
 * model detached, saves it to the target, and closes it in a finally block. DownloadLinkedRvt does
 * the same for a link reference, returning the saved path or "". Open and save failures are
 * reported through the result or warning lists instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
namespace PelveRio.Deliver.Export.Transmit
{
    /// <summary>
    /// Cloud-resident models and links have no local file to copy. Pull them down
    /// with OpenDocumentFile + DetachAndPreserveWorksets, then SaveAs to a local path.
    /// </summary>
    public static class CloudDownloader
    {
        /// <summary>
        /// If <paramref name="doc"/> is a cloud-resident session document, open it detached
        /// and save a local copy at <paramref name="targetPath"/>. Returns a result carrying
        /// errors on non-cloud input or when the open or save fail.
        /// </summary>
        public static DownloadResult Download(Document doc, Application app, ModelTypeInfo modelType, TransmitOptions options, string targetPath)
        {
            // HostBundlePath is filled before any early return, so even a failed result carries
            // the intended target; Saved stays false until SaveAs returns.
            var result = new DownloadResult { HostBundlePath = targetPath };
            if (doc == null)
            {
                result.Errors.Add("Cloud: document is null.");
                return result;
            }
            if (app == null)
            {
                result.Errors.Add("Cloud: application is null.");
                return result;
            }
            // A null model type is rejected the same way as a non-cloud one.
            if (modelType == null || modelType.Kind != ModelKind.Cloud)
            {
                result.Errors.Add("Cloud: model is not cloud-resident.");
                return result;
            }
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                result.Errors.Add("Cloud: target path is empty.");
                return result;
            }
            // Null options become defaults. The mode compare ignores case, and any value other
            // than Skip or Error goes on to download. Skip adds only a warning, so the result has
            // no errors but Saved is false.
            options = options ?? new TransmitOptions();
            if (string.Equals(options.CloudConvertMode, "Skip", StringComparison.OrdinalIgnoreCase))
            {
                result.Warnings.Add("Cloud host: CloudConvertMode=Skip — host file omitted by user request.");
                return result;
            }
            if (string.Equals(options.CloudConvertMode, "Error", StringComparison.OrdinalIgnoreCase))
            {
                result.Errors.Add("Cloud host: CloudConvertMode=Error — refusing to bundle cloud models.");
                return result;
            }
            ModelPath cloudPath = null;
            try
            {
                // Exceptions here are swallowed; a null path falls through to the PathName
                // fallback.
                cloudPath = doc.GetWorksharingCentralModelPath();
            }
            catch { }
            if (cloudPath == null)
            {
                // Fallback — derive the model path from the session document's path name.
                try
                {
                    string pathName = doc.PathName;
                    if (!string.IsNullOrWhiteSpace(pathName))
                    {
                        cloudPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(pathName);
                    }
                }
                catch { }
            }
            if (cloudPath == null)
            {
                result.Errors.Add("Cloud host: failed to derive cloud ModelPath.");
                return result;
            }
            // The GUID rebuild replaces the derived path only when both GUIDs are non-empty and
            // the rebuild returns a path; otherwise the derived path stays.
            if (modelType.CloudProjectGuid != Guid.Empty && modelType.CloudModelGuid != Guid.Empty)
            {
                try
                {
                    var rebuilt = TryBuildCloudPath(modelType.CloudProjectGuid, modelType.CloudModelGuid, modelType.CloudRegion);
                    if (rebuilt != null) cloudPath = rebuilt;
                }
                catch { }
            }
            // Only "DetachAndDiscard", in any case, picks discard; null, empty or any other text
            // keeps worksets.
            DetachFromCentralOption detachOption = DetachOptionFromString(options.WorksharingMode);
            var openOpts = new OpenOptions { DetachFromCentralOption = detachOption };

            if (options.AuditOnOpen)
            {
                try
                {
                    openOpts.Audit = true;
                }
                catch { }
            }
            Document cloudDoc = null;
            try
            {
                cloudDoc = app.OpenDocumentFile(cloudPath, openOpts);
            }
            catch (Exception ex)
            {
                result.Errors.Add("Cloud host: OpenDocumentFile failed (verify Autodesk sign-in + project access): " + ex.Message);
                return result;
            }
            if (cloudDoc == null)
            {
                result.Errors.Add("Cloud host: detached open returned null.");
                return result;
            }
            try
            {
                // Creates the target's parent folder before SaveAs; an exception here is not
                // caught by this method, though the finally block still closes the opened
                // document.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath) ?? "");
                var saveOpts = new SaveAsOptions { OverwriteExistingFile = true };
                if (options.CompactCentral)
                {
                    try { saveOpts.Compact = true; } catch { }
                }
                // A copy detached with worksets preserved is saved as central; a copy with
                // worksets discarded is not workshared, so no worksharing options are set.
                if (detachOption == DetachFromCentralOption.DetachAndPreserveWorksets)
                {
                    saveOpts.SetWorksharingOptions(new WorksharingSaveAsOptions { SaveAsCentral = true });
                }
                try
                {
                    cloudDoc.SaveAs(targetPath, saveOpts);
                    result.Saved = true;
                }
                catch (Exception ex)
                {
                    result.Errors.Add("Cloud host: SaveAs failed: " + ex.Message);
                }
            }
            finally
            {
                // Close(false) discards session changes, and the finally block keeps the detached
                // copy from staying open when SaveAs fails.
                try { cloudDoc.Close(false); } catch { }
            }
            return result;
        }

        /// <summary>
        /// Downloads a cloud-resident linked RVT. Returns the local path or empty on failure.
        /// </summary>
        public static string DownloadLinkedRvt(Application app, ExternalFileReference efRef, string linksFolder, string preferredLeafName, List<string> warnings)
        {
            // A null list is replaced so the adds below cannot throw, but the caller then never
            // sees those messages.
            warnings = warnings ?? new List<string>();
            // Missing inputs return "" without a warning.
            if (app == null || efRef == null || string.IsNullOrWhiteSpace(linksFolder)) return "";
            ModelPath hostModelPath;
            try
            {
                hostModelPath = efRef.GetAbsolutePath();
            }
            catch (Exception ex)
            {
                warnings.Add("Cloud link: GetAbsolutePath failed — " + ex.Message);
                return "";
            }
            if (hostModelPath == null) return "";
            // The leaf is the preferred name, else the file name of the user-visible path, else
            // "CloudLink.rvt", and ".rvt" is appended when missing. Example: "Structure" becomes
            // "Structure.rvt", while "Model.RVT" is kept as is.
            string leaf = preferredLeafName;
            if (string.IsNullOrWhiteSpace(leaf))
            {
                try
                {
                    leaf = ModelPathUtils.ConvertModelPathToUserVisiblePath(hostModelPath);
                }
                catch { leaf = "CloudLink.rvt"; }
                leaf = Path.GetFileName(leaf);
            }
            if (string.IsNullOrWhiteSpace(leaf)) leaf = "CloudLink.rvt";
            if (!leaf.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) leaf += ".rvt";
            try { Directory.CreateDirectory(linksFolder); }
            catch (Exception ex)
            {
                warnings.Add("Cloud link: target folder create failed — " + ex.Message);
                return "";
            }
            string targetPath = Path.Combine(linksFolder, leaf);
            // The target is prepared before being overwritten, because SaveAs below uses
            // OverwriteExistingFile.
            HostSaver.ClearReadOnly(targetPath);
            // Links are always opened with worksets preserved; unlike Download, no TransmitOptions
            // are consulted.
            var openOpts = new OpenOptions { DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets };
            Document linkedDoc = null;
            try
            {
                linkedDoc = app.OpenDocumentFile(hostModelPath, openOpts);
            }
            catch (Exception ex)
            {
                warnings.Add("Cloud link: open failed — " + ex.Message);
                return "";
            }
            if (linkedDoc == null)
            {
                warnings.Add("Cloud link: detached open returned null.");
                return "";
            }
            try
            {
                var saveOpts = new SaveAsOptions { OverwriteExistingFile = true };
                // Central save is requested only when the opened link is workshared.
                if (linkedDoc.IsWorkshared)
                {
                    saveOpts.SetWorksharingOptions(new WorksharingSaveAsOptions { SaveAsCentral = true });
                }
                try
                {
                    linkedDoc.SaveAs(targetPath, saveOpts);
                    return targetPath;
                }
                catch (Exception ex)
                {
                    warnings.Add("Cloud link: SaveAs failed — " + ex.Message);
                    return "";
                }
            }
            finally
            {
                try { linkedDoc.Close(false); } catch { }
            }
        }

        /// <summary>
        /// Binds to ModelPathUtils.ConvertCloudGUIDsToCloudPath by reflection, so neither overload
        /// is needed at compile time. It tries the (region, project, model) overload first, then
        /// the two-GUID one. It returns null when neither exists or both throw.
        /// </summary>
        private static ModelPath TryBuildCloudPath(Guid projectGuid, Guid modelGuid, string region)
        {
            var modelPathUtilsType = typeof(ModelPathUtils);
            try
            {
                var method = modelPathUtilsType.GetMethod("ConvertCloudGUIDsToCloudPath", new Type[] { typeof(string), typeof(Guid), typeof(Guid) });
                if (method != null)
                {
                    // A blank region defaults to "US".
                    var resolvedRegion = string.IsNullOrWhiteSpace(region) ? "US" : region;
                    return method.Invoke(null, new object[] { resolvedRegion, projectGuid, modelGuid }) as ModelPath;
                }
            }
            catch { }
            try
            {
                var method2 = modelPathUtilsType.GetMethod("ConvertCloudGUIDsToCloudPath", new Type[] { typeof(Guid), typeof(Guid) });
                if (method2 != null)
                {
                    return method2.Invoke(null, new object[] { projectGuid, modelGuid }) as ModelPath;
                }
            }
            catch { }
            return null;
        }

        private static DetachFromCentralOption DetachOptionFromString(string mode)
        {
            if (string.Equals(mode, "DetachAndDiscard", StringComparison.OrdinalIgnoreCase))
            {
                return DetachFromCentralOption.DetachAndDiscardWorksets;
            }
            return DetachFromCentralOption.DetachAndPreserveWorksets;
        }

        /// <summary>Result of a cloud host download attempt.</summary>
        public class DownloadResult
        {
            /// <summary>
            /// True only after SaveAs completed.
            /// </summary>
            public bool Saved { get; set; }
            public string HostBundlePath { get; set; } = "";
            public List<string> Warnings { get; } = new List<string>();
            public List<string> Errors { get; } = new List<string>();
        }
    }
}
