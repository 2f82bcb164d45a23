// Stand-in for Revit's API (RevitAPI): ducts, pipes and MEP systems, written from this add-in's calls.
namespace Autodesk.Revit.DB
{
    public enum PipeSystemType { UndefinedSystemType, SupplyHydronic, ReturnHydronic, Sanitary, Vent, DomesticHotWater, DomesticColdWater, OtherPipe, FireProtectWet, FireProtectDry }
    public enum DuctSystemType { UndefinedSystemType, SupplyAir, ReturnAir, ExhaustAir, OtherAir }
    public class MEPCurveType : ElementType { }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : MEPCurveType { }
    public class MechanicalSystemType : ElementType { }
    public class MechanicalSystem : MEPSystem { }
    public class Duct : MEPCurve
    {
        /// <summary>
        /// systemTypeId is ignored, unlike Revit, which applies that system type to the new duct.
        /// </summary>
        public static Duct Create(Document doc, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ start, XYZ end)
        { var d = new Duct { TypeId = ductTypeId, LevelId = levelId, Location = new LocationCurve(Line.CreateBound(start, end)), Category = Category.Of(BuiltInCategory.OST_DuctCurves) }; doc.AddElement(d); return d; }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : MEPCurveType { }
    public class PipingSystemType : ElementType { }
    public class PipingSystem : MEPSystem { }
    public class Pipe : MEPCurve
    {
        /// <summary>
        /// As in Duct.Create, systemTypeId is ignored, unlike Revit, which applies that system type
        /// to the new pipe.
        /// </summary>
        public static Pipe Create(Document doc, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ start, XYZ end)
        { var p = new Pipe { TypeId = pipeTypeId, LevelId = levelId, Location = new LocationCurve(Line.CreateBound(start, end)), Category = Category.Of(BuiltInCategory.OST_PipeCurves) }; doc.AddElement(p); return p; }
    }
}
