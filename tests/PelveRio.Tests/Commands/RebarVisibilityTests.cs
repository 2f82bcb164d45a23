using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelveRio.Commands.Reinforcement.RebarVisibility;
using Xunit;

namespace PelveRio.Tests.Commands
{
    /// <summary>Rebar unobscured / obscured: targets found in the view or selection, state switched per bar.</summary>
    public class RebarVisibilityTests
    {
        /// <summary>A bar kind that carries per-view visibility, as Revit's rebar does.</summary>
        public class ViewableBar : RebarInSystem
        {
            public readonly HashSet<ElementId> Unobscured = new HashSet<ElementId>();
            public bool IsUnobscuredInView(View view) => Unobscured.Contains(view.Id);
            public void SetUnobscuredInView(View view, bool unobscured) { if (unobscured) Unobscured.Add(view.Id); else Unobscured.Remove(view.Id); }
        }

        [Fact]
        public void SelectedContainer_ExpandsToItsBars_AndOnlyChangedBarsCount()
        {
            var doc = new Document();
            var view = doc.AddElement(new View());
            var area = doc.AddElement(new AreaReinforcement());
            var b1 = doc.AddElement(new ViewableBar { SystemId = area.Id });
            var b2 = doc.AddElement(new ViewableBar { SystemId = area.Id });
            b2.Unobscured.Add(view.Id);
            var uidoc = new UIDocument(doc);
            uidoc.Selection.SetElementIds(new List<ElementId> { area.Id, b1.Id });

            var targets = RebarVisibilityService.CollectTargets(uidoc, view);
            int changed = RebarVisibilityService.ApplyState(targets, view, true);

            Assert.Equal(2, targets.Count);
            Assert.Equal(1, changed);
            Assert.True(b1.IsUnobscuredInView(view));
            Assert.Equal(2, RebarVisibilityService.ApplyState(targets, view, false));
            Assert.False(b2.IsUnobscuredInView(view));
        }
    }
}
