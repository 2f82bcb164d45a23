/*
 * Pairs an element with its owning document and, for linked elements, the link instance and host
 * transform; IsLinked means LinkInstance is set, and empty strings stand in otherwise.
 */
using Autodesk.Revit.DB;

namespace PelveRio.InstantClash.Core
{
    internal class PoolElement
    {
        public Element Element { get; set; }
        public Document OwnerDocument { get; set; }
        public RevitLinkInstance LinkInstance { get; set; }
        public Transform HostTransform { get; set; }

        public string DocPath => LinkInstance?.Name ?? "";
        public string LinkInstanceUniqueId => LinkInstance?.UniqueId ?? "";
        public bool IsLinked => LinkInstance != null;
    }
}
