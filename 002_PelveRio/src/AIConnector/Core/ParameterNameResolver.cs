using System;
using Autodesk.Revit.DB;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Resolves a requested parameter name against an element the way the project actually
    /// names it.
    ///
    /// Why this exists: Revit parameter names are case-sensitive at <c>LookupParameter</c>.
    /// A request quoting a parameter with the wrong casing would otherwise report it as
    /// missing even though the parameter exists.
    ///
    /// <see cref="Lookup"/> first tries the exact name (instance, then type); on a miss it
    /// scans the element's parameters with a case-insensitive compare and, if found,
    /// remembers Revit's own casing as <see cref="ResolvedName"/>.
    ///
    /// The number of scans is bounded (<see cref="ProbeLimit"/>) so a genuinely absent name
    /// stays cheap when swept across many elements.
    /// </summary>
    internal sealed class ParameterNameResolver
    {
        /// <summary>
        /// This caps scans for each resolver instance, not for each element; after 25 misses, later
        /// elements get only the exact lookups.
        /// </summary>
        public const int ProbeLimit = 25;

        private readonly string _requested;
        private string          _resolved;
        private int             _probes;

        /// <param name="requestedName">The name exactly as the caller sent it.</param>
        public ParameterNameResolver(string requestedName)
        {
            // A null name becomes empty, and LookupExact then returns null for it at once.
            _requested = requestedName ?? "";
        }

        /// <summary>
        /// The name found by a case-insensitive scan, in Revit's own casing; null while no
        /// correction has been made.
        /// </summary>
        public string ResolvedName => _resolved;

        /// <summary>True when the parameter was found only after a casing correction.</summary>
        public bool CasingCorrected => _resolved != null
                                       && !string.Equals(_resolved, _requested, StringComparison.Ordinal);

        /// <summary>True when the name was found under at least one probed element.</summary>
        public bool FoundAnywhere { get; private set; }

        /// <summary>True when the most recent hit lived on the element's type, not the instance.</summary>
        public bool LastHitOnType { get; private set; }

        /// <summary>
        /// Looks the parameter up on the element, falling back to the type when the instance
        /// doesn't carry it — mirroring Revit's native Properties panel, which shows both in one
        /// editor. A plain <c>LookupParameter</c> returns only the instance copy.
        /// </summary>
        public Parameter Lookup(Element el, Document doc)
        {
            if (el == null) return null; // caller surfaces "no valid element for this category"

            bool onType;
            // Once a casing has been resolved it is reused for every later element, on the
            // assumption that the same name is spelled the same across the sweep.
            var p = LookupExact(el, doc, _resolved ?? _requested, out onType);

            // Scanning happens only until one casing is found; after that a miss is reported as a
            // plain miss without another scan.
            if (p == null && _resolved == null && _probes < ProbeLimit)
            {
                _probes++;
                var found = ScanIgnoringCase(el, doc, _requested);
                if (found != null)
                {
                    _resolved = found;
                    // This second lookup sets onType for the corrected name, because the scan
                    // itself does not report where the name was found.
                    p = LookupExact(el, doc, _resolved, out onType);
                }
            }

            if (p != null)
            {
                FoundAnywhere = true;
                // A later miss leaves this flag from the previous hit unchanged.
                LastHitOnType = onType;
            }
            return p;
        }

        // Instance first, then the type — as in Revit's Properties panel, the instance value wins.
        private static Parameter LookupExact(Element el, Document doc, string name, out bool onType)
        {
            onType = false;
            if (string.IsNullOrEmpty(name)) return null;
            var p = el.LookupParameter(name);
            if (p != null) return p;
            try
            {
                var tid = el.GetTypeId();
                // An element with no type returns InvalidElementId, so the type lookup is skipped.
                if (tid != null && tid != ElementId.InvalidElementId)
                {
                    p = doc?.GetElement(tid)?.LookupParameter(name);
                    if (p != null) { onType = true; return p; }
                }
            }
            catch { /* type not resolvable — instance result stands */ }
            return null;
        }

        /// <summary>
        /// Walks the instance — then, failing that, the element's type — checking each
        /// parameter name with an ordinal-ignore-case compare. At most
        /// <see cref="ProbeLimit"/> such scans run per resolver, which keeps a miss cheap.
        /// </summary>
        private static string ScanIgnoringCase(Element el, Document doc, string wanted)
        {
            // If the instance has a case-insensitive match, it wins even when the type has one
            // too.
            var found = ScanNames(el, wanted);
            if (found != null) return found;

            try
            {
                var typeId = el.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    var type = doc?.GetElement(typeId);
                    if (type != null) return ScanNames(type, wanted);
                }
            }
            catch
            {
                // Type lookup can fail on exotic system families; the instance result stands.
            }
            return null;
        }

        private static string ScanNames(Element el, string wanted)
        {
            try
            {
                foreach (Parameter p in el.Parameters)
                {
                    string n = p?.Definition?.Name;
                    if (!string.IsNullOrEmpty(n)
                        && string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase))
                        return n;
                }
            }
            catch
            {
                // Element.Parameters can throw on a partially-initialized element.
            }
            return null;
        }
    }
}
