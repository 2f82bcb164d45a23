using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;

namespace PelveRio.Commands.Families;

/// <summary>
/// IExternalEventHandler that performs the actual placement inside a Revit transaction.
/// </summary>
public class PlaceFamilyHandler : IExternalEventHandler
{
    /// <summary>
    /// Set on every Execute call and not read elsewhere in the shown code.
    /// </summary>
    private UIApplication _uiApp;

    // --- Cross-thread boundary: written by command thread, read by Execute() ---
    public double North { get; set; }
    /// <summary>
    /// These are metres: the window converts typed text to metres before raising the event, and
    /// SharedToInternal and ProjectBasePointToInternal treat them as metres.
    /// </summary>
    public double East { get; set; }
    public double Elev { get; set; }
    public CoordinateReferenceMode Mode { get; set; }
    public FamilySymbol Symbol { get; set; }
    /// <summary>
    /// Only forwarded to the result window for formatting; the values above are already metres, so
    /// it plays no part in the conversion.
    /// </summary>
    public ForgeTypeId DisplayUnit { get; set; }
    // ---------------------------------------------------------------------------

    public void Execute(UIApplication uiApp)
    {
        _uiApp = uiApp;
        var uiDoc = uiApp.ActiveUIDocument;
        var doc = uiDoc.Document;

        // Symbol stays null until a PlaceRequested handler has copied event data in, so an event
        // raised before that arrives here with nothing to place.
        if (Symbol == null)
        {
            Common.UI.VelmetixConfirmDialog.ShowInfo(
                "VELMETIX Tools — Place Family",
                "No family selected",
                "Select a family type before placing.",
                Common.UI.VelmetixConfirmIntent.Warning,
                Common.UI.RevitWindowOwner.Handle);
            return;
        }

        // --- Coordinate transformation ---
        // Survey point mode goes through the active project location's total transform.
        // ProjectBasePoint mode converts units and offsets by the project base point's position.
        XYZ point = Mode == CoordinateReferenceMode.SurveyPoint
            ? SharedToInternal(doc, North, East, Elev)
            : ProjectBasePointToInternal(North, East, Elev) + BasePoint.GetProjectBasePoint(doc).Position;

        // --- Placement type guards ---
        // View-based and hosted families cannot be placed at a bare point.
        var plc = Symbol.Family.FamilyPlacementType;

        // The placement-type checks run before the transaction starts, so a rejected family never
        // opens or rolls back a transaction.
        if (plc == FamilyPlacementType.ViewBased)
        {
            Common.UI.VelmetixConfirmDialog.ShowInfo(
                "VELMETIX Tools — Place Family",
                $"'{Symbol.FamilyName}' is a view-based family",
                "View-based families cannot be placed by coordinate — they can only be placed inside a plan or elevation view.",
                Common.UI.VelmetixConfirmIntent.Warning,
                Common.UI.RevitWindowOwner.Handle);
            return;
        }

        if (plc == FamilyPlacementType.OneLevelBasedHosted)
        {
            Common.UI.VelmetixConfirmDialog.ShowInfo(
                "VELMETIX Tools — Place Family",
                $"'{Symbol.FamilyName}' is a host-dependent family",
                "This family type needs a host element such as a wall, ceiling or floor.",
                Common.UI.VelmetixConfirmIntent.Warning,
                Common.UI.RevitWindowOwner.Handle);
            return;
        }

        // --- Begin transaction ---
        try
        {
            // The using declaration disposes the transaction when the try block exits, so an
            // exception thrown before Commit leaves nothing committed.
            using var trans = new Transaction(doc, "VELMETIX – Place Family at XYZ");
            trans.Start();

            // Inactive symbols must be activated before an instance can be created.
            if (!Symbol.IsActive)
                Symbol.Activate();

            // The symbol is activated first because creating an instance of an inactive symbol is
            // not allowed.
            FamilyInstance placed = PlaceInstance(doc, Symbol, plc, point);

            // Null here means a one- or two-level family in a project with no Level elements; the
            // rollback also discards the symbol activation.
            if (placed == null)
            {
                trans.RollBack();
                Common.UI.VelmetixConfirmDialog.ShowInfo(
                    "VELMETIX Tools — Place Family",
                    "Could not place the family",
                    "No level was found, or the placement type is not supported.",
                    Common.UI.VelmetixConfirmIntent.Danger,
                    Common.UI.RevitWindowOwner.Handle);
                return;
            }

            // Commit comes before selection and the result window, so the window reads the stored
            // location of the committed instance.
            trans.Commit();

            // Select the placed element so the Properties palette auto-appears (Revit UX convention).
            uiDoc.Selection.SetElementIds(new System.Collections.Generic.List<ElementId> { placed.Id });

            // Show the result window after the commit.
            ShowResultWindow(placed, North, East, Elev, Mode, doc, DisplayUnit);
        }
        catch (Exception ex)
        {
            Common.UI.VelmetixConfirmDialog.ShowInfo(
                "VELMETIX Tools — Place Family",
                "Could not place the family",
                ex.Message,
                Common.UI.VelmetixConfirmIntent.Danger,
                Common.UI.RevitWindowOwner.Handle);
        }
    }

