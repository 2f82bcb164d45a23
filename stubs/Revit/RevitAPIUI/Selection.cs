// Stand-in for Revit's API (RevitAPIUI): selection; picking answers from a queue a caller fills, written from this add-in's calls.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public interface ISelectionFilter { bool AllowElement(Element elem); bool AllowReference(Reference reference, XYZ position); }

    public class Selection
    {
        private readonly Document _doc;
        private List<ElementId> _ids = new List<ElementId>();
        internal Selection(Document doc) { _doc = doc; }
        // References handed to the next Pick calls, as a user would click them; empty means the user cancelled.
        public Queue<IList<Reference>> Picks { get; } = new Queue<IList<Reference>>();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) { _ids = ids.ToList(); }
        public IList<Reference> GetReferences() => _ids.Select(i => new Reference(_doc.GetElement(i))).ToList();

        // An element pick asks the filter about the element only; other picks ask about the reference too.
        private IList<Reference> Next(ObjectType t, ISelectionFilter filter)
        {
            if (Picks.Count == 0) throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return Picks.Dequeue().Where(r => filter == null || (filter.AllowElement(_doc.GetElement(r.ElementId)) && (t == ObjectType.Element || filter.AllowReference(r, r.GlobalPoint)))).ToList();
        }
        public Reference PickObject(ObjectType t) => PickObject(t, null, "");
        public Reference PickObject(ObjectType t, string prompt) => PickObject(t, null, prompt);
        public Reference PickObject(ObjectType t, ISelectionFilter filter) => PickObject(t, filter, "");
        public Reference PickObject(ObjectType t, ISelectionFilter filter, string prompt) => Next(t, filter).FirstOrDefault() ?? throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
        public IList<Reference> PickObjects(ObjectType t) => Next(t, null);
        public IList<Reference> PickObjects(ObjectType t, string prompt) => Next(t, null);
        public IList<Reference> PickObjects(ObjectType t, ISelectionFilter filter) => Next(t, filter);
        public IList<Reference> PickObjects(ObjectType t, ISelectionFilter filter, string prompt) => Next(t, filter);
    }
}
