/*
 * Moves DWG settings between Revit's DWGExportOptions and DwgGeneralOptions in both directions.
 * ReadFromSetup fills a model from a named setup or from default options. Apply writes a model
 * back onto an options object. Enum settings travel as names and are parsed without regard to
 * case. Each write is guarded on its own, so one rejected property does not stop the rest.
 */
using System;
using Autodesk.Revit.DB;

namespace PelveRio.Deliver.Export.Dwg
{
    public static class DwgOptionsBuilder
    {
        /// <summary>
        /// Falls back in layers. With no document, the model keeps its built-in defaults. If the
        /// named setup cannot be found or loaded, fresh default Revit options are read. If even
        /// those cannot be created, the model defaults are returned.
        /// </summary>
        public static DwgGeneralOptions ReadFromSetup(Document doc, string setupName)
        {
            var model = new DwgGeneralOptions();
            if (doc == null) return model;

            DWGExportOptions baseOpts = null;
            try
            {
                // A name that starts with an opening parenthesis is not looked up. It falls
                // through to default options just like a blank name.
                if (!string.IsNullOrWhiteSpace(setupName) && !setupName.StartsWith("(", StringComparison.Ordinal))
                {
                    baseOpts = DWGExportOptions.GetPredefinedOptions(doc, setupName);
                }
            }
            catch { baseOpts = null; }

            if (baseOpts == null)
            {
                try { baseOpts = new DWGExportOptions(); }
                catch { return model; }
            }

            // All reads share one guard. A failure partway leaves earlier properties copied and
            // later ones at the model's defaults.
            try
            {
                model.FileVersion = SafeEnumName(baseOpts.FileVersion, "Default");
                model.ExportAsExternalRefs = !baseOpts.MergedViews;
                model.ExportRoomsAsPolylines = baseOpts.ExportingAreas;
                model.HideScopeBoxes = baseOpts.HideScopeBox;
                model.HideReferencePlanes = baseOpts.HideReferencePlane;
                model.HideUnreferencedViewTags = baseOpts.HideUnreferenceViewTags;
                model.PreserveCoincidentLines = baseOpts.PreserveCoincidentLines;
                model.MarkNonplotLayers = baseOpts.MarkNonplotLayers;
                string suffix = baseOpts.NonplotSuffix;
                // An empty suffix from the setup keeps the model's default "NPLT" instead of
                // blanking it.
                if (!string.IsNullOrEmpty(suffix)) model.NonplotSuffix = suffix;
                model.Colors = SafeEnumName(baseOpts.Colors, "IndexColors");
                model.SolidGeometry = SafeEnumName(baseOpts.ExportOfSolids, "Polymesh");
                model.TargetUnit = SafeEnumName(baseOpts.TargetUnit, "Default");
                model.SharedCoords = baseOpts.SharedCoords;
            }
            catch { }

            return model;
        }

        /// <summary>
        /// Does nothing when either argument is null. A string that does not parse as its enum
        /// leaves the existing value in opts untouched instead of throwing.
        /// </summary>
        public static void Apply(DWGExportOptions opts, DwgGeneralOptions model)
        {
            if (opts == null || model == null) return;

            try
            {
                if (!string.IsNullOrWhiteSpace(model.FileVersion)
                    && Enum.TryParse<ACADVersion>(model.FileVersion, true, out var v))
                {
                    opts.FileVersion = v;
                }
            }
            catch { }

            try { opts.MergedViews = !model.ExportAsExternalRefs; } catch { }
            try { opts.ExportingAreas = model.ExportRoomsAsPolylines; } catch { }
            try { opts.HideScopeBox = model.HideScopeBoxes; } catch { }
            try { opts.HideReferencePlane = model.HideReferencePlanes; } catch { }
            try { opts.HideUnreferenceViewTags = model.HideUnreferencedViewTags; } catch { }
            try { opts.PreserveCoincidentLines = model.PreserveCoincidentLines; } catch { }
            try { opts.MarkNonplotLayers = model.MarkNonplotLayers; } catch { }
            try
            {
                // The suffix is written only while nonplot marking is on. When marking is off,
                // opts keeps whatever suffix it already had.
                if (model.MarkNonplotLayers && !string.IsNullOrEmpty(model.NonplotSuffix))
                    opts.NonplotSuffix = model.NonplotSuffix;
            }
            catch { }

            try
            {
                // Parsing ignores case, so a model value of "indexcolors" still sets
                // ExportColorMode.IndexColors.
                if (!string.IsNullOrWhiteSpace(model.Colors)
                    && Enum.TryParse<ExportColorMode>(model.Colors, true, out var mode))
                {
                    opts.Colors = mode;
                }
            }
            catch { }

            try
            {
                if (!string.IsNullOrWhiteSpace(model.SolidGeometry)
                    && Enum.TryParse<SolidGeometry>(model.SolidGeometry, true, out var sg))
                {
                    opts.ExportOfSolids = sg;
                }
            }
            catch { }

            try
            {
                if (!string.IsNullOrWhiteSpace(model.TargetUnit)
                    && Enum.TryParse<ExportUnit>(model.TargetUnit, true, out var u))
                {
                    opts.TargetUnit = u;
                }
            }
            catch { }

            try { opts.SharedCoords = model.SharedCoords; } catch { }
        }

        /// <summary>
        /// Gives the enum's name, or the fallback when the value is null or ToString throws.
        /// </summary>
        private static string SafeEnumName(object enumValue, string fallback)
        {
            try { return enumValue?.ToString() ?? fallback; } catch { return fallback; }
        }
    }
}
