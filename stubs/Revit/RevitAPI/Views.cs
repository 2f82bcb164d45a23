// Stand-in for Revit's API (RevitAPI): views, sheets, schedules and graphics, written from this add-in's calls.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD, Schedule, DraftingView, DrawingSheet, Legend, Report, ProjectBrowser, SystemBrowser, CostReport, LoadsReport, PresureLossReport, PanelSchedule, ColumnSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal }
    public enum ViewFamily { Invalid, ThreeDimensional, Walkthrough, CostReport = 4, Drafting, Legend, FloorPlan, CeilingPlan, AreaPlan, StructuralPlan, Section, Elevation, Detail, Schedule, Sheet, PanelSchedule = 17 }
    public enum TemporaryViewMode { TemporaryHideIsolate = 1 }

    public class View : Element
    {
        internal readonly HashSet<ElementId> HiddenIds = new HashSet<ElementId>();
        internal readonly Dictionary<ElementId, OverrideGraphicSettings> Overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        internal readonly Dictionary<ElementId, OverrideGraphicSettings> CategoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        internal readonly List<ElementId> Filters = new List<ElementId>();
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool IsTemplate { get; set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public int Scale { get; set; } = 100;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public Level GenLevel { get; set; }
        public XYZ ViewDirection { get; set; } = -XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();
        public bool CanBePrinted { get; set; } = true;
        internal readonly HashSet<ElementId> TemporaryHidden = new HashSet<ElementId>();
        public void IsolateElementsTemporary(ICollection<ElementId> ids) { var keep = new HashSet<ElementId>(ids); foreach (var e in Document.All.Where(e => !keep.Contains(e.Id) && !(e is ElementType))) { HiddenIds.Add(e.Id); TemporaryHidden.Add(e.Id); } }
        /// <summary>
        /// The mode argument is ignored and every temporarily hidden element in the document is
        /// shown again.
        /// </summary>
        public void DisableTemporaryViewMode(TemporaryViewMode mode) { foreach (var i in TemporaryHidden) HiddenIds.Remove(i); TemporaryHidden.Clear(); }
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings o) { Overrides[id] = o; }
        public OverrideGraphicSettings GetElementOverrides(ElementId id) => Overrides.TryGetValue(id, out var o) ? o : new OverrideGraphicSettings();
        public void SetCategoryOverrides(ElementId id, OverrideGraphicSettings o) { CategoryOverrides[id] = o; }
        public ICollection<ElementId> GetFilters() => Filters.ToList();
        public void AddFilter(ElementId id) { if (!Filters.Contains(id)) Filters.Add(id); }
        public void RemoveFilter(ElementId id) => Filters.Remove(id);
        public bool IsFilterApplied(ElementId id) => Filters.Contains(id);
        public void SetFilterVisibility(ElementId id, bool v) { FilterVisible[id] = v; }
        /// <summary>
        /// Filter overrides share the element override table here, so GetElementOverrides with a
        /// filter id returns them, unlike Revit, which keeps filter overrides apart.
        /// </summary>
        public void SetFilterOverrides(ElementId id, OverrideGraphicSettings o) { Overrides[id] = o; }
        /// <summary>
        /// The option is ignored and the copy is always named with " Copy 1", while Revit raises
        /// the number for further copies.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption option) { var v = (View)Copy(); v.Name = Name + " Copy 1"; Document.AddElement(v); return v.Id; }
        public bool IsValidViewTemplate(ElementId templateId) => Document.GetElement(templateId) is View t && t.IsTemplate && t.ViewType == ViewType;
        /// <summary>
        /// This always gives true, whereas Revit gives false for view kinds that cannot take
        /// graphic overrides.
        /// </summary>
        public bool AreGraphicsOverridesAllowed() => !IsTemplate || true;
        public bool CanUseTemporaryVisibilityModes() => !IsTemplate && ViewType != ViewType.Schedule && ViewType != ViewType.DrawingSheet;
        public bool CanViewBeDuplicated(ViewDuplicateOption option) => !IsTemplate && ViewType != ViewType.ProjectBrowser && ViewType != ViewType.SystemBrowser;
        internal readonly Dictionary<ElementId, bool> FilterVisible = new Dictionary<ElementId, bool>(), FilterEnabled = new Dictionary<ElementId, bool>();
        public bool GetFilterVisibility(ElementId id) => !FilterVisible.TryGetValue(id, out var v) || v;
        public bool GetIsFilterEnabled(ElementId id) => !FilterEnabled.TryGetValue(id, out var v) || v;
        public void SetIsFilterEnabled(ElementId id, bool v) { FilterEnabled[id] = v; }
        public SketchPlane SketchPlane { get; set; }
    }

    public enum ViewDuplicateOption { Duplicate, WithDetailing, AsDependent }

    public class View3D : View
    {
        public View3D() { ViewType = ViewType.ThreeD; }
        public bool IsPerspective { get; set; }
        public bool IsSectionBoxActive { get; set; }
        private BoundingBoxXYZ _box = new BoundingBoxXYZ();
        public BoundingBoxXYZ GetSectionBox() => _box;
        public static View3D CreateIsometric(Document doc, ElementId typeId) { var v = new View3D { TypeId = typeId, Name = "{3D}" }; doc.AddElement(v); return v; }
    }

    public class ViewPlan : View
    {
        public static ViewPlan Create(Document doc, ElementId typeId, ElementId levelId) { var v = new ViewPlan { TypeId = typeId, GenLevel = doc.GetElement(levelId) as Level, LevelId = levelId }; v.Name = v.GenLevel?.Name ?? "Plan"; doc.AddElement(v); return v; }
        /// <summary>
        /// The area scheme is ignored, so the plan is an ordinary level plan with its type changed
        /// to AreaPlan.
        /// </summary>
        public static ViewPlan CreateAreaPlan(Document doc, ElementId areaSchemeId, ElementId levelId) { var v = Create(doc, ElementId.InvalidElementId, levelId); v.ViewType = ViewType.AreaPlan; return v; }
    }

    public class ViewSection : View
    {
        public static ViewSection CreateSection(Document doc, ElementId typeId, BoundingBoxXYZ box) { var v = new ViewSection { ViewType = ViewType.Section, TypeId = typeId, CropBox = box, Name = "Section " + (doc.All.OfType<ViewSection>().Count() + 1) }; doc.AddElement(v); return v; }
        /// <summary>
        /// The parent view is ignored, and the name counts all section views, so sections and
        /// callouts share one numbering.
        /// </summary>
        public static View CreateCallout(Document doc, ElementId parentViewId, ElementId typeId, XYZ min, XYZ max) { var v = new ViewSection { ViewType = ViewType.Detail, TypeId = typeId, CropBox = new BoundingBoxXYZ { Min = min, Max = max }, Name = "Callout " + (doc.All.OfType<ViewSection>().Count() + 1) }; doc.AddElement(v); return v; }
    }

    public class ViewDrafting : View
    {
        public ViewDrafting() { ViewType = ViewType.DraftingView; }
        public static ViewDrafting Create(Document doc, ElementId typeId) { var v = new ViewDrafting { TypeId = typeId, Name = "Drafting 1" }; doc.AddElement(v); return v; }
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; }
        public ElementId DefaultTemplateId { get; set; } = ElementId.InvalidElementId;
    }

    public class ViewSheet : View
    {
        internal readonly List<ElementId> Viewports = new List<ElementId>();
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }
        public string SheetNumber { get; set; } = "";
        public bool IsPlaceholder { get; set; }
        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(Viewports.Select(v => (Document.GetElement(v) as Viewport)?.ViewId).Where(v => v != null));
        private List<ElementId> _revisions = new List<ElementId>();
        public IList<ElementId> GetAdditionalRevisionIds() => _revisions.ToList();
        public void SetAdditionalRevisionIds(ICollection<ElementId> ids) { _revisions = ids.ToList(); }
        public BoundingBoxUV Outline { get; set; } = new BoundingBoxUV(0, 0, 2.76, 1.95);
        /// <summary>
        /// The title block is ignored and no sheet number is given, unlike Revit, which places the
        /// title block and assigns a unique number.
        /// </summary>
        public static ViewSheet Create(Document doc, ElementId titleBlockTypeId) { var s = new ViewSheet { Name = "Unnamed", Category = Category.Of(BuiltInCategory.OST_Sheets) }; doc.AddElement(s); return s; }
    }

    public class Viewport : Element
    {
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public XYZ Center { get; set; } = XYZ.Zero;
        public XYZ GetBoxCenter() => Center;
        public void SetBoxCenter(XYZ p) { Center = p; }
        /// <summary>
        /// Only a view already placed anywhere is refused; Revit also refuses schedules, templates
        /// and other views that cannot become viewports.
        /// </summary>
        public static bool CanAddViewToSheet(Document doc, ElementId sheetId, ElementId viewId) => !doc.All.OfType<Viewport>().Any(v => v.ViewId == viewId);
        public static Viewport Create(Document doc, ElementId sheetId, ElementId viewId, XYZ p)
        {
            var vp = new Viewport { ViewId = viewId, Center = p, OwnerViewId = sheetId, Category = Category.Of(BuiltInCategory.OST_Viewports) };
            doc.AddElement(vp); (doc.GetElement(sheetId) as ViewSheet)?.Viewports.Add(vp.Id); return vp;
        }
    }

    public class ViewSet : RevitSet<View> { }

    public class ViewSheetSet : Element
    {
        public ViewSet Views { get; set; } = new ViewSet();
    }

    public enum SectionType { Header, Body, Summary, Footer }
    public enum ScheduleFieldType { Instance, ElementType, Count, ViewBased, Formula, Room = 6, ProjectInfo = 9, Material, RevitLinkInstance = 12, RevitLinkType, Space = 15, Analytical }
    public enum HorizontalTextAlignment { Left, Center, Right }

    public class ScheduleFieldId
    {
        public ScheduleFieldId(int v) { IntegerValue = v; }
        public int IntegerValue { get; }
        public override bool Equals(object obj) => obj is ScheduleFieldId o && o.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
    }

    public class SchedulableField
    {
        public SchedulableField() { }
        public SchedulableField(ScheduleFieldType t, ElementId parameterId) { FieldType = t; ParameterId = parameterId; }
        public ScheduleFieldType FieldType { get; set; }
        public ElementId ParameterId { get; set; } = ElementId.InvalidElementId;
        public string Name { get; set; } = "";
        public string GetName(Document doc) => Name.Length > 0 ? Name : ParameterId.Value < 0 ? ((BuiltInParameter)(int)ParameterId.Value).ToString() : doc.GetElement(ParameterId)?.Name ?? "";
    }

    public class ScheduleField
    {
        internal ScheduleField(ScheduleFieldId id, SchedulableField f) { FieldId = id; FieldType = f.FieldType; ParameterId = f.ParameterId; ColumnHeading = f.Name; }
        public ScheduleFieldId FieldId { get; }
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public string ColumnHeading { get; set; }
        public string GetName() => ColumnHeading;
        public bool IsHidden { get; set; }
        public bool IsCalculatedField => FieldType == ScheduleFieldType.Formula;
    }

    public class ScheduleDefinition
    {
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private int _next;
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public bool IsKeySchedule { get; set; }
        public bool IsMaterialTakeoff { get; set; }
        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
        public ScheduleField GetField(ScheduleFieldId id) => _fields.First(f => f.FieldId.Equals(id));
        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();
        public ScheduleField AddField(SchedulableField f) { var s = new ScheduleField(new ScheduleFieldId(_next++), f); _fields.Add(s); return s; }
        internal ViewSchedule Owner { get; set; }
        // The parameters of the scheduled category's elements and of their types, as the document holds them.
        public IList<SchedulableField> GetSchedulableFields()
        {
            var doc = Owner?.Document;
            var items = doc == null ? new List<Element>() : doc.All.Where(e => !(e is ElementType) && e.Category?.Id == CategoryId).ToList();
            var types = items.Select(e => doc.GetElement(e.GetTypeId())).OfType<ElementType>().Distinct();
            return items.SelectMany(e => e._params).Select(p => (t: ScheduleFieldType.Instance, p)).Concat(types.SelectMany(e => e._params).Select(p => (t: ScheduleFieldType.ElementType, p)))
                .GroupBy(f => (f.t, f.p.Definition.Name)).Select(g => new SchedulableField(g.Key.t, g.First().p.Id) { Name = g.Key.Name }).ToList();
        }
    }

    public class ViewSchedule : View
    {
        public ViewSchedule() { ViewType = ViewType.Schedule; Definition.Owner = this; }
        public ScheduleDefinition Definition { get; } = new ScheduleDefinition();
        public TableData Table { get; } = new TableData();
        public bool IsTitleblockRevisionSchedule { get; set; }
        public bool IsInternalKeynoteSchedule { get; set; }
        public TableData GetTableData() => Table;
        public string GetCellText(SectionType section, int row, int col) => Table.GetSectionData(section).GetCellText(row, col);
        public static ViewSchedule CreateSchedule(Document doc, ElementId categoryId)
        {
            var v = new ViewSchedule { Category = Category.Of(BuiltInCategory.OST_Schedules) };
            v.Definition.CategoryId = categoryId;
            // The schedule's table starts empty; unlike Revit, cell text holds only what
            // SetCellText wrote, never rows drawn from the model.
            v.Name = (categoryId.Value < 0 ? Category.GetCategory(doc, categoryId).Name : "Multi-Category") + " Schedule";
            doc.AddElement(v); return v;
        }
    }

    public class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; set; } = ElementId.InvalidElementId;
        public bool IsTitleblockRevisionSchedule { get; set; }
    }

    public class TableData
    {
        private readonly Dictionary<SectionType, TableSectionData> _sections = new Dictionary<SectionType, TableSectionData>();
        public TableSectionData GetSectionData(SectionType t) => _sections.TryGetValue(t, out var s) ? s : _sections[t] = new TableSectionData();
    }

    public enum CellType { Text, Parameter, Calculated, Inherited = 5 }

    public class TableSectionData
    {
        public List<List<string>> Cells { get; } = new List<List<string>>();
        public int NumberOfRows => Cells.Count;
        public int NumberOfColumns => Cells.Count == 0 ? 0 : Cells.Max(r => r.Count);
        /// <summary>
        /// Every cell reports Text, where Revit reports parameter, calculated and other cell kinds.
        /// </summary>
        public CellType GetCellType(int row, int col) => CellType.Text;
        public string GetCellText(int row, int col) => row < Cells.Count && col < Cells[row].Count ? Cells[row][col] : "";
        public void SetCellText(int row, int col, string text) { while (Cells.Count <= row) Cells.Add(new List<string>()); while (Cells[row].Count <= col) Cells[row].Add(""); Cells[row][col] = text; }
        public void InsertColumn(int index) { foreach (var r in Cells) r.Insert(Math.Min(index, r.Count), ""); }
        public void RemoveColumn(int index) { foreach (var r in Cells) if (index < r.Count) r.RemoveAt(index); }
        public void InsertRow(int index) => Cells.Insert(Math.Min(index, Cells.Count), new List<string>());
        public void RemoveRow(int index) => Cells.RemoveAt(index);
        /// <summary>
        /// Widths are not stored.
        /// </summary>
        public void SetColumnWidth(int col, double w) { }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        /// <summary>
        /// The invalid colour is plain black here, so it cannot be told apart from a real black,
        /// while Revit marks it through IsValid.
        /// </summary>
        public static Color InvalidColorValue => new Color(0, 0, 0);
    }

    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        private readonly Dictionary<string, object> _v = new Dictionary<string, object>();
        private OverrideGraphicSettings S(string k, object v) { _v[k] = v; return this; }
        private T G<T>(string k, T d) => _v.TryGetValue(k, out var v) ? (T)v : d;
        public OverrideGraphicSettings SetProjectionLineColor(Color c) => S("plc", c);
        public OverrideGraphicSettings SetCutLineColor(Color c) => S("clc", c);
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) => S("sfc", c);
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) => S("sfp", id);
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color c) => S("cfc", c);
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) => S("cfp", id);
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool v) => S("sfv", v);
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool v) => S("cfv", v);
        public OverrideGraphicSettings SetSurfaceTransparency(int t) => S("tr", t);
        public OverrideGraphicSettings SetProjectionLineWeight(int w) => S("plw", w);
        /// <summary>
        /// Of all the settings stored above, only the projection line colour can be read back.
        /// </summary>
        public Color ProjectionLineColor => G<Color>("plc", Color.InvalidColorValue);
    }

    public enum FillPatternTarget { Drafting, Model }

    public class FillPattern
    {
        public FillPatternTarget Target { get; set; }
        public bool IsSolidFill { get; set; }
    }

    public class FillPatternElement : Element
    {
        public FillPattern Pattern { get; set; } = new FillPattern();
        public FillPattern GetFillPattern() => Pattern;
    }

    public class FilledRegionType : ElementType
    {
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color ForegroundPatternColor { get; set; } = new Color(0, 0, 0);
    }

    public class FilledRegion : Element
    {
        public IList<CurveLoop> Boundaries { get; } = new List<CurveLoop>();
        public void SetLineStyleId(ElementId id) { }
        public static FilledRegion Create(Document doc, ElementId typeId, ElementId viewId, IList<CurveLoop> loops)
        { var f = new FilledRegion { TypeId = typeId, OwnerViewId = viewId }; foreach (var l in loops) f.Boundaries.Add(l); doc.AddElement(f); return f; }
    }

    public class TextNoteType : ElementType { }
    public class FormattedText { public FormattedText(string text) { Text = text; } public string Text { get; set; } public void SetBoldStatus(bool b) { } }
    public class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
    }

    public class TextNote : Element
    {
        public string Text { get => _text.Text; set => _text = new FormattedText(value); }
        private FormattedText _text = new FormattedText("");
        public FormattedText GetFormattedText() => _text;
        public void SetFormattedText(FormattedText t) { _text = t; }
        public static TextNote Create(Document doc, ElementId viewId, XYZ p, string text, ElementId typeId)
        { var t = new TextNote { OwnerViewId = viewId, Text = text, TypeId = typeId, Location = new LocationPoint(p) }; doc.AddElement(t); return t; }
        /// <summary>
        /// Width and horizontal alignment are dropped; only the type id from the options is used.
        /// </summary>
        public static TextNote Create(Document doc, ElementId viewId, XYZ p, double width, string text, TextNoteOptions o) => Create(doc, viewId, p, text, o.TypeId);
    }

    public enum TagOrientation { Horizontal, Vertical }
    public enum TagMode { TM_ADDBY_CATEGORY }

    public class IndependentTag : Element
    {
        internal readonly List<ElementId> Tagged = new List<ElementId>();
        public ICollection<ElementId> GetTaggedLocalElementIds() => Tagged.ToList();
        public IList<Reference> GetTaggedReferences() => Tagged.Select(t => new Reference(t)).ToList();
        public void AddReferences(IList<Reference> refs) { foreach (var r in refs) if (!Tagged.Contains(r.ElementId)) Tagged.Add(r.ElementId); }
        public void RemoveReferences(IList<Reference> refs) { foreach (var r in refs) Tagged.Remove(r.ElementId); }
        /// <summary>
        /// Leader, orientation and point are ignored; the tag has no location and is owned by the
        /// tagged element.
        /// </summary>
        public static IndependentTag Create(Document doc, ElementId typeId, ElementId viewId, Reference r, bool leader, TagOrientation o, XYZ p)
        {
            var t = new IndependentTag { TypeId = typeId, OwnerViewId = viewId };
            t.Tagged.Add(r.ElementId); t.OwnerId = r.ElementId; doc.AddElement(t); return t;
        }
        public static IndependentTag Create(Document doc, ElementId viewId, Reference r, bool leader, TagMode m, TagOrientation o, XYZ p) => Create(doc, ElementId.InvalidElementId, viewId, r, leader, o, p);
    }

    public class SpatialElementTag : Element { public bool HasLeader { get; set; } }
    public class AreaTag : SpatialElementTag { }

    public class Dimension : Element
    {
        public double? Value { get; set; }
        public string ValueOverride { get; set; } = "";
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public string Above { get; set; } = "";
        public string Below { get; set; } = "";
        public View View => Document?.GetElement(OwnerViewId) as View;
        /// <summary>
        /// The raw internal value is printed with no formatting in display units, unlike Revit.
        /// </summary>
        public string ValueString => Value?.ToString() ?? "";
        public ReferenceArray References { get; } = new ReferenceArray();
        public DimensionType DimensionType => Document.GetElement(TypeId) as DimensionType;
        public Curve Curve { get; set; }
    }
    public class DimensionType : ElementType { }

    public class ReferenceArray : RevitArray<Reference> { }

    public enum ImageTypeSource { Import, Link }
    public enum BoxPlacement { Center, TopRight = 2 }

    public class ImageTypeOptions
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource source) { Path = path; }
        public string Path { get; set; }
    }

    public class ImageType : ElementType
    {
        public string Path { get; set; } = "";
        public static ImageType Create(Document doc, ImageTypeOptions o) { var t = new ImageType { Path = o.Path, Name = System.IO.Path.GetFileName(o.Path) }; doc.AddElement(t); return t; }
        public bool CanReload() => System.IO.File.Exists(Path);
        /// <summary>
        /// The image is not reloaded; the call is only recorded in the document's call log.
        /// </summary>
        public void Reload() { Document.Calls.Add("ImageType.Reload " + Path); }
    }

    public class ImagePlacementOptions
    {
        public ImagePlacementOptions(XYZ location, BoxPlacement placement) { Location = location; }
        public XYZ Location { get; set; } = XYZ.Zero;
    }

    public class ImageInstance : Element
    {
        public static ImageInstance Create(Document doc, View view, ElementId typeId, ImagePlacementOptions o)
        { var i = new ImageInstance { OwnerViewId = view.Id, TypeId = typeId, Location = new LocationPoint(o.Location) }; doc.AddElement(i); return i; }
    }

    public class ParameterFilterElement : Element
    {
        public ICollection<ElementId> Categories { get; set; } = new List<ElementId>();
        public ElementFilter ElementFilter { get; set; }
        public ICollection<ElementId> GetCategories() => Categories.ToList();
        public ElementFilter GetElementFilter() => ElementFilter;
        public static ParameterFilterElement Create(Document doc, string name, ICollection<ElementId> cats) { var p = new ParameterFilterElement { Name = name, Categories = cats.ToList() }; doc.AddElement(p); return p; }
        public static ParameterFilterElement Create(Document doc, string name, ICollection<ElementId> cats, ElementFilter f) { var p = Create(doc, name, cats); p.ElementFilter = f; return p; }
    }

    public class SelectionFilterElement : Element
    {
        private readonly HashSet<ElementId> _ids = new HashSet<ElementId>();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) { _ids.Clear(); foreach (var i in ids) _ids.Add(i); }
        public static SelectionFilterElement Create(Document doc, string name) { var s = new SelectionFilterElement { Name = name }; doc.AddElement(s); return s; }
    }
}
