/*
 * Records whether a document is open and whether it is a family document, then answers command
 * availability from those two flags by matching the end of an availability class name. Until
 * Capture runs, the defaults report a document as open and not a family document, so project-only
 * commands show as available. Both flags are volatile, so a thread that reads them later sees the
 * latest capture.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using PelveRio.AIConnector.Core;

namespace PelveRio.Compass.Catalog
{
    /// Document context captured on the API/idle thread before opening the palette.
    /// Used to decide whether a command is available by its AvailabilityClassName.
    internal static class CompassDocContext
    {
        private static volatile bool _isFamilyDocument = false;
        private static volatile bool _hasDocument = true;

        public static bool IsFamilyDocument { get { return _isFamilyDocument; } }
        public static bool HasDocument { get { return _hasDocument; } }

        public static void Capture(UIApplication uiapp)
        {
            bool isFamily = false;
            bool hasDoc = false;
            // Any exception while reading the active document leaves both locals false, so a
            // failed read reports no document.
            try
            {
                Document doc = uiapp != null && uiapp.ActiveUIDocument != null
                    ? uiapp.ActiveUIDocument.Document : null;
                if (doc != null)
                {
                    hasDoc = true;
                    isFamily = doc.IsFamilyDocument;
                }
            }
            catch { }
            // Both flags are assigned only after the read finishes, so they never hold values from
            // two different captures in progress.
            _isFamilyDocument = isFamily;
            _hasDocument = hasDoc;
        }

        public static bool IsAvailable(string availabilityClassName)
        {
            // A null or empty name means the row sets no availability rule, so it is always shown.
            if (string.IsNullOrEmpty(availabilityClassName)) return true;
            if (availabilityClassName.EndsWith("AlwaysAvailability")) return true;
            if (availabilityClassName.EndsWith("MultiModelExportAvailability")) return true;
            if (availabilityClassName.EndsWith("AnyDocumentAvailability")) return _hasDocument;
            // For example, "…ProjectDocumentAvailability" with a family document open gives true
            // && !true, which is false.
            if (availabilityClassName.EndsWith("ProjectDocumentAvailability"))
                return _hasDocument && !_isFamilyDocument;
            if (availabilityClassName.EndsWith("FamilyDocumentAvailability"))
                return _hasDocument && _isFamilyDocument;
            // Unknown/custom availability: leave visible; the command enforces it on click.
            return true;
        }
    }
}
