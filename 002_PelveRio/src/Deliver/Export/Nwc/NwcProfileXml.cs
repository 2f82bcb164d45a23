/*
 * Converts between NwcProfile and the NWC exporter's XML settings format. Import parses the text,
 * takes the first optionset named nwexportrevit at any depth, and copies the fourteen options it
 * knows onto a fresh profile, keeping the whole source text as SourceXmlTemplate. Export parses
 * that template again, or builds a skeleton document, and rewrites only those fourteen options in
 * place, so every other option and every node outside the set is carried over. Both directions
 * share the option-name constants and the index/display mappings, and these must stay consistent
 * with each other.
 */
#nullable disable
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace PelveRio.Deliver.Export.Nwc
{
    /// <summary>
    /// Reads and writes Autodesk's native NWC Export Setting.xml — the same
    /// schema Navisworks' own "Export Settings" dialog produces. On import we
    /// store the full source template so every option in the file is preserved,
    /// then export edits back to the same schema Navisworks consumes directly.
    ///
    /// Schema reference:
    /// http://download.autodesk.com/us/navisworks/schemas/nw-exchange-12.0.xsd
    /// </summary>
    internal static class NwcProfileXml
    {
        private static readonly XNamespace Xsi = (XNamespace)"http://www.w3.org/2001/XMLSchema-instance";
        private const string SchemaLocation = "http://download.autodesk.com/us/navisworks/schemas/nw-exchange-12.0.xsd";

        // Navisworks option names we edit directly. Anything outside this set stays
        // in SourceXmlTemplate (the raw XML we preserved on import) —
        // so options Autodesk ships in future versions aren't silently dropped.
        private const string OptCoordinates = "nwexportrevit_coordinates";
        /// <summary>
        /// Option names are matched with ordinal, case-sensitive comparison in Import's switch and
        /// in EnsureOption, so an option spelled with different case is neither read nor replaced,
        /// and Export appends a second, correctly spelled option beside it.
        /// </summary>
        private const string OptElementParams = "nwexportrevit_element_params";
        private const string OptElementIds = "nwexportrevit_element_ids";
        private const string OptGenericProps = "nwexportrevit_element_generic_properties";
        private const string OptFindMissingMat = "nwexportrevit_element_find_missing_materials";
        private const string OptConstructParts = "nwexportrevit_construction_parts";
        private const string OptLinkedFiles = "nwexportrevit_linked_files";
        private const string OptLinkedCad = "nwexportrevit_linked_CAD_formats";
        private const string OptLights = "nwexportrevit_lights";
        private const string OptRoom = "nwexportrevit_room";
        private const string OptRoomGeometry = "nwexportrevit_room_geometry";
        private const string OptUrls = "nwexportrevit_urls";
        private const string OptDivideLevels = "nwexportrevit_divide_file_into_levels";
        private const string OptFaceting = "nwexportrevit_param_faceting_factor";

        /// <summary>
        /// Parse a Navisworks Export Setting.xml and map its options onto an
        /// NwcProfile. The source XML is stored verbatim in
        /// <see cref="NwcProfile.SourceXmlTemplate"/>; on export, we update only
        /// the options the C# model knows about and emit all other options from
        /// that template untouched.
        ///
        /// Accepts any document containing an nwexportrevit optionset.
        /// </summary>
        public static NwcProfile Import(string xmlText, string profileName, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(xmlText)) { error = "The XML file is empty."; return null; }

            XDocument doc;
            try { doc = XDocument.Parse(xmlText); }
            catch (Exception ex) { error = "Not a valid XML file: " + ex.Message; return null; }

            // Only the first matching set is read; when a document holds several nwexportrevit
            // sets, the profile gets options from that one alone.
            var exportSet = FindExportRevitSet(doc);
            if (exportSet == null)
            {
                error = "This XML has no 'nwexportrevit' options — is it a Navisworks NWC-exporter settings file?";
                return null;
            }

            // Fields that are not parsed start from NwcProfile's defaults, so an option missing
            // from the file, or one whose value can't be read, keeps that default; the template
            // holds the whole input text, not just the set.
            var p = new NwcProfile
            {
                Name = string.IsNullOrWhiteSpace(profileName) ? "Imported" : profileName.Trim(),
                IsBuiltIn = false,
                SourceXmlTemplate = xmlText,
            };

            // Only direct option children of the set are read, and a repeated option is applied
            // each time, so the last readable copy wins.
            foreach (var opt in exportSet.Elements("option"))
            {
                var name = (string)opt.Attribute("name");
                if (string.IsNullOrEmpty(name)) continue;
                var data = opt.Element("data");
                if (data == null) continue;

                switch (name)
                {
                    // Coordinates and parameters are read from the display text of the nested name
                    // element, not from its internal index; e.g. "Project Internal" becomes
                    // "Internal", and an empty value also becomes "Internal".
                    case OptCoordinates:   p.Coordinates = MapCoordinatesFromXml(ReadName(data)); break;
                    case OptElementParams: p.ConvertElementParameters = MapParamsFromXml(ReadName(data)); break;
                    case OptElementIds:    p.ConvertElementIds = ReadBool(data, p.ConvertElementIds); break;
                    case OptGenericProps:  p.ConvertElementProperties = ReadBool(data, p.ConvertElementProperties); break;
                    case OptFindMissingMat: p.TryAndFindMissingMaterials = ReadBool(data, p.TryAndFindMissingMaterials); break;
                    case OptConstructParts: p.ConvertConstructionParts = ReadBool(data, p.ConvertConstructionParts); break;
                    case OptLinkedFiles:    p.ConvertLinkedFiles = ReadBool(data, p.ConvertLinkedFiles); break;
                    case OptLinkedCad:      p.ConvertLinkedCADFormats = ReadBool(data, p.ConvertLinkedCADFormats); break;
                    case OptLights:         p.ConvertLights = ReadBool(data, p.ConvertLights); break;
                    case OptRoom:           p.ConvertRoomAsAttribute = ReadBool(data, p.ConvertRoomAsAttribute); break;
                    case OptRoomGeometry:   p.ExportRoomGeometry = ReadBool(data, p.ExportRoomGeometry); break;
                    case OptUrls:           p.ConvertUrls = ReadBool(data, p.ConvertUrls); break;
                    case OptDivideLevels:   p.DivideFileIntoLevels = ReadBool(data, p.DivideFileIntoLevels); break;
                    // The faceting factor is stored as parsed, with no range check; the export
                    // service's ClampFacetingFactor limits it to 0.1–15 only when it builds
                    // options for Revit.
                    case OptFaceting:       p.FacetingFactor = ReadFloat(data, p.FacetingFactor); break;
                }
            }

            return p;
        }

        /// <summary>Import a .xml file path; reads the text, parses, and returns the profile.</summary>
        public static NwcProfile ImportFile(string path, out string error)
        {
            error = null;
            try
            {
                var text = File.ReadAllText(path);
                // The profile is named after the file, e.g. a path ending in "Clash.xml" gives
                // "Clash"; read failures land in error, and Import's own errors pass through
                // unchanged.
                var nameFromFile = Path.GetFileNameWithoutExtension(path);
                return Import(text, nameFromFile, out error);
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>
        /// Serialize an NwcProfile back to a Navisworks-compatible Export Setting.xml.
        /// Starts from the stored source template (so unknown options are preserved),
        /// then overrides the options the C# model understands. If no source template
        /// is present (profile was built in-app), emit a clean schema-compliant file.
        /// </summary>
        public static string Export(NwcProfile p)
        {
            if (p == null) return null;

            XDocument doc;
            if (!string.IsNullOrWhiteSpace(p.SourceXmlTemplate))
            {
                // A template that fails to parse is dropped in favour of the skeleton, so the
                // export still succeeds.
                try { doc = XDocument.Parse(p.SourceXmlTemplate); }
                catch { doc = null; }
            }
            else doc = null;
            if (doc == null) doc = BuildSkeleton();

            var exportSet = FindExportRevitSet(doc);
            // When the template parses but has no nwexportrevit set, the whole template is
            // replaced, so none of its other content appears in the output.
            if (exportSet == null)
            {
                // Template didn't have a nwexportrevit set — create one from scratch.
                doc = BuildSkeleton();
                exportSet = FindExportRevitSet(doc);
            }

            // Name-valued options carry an index and a display string that must agree: Coordinates
            // "Internal" writes "nwexportrevit_coordinates:0" with "Project Internal", and
            // "Shared" writes ":1" with "Shared".
            SetName(exportSet, OptCoordinates, CoordIndex(p.Coordinates), CoordDisplay(p.Coordinates));
            SetName(exportSet, OptElementParams, ParamIndex(p.ConvertElementParameters), ParamDisplay(p.ConvertElementParameters));
            // All fourteen known options are rewritten, so for these the profile's values replace
            // whatever the template or skeleton held.
            SetBool(exportSet, OptElementIds, p.ConvertElementIds);
            SetBool(exportSet, OptGenericProps, p.ConvertElementProperties);
            SetBool(exportSet, OptFindMissingMat, p.TryAndFindMissingMaterials);
            SetBool(exportSet, OptConstructParts, p.ConvertConstructionParts);
            SetBool(exportSet, OptLinkedFiles, p.ConvertLinkedFiles);
            SetBool(exportSet, OptLinkedCad, p.ConvertLinkedCADFormats);
            SetBool(exportSet, OptLights, p.ConvertLights);
            SetBool(exportSet, OptRoom, p.ConvertRoomAsAttribute);
            SetBool(exportSet, OptRoomGeometry, p.ExportRoomGeometry);
            SetBool(exportSet, OptUrls, p.ConvertUrls);
            SetBool(exportSet, OptDivideLevels, p.DivideFileIntoLevels);
            SetFloat(exportSet, OptFaceting, p.FacetingFactor);

            return ToXmlString(doc);
        }

        /// <summary>Write the profile to a .xml path with Navisworks-compatible schema + encoding.</summary>
        public static bool ExportFile(NwcProfile p, string path, out string error)
        {
            error = null;
            try
            {
                var text = Export(p);
                if (text == null) { error = "Nothing to export."; return false; }
                // The file is written as UTF-8 without a byte-order mark; the declaration that
                // ToXmlString adds already states UTF-8.
                File.WriteAllText(path, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        // ----- Plumbing ----------------------------------------------------

        private static XElement FindExportRevitSet(XDocument doc)
        {
            if (doc == null) return null;
            // Descendants searches at any depth, so the set is found whatever wrapper elements
            // surround it; the set's name is compared ignoring case.
            return doc.Descendants("optionset").FirstOrDefault(e =>
                string.Equals((string)e.Attribute("name"), "nwexportrevit", StringComparison.OrdinalIgnoreCase));
        }

        private static bool ReadBool(XElement data, bool fallback)
        {
            // Casting the element to string gives its concatenated text. Only true/false in any
            // case and 1/0 are accepted; anything else, e.g. "yes", returns the fallback.
            var v = ((string)data ?? "").Trim();
            if (v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1") return true;
            if (v.Equals("false", StringComparison.OrdinalIgnoreCase) || v == "0") return false;
            return fallback;
        }

        private static double ReadFloat(XElement data, double fallback)
        {
            var v = ((string)data ?? "").Trim();
            // Invariant culture makes "0.5" parse the same under every machine locale, while "0,5"
            // fails and returns the fallback; NumberStyles.Float also accepts exponents such as
            // "1e-1".
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;
        }

        private static string ReadName(XElement data)
        {
            var nameEl = data.Element("name");
            // Prefers the text of the nested name element, otherwise uses the data element's own
            // text; the result is trimmed.
            return (string)(nameEl ?? data) is { } v ? v.Trim() : "";
        }

        // Coordinates XML values: anything other than "Shared" (e.g. "Project Internal")
        // maps to "Internal" in the C# model.
        private static string MapCoordinatesFromXml(string display)
        {
            if (IsShared(display)) return "Shared";
            return "Internal";
        }
        private static bool IsShared(string s) => string.Equals((s ?? "").Trim(), "Shared", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Index 1 means Shared and 0 means anything else, matching MapCoordinatesFromXml, which
        /// also sends every non-Shared value to Internal.
        /// </summary>
        private static int CoordIndex(string c) => IsShared(c) ? 1 : 0;
        private static string CoordDisplay(string c) => IsShared(c) ? "Shared" : "Project Internal";

        private static string MapParamsFromXml(string display)
        {
            var v = (display ?? "").Trim().ToLowerInvariant();
            if (v == "none") return "None";
            if (v == "elements") return "Elements";
            return "All";
        }
        /// <summary>
        /// None maps to 0, Elements to 1, and anything else, blank included, to 2, which is the
        /// index BuildSkeleton pairs with "All"; ParamDisplay and MapParamsFromXml use the same
        /// three-way split.
        /// </summary>
        private static int ParamIndex(string p)
        {
            var v = (p ?? "").Trim().ToLowerInvariant();
            if (v == "none") return 0;
            if (v == "elements") return 1;
            return 2;
        }
        private static string ParamDisplay(string p)
        {
            var v = (p ?? "").Trim().ToLowerInvariant();
            if (v == "none") return "None";
            if (v == "elements") return "Elements";
            return "All";
        }

        private static XElement EnsureOption(XElement set, string optName)
        {
            // Only direct children are searched, and a missing option is appended at the end of
            // the set, after all existing ones.
            var existing = set.Elements("option").FirstOrDefault(e =>
                string.Equals((string)e.Attribute("name"), optName, StringComparison.Ordinal));
            if (existing == null)
            {
                existing = new XElement("option", new XAttribute("name", optName));
                set.Add(existing);
            }
            return existing;
        }

        private static void SetBool(XElement set, string optName, bool value)
        {
            var opt = EnsureOption(set, optName);
            // RemoveNodes clears every child of the option, the old data included, but keeps its
            // attributes, so the name attribute that EnsureOption matched on stays.
            opt.RemoveNodes();
            var typeAttr = new XAttribute("type", "bool");
            opt.Add(new XElement("data", typeAttr, value ? "true" : "false"));
        }

        private static void SetFloat(XElement set, string optName, double value)
        {
            var opt = EnsureOption(set, optName);
            opt.RemoveNodes();
            var typeAttr = new XAttribute("type", "float");
            // F6 with invariant culture always writes six decimals and a dot, e.g. 0.5 becomes
            // "0.500000".
            opt.Add(new XElement("data", typeAttr, value.ToString("F6", CultureInfo.InvariantCulture)));
        }

        /// <summary>Write a &lt;data type="name"&gt; with nested &lt;name internal="key"&gt;display&lt;/name&gt;.</summary>
        private static void SetName(XElement set, string optName, int internalIdx, string display)
        {
            var opt = EnsureOption(set, optName);
            opt.RemoveNodes();
            var typeAttr = new XAttribute("type", "name");
            // The internal attribute is the option name, a colon and the index, e.g.
            // "nwexportrevit_element_params:2", and the display text is the element's content.
            var nameEl = new XElement("name",
                new XAttribute("internal", optName + ":" + internalIdx.ToString()),
                display);
            opt.Add(new XElement("data", typeAttr, nameEl));
        }

        private static XDocument BuildSkeleton()
        {
            // Export later overwrites all fourteen known options, so only the three extra options
            // keep the values set here; the skeleton still fixes the order in which the known
            // options appear.
            var set = new XElement("optionset", new XAttribute("name", "nwexportrevit"));
            SetName(set, OptElementParams, 2, "All");
            SetBool(set, OptElementIds, true);
            SetBool(set, OptFindMissingMat, true);
            SetName(set, OptCoordinates, 1, "Shared");
            SetBool(set, OptGenericProps, true);
            SetBool(set, OptUrls, true);
            SetBool(set, OptRoom, true);
            SetBool(set, OptRoomGeometry, false);
            SetBool(set, OptLinkedFiles, false);
            SetBool(set, OptConstructParts, false);
            SetBool(set, OptDivideLevels, true);
            SetFloat(set, OptFaceting, 1.0);
            SetBool(set, OptLinkedCad, false);
            SetBool(set, OptLights, false);
            // UI-only options with harmless defaults:
            SetName(set, "nwexportrevit_section_extract", 1, "Current view");
            SetBool(set, "nwexportrevit_with_type_props", true);
            SetBool(set, "nwexportrevit_separate_custom_props", true);

            // The set sits inside an unnamed optionset and then a file_readers optionset, under an
            // exchange root that carries the schema-location attribute; FindExportRevitSet reaches
            // it at that depth through Descendants.
            return new XDocument(
                new XDeclaration("1.0", "UTF-8", null),
                new XElement("exchange",
                    new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
                    new XAttribute(Xsi + "noNamespaceSchemaLocation", SchemaLocation),
                    new XElement("optionset", new XAttribute("name", ""),
                        new XElement("optionset", new XAttribute("name", "file_readers"),
                            set))));
        }

        private static string ToXmlString(XDocument doc)
        {
            // XElement.ToString leaves out the XDeclaration, so the declaration line is prepended
            // by hand, followed by a blank line; SaveOptions.None keeps the indented layout.
            var text = doc.Root.ToString(SaveOptions.None);
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\r\n\r\n" + text + "\r\n";
        }
    }
}
