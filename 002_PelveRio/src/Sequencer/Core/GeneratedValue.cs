using Autodesk.Revit.DB;

namespace PelveRio.Sequencer.Core
{
    /// <summary>
    /// One result per input id, in input order; skipped entries carry an empty Value and a
    /// SkipReason.
    /// </summary>
    public class GeneratedValue
    {
        public ElementId ElementId { get; set; }
        public string Value { get; set; }
        public bool IsSkipped { get; set; }
        public string SkipReason { get; set; }

        /// <summary>
        /// Uygulanacak değerin tipi: String → Parameter.Set(string),
        /// Integer → Parameter.Set(int).
        /// </summary>
        public StorageType StorageType { get; set; }

        /// <summary>
        /// Integer parametrelerde doğrudan Revit'e basılacak değer.
        /// Prefix/suffix uygulanmaz.
        /// </summary>
        public int NumericValue { get; set; }
    }
}
