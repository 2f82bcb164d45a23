/*
 * Tests RebarVisibilityService. CollectTargets turns the current selection into bar targets,
 * expanding a reinforcement container into its member bars. ApplyState sets each target's
 * unobscured state in the view and returns how many bars actually changed.
 */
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
        /// <summary>
        /// Runs ApplyState in its own transaction and returns its changed count.
        /// </summary>
        private static int Apply(Document doc, IList<Element> targets, View view, bool unobscured)
        {
            using (var tx = new Transaction(doc, "Rebar visibility"))
            {
                tx.Start();
                int changed = RebarVisibilityService.ApplyState(targets, view, unobscured);
                tx.Commit();
                return changed;
            }
        }

        [Fact]
        public void SelectedBarsAndContainer_ExpandToBars_AndOnlyChangedBarsCount()
        {
            var doc = new Document();
            var view = doc.AddElement(new View3D());
            var area = doc.AddElement(new AreaReinforcement());
            var inSystem = doc.AddElement(new RebarInSystem { SystemId = area.Id });
            var bar = doc.AddElement(new Rebar());
            var uidoc = new UIDocument(doc);
            // The selection holds the area reinforcement, a plain bar and the area's member bar;
            // two targets are expected, so the container is replaced by its bar and that bar is
            // not counted twice.
            uidoc.Selection.SetElementIds(new List<ElementId> { area.Id, bar.Id, inSystem.Id });

            var targets = RebarVisibilityService.CollectTargets(uidoc, view);

            Assert.Equal(2, targets.Count);
            Assert.Equal(2, Apply(doc, targets, view, true));
            Assert.True(bar.IsUnobscuredInView(view) && inSystem.IsUnobscuredInView(view));
            // Applying the same state again changes nothing and returns 0; switching back changes
            // both bars.
            Assert.Equal(0, Apply(doc, targets, view, true));
            Assert.Equal(2, Apply(doc, targets, view, false));
            Assert.False(bar.IsUnobscuredInView(view));
        }
    }
}
