/*
 * Isolates rebar in the active view whose mark matches any of the marks the user types. The
 * command keeps one modeless window, gives it an IsolateHandler and an ExternalEvent, and sets
 * Revit as its owner. The window records the text and the chosen parameter mode on OK or Enter,
 * then raises the event. Revit later runs the handler, which reads those values back through its
 * window reference. It filters rebar by category and mark, temporarily isolates the matches and
 * selects them. Empty input instead clears the isolation and the selection.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Common.UI;
using PelveRio.Core.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using Wpf = System.Windows;

namespace PelveRio.Commands.Reinforcement.IsolateRebar
{
    [Transaction(TransactionMode.Manual)]
    public class Cmd_IsolateRebarByMark : IExternalCommand
    {
        /// <summary>
        /// Static so a rerun can find the open window instead of creating another.
        /// </summary>
        static IsolateByMarkWindow _window;

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!LicenseGate.EnsureActivated(data?.Application))
                return Result.Cancelled;
            try
            {
                // A rerun while the window is loaded only activates it.
                if (_window != null && _window.IsLoaded)
                {
                    _window.Activate();
                    return Result.Succeeded;
                }

                var handler = new IsolateHandler();
                var exEvent = ExternalEvent.Create(handler);

                // The window constructor links the handler back to the window, so the handler can
                // read the input and parent its message boxes.
                _window = new IsolateByMarkWindow(handler, exEvent);
                new System.Windows.Interop.WindowInteropHelper(_window)
                {
                    Owner = RevitWindowOwner.Resolve(data.Application)
                };
                RevitWindowDocGuard.Attach(_window, data.Application);
                _window.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

    public partial class IsolateByMarkWindow : Wpf.Window
    {
        private readonly ExternalEvent _exEvent;
        private readonly IsolateHandler _handler;

        /// <summary>
        /// This value is read by the handler when the event runs, not at the moment OK is pressed.
        /// </summary>
        public string MarkInput { get; private set; }

        public MarkParameterMode ParameterMode { get; private set; }

        public IsolateByMarkWindow(IsolateHandler handler, ExternalEvent exEvent)
        {
            InitializeComponent();
            _handler = handler;
            _exEvent = exEvent;
            // The handler keeps this reference and reads MarkInput and ParameterMode from it;
            // without it the handler sees empty input and only clears the isolation.
            _handler.SetWindow(this);

            // Focus is moved once the window has loaded, so the user can type marks at once.
            this.Loaded += (s, e) =>
            {
                txtMarks.Focus();
                System.Windows.Input.Keyboard.Focus(txtMarks);
            };
        }

        /// <summary>
        /// Left-button drag on the custom title bar moves the window.
        /// </summary>
        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// Enter runs the same path as OK; marking the key as handled keeps it from reaching other
        /// handlers.
        /// </summary>
        private void TxtMarks_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                OnOk(sender, new Wpf.RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// OnOk only captures state and raises the event; the model work happens later in the
        /// handler.
        /// </summary>
        private void OnOk(object sender, Wpf.RoutedEventArgs e)
        {
            MarkInput = txtMarks.Text ?? string.Empty;

            // The radio buttons are checked in order, and when neither is checked the mode falls
            // back to the standard Mark.
            if (RbSofistik.IsChecked == true) ParameterMode = MarkParameterMode.Sofistik;
            else if (RbRn.IsChecked == true) ParameterMode = MarkParameterMode.RnRebarMark;
            else ParameterMode = MarkParameterMode.Mark;

            _exEvent?.Raise();
        }

        private void BtnCancel_Click(object sender, Wpf.RoutedEventArgs e) => Close();
    }

    public class IsolateHandler : IExternalEventHandler
    {
        private IsolateByMarkWindow _window;

        public void SetWindow(IsolateByMarkWindow win) => _window = win;

        public void Execute(UIApplication uiapp)
        {
            try
            {
                UIDocument uidoc = uiapp.ActiveUIDocument;
                if (uidoc == null) return;
                Document doc = uidoc.Document;
                View view = uidoc.ActiveView;

                // A missing window yields empty input and the Mark mode, so the handler takes the
                // reset branch.
                string input = _window?.MarkInput?.Trim() ?? string.Empty;
                var mode = _window?.ParameterMode ?? MarkParameterMode.Mark;

                // A blank entry means "reset": the temporary hide/isolate mode is turned off,
                // ignoring any exception, and the selection is emptied.
                if (string.IsNullOrWhiteSpace(input))
                {
                    using (var t = new Transaction(doc, "Reset Isolate"))
                    {
                        t.Start();
                        try { view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate); } catch { }
                        t.Commit();
                    }
                    uidoc.Selection.SetElementIds(new List<ElementId>());
                    ShowInfo("Temporary isolation cleared.");
                    return;
                }

                // Example: "B1; b2,,B1 " yields the set {B1, b2}. Empty pieces are dropped,
                // duplicates merge, and matching ignores case, so a rebar marked "b1" also
                // matches.
                var marks = input
                            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim())
                            .Where(s => !string.IsNullOrWhiteSpace(s))
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (marks.Count == 0) return;

                // The second category is looked up by enum name and added only if that name parses
                // and the category exists in this document.
                var cats = new List<ElementId> { new ElementId(BuiltInCategory.OST_Rebar) };
                if (System.Enum.TryParse<BuiltInCategory>("OST_RebarInSystem", out var bic))
                {
                    var category = Category.GetCategory(doc, bic);
                    if (category != null)
                        cats.Add(category.Id);
                }

                var catFilters = cats.Select(id => (ElementFilter)new ElementCategoryFilter(id)).ToList();
                // A single filter is used directly; two or more are combined with LogicalOrFilter.
                ElementFilter filter = catFilters.Count == 1
                    ? catFilters[0]
                    : new LogicalOrFilter(catFilters);

                // Only instances visible in the active view are considered.
                var elementIds = new FilteredElementCollector(doc, view.Id)
                                .WhereElementIsNotElementType()
                                .WherePasses(filter)
                                .ToElements()
                                .Where(elem =>
                                {
                                    string paramValue = null;
                                    switch (mode)
                                    {
                                        // Named modes read a shared parameter from the instance
                                        // first, then from its family type.
                                        case MarkParameterMode.RnRebarMark:
                                            paramValue = GetParamWithTypeFallback(elem, "RN_RebarMark");
                                            break;
                                        case MarkParameterMode.Sofistik:
                                            paramValue = GetParamWithTypeFallback(elem, "SOFiSTiK_Mark");
                                            break;
                                        // The default mode tries the built-in Mark first, then a
                                        // parameter named "Mark" with the same type fallback.
                                        default:
                                            paramValue = elem.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                                            if (string.IsNullOrEmpty(paramValue))
                                                paramValue = GetParamWithTypeFallback(elem, "Mark");
                                            break;
                                    }
                                    // The whole parameter value must equal one mark. A value such
                                    // as "B1,B2" is not split and matches neither.
                                    return !string.IsNullOrEmpty(paramValue) && marks.Contains(paramValue);
                                })
                                .Select(e => e.Id)
                                .Distinct()
                                .ToList();

                if (elementIds.Count == 0)
                {
                    ShowInfo("No rebar elements found with these marks in the active view.");
                    return;
                }

                // Existing isolation is turned off first, so the new isolation shows exactly the
                // matched set rather than adding to it.
                using (var t = new Transaction(doc, "Isolate Rebar"))
                {
                    t.Start();
                    try { view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate); } catch { }
                    view.IsolateElementsTemporary(elementIds);
                    t.Commit();
                }

                // The matches are selected after the commit, so the user can act on them right
                // away.
                uidoc.Selection.SetElementIds(elementIds);
            }
            catch (Exception ex) { ShowInfo($"Error: {ex.Message}"); }
        }

        public string GetName() => "VELMETIX - Isolate Rebar Handler";

        /// <summary>
        /// With a window, Dispatcher.Invoke shows the box on the window's UI thread, owned by the
        /// window. Without one, an unowned box is shown.
        /// </summary>
        private void ShowInfo(string message)
        {
            if (_window != null)
            {
                _window.Dispatcher.Invoke(() =>
                {
                    Wpf.MessageBox.Show(
                        _window,
                        message,
                        "VELMETIX Tools - Isolate by Mark",
                        Wpf.MessageBoxButton.OK,
                        Wpf.MessageBoxImage.Information);
                });
            }
            else
            {
                Wpf.MessageBox.Show(
                    message,
                    "VELMETIX Tools - Isolate by Mark",
                    Wpf.MessageBoxButton.OK,
                    Wpf.MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Returns the instance value if it is non-empty. Otherwise, for a FamilyInstance only, it
        /// returns the type's value, which may be null or empty.
        /// </summary>
        internal static string GetParamWithTypeFallback(Element elem, string paramName)
        {
            string value = elem.LookupParameter(paramName)?.AsString();
            if (string.IsNullOrEmpty(value))
            {
                if (elem is FamilyInstance fi)
                {
                    value = fi.Symbol?.LookupParameter(paramName)?.AsString();
                }
            }
            return value;
        }
    }
}