    /// <summary>IExternalEventHandler.GetName — required by the Revit API contract.</summary>
    public string GetName() => "VELMETIX Place Family Handler";

    // -----------------------------------------------------------------------
    // Shared → Internal transform

    /// <summary>
    /// Converts a survey point coordinate (metres) into Revit internal XYZ (feet)
    /// using the total transform of the active project location.
    /// </summary>
    private static XYZ SharedToInternal(Document doc, double north_m, double east_m, double elev_m)
    {
        // The total transform maps internal coordinates to shared ones, so applying OfPoint to a
        // shared point only gives internal coordinates if that mapping is reversed;
        // ShowResultWindow uses the Inverse, and comparing the two shows any difference.
        var transform = doc.ActiveProjectLocation.GetTotalTransform();
        var sharedPt = new XYZ(
            UnitUtils.ConvertToInternalUnits(east_m, UnitTypeId.Meters),   // X = East
            UnitUtils.ConvertToInternalUnits(north_m, UnitTypeId.Meters),  // Y = North
            UnitUtils.ConvertToInternalUnits(elev_m, UnitTypeId.Meters));  // Z = Elevation
        // Axis order is X = East, Y = North; swapping North and East here would mirror the
        // placement about the diagonal.
        return transform.OfPoint(sharedPt);
    }

    /// <summary>
    /// Converts raw N/E/Elev (metres) to internal XYZ feet with no coordinate transform.
    /// Used when ReferenceMode is <see cref="CoordinateReferenceMode.ProjectBasePoint"/>.
    /// </summary>
    private static XYZ ProjectBasePointToInternal(double north_m, double east_m, double elev_m)
    {
        // This is a unit change only, for example 10 m becomes about 32.808 ft; the caller adds
        // the project base point's position.
        return new XYZ(
            UnitUtils.ConvertToInternalUnits(east_m, UnitTypeId.Meters),
            UnitUtils.ConvertToInternalUnits(north_m, UnitTypeId.Meters),
            UnitUtils.ConvertToInternalUnits(elev_m, UnitTypeId.Meters));
    }

    // -----------------------------------------------------------------------
    // Placement
    //   Work-plane family     → sketch plane at the point's elevation
    //   One/two-level family  → closest level, or nothing if the project has no level
    //   Other                 → closest level if any, else unhosted

    private static FamilyInstance PlaceInstance(
        Document doc,
        FamilySymbol symbol,
        FamilyPlacementType plc,
        XYZ point)
    {
        // A horizontal sketch plane is created at the point's Z, and each placement adds a new
        // SketchPlane element to the document.
        if (plc == FamilyPlacementType.WorkPlaneBased)
        {
            // Creates a SketchPlane at the Z elevation of the placement point, then places
            // a non-structural instance on that work plane.
            Plane plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, point.Z));
            SketchPlane sketchPlane = SketchPlane.Create(doc, plane);
            return doc.Create.NewFamilyInstance(
                point, symbol, sketchPlane, StructuralType.NonStructural);
        }

        if (plc == FamilyPlacementType.OneLevelBased ||
            plc == FamilyPlacementType.TwoLevelsBased)
        {
            // Find the closest level, then NewFamilyInstance(XYZ, FamilySymbol, Level, StructuralType).
            Level level = GetClosestLevel(doc, point.Z);
            // A null return tells Execute to roll back and report that no level was found.
            if (level == null) return null;
            return doc.Create.NewFamilyInstance(
                point, symbol, level, StructuralType.NonStructural);
        }

        // Any other placement type: use the closest level when one exists,
        // otherwise fall back to the plain XYZ overload.
        Level storeyOrFirst = GetClosestLevel(doc, point.Z);
        // The level overload places the instance relative to the closest level, so that level
        // becomes the instance's LevelId.
        if (storeyOrFirst != null)
            return doc.Create.NewFamilyInstance(
                point, symbol, storeyOrFirst, StructuralType.NonStructural);

        return doc.Create.NewFamilyInstance(point, symbol, StructuralType.NonStructural);
    }

    // -----------------------------------------------------------------------
    // Result display

    private static void ShowResultWindow(
        FamilyInstance instance,
        double north_m,
        double east_m,
        double elev_m,
        CoordinateReferenceMode mode,
        Document doc,
        ForgeTypeId displayUnit)
    {
        // Placed location in metres (east, north, elev), in the system the values were entered in.
        var loc = instance.Location is LocationPoint lp ? lp.Point : XYZ.Zero;
        // The placed point is read back in the same reference system the values were entered in.
        var sharedPt = mode == CoordinateReferenceMode.SurveyPoint
            ? doc.ActiveProjectLocation.GetTotalTransform().Inverse.OfPoint(loc)
            : loc - BasePoint.GetProjectBasePoint(doc).Position;

        // Results are in metres, matching the entered values. For example, entered 100.000 and
        // read back 100.002 give DeltaE = 0.002.
        double placedEast = UnitUtils.ConvertFromInternalUnits(sharedPt.X, UnitTypeId.Meters);
        double placedNorth = UnitUtils.ConvertFromInternalUnits(sharedPt.Y, UnitTypeId.Meters);
        double placedElev = UnitUtils.ConvertFromInternalUnits(sharedPt.Z, UnitTypeId.Meters);

        // If the instance has no level, the name stays empty.
        string levelName = string.Empty;

        // Resolve the actual level the family attached to.
        if (instance.LevelId != null && instance.LevelId != ElementId.InvalidElementId)
            levelName = doc.GetElement(instance.LevelId) is Level lv ? lv.Name : string.Empty;

        var win = new PlacementResultWindow(new PlacementResultData
        {
            FamilyName = instance.Symbol.FamilyName,
            TypeName = instance.Symbol.Name,
            ElementId = instance.Id.ToLong(),
            LevelName = levelName,
            ReferenceMode = mode,
            EnteredNorth = north_m,
            EnteredEast = east_m,
            EnteredElev = elev_m,
            ActualNorth = placedNorth,
            ActualEast = placedEast,
            ActualElev = placedElev,
            DeltaN = Math.Abs(north_m - placedNorth),
            DeltaE = Math.Abs(east_m - placedEast),
            DeltaZ = Math.Abs(elev_m - placedElev),
            DisplayUnit = displayUnit,
        });
        // This is a modeless Show, so the handler returns immediately and several result windows
        // can be open at once.
        win.Show();
    }

    // -----------------------------------------------------------------------
    // Level lookup helpers

    /// <summary>
    /// Returns the closest Level element (by absolute elevation delta) to targetZ_ft.
    /// </summary>
    private static Level GetClosestLevel(Document doc, double targetZ_ft)
    {
        // On equal distance the collector order decides; with no levels FirstOrDefault returns
        // null. Example: levels at 0 and 4000 mm with target Z 2500 mm pick the 4000 mm level.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(l => Math.Abs(l.Elevation - targetZ_ft))
            .FirstOrDefault();
    }
}

