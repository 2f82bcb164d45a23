/*
 * Lists the external files a Revit model depends on, so they can be bundled with its host. Walk
 * runs one walker for each category the TransmitOptions enable, in a fixed order. Each walker
 * appends LinkedItem rows to a shared InventoryResult and turns its own failures into warnings.
 * Afterwards Walk flags every row whose UniqueKey is on the exclusion list. Paths come from
 * ExternalFileReference through ModelPathUtils, with reflection used where the method may not
 * exist on the element type. Rows with no usable path are still listed, with size -1, and material
 * textures come from a depth-limited walk of render assets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace PelveRio.Deliver.Export.Transmit
{
    /// <summary>
    /// One external-file dependency of the active Revit model — linked RVTs, CAD, images, PDFs,
    /// point clouds, shared parameters, keynotes, and material textures bundled alongside the host.
    /// </summary>
    public class LinkedItem
    {
        public LinkContentKind Kind { get; set; }
        /// <summary>
        /// Holds the element's UniqueId for element-based rows, a fixed string for one-per-model
        /// rows such as "keynote-file", or "tex:" plus the lowercased path for textures. Exclusion
        /// matches on this key.
        /// </summary>
        public string UniqueKey { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string OriginalPath { get; set; } = "";     // may be empty for cloud-only links
        /// <summary>
        /// -1 means the path is empty, missing on disk or unreadable; the embedded, lookup-table
        /// and decal placeholders set it directly.
        /// </summary>
        public long SizeBytes { get; set; } = -1;
        public bool IsLoaded { get; set; } = true;
        public bool IsResolved { get; set; } = true;
        public bool IsCloud { get; set; } = false;
        public string Notes { get; set; } = "";
        public int NestedDepth { get; set; } = 0;
        /// <summary>
        /// Set only by Walk after every walker has run; excluded rows stay in Items.
        /// </summary>
        public bool Excluded { get; set; } = false;
    }

    public class InventoryResult
    {
        public List<LinkedItem> Items { get; } = new List<LinkedItem>();
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>
        /// Only positive sizes are summed, so -1 placeholders do not lower the total; sizes 100, -1
        /// and 250 give 350. Excluded rows are still counted here.
        /// </summary>
        public long TotalSizeBytes
        {
            get { return Items.Where(i => i.SizeBytes > 0).Sum(i => i.SizeBytes); }
        }

        /// <summary>
        /// ByKind returns excluded rows too, while CountByKind skips them, so the two can disagree
        /// for the same kind.
        /// </summary>
        public IEnumerable<LinkedItem> ByKind(LinkContentKind k) => Items.Where(i => i.Kind == k);
        public int CountByKind(LinkContentKind k) => Items.Count(i => i.Kind == k && !i.Excluded);
    }

    public static class LinkInventory
    {
        public static InventoryResult Walk(Document doc, TransmitOptions options)
        {
            var res = new InventoryResult();
            if (doc == null) { res.Warnings.Add("Inventory: document is null."); return res; }
            // Defaults let the category flags below be read without null checks.
            options = options ?? new TransmitOptions();

            try
            {
                // The walkers run in this fixed order, so Items stays grouped by category in the
                // same order.
                if (options.BundleLinkedRvt) WalkRvtLinks(doc, res);
                if (options.BundleLinkedCad) WalkCadLinks(doc, res);
                if (options.BundleLinkedImages) WalkImageLinks(doc, res);
                if (options.BundleLinkedPdfs) WalkPdfLinks(doc, res);
                if (options.BundlePointClouds) WalkPointClouds(doc, res);
                if (options.BundleKeynoteFile) WalkKeynoteFile(doc, res);
                if (options.BundleSharedParameterFile) WalkSharedParamFile(doc, res);
                if (options.BundleMaterialTextures) WalkMaterialTextures(doc, res);
                if (options.BundleLookupTables) WalkLookupTables(doc, res);
                if (options.BundleDecals) WalkDecals(doc, res);

                // Mark excluded items
                var excluded = new HashSet<string>(options.ExcludedLinkUniqueIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                // The set compares keys without regard to case, a null list counts as empty and
                // unknown keys change nothing. Rows with an empty key are matched only if the list
                // holds an empty string.
                foreach (var item in res.Items)
                    if (excluded.Contains(item.UniqueKey)) item.Excluded = true;
            }
            catch (Exception ex)
            {
                // Each walker catches its own errors, so this mainly covers the exclusion step and
                // anything thrown outside a walker's own try.
                res.Warnings.Add($"Inventory walk threw: {ex.GetType().Name} — {ex.Message}");
            }
            return res;
        }

        // ---- Per-category walkers ----

        private static void WalkRvtLinks(Document doc, InventoryResult res)
        {
            try
            {
                // Walks link types, not placed instances, so a model placed several times yields
                // one row.
                foreach (RevitLinkType t in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>().ToList())
                {
                    string path = "";
                    bool isCloud = false;
                    bool isLoaded = true;
                    bool isResolved = true;
                    try
                    {
                        ExternalFileReference fileRef = t.GetExternalFileReference();
                        if (fileRef != null)
                        {
                            // Uses the absolute path; if any lookup fails, the path stays empty
                            // and the size falls back to -1.
                            ModelPath mp = fileRef.GetAbsolutePath();
                            if (mp != null)
                            {
                                try { path = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp); }
                                catch { path = ""; }
                                // The cloud flag is read separately, so a cloud link can still get
                                // a path from the conversion above.
                                try { isCloud = mp.CloudPath; } catch { /* older API */ }
                            }
                        }
                    }
                    catch { /* keep defaults */ }

                    res.Items.Add(new LinkedItem
                    {
                        Kind = LinkContentKind.LinkedRvt,
                        UniqueKey = SafeUniqueId(t),
                        DisplayName = SafeName(t),
                        OriginalPath = path,
                        SizeBytes = SafeFileSize(path),
                        IsCloud = isCloud,
                        IsLoaded = isLoaded,
                        IsResolved = isResolved,
                        NestedDepth = 0,
                        Notes = isCloud ? "Cloud-resident link" : ""
                    });
                }
            }
            catch (Exception ex)
            {
                res.Warnings.Add($"RVT link walk: {ex.Message}");
            }
        }

        private static void WalkCadLinks(Document doc, InventoryResult res)
        {
            try
            {
                // Same pattern as the RVT walk but without a cloud flag; the item's other flags
                // keep their class defaults.
                foreach (CADLinkType t in new FilteredElementCollector(doc).OfClass(typeof(CADLinkType)).Cast<CADLinkType>().ToList())
                {
                    string path = "";
                    try
                    {
                        ExternalFileReference fileRef = t.GetExternalFileReference();
                        if (fileRef != null)
                        {
                            ModelPath mp = fileRef.GetAbsolutePath();
                            if (mp != null)
                            {
                                try { path = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp); }
                                catch { /* keep empty */ }
                            }
                        }
                    }
                    catch { }

                    res.Items.Add(new LinkedItem
                    {
                        Kind = LinkContentKind.LinkedCad,
                        UniqueKey = SafeUniqueId(t),
                        DisplayName = SafeName(t),
                        OriginalPath = path,
                        SizeBytes = SafeFileSize(path)
                    });
                }
            }
            catch (Exception ex)
            {
                res.Warnings.Add($"CAD link walk: {ex.Message}");
            }
        }

        private static void WalkImageLinks(Document doc, InventoryResult res)
        {
            try
            {
                // Image types can also reference PDFs, which is why this walk sorts by extension
                // further down.
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ImageType)).ToList())
                {
                    string path = "";
                    string display = SafeName(e);
                    try
                    {
                        ExternalFileReference fileRef = e.GetExternalFileReference();
                        if (fileRef != null)
                        {
                            ModelPath mp = fileRef.GetAbsolutePath();
                            if (mp != null)
                            {
                                try { path = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp); }
                                catch { }
                            }
                        }
                    }
                    catch { }

                    // An image with no external path is still listed as an embedded placeholder
                    // with size -1.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        // Embedded image, no external file → nothing to bundle.
                        // Still record it so the list shows it.
                        res.Items.Add(new LinkedItem
                        {
                            Kind = LinkContentKind.LinkedImage,
                            UniqueKey = SafeUniqueId(e),
                            DisplayName = display,
                            OriginalPath = "(embedded)",
                            SizeBytes = -1,
                            Notes = "Image embedded inside RVT — nothing to bundle separately."
                        });
                        continue;
                    }

                    // The extension check ignores case, so "plan.PDF" becomes a PdfSheet row and
                    // any other extension stays LinkedImage.
                    var kind = IsPdfPath(path) ? LinkContentKind.PdfSheet : LinkContentKind.LinkedImage;
                    res.Items.Add(new LinkedItem
                    {
                        Kind = kind,
                        UniqueKey = SafeUniqueId(e),
                        DisplayName = display,
                        OriginalPath = path,
                        SizeBytes = SafeFileSize(path)
                    });
                }
            }
            catch (Exception ex)
            {
                res.Warnings.Add($"Image link walk: {ex.Message}");
            }
        }

        // PDF links are picked up by the image walker above through the PDF extension check.
        private static void WalkPdfLinks(Document doc, InventoryResult res) { }

        private static void WalkPointClouds(Document doc, InventoryResult res)
        {
            // A small reflection probe keeps both common API shapes working.
            try
            {
                // Each point cloud type gives exactly one row, whether or not a path was found.
                foreach (PointCloudType pcInst in new FilteredElementCollector(doc).OfClass(typeof(PointCloudType)).Cast<PointCloudType>().ToList())
                {
                    string path = "";
                    try
                    {
                        // Looks up a public, parameterless instance method by name; if it is
                        // absent, the path stays empty and the cloud fallback below is tried.
                        MethodInfo method = pcInst.GetType().GetMethod("GetExternalFileReference", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                        if (method != null)
                        {
                            // A null return or any other type fails the pattern match and is
                            // skipped.
                            if (method.Invoke(pcInst, null) is ExternalFileReference fileRef)
                            {
                                ModelPath mp = fileRef.GetAbsolutePath();
                                if (mp != null)
                                {
                                    try { path = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp); }
                                    catch { }
                                }
                            }
                        }

                        if (string.IsNullOrWhiteSpace(path))
                        {
                            // Used only when the file reference gave nothing, and only a non-blank
                            // string return is taken as the path.
                            MethodInfo cloudMethod = pcInst.GetType().GetMethod("GetCloudPath", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                            if (cloudMethod != null && cloudMethod.Invoke(pcInst, null) is string cloud && !string.IsNullOrWhiteSpace(cloud))
                                path = cloud;
                        }
                    }
                    catch { }

                    res.Items.Add(new LinkedItem
                    {
                        Kind = LinkContentKind.PointCloud,
                        UniqueKey = SafeUniqueId(pcInst),
                        DisplayName = SafeName(pcInst),
                        OriginalPath = path,
                        SizeBytes = SafeFileSize(path),
                        Notes = "Point clouds can be very large — verify disk space."
                    });
                }
            }
            catch (Exception ex) { res.Warnings.Add($"Point cloud walk: {ex.Message}"); }
        }

        private static void WalkKeynoteFile(Document doc, InventoryResult res)
        {
            try
            {
                // Each early return leaves no keynote row; the fixed key means there is at most
                // one such row per walk.
                KeynoteTable kt = KeynoteTable.GetKeynoteTable(doc);
                if (kt == null) return;
                ExternalFileReference fileRef = kt.GetExternalFileReference();
                if (fileRef == null) return;
                ModelPath mp = fileRef.GetAbsolutePath();
                if (mp == null) return;
                string path = "";
                try { path = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp); } catch { }
                if (string.IsNullOrWhiteSpace(path)) return;

                res.Items.Add(new LinkedItem
                {
                    Kind = LinkContentKind.KeynoteFile,
                    UniqueKey = "keynote-file",
                    DisplayName = System.IO.Path.GetFileName(path),
                    OriginalPath = path,
                    SizeBytes = SafeFileSize(path)
                });
            }
            catch { /* keynote not in this model */ }
        }

        private static void WalkSharedParamFile(Document doc, InventoryResult res)
        {
            try
            {
                // The path comes from the Revit application rather than the document, so it
                // reflects the session's setting; a null Application gives an empty path and no
                // row.
                string path = doc.Application?.SharedParametersFilename ?? "";
                if (string.IsNullOrWhiteSpace(path)) return;
                // File must exist for bundling to make sense; if Revit has the filename set but
                // the file gone, skip.
                if (!System.IO.File.Exists(path)) return;
                res.Items.Add(new LinkedItem
                {
                    Kind = LinkContentKind.SharedParameterFile,
                    UniqueKey = "shared-params-file",
                    DisplayName = System.IO.Path.GetFileName(path),
                    OriginalPath = path,
                    SizeBytes = SafeFileSize(path),
                    Notes = "Application-level setting — applies if recipient opens the host in the same Revit session."
                });
            }
            catch { /* */ }
        }

        private static void WalkMaterialTextures(Document doc, InventoryResult res)
        {
            // Each material element can hold a render-appearance asset whose connected
            // bitmap nodes point to external image files. Every distinct image path is
            // listed once, tagged with the first material that uses it.
            try
            {
                // An empty list ends the walk early, before any dictionary is built.
                List<Material> mats = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                if (mats.Count == 0) return;

                // Keys are compared without regard to case, so "C:\T\a.png" and "c:\t\A.PNG" count
                // as one texture, stored under the spelling seen first.
                var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);  // path -> material name

                foreach (Material m in mats)
                {
                    try
                    {
                        ElementId appearId = m.AppearanceAssetId;
                        // Materials without an appearance asset are skipped, as are ids that do
                        // not resolve to an AppearanceAssetElement.
                        if (appearId == ElementId.InvalidElementId) continue;
                        AppearanceAssetElement appearElem = doc.GetElement(appearId) as AppearanceAssetElement;
                        if (appearElem == null) continue;
                        Autodesk.Revit.DB.Visual.Asset asset = appearElem.GetRenderingAsset();
                        if (asset == null) continue;
                        // A null material name is replaced so the display label still has text.
                        WalkAssetForTextures(asset, m.Name ?? "(material)", seen);
                    }
                    catch { /* one bad material shouldn't kill the walk */ }
                }

                // One row per distinct path. Because the key is lowercased, it matches the
                // case-insensitive deduplication above.
                foreach (var kv in seen)
                {
                    string path = kv.Key, mat = kv.Value;
                    res.Items.Add(new LinkedItem
                    {
                        Kind = LinkContentKind.MaterialTexture,
                        UniqueKey = "tex:" + path.ToLowerInvariant(),
                        DisplayName = System.IO.Path.GetFileName(path) + "  (" + mat + ")",
                        OriginalPath = path,
                        SizeBytes = SafeFileSize(path)
                    });
                }
            }
            catch (Exception ex) { res.Warnings.Add($"Material textures: {ex.Message}"); }
        }

        /// <summary>
        /// Depth-first scan of a render Asset's properties for string-typed bitmap paths.
        /// Capped on recursion depth so deeply nested asset graphs don't blow the stack.
        /// </summary>
        private static void WalkAssetForTextures(
            Autodesk.Revit.DB.Visual.Asset asset, string materialName,
            Dictionary<string, string> seen, int depth = 0)
        {
            // The root call has depth 0, so at most nine levels (0 to 8) are visited before
            // recursion stops.
            if (asset == null || depth > 8) return;
            int n;
            // If the size cannot be read, the whole asset is skipped; a failing single property
            // only skips that index.
            try { n = asset.Size; } catch { return; }
            for (int i = 0; i < n; i++)
            {
                Autodesk.Revit.DB.Visual.AssetProperty prop;
                try { prop = asset[i]; } catch { continue; }
                if (prop == null) continue;

                // Plain string value that looks like a bitmap path
                if (prop is Autodesk.Revit.DB.Visual.AssetPropertyString sp)
                {
                    string v = "";
                    try { v = sp.Value ?? ""; } catch { }
                    if (!string.IsNullOrWhiteSpace(v))
                    {
                        // Some string properties hold multiple paths separated by '|'
                        foreach (string candidate in SplitTexturePathCandidates(v))
                        {
                            if (!LooksLikeBitmapPath(candidate)) continue;
                            // The first material to reach a path keeps it, so later materials
                            // sharing the texture are not named in its row.
                            if (!seen.ContainsKey(candidate))
                                seen[candidate] = materialName;
                        }
                    }
                }

                // Connected sub-asset (e.g. a bitmap node hanging off a parallax/normal-map node)
                Autodesk.Revit.DB.Visual.Asset child = null;
                // Recursion follows single connected assets whether or not the parent property was
                // a string.
                try { child = prop.GetSingleConnectedAsset(); } catch { }
                if (child != null)
                    WalkAssetForTextures(child, materialName, seen, depth + 1);
            }
        }

        /// <summary>Some AssetPropertyStrings hold a single path; some hold '|'-joined paths.
        /// Split into individual candidates.</summary>
        private static IEnumerable<string> SplitTexturePathCandidates(string raw)
        {
            // For example, "C:\a.png | C:\b.png" gives "C:\a.png" and "C:\b.png", and empty
            // segments between pipes are dropped.
            if (string.IsNullOrWhiteSpace(raw)) yield break;
            foreach (string part in raw.Split('|'))
            {
                string p = part?.Trim();
                if (!string.IsNullOrWhiteSpace(p)) yield return p;
            }
        }

        /// <summary>True if a string looks like a real bitmap path we should bundle —
        /// has a known image extension AND exists for an absolute path.</summary>
        private static bool LooksLikeBitmapPath(string s)
        {
            // The order is cheap text checks first, then the extension, and the disk check last.
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Skip library references containing ":?" and material thumbnails.
            if (s.IndexOf(":?", StringComparison.Ordinal) >= 0) return false;
            if (s.IndexOf("MaterialThumbnails", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            string ext;
            // Lowercasing lets "WOOD.JPG" match the ".jpg" case; a path that GetExtension rejects
            // counts as not a bitmap.
            try { ext = System.IO.Path.GetExtension(s)?.ToLowerInvariant() ?? ""; }
            catch { return false; }
            switch (ext)
            {
                case ".jpg": case ".jpeg": case ".png": case ".bmp": case ".tif":
                case ".tiff": case ".tga": case ".exr": case ".hdr": case ".dds":
                case ".webp":
                    // Only treat as bitmap when the path is absolute and exists.
                    try
                    {
                        // A relative path like "textures\wood.jpg" is rejected even if it exists
                        // relative to the working folder.
                        if (!System.IO.Path.IsPathRooted(s)) return false;
                        if (!System.IO.File.Exists(s)) return false;
                        return true;
                    }
                    catch { return false; }
                default:
                    return false;
            }
        }

        private static void WalkLookupTables(Document doc, InventoryResult res)
        {
            // Revit doesn't expose a public API to enumerate lookup tables directly, so
            // report a coarse summary row when at least one loaded family exists.
            try
            {
                // Only the family count is read, and it yields one summary row with size -1, not
                // one row per table.
                int fams = new FilteredElementCollector(doc).OfClass(typeof(Family)).GetElementCount();
                if (fams == 0) return;

                res.Items.Add(new LinkedItem
                {
                    Kind = LinkContentKind.LookupTable,
                    UniqueKey = "lookup-tables-summary",
                    DisplayName = $"{fams} loaded family/ies",
                    OriginalPath = "",
                    SizeBytes = -1,
                    Notes = "Lookup tables embedded in loaded families. Recipients must keep the " +
                            "linked families intact; per-table extraction not bundled."
                });
            }
            catch (Exception ex) { res.Warnings.Add($"Lookup tables walk: {ex.Message}"); }
        }

        private static void WalkDecals(Document doc, InventoryResult res)
        {
            // Decal types reference picture files.
            try
            {
                // Find the first built-in category whose name contains "Decal".
                Type bicT = typeof(BuiltInCategory);
                BuiltInCategory? bic = null;
                // Takes the first name containing "Decal" in Enum.GetNames order, so the category
                // chosen depends on the enum this Revit version defines.
                foreach (string n in Enum.GetNames(bicT))
                {
                    if (n.IndexOf("Decal", StringComparison.OrdinalIgnoreCase) >= 0)
                    { bic = (BuiltInCategory)Enum.Parse(bicT, n); break; }
                }
                // With no such category there are no decal rows and no warning.
                if (!bic.HasValue) return;

                // Only element types are collected, so placed decal instances do not add rows.
                IList<Element> decalTypes = new FilteredElementCollector(doc)
                    .OfCategory(bic.Value).WhereElementIsElementType().ToElements();

                if (decalTypes.Count == 0) return;

                // Try to get the picture path off the decal type via reflection.
                foreach (Element dt in decalTypes)
                {
                    string path = "";
                    try
                    {
                        // Uses the same reflection probe as point clouds; if the method is
                        // missing, the row is marked embedded.
                        MethodInfo m = dt.GetType().GetMethod("GetExternalFileReference", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                        if (m != null)
                        {
                            if (m.Invoke(dt, null) is ExternalFileReference fileRef)
                            {
                                ModelPath mp = fileRef.GetAbsolutePath();
                                if (mp != null)
                                {
                                    try { path = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp); }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch { }

                    string display = SafeName(dt);
                    // The empty-path test is repeated for each field, so path, size and note
                    // switch together to the embedded placeholder.
                    res.Items.Add(new LinkedItem
                    {
                        Kind = LinkContentKind.Decal,
                        UniqueKey = SafeUniqueId(dt),
                        DisplayName = display,
                        OriginalPath = string.IsNullOrWhiteSpace(path) ? "(embedded)" : path,
                        SizeBytes = string.IsNullOrWhiteSpace(path) ? -1 : SafeFileSize(path),
                        Notes = string.IsNullOrWhiteSpace(path)
                            ? "Decal image embedded inside RVT — nothing to bundle separately."
                            : ""
                    });
                }
            }
            catch (Exception ex) { res.Warnings.Add($"Decal walk: {ex.Message}"); }
        }

        // ---- Helpers (return safe defaults instead of throwing) ----

        private static string SafeUniqueId(Element e) { try { return e?.UniqueId ?? ""; } catch { return ""; } }
        /// <summary>
        /// Both null elements and throwing getters give "(unnamed)", so display names are never
        /// null.
        /// </summary>
        private static string SafeName(Element e)     { try { return e?.Name ?? "(unnamed)"; } catch { return "(unnamed)"; } }

        /// <summary>
        /// Returns -1 for empty, missing or unreadable paths, which TotalSizeBytes then leaves out.
        /// </summary>
        private static long SafeFileSize(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return -1;
            try { if (!System.IO.File.Exists(path)) return -1; return new System.IO.FileInfo(path).Length; }
            catch { return -1; }
        }

        /// <summary>
        /// Only the final extension counts, without regard to case, so "a.pdf.png" is not a PDF.
        /// </summary>
        private static bool IsPdfPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try { return string.Equals(System.IO.Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }
}
