/*
 * Plain data shapes for stored profiles, serialized by ProfileManager with Newtonsoft.Json, so
 * public property names are the JSON keys on disk: a wrapper with a schema number and a profile
 * list, and per-profile scope, category ids, parameter keys and optional link-binding fields.
 */
using System.Collections.Generic;
using PelveRio.ParaFlow.Core;

namespace PelveRio.ParaFlow.Profiles
{
    public class ParamSyncProfilesFile
    {
        public int SchemaVersion { get; set; } = 2;
        public List<ParamSyncProfile> Profiles { get; set; } = new();
    }

    public class ParamSyncProfile
    {
        /// <summary>
        /// ProfileManager merges, sorts and names files by this value, matching case-insensitively;
        /// profiles with a null or blank Name are skipped when loading and importing.
        /// </summary>
        public string Name { get; set; }
        public string Scope { get; set; } = "Selection";
        public List<int> CategoryIds { get; set; } = new();

        // NOTE: ParamKey is defined below in this same namespace
        public List<ParamKey> Parameters { get; set; } = new();

        // ---------------- Link Binding (optional / per-profile) ----------------
        public string? LinkedFilePath { get; set; }
        public bool IsRelativePath { get; set; }
        public bool AutoSync { get; set; }

        public System.DateTime? LastSyncUtc { get; set; }
        public System.DateTime? FileLastModifiedUtc { get; set; }
        public string? LastExportSnapshotHash { get; set; }

        public LinkStatus Status { get; set; }
    }

    public class ParamKey
    {
        public string Name { get; set; }
        public bool IsInstance { get; set; }
        /// <summary>
        /// Nullable so that parameters without a shared GUID serialize as null.
        /// </summary>
        public System.Guid? SharedGuid { get; set; }
    }
}
