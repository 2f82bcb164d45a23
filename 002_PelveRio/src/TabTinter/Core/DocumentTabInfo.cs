/*
 * Captures a snapshot of one Revit document for tab tinting: its title, lowercase path and folder
 * keys, the family, workshared and read-only flags, whether it is the active document, and a
 * native id read through NativePointerUtils. Capture leaves CurrentColor and HasManualOverride at
 * their defaults for callers to fill in.
 */
using System;
using System.IO;

namespace PelveRio.TabTinter.Core
{
    internal sealed class DocumentTabInfo
    {
        public Autodesk.Revit.DB.Document Document        { get; set; }
        public string Title        { get; set; }
        public string PathKey        { get; set; }
        public string FolderKey    { get; set; }
        public bool   IsFamily     { get; set; }
        public bool   IsWorkshared { get; set; }
        public bool   IsReadOnly   { get; set; }
        public bool   IsActiveDocument { get; set; }
        public System.Windows.Media.Color CurrentColor { get; set; }
        public bool   HasManualOverride { get; set; }

        public long NativeDocId { get; set; }

        /// <summary>
        /// Returns null for a null document. Each Revit property read goes through SafeGet, so a
        /// throwing getter yields null or false instead of aborting the capture.
        /// </summary>
        public static DocumentTabInfo Capture(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Document activeDoc)
        {
            if (doc == null) return null;

            string title = SafeGet(() => doc.Title) ?? "(unnamed)";
            string pathName = SafeGet(() => doc.PathName) ?? string.Empty;

            // Keys are lowercased so comparisons ignore case. An unsaved document titled
            // "Project1" gets the key "unsaved::project1" and an empty folder key, so unsaved
            // documents with the same title share a key.
            string pathKey, folderKey;
            if (!string.IsNullOrWhiteSpace(pathName))
            {
                pathKey   = pathName.ToLowerInvariant();
                try   { folderKey = (Path.GetDirectoryName(pathName) ?? string.Empty).ToLowerInvariant(); }
                catch { folderKey = string.Empty; }
            }
            else
            {
                pathKey   = "unsaved::" + title.ToLowerInvariant();
                folderKey = string.Empty;
            }

            bool isFamily     = SafeGet(() => doc.IsFamilyDocument);
            bool isWorkshared = SafeGet(() => doc.IsWorkshared);
            bool isReadOnly   = SafeGet(() => doc.IsReadOnly);
            // Active status is decided by reference identity with the passed document, not by
            // Equals.
            bool isActive     = activeDoc != null && ReferenceEquals(activeDoc, doc);

            return new DocumentTabInfo
            {
                Document       = doc,
                Title          = title,
                PathKey        = pathKey,
                FolderKey      = folderKey,
                IsFamily       = isFamily,
                IsWorkshared   = isWorkshared,
                IsReadOnly     = isReadOnly,
                IsActiveDocument = isActive,
                NativeDocId    = Core.NativePointerUtils.GetAPIDocumentId(doc)
            };
        }

        /// <summary>
        /// Swallows any exception from the getter and returns default(T), which is null for strings
        /// and false for bools.
        /// </summary>
        private static T SafeGet<T>(Func<T> getter)
        {
            try { return getter(); }
            catch { return default; }
        }
    }
}
