/*
 * Places a raster image in a Revit view for a link and records the new instance's id on the link.
 * Render picks the image path and first removes what the link placed before, or every image
 * instance in the view when nothing is recorded. It then gets an image type for the path and
 * creates one instance from it. The id list stored on the link is what a later render deletes
 * before placing its own image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;
using PelveRio.SheetBridge.Core;
using PelveRio.SheetBridge.Models;
using PelveRio.SheetBridge.Sources;

namespace PelveRio.SheetBridge.Renderers
{
    /// <summary>
    /// Places an existing raster image onto a view — the link's render cache
    /// image when present, otherwise its source file.
    ///
    /// An existing image type for the same path is reloaded when possible;
    /// otherwise, if no image instance uses it, it is deleted, and a new
    /// image type is created for the path.
    /// </summary>
    public sealed class ImageViewRenderer : IViewRenderer
    {
        public void Render(Document doc, View view, BridgeLink link, PreviewData data)
        {
            if (doc == null || view == null || link == null)
                throw new InvalidOperationException("Image render called without a document, view or link.");

            // The cache image is used only when its path is set and the file exists. Otherwise the
            // source path is taken even if that file is missing, and the check below then throws.
            string imagePath = !string.IsNullOrEmpty(link.RenderCachePath) && File.Exists(link.RenderCachePath)
                ? link.RenderCachePath
                : link.SourcePath;
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                throw new FileNotFoundException("The image to place could not be found: " + (imagePath ?? "<none>"));

            // Purging runs before the type lookup so that instances this link placed earlier are
            // already gone when ResolveImageType checks whether an old type for this path is still
            // in use.
            PurgeView(doc, view, link);

            ImageType imageType = ResolveImageType(doc, imagePath);
            if (imageType == null)
                throw new InvalidOperationException("Revit could not create an image type from: " + imagePath);

            // BoxPlacement.TopRight puts the image's top-right corner at the view origin.
            var placementOpts = new ImagePlacementOptions(
                XYZ.Zero,
                BoxPlacement.TopRight);
            ImageInstance instance = ImageInstance.Create(doc, view, imageType.Id, placementOpts);
            if (instance == null)
                throw new InvalidOperationException("Revit did not place the image into view '" + view.Name + "'.");

            // The list is replaced rather than appended to, so the link then records only this
            // instance.
            link.RenderedElementIds = new List<long> { IdUtil.ToLong(instance.Id) };
        }

        static ImageType ResolveImageType(Document doc, string imagePath)
        {
            ImageType existing = null;
            try
            {
                // Paths are compared case-insensitively on the whole string, and only the first
                // matching type is used. A type whose Path throws gets null from SafePath and
                // never matches.
                existing = new FilteredElementCollector(doc)
                    .OfClass(typeof(ImageType))
                    .Cast<ImageType>()
                    .FirstOrDefault(t => string.Equals(SafePath(t), imagePath, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                SheetBridgeLog.Exception("ImageViewRenderer.FindType", ex);
            }

            if (existing != null)
            {
                try
                {
                    if (existing.CanReload())
                    {
                        existing.Reload();
                        return existing;
                    }
                }
                catch (Exception ex)
                {
                    SheetBridgeLog.Exception("ImageViewRenderer.Reload", ex);
                }

                // The type can't be reloaded: delete it when no image instance
                // uses it, so a fresh type is created for this path below.
                try
                {
                    // If Reload throws, the error is logged and control reaches this step. When an
                    // instance still uses the type, it is kept, and a second type for the same
                    // path is created below.
                    var strayInstances = new FilteredElementCollector(doc)
                        .OfClass(typeof(ImageInstance))
                        .Cast<ImageInstance>()
                        .Any(i => i.GetTypeId() == existing.Id);
                    if (!strayInstances)
                        doc.Delete(existing.Id);
                }
                catch (Exception ex)
                {
                    SheetBridgeLog.Exception("ImageViewRenderer.DropStaleType", ex);
                }
            }

            // The new type is a linked image, created with the relative-path flag off.
            var opts = new ImageTypeOptions(imagePath, false, ImageTypeSource.Link);
            return ImageType.Create(doc, opts);
        }

        static string SafePath(ImageType type)
        {
            // Returning null instead of throwing keeps one unreadable type from failing the whole
            // lookup predicate.
            try { return type?.Path; }
            catch { return null; }
        }

        static void PurgeView(Document doc, View view, BridgeLink link)
        {
            try
            {
                var toDelete = link?.RenderedElementIds;
                if (toDelete != null && toDelete.Count > 0)
                {
                    var ids = new List<ElementId>(toDelete.Count);
                    foreach (long l in toDelete)
                    {
                        var id = IdUtil.FromLong(l);
                        // Ids that no longer resolve to an element are skipped, so Delete receives
                        // only elements that still exist.
                        if (id != null && id != ElementId.InvalidElementId && doc.GetElement(id) != null)
                            ids.Add(id);
                    }
                    if (ids.Count > 0) doc.Delete(ids);
                    // The recorded list is emptied even when none of its ids still existed. The
                    // return means the view-wide fallback runs only when nothing was recorded.
                    toDelete.Clear();
                    return;
                }

                // Fallback: nothing recorded for this link — remove whatever
                // image instances are already in the view before placing the new one.
                var stale = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(ImageInstance))
                    .ToElementIds();
                if (stale != null && stale.Count > 0)
                    doc.Delete(stale);
            }
            catch (Exception ex)
            {
                // Purge failures are logged and not rethrown, so Render still goes on to place the
                // new image.
                SheetBridgeLog.Exception("ImageViewRenderer.Purge", ex);
            }
        }
    }
}