// =============================================================================

/// <summary>
/// External command entry point. Opens the modeless PlaceFamilyWindow and wires up
/// the PlaceFamilyHandler / ExternalEvent bridge so Place clicks reach the Revit API context.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class PlaceFamilyAtXYZCommand : IExternalCommand
{
    // The window and the bridge state are intentionally static: only one instance of this
    // dialog is allowed at a time (enforced below). Static lifetime ensures the window can
    // still receive PlaceRequested events even after the command method has returned.
    private static PlaceFamilyWindow _window;
    /// <summary>
    /// These are set together in Execute and cleared together on Closed; the PlaceRequested lambda
    /// reads them when Place is clicked.
    /// </summary>
    private static ExternalEvent _externalEvent;
    private static PlaceFamilyHandler _handler;

    public Result Execute(
        ExternalCommandData cd,
        ref string message,
        ElementSet elements)
    {
        // The null-conditional only guards the license check; cd is dereferenced without a check
        // on the next line.
        if (!PelveRio.Core.Infrastructure.LicenseGate.EnsureActivated(cd?.Application))
            return Result.Cancelled;

        Document doc = cd.Application.ActiveUIDocument.Document;

        // Enforce single instance.
        if (_window != null)
        {
            // A second launch only brings the existing window forward and does not re-read the
            // active document.
            _window.Activate();
            return Result.Succeeded;
        }

        // Create the handler and ExternalEvent before the window, so the Place button
        // can raise the event immediately.
        _handler = new PlaceFamilyHandler();
        // ExternalEvent.Create needs a valid API context, which exists here inside the command's
        // Execute.
        _externalEvent = ExternalEvent.Create(_handler);

        // The window is built against the document active at launch, and its family list is not
        // refreshed afterward.
        var win = new PlaceFamilyWindow(doc);

        // Wire Place requests from the dialog to the external event.
        win.PlaceRequested += (s, args) =>
        {
            // These properties are written on the UI thread and read later by Handler.Execute when
            // Revit processes the raised event. If Place is clicked twice before that, only the
            // last values are placed.
            _handler.North = args.North;
            _handler.East = args.East;
            _handler.Elev = args.Elev;
            _handler.Mode = args.Mode;
            _handler.Symbol = args.Symbol;
            _handler.DisplayUnit = args.DisplayUnit;
            _externalEvent.Raise();
        };

        // Clear static refs when the window closes so a new instance can be opened later.
        win.Closed += (s, e) =>
        {
            // Closing resets all three references so the single-instance check lets a new window
            // open later.
            _window = null;
            _externalEvent = null;
            _handler = null;
        };

        // The static reference is assigned only after wiring is finished, so the single-instance
        // check never sees a half-built window.
        _window = win;
        win.ShowModeless();
        return Result.Succeeded;
    }
}
