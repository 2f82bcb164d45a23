// Stand-in for Revit's API (RevitAPI): element collector and filters, written from this add-in's calls.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _doc;
        private IEnumerable<Element> _src;
        public FilteredElementCollector(Document doc) { _doc = doc; _src = doc.All.ToList(); }
        public FilteredElementCollector(Document doc, ElementId viewId) : this(doc)
        {
            var view = doc.GetElement(viewId) as View;
            // Visibility in the view here means only the owner view and HiddenIds. Revit also
            // applies the view's crop, category visibility and filters.
            _src = _src.Where(e => !(e is ElementType) && (e.OwnerViewId == viewId || !e.ViewSpecific) && (view == null || !view.HiddenIds.Contains(e.Id)));
        }
        public FilteredElementCollector(Document doc, ICollection<ElementId> ids) : this(doc) { var set = new HashSet<ElementId>(ids); _src = _src.Where(e => set.Contains(e.Id)); }

        private FilteredElementCollector Where(Func<Element, bool> f) { _src = _src.Where(f); return this; }
        public FilteredElementCollector OfClass(Type type) => Where(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory bic) => OfCategoryId(new ElementId(bic));
        public FilteredElementCollector OfCategoryId(ElementId id) => Where(e => e.Category != null && e.Category.Id == id);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => !e.ViewSpecific);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public IList<Element> ToElements() => _src.ToList();
        public ICollection<ElementId> ToElementIds() => _src.Select(e => e.Id).ToList();
        public Element FirstElement() => _src.FirstOrDefault();
        public ElementId FirstElementId() => _src.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _src.Count();
        public IEnumerator<Element> GetEnumerator() => _src.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public abstract class ElementFilter : IDisposable
    {
        protected abstract bool Test(Element e);
        public bool PassesFilter(Element e) => Test(e);
        public void Dispose() { }
    }

    public abstract class ElementQuickFilter : ElementFilter { }
    public abstract class ElementSlowFilter : ElementFilter { }

    public class ElementCategoryFilter : ElementQuickFilter
    {
        private readonly ElementId _id;
        public ElementCategoryFilter(ElementId id) { _id = id; }
        protected override bool Test(Element e) => e.Category != null && e.Category.Id == _id;
    }

    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<ElementId> _ids;
        public ElementMulticategoryFilter(ICollection<ElementId> ids) { _ids = new HashSet<ElementId>(ids); }
        protected override bool Test(Element e) => e.Category != null && _ids.Contains(e.Category.Id);
    }

    public class FamilyInstanceFilter : ElementQuickFilter
    {
        private readonly ElementId _symbol;
        public FamilyInstanceFilter(Document doc, ElementId symbolId) { _symbol = symbolId; }
        protected override bool Test(Element e) => e is FamilyInstance && e.GetTypeId() == _symbol;
    }

    public class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        private readonly Outline _o; private readonly double _tol;
        public BoundingBoxIntersectsFilter(Outline o) : this(o, 0) { }
        public BoundingBoxIntersectsFilter(Outline o, double tol) { _o = o; _tol = tol; }
        protected override bool Test(Element e) { var b = e.BoundingBox; return b != null && _o.Intersects(new Outline(b.Min, b.Max), _tol); }
    }

    public class ElementIntersectsElementFilter : ElementSlowFilter
    {
        private readonly Element _el;
        public ElementIntersectsElementFilter(Element el) { _el = el; }
        /// <summary>
        /// Only bounding boxes are compared, so elements whose boxes overlap pass even when their
        /// shapes don't touch. Revit tests the actual geometry.
        /// </summary>
        protected override bool Test(Element e) { var a = _el.BoundingBox; var b = e.BoundingBox; return a != null && b != null && e.Id != _el.Id && new Outline(a.Min, a.Max).Intersects(new Outline(b.Min, b.Max), 0); }
    }

    public class ElementIntersectsSolidFilter : ElementSlowFilter
    {
        private readonly Solid _s;
        public ElementIntersectsSolidFilter(Solid s) { _s = s; }
        /// <summary>
        /// Bounding boxes again stand in for the solid. Revit intersects the solid's real geometry
        /// with the element's.
        /// </summary>
        protected override bool Test(Element e) { var a = _s.GetBoundingBox(); var b = e.BoundingBox; return b != null && new Outline(a.Min, a.Max).Intersects(new Outline(b.Min, b.Max), 0); }
    }

    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }
        protected override bool Test(Element e) => Filters.Any(f => f.PassesFilter(e));
    }

    public class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(IList<ElementFilter> filters) : base(filters) { }
        protected override bool Test(Element e) => Filters.All(f => f.PassesFilter(e));
    }

    public abstract class ElementLogicalFilter : ElementFilter
    {
        protected readonly List<ElementFilter> Filters;
        protected ElementLogicalFilter(IEnumerable<ElementFilter> filters) { Filters = filters.ToList(); }
        public IList<ElementFilter> GetFilters() => Filters.ToList();
    }
}
