using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.Deliver.Core.Naming;
using PelveRio.Deliver.Export;
using PelveRio.Deliver.Export.Dwg;
using PelveRio.Deliver.Export.Ifc;
using PelveRio.Deliver.Export.Nwc;
using PelveRio.Deliver.Export.Transmit;
using PelveRio.Deliver.Presets;

namespace PelveRio.Deliver.UI
{
    /// <summary>
    /// State of the Deliver window: the sheets and views of the document with their ticks, the
    /// formats, naming rules and output folder. Settings load on open and are saved with every
    /// export request; presets and saved view/sheet sets fill the same state.
    /// </summary>
    public class DeliverViewModel : INotifyPropertyChanged
    {
        public class Item : INotifyPropertyChanged
        {
            public ElementId Id { get; set; }
            public bool IsSheet { get; set; }
            public string Number { get; set; } = "";
            public string Name { get; set; } = "";
            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
            }
            public event PropertyChangedEventHandler PropertyChanged;
        }

        private readonly Document _doc;
        private readonly DeliverSettings _settings;
        private Action _saveSetAsNew, _saveSetOverwrite;

        public DeliverViewModel(Document doc)
        {
            _doc = doc;
            _settings = DeliverSettings.Load();
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                if (v.IsTemplate) continue;
                var sheet = v as ViewSheet;
                Items.Add(new Item { Id = v.Id, IsSheet = sheet != null, Number = sheet?.SheetNumber ?? "", Name = v.Name });
            }
            OutputFolder = _settings.LastOutputFolder ?? "";
            SheetNamingRule = new NamingRule
            {
                Parameters = _settings.SheetParameters ?? new List<string> { "Sheet Number", "Sheet Name" },
                Separator = _settings.SheetSeparator, Prefix = _settings.LastPrefix, Suffix = _settings.LastSuffix
            };
            ViewNamingRule = new NamingRule
            {
                Parameters = _settings.ViewParameters ?? new List<string> { "View Name" },
                Separator = _settings.ViewSeparator, Prefix = _settings.LastViewPrefix, Suffix = _settings.LastViewSuffix
            };
            RefreshViewSheetSetList();
            foreach (var n in DeliverPresetManager.ListPresetNames()) PresetNames.Add(n);
            foreach (var p in NwcProfileStore.ListAll()) NwcProfileNames.Add(p.Name);
            try { foreach (var n in IfcExporterBridge.ListSetupNames(doc)) IfcSetupNames.Add(n); } catch { }
            AcadInstalls = DeliverExporter.ListAcadInstalls();
        }

        public ObservableCollection<Item> Items { get; } = new ObservableCollection<Item>();
        public ObservableCollection<string> ViewSheetSetNames { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> PresetNames { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> NwcProfileNames { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> IfcSetupNames { get; } = new ObservableCollection<string>();
        public List<string> AcadInstalls { get; }

        private string _outputFolder = "";
        public string OutputFolder { get => _outputFolder; set { _outputFolder = value; Raise(nameof(OutputFolder)); } }
        public NamingRule SheetNamingRule { get; set; }
        public NamingRule ViewNamingRule { get; set; }

        public DeliverSettings Settings => _settings;

        /// <summary>Name of the set whose views are ticked now; saving "over" it targets this name.</summary>
        public string LoadedSetName { get; private set; } = "";

        private string _selectedSet;
        /// <summary>Selecting a saved view/sheet set ticks exactly its views.</summary>
        public string SelectedViewSheetSet
        {
            get => _selectedSet;
            set
            {
                _selectedSet = value;
                var set = string.IsNullOrEmpty(value) ? null : ViewSheetSetOps.FindByName(_doc, value);
                if (set != null)
                {
                    var ids = new HashSet<long>(set.Views.Cast<View>().Select(v => v.Id.Value));
                    foreach (var it in Items) it.IsSelected = ids.Contains(it.Id.Value);
                    LoadedSetName = value;
                }
                Raise(nameof(SelectedViewSheetSet));
            }
        }

        public void RefreshViewSheetSetList()
        {
            ViewSheetSetNames.Clear();
            foreach (var s in new FilteredElementCollector(_doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>())
                ViewSheetSetNames.Add(s.Name);
        }

        public void MarkSetSaved(string name) => LoadedSetName = name ?? "";

        public List<ElementId> GetSelectedElementIds() => Items.Where(i => i.IsSelected).Select(i => i.Id).ToList();

        public void WireSaveSetCommands(Action saveAsNew, Action overwrite)
        {
            _saveSetAsNew = saveAsNew;
            _saveSetOverwrite = overwrite;
        }
        public void SaveSetAsNew() => _saveSetAsNew?.Invoke();
        public void SaveSetOverwrite() => _saveSetOverwrite?.Invoke();

        /// <summary>Builds the export request from the window state and stores it as the settings.</summary>
        public DeliverRequest BuildRequest()
        {
            var s = _settings;
            s.LastOutputFolder = OutputFolder;
            s.SheetParameters = SheetNamingRule.Parameters; s.SheetSeparator = NamingEngine.MakeSafeSeparator(SheetNamingRule.Separator);
            s.LastPrefix = SheetNamingRule.Prefix; s.LastSuffix = SheetNamingRule.Suffix;
            s.ViewParameters = ViewNamingRule.Parameters; s.ViewSeparator = NamingEngine.MakeSafeSeparator(ViewNamingRule.Separator);
            s.LastViewPrefix = ViewNamingRule.Prefix; s.LastViewSuffix = ViewNamingRule.Suffix;
            s.Save();

            return new DeliverRequest
            {
                SheetIds = GetSelectedElementIds(),
                OutputFolder = OutputFolder,
                SheetNamingRule = new NamingRule { Parameters = s.SheetParameters, Separator = s.SheetSeparator, Prefix = s.LastPrefix, Suffix = s.LastSuffix },
                ViewNamingRule = new NamingRule { Parameters = s.ViewParameters, Separator = s.ViewSeparator, Prefix = s.LastViewPrefix, Suffix = s.LastViewSuffix },
                ExportPdf = s.ExportPdf, ExportDwg = s.ExportDwg, ExportIfc = s.ExportIfc, ExportNwc = s.ExportNwc, ExportRvtPackage = s.ExportRvtPackage,
                PdfCombine = s.PdfCombine, PdfCombineFileName = s.PdfCombineFileName, PdfCombineCustomName = s.PdfCombineCustomName,
                PdfRasterQuality = s.PdfRasterQuality, PdfColors = s.PdfColors,
                ViewLinksInBlue = s.ViewLinksInBlue, HideRefWorkPlanes = s.HideRefWorkPlanes, HideUnreferencedViewTags = s.HideUnreferencedViewTags,
                HideScopeBoxes = s.HideScopeBoxes, HideCropBoundaries = s.HideCropBoundaries,
                RegionEdgesMaskCoincidentLines = s.RegionEdgesMaskCoincidentLines, ReplaceHalftoneWithThinLines = s.ReplaceHalftoneWithThinLines,
                DwgSetupName = s.SelectedDwgSetup, DwgCleanupPcp = s.DwgCleanupPcp, DwgAcadVersion = s.DwgAcadVersion,
                DwgBindImagesAsOle = s.DwgBindImagesAsOle, DwgEmbedPdfsAsImage = s.DwgEmbedPdfsAsImage,
                DwgGeneral = s.DwgGeneral ?? DwgOptionsBuilder.ReadFromSetup(_doc, s.SelectedDwgSetup),
                IfcMode = s.IfcMode, IfcSetupName = s.IfcSetupName,
                IfcSetupSnapshot = string.IsNullOrEmpty(s.IfcSetupName) ? null : IfcExporterBridge.ReadModel(_doc, s.IfcSetupName),
                NwcProfileName = s.NwcProfileName, NwcProfileSnapshot = NwcProfileStore.Load(s.NwcProfileName),
                RvtPackageOptions = new TransmitOptions
                {
                    BundleLinkedRvt = s.RvtBundleLinkedRvt, BundleLinkedCad = s.RvtBundleLinkedCad, BundleLinkedImages = s.RvtBundleLinkedImages,
                    BundleLinkedPdfs = s.RvtBundleLinkedPdfs, BundlePointClouds = s.RvtBundlePointClouds, BundleMaterialTextures = s.RvtBundleMaterialTextures,
                    BundleKeynoteFile = s.RvtBundleKeynoteFile, BundleSharedParameterFile = s.RvtBundleSharedParameterFile,
                },
                UseSubfoldersByFormat = s.UseSubfoldersByFormat,
                WriteQaCsvLog = s.WriteQaCsvLog,
            };
        }

        // ── Presets ──────────────────────────────────────────────────────────

        public bool SavePreset(string name, out string error)
        {
            var r = BuildRequest();
            var p = new DeliverPreset
            {
                Name = name, ExportPdf = r.ExportPdf, ExportDwg = r.ExportDwg, ExportIfc = r.ExportIfc, ExportNwc = r.ExportNwc,
                ExportRvtPackage = r.ExportRvtPackage, DwgSetupName = r.DwgSetupName, IfcSetupName = r.IfcSetupName, NwcProfileName = r.NwcProfileName,
                OutputFolderTemplate = r.OutputFolder, UseSubfoldersByFormat = r.UseSubfoldersByFormat, WriteQaCsvLog = r.WriteQaCsvLog,
                SheetNaming = new DeliverNamingRule { Parameters = r.SheetNamingRule.Parameters, Separator = r.SheetNamingRule.Separator, Prefix = r.SheetNamingRule.Prefix, Suffix = r.SheetNamingRule.Suffix },
                ViewNaming = new DeliverNamingRule { Parameters = r.ViewNamingRule.Parameters, Separator = r.ViewNamingRule.Separator, Prefix = r.ViewNamingRule.Prefix, Suffix = r.ViewNamingRule.Suffix },
            };
            if (!DeliverPresetManager.Save(p, out error)) return false;
            if (!PresetNames.Contains(name)) PresetNames.Add(name);
            return true;
        }

        public bool ApplyPreset(string name)
        {
            var p = DeliverPresetManager.Load(name);
            if (p == null) return false;
            var s = _settings;
            s.ExportPdf = p.ExportPdf; s.ExportDwg = p.ExportDwg; s.ExportIfc = p.ExportIfc; s.ExportNwc = p.ExportNwc; s.ExportRvtPackage = p.ExportRvtPackage;
            s.SelectedDwgSetup = p.DwgSetupName; s.IfcSetupName = p.IfcSetupName; s.NwcProfileName = p.NwcProfileName;
            s.UseSubfoldersByFormat = p.UseSubfoldersByFormat; s.WriteQaCsvLog = p.WriteQaCsvLog;
            if (!string.IsNullOrEmpty(p.OutputFolderTemplate)) OutputFolder = p.OutputFolderTemplate;
            SheetNamingRule = new NamingRule { Parameters = p.SheetNaming.Parameters, Separator = p.SheetNaming.Separator, Prefix = p.SheetNaming.Prefix, Suffix = p.SheetNaming.Suffix };
            ViewNamingRule = new NamingRule { Parameters = p.ViewNaming.Parameters, Separator = p.ViewNaming.Separator, Prefix = p.ViewNaming.Prefix, Suffix = p.ViewNaming.Suffix };
            return true;
        }

        public bool DeletePreset(string name, out string error)
        {
            if (!DeliverPresetManager.Delete(name, out error)) return false;
            PresetNames.Remove(name);
            return true;
        }

        // ── NWC profiles and IFC setups ──────────────────────────────────────

        public string ImportNwcProfile(string path)
        {
            var p = NwcProfileXml.ImportFile(path, out var error);
            if (p == null) return error;
            if (!NwcProfileStore.Save(p, out error)) return error;
            if (!NwcProfileNames.Contains(p.Name)) NwcProfileNames.Add(p.Name);
            _settings.NwcProfileName = p.Name;
            return null;
        }

        public string ExportNwcProfile(string path)
        {
            var p = NwcProfileStore.Load(_settings.NwcProfileName);
            if (p == null) return "Profile not found.";
            return NwcProfileXml.ExportFile(p, path, out var error) ? null : error;
        }

        public event Action<string> OnPersistIfcDeleteRequested;
        public event Action<string> OnPersistIfcSaveRequested;

        public IfcSetupSummary IfcSetupSummary => IfcExporterBridge.GetSetupSummary(_doc, _settings.IfcSetupName);

        public void DeleteIfcSetup(string name)
        {
            if (!IfcExporterBridge.DeleteSetup(_doc, name)) return;
            IfcSetupNames.Remove(name);
            OnPersistIfcDeleteRequested?.Invoke(name);
        }

        public void ReprobeIfcExporter()
        {
            IfcExporterBridge.Reprobe();
            IfcSetupNames.Clear();
            foreach (var n in IfcExporterBridge.ListSetupNames(_doc)) IfcSetupNames.Add(n);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
