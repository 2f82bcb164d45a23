using System.Runtime.InteropServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Infrastructure;

namespace PelveRio.Commands.Cut;

/// <summary>
/// Bulk Cut tool.
///
/// Pattern:
///   - Command creates the window + ExternalEvents, shows it modeless.
///   - If the window is already open, it is restored and activated instead.
///   - Work requested by the window is scheduled through Revit's ExternalEvent queue.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class BulkCutByCategoryCommand : IExternalCommand
{
    /// <summary>
    /// Static so that repeated runs of the command reuse one window instead of opening another.
    /// </summary>
    private static CutPickerWindow? _window;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The licence check runs before any document or window work.
        if (!LicenseGate.EnsureActivated(commandData?.Application)) return Result.Cancelled;

        var uidoc = commandData.Application.ActiveUIDocument;
        var doc = uidoc?.Document;
        if (doc == null) return Result.Cancelled;

        // IsLoaded guards against a reference to a window that was created but not yet shown or
        // already torn down.
        if (_window != null && _window.IsLoaded)
        {
            if (_window.WindowState == System.Windows.WindowState.Minimized)
                _window.WindowState = System.Windows.WindowState.Normal;
            _window.Activate();
            return Result.Succeeded;
        }

        // The selection is read before the window exists so the scope can start as "selection"
        // when something was picked.
        var preSelected = uidoc!.Selection.GetElementIds();

        var executeHandler = new CutExternalEventHandler();
        executeHandler.MainWindowHandle = commandData.Application.MainWindowHandle;
        var executeEvent = ExternalEvent.Create(executeHandler);
        // The handler gets its own event so that it can raise itself again later.
        executeHandler.SelfEvent = executeEvent;

        var selectHandler = new CutSelectElementsEventHandler();
        var selectEvent = ExternalEvent.Create(selectHandler);
        executeHandler.SelectHandler = selectHandler;
        executeHandler.SelectEvent = selectEvent;

        var picker = new CutPickerWindow(doc, uidoc, executeHandler, executeEvent, preSelected);
        _window = picker;
        // Clears the field only if it still points to this window, so a late Closed from an older
        // window cannot drop the current one.
        picker.Closed += (s, e) => { if (_window == picker) _window = null; };

        if (preSelected != null && preSelected.Count > 0)
            picker.SetScopeToSelection();

        var hwndHelper = new System.Windows.Interop.WindowInteropHelper(picker);
        // Owning the window by the main Revit window keeps it above Revit and minimises it with
        // Revit.
        hwndHelper.Owner = commandData.Application.MainWindowHandle;
        PelveRio.Common.UI.RevitWindowDocGuard.Attach(picker, commandData.Application);

        // Show, not ShowDialog, keeps Revit usable; model changes go through the external events,
        // not through the window itself.
        picker.Show();
        return Result.Succeeded;
    }
}

public class CutOperationParams
{
    public ElementId CutterCatId { get; set; }
    public ElementId TargetCatId { get; set; }
    /// <summary>Display name of the cutter category.</summary>
    public string? CutterCatName { get; set; }
    /// <summary>Display name of the target category.</summary>
    public string? TargetCatName { get; set; }
    /// <summary>Optional type filter for cutters.</summary>
    public ElementId CutterTypeId { get; set; }
    /// <summary>Optional type filter for targets.</summary>
    public ElementId TargetTypeId { get; set; }
    public CutPickerWindow.BulkCutAction Action { get; set; }
    public CutPickerWindow.CutScope Scope { get; set; }
    /// <summary>When true, existing void cuts are included as well as solid cuts.</summary>
    public bool IncludeVoidCuts { get; set; }
    public bool PreviewOnly { get; set; }
    public ICollection<ElementId>? PreSelectedIds { get; set; }
}
