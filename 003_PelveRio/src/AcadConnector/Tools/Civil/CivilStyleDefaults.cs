using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;

namespace PelveRio.AcadConnector.Tools.Civil
{
    // Picks the first usable style/label-set out of a CivilDocument.Styles
    // collection, for create_* tools that let the caller omit the style id.
    // Returns ObjectId.Null when the collection holds no usable id.
    internal static class CivilStyleDefaults
    {
        /// <summary>
        /// Skips null and erased ids, so an empty collection, or one holding only erased entries,
        /// returns ObjectId.Null.
        /// </summary>
        public static ObjectId First(IEnumerable styleCollection)
        {
            if (styleCollection == null) return ObjectId.Null;
            foreach (ObjectId id in styleCollection)
            {
                if (!id.IsNull && !id.IsErased) return id;
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// civ must not be null, because civ.Styles is read with no check.
        /// </summary>
        public static ObjectId AlignmentStyle(CivilDocument civ) => First(civ.Styles.AlignmentStyles);
        public static ObjectId AlignmentLabelSet(CivilDocument civ) => First(civ.Styles.LabelSetStyles.AlignmentLabelSetStyles);
        public static ObjectId ProfileStyle(CivilDocument civ) => First(civ.Styles.ProfileStyles);
        public static ObjectId ProfileLabelSet(CivilDocument civ) => First(civ.Styles.LabelSetStyles.ProfileLabelSetStyles);
    }
}
