using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PelveRio.Deliver.Core.Naming
{
    public class NamingRule
    {
        /// Single-parameter accessor over the first entry of Parameters.
        [XmlIgnore] public string SheetParameterName
        {
            // Reading falls back to "Sheet Number" when the list is empty, matching the engine's
            // default. The list itself is not changed.
            get => Parameters.Count > 0 ? Parameters[0] : "Sheet Number";
            set
            {
                // Setting replaces the whole token list. A blank value leaves it empty, and the
                // engine then applies its default.
                Parameters.Clear();
                if (!string.IsNullOrWhiteSpace(value))
                    Parameters.Add(value);
            }
        }

        /// Ordered list of naming-token TEXT strings.
        /// Each can be a plain parameter name ("Revision"), a token expression ("{SheetName}"),
        /// or a synthetic token ("Sheet Number", "View Name", etc.).
        public List<string> Parameters { get; set; } = new List<string> { "Sheet Number" };

        /// <summary>
        /// Null here is treated as "_" by the engine, but an empty string is kept, which joins
        /// tokens with no separator.
        /// </summary>
        public string Separator { get; set; } = "_";

        public string Prefix { get; set; } = "";

        public string Suffix { get; set; } = "";
    }
}
