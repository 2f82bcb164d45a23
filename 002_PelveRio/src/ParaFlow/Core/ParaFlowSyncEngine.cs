/*
 * Decides whether a profile's linked spreadsheet is still in step with the last sync by comparing
 * the file's write time with the profile's LastSyncUtc. RefreshStatus resolves the path, with
 * relative paths taken against the Revit document's folder. It writes the outcome into
 * profile.Status and also returns it. RefreshStatuses applies the same check to every profile in a
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using PelveRio.ParaFlow.Profiles;

namespace PelveRio.ParaFlow.Core
{
    public static class ParaFlowSyncEngine
    {
        // 文件修改时间与上次同步时间之间允许的误差
        private static readonly TimeSpan MtimeTolerance = TimeSpan.FromSeconds(2);

        public static LinkStatus RefreshStatus(ParamSyncProfile profile, Document doc = null)
        {
            // A null profile returns Unknown without being touched; a blank link path stores
            // Unknown on the profile.
            if (profile == null) return LinkStatus.Unknown;

            if (string.IsNullOrWhiteSpace(profile.LinkedFilePath))
            {
                profile.Status = LinkStatus.Unknown;
                return profile.Status;
            }

            var path = ResolveAbsolutePath(profile, doc);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                profile.Status = LinkStatus.Broken;
                return profile.Status;
            }

            DateTime lastWriteUtc;
            try
            {
                lastWriteUtc = File.GetLastWriteTimeUtc(path);
            }
            catch
            {
                profile.Status = LinkStatus.Broken;
                return profile.Status;
            }

            // A file that exists but has never been synced counts as Outdated.
            if (!profile.LastSyncUtc.HasValue)
            {
                profile.Status = LinkStatus.Outdated;
                return profile.Status;
            }

            profile.Status = lastWriteUtc > profile.LastSyncUtc.Value.Add(MtimeTolerance)
                ? LinkStatus.Outdated
                : LinkStatus.Synced;
            return profile.Status;
        }

        public static void RefreshStatuses(IEnumerable<ParamSyncProfile> profiles, Document doc = null)
        {
            if (profiles == null) return;

            foreach (var profile in profiles)
            {
                RefreshStatus(profile, doc);
            }
        }

        public static string ResolveAbsolutePath(ParamSyncProfile profile, Document doc)
        {
            if (profile == null || string.IsNullOrWhiteSpace(profile.LinkedFilePath)) return "";
            // Absolute paths are returned as stored, without checking that they exist.
            if (!profile.IsRelativePath) return profile.LinkedFilePath;

            try
            {
                // 相对路径以 Revit 文档所在目录为基准
                var docPath = doc?.PathName;
                // An unsaved document has no path, so a relative link cannot be resolved and the
                // empty string returned here is reported as Broken by RefreshStatus.
                if (string.IsNullOrWhiteSpace(docPath)) return "";

                var docDir = Path.GetDirectoryName(docPath);
                if (string.IsNullOrWhiteSpace(docDir)) return "";

                return Path.GetFullPath(Path.Combine(docDir, profile.LinkedFilePath));
            }
            catch
            {
                return "";
            }
        }
    }
}
