using System;
using System.Collections.Generic;
using System.IO;
using PelveRio.Core.Infrastructure;
using Newtonsoft.Json;

namespace PelveRio.Deliver.Batch
{
    /// <summary>
    /// Everything the user can tick in the batch dialog, persisted so the dialog reopens
    /// the way the last run was set up.
    /// </summary>
    public class MultiModelExportSettings
    {
        /// <summary>
        /// Persisted with the settings so the stored layout can be told apart.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;

        // What to export
        public bool  ExportNwc { get; set; }
        /// <summary>Name of the IFC setup the user picked.</summary>
        public string SelectedIfcSetupName { get; set; }
        /// <summary>Resolved IFC setup.</summary>
        public PelveRio.Deliver.Export.Ifc.IfcSetupModel IfcSetup { get; set; }
        public string SelectedNwcProfileName { get; set; }
        /// <summary>Resolved NWC profile.</summary>
        public PelveRio.Deliver.Export.Nwc.NwcProfile NwcProfile { get; set; }

        /// <summary>Local model paths. Cloud models live in
        /// <see cref="CloudModels"/>.</summary>
        public List<string> ModelPaths { get; set; } = new List<string>();
        public List<CloudModelRef> CloudModels { get; set; } = new List<CloudModelRef>();

        public string OutputFolder { get; set; } = "";
        public bool   SubfolderPerModel { get; set; } = true;
        public bool   WriteReport { get; set; } = true;

        // Export settings — always visible in the dialog
        public bool   IsTitlesContain { get; set; } = true;
        /// <summary>
        /// The default filter matches views whose names contain "3D_Export", case-insensitively.
        /// </summary>
        public string TitleFilter { get; set; } = "3D_Export";
        public bool   ExportIfc { get; set; } = true;

        // naming rule
        public string Prefix  { get; set; } = "";
        public string Suffix  { get; set; } = "";
        public string Separator { get; set; } = "_";
        public bool   IncludeModelName { get; set; } = true;
        public bool   IncludeViewName { get; set; } = true;

        // Extras
        public bool OpenAllWorksets { get; set; } = true;
    }

    /// <summary>
    /// A cloud model reference — GUIDs, region, path and the details shown in the dialog.
    /// </summary>
    public class CloudModelRef
    {
        public string ProjectGuid { get; set; }
        public string ModelGuid   { get; set; }
        public string Region      { get; set; }
        public string Path        { get; set; }

        public int    SavedVersion { get; set; }
        public string SizeText     { get; set; }
        public string ModifiedText { get; set; }
    }

    internal static class MultiModelExportSettingsStore
    {
        private const string FeatureFolder = "Deliver";
        private const string FileName  = "MultiModelExport.json";

        /// <summary>
        /// Replace makes lists loaded from JSON overwrite the default-initialised lists instead of
        /// adding to them.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            Formatting              = Formatting.Indented,
            NullValueHandling       = NullValueHandling.Ignore,
            ObjectCreationHandling  = ObjectCreationHandling.Replace,  // never append dupes to list members
        };

        private static string FilePath()
            => Path.Combine(VelmetixAppData.RoamingDir(FeatureFolder), FileName);

        /// <summary>
        /// Returns null when the file is absent or unreadable, so callers fall back to defaults.
        /// </summary>
        public static MultiModelExportSettings Load()
        {
            try
            {
                string path = FilePath();
                if (!File.Exists(path)) return null;
                return JsonConvert.DeserializeObject<MultiModelExportSettings>(File.ReadAllText(path), Json);
            }
            catch { return null; }
        }

        public static void Save(MultiModelExportSettings settings)
        {
            if (settings == null) return;
            try
            {
                string path = FilePath();
                string dir  = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // Writing to a temp file first means a failed write leaves the previous settings
                // file intact.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(settings, Json));
                // File.Move throws if the target exists, so the old file is deleted first; a crash
                // between the two leaves only the .tmp file.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch { /* persistence is convenience, never a failure */ }
        }
    }
}
