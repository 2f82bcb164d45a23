/*
 * Drives the rebar align handler the way its settings window does. A RebarAlignRequest holding a
 * reference bar, the bars to move and the overlap text is handed to RebarAlignHandler. The handler
 * runs against a UIApplication wrapping an in-memory document and reports through its
 * OnAlignFinished callback. One test checks a successful move and its reported message, the other
 * the messages for bad overlap input.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelveRio.Commands.Reinforcement;
using Xunit;

namespace PelveRio.Tests.Commands
{
    /// <summary>Align Rebars with overlap: the chain the settings window hands to the align handler.</summary>
    public class AlignRebarsTests
    {
        /// <summary>
        /// Builds a rebar whose centerline is the given curves; with no curves the bar has no
        /// centerline to read, which the chain test uses as a bar to skip.
        /// </summary>
        private static Rebar Bar(Document doc, params Curve[] centerline)
        {
            var rb = doc.AddElement(new Rebar());
            rb.Centerline.AddRange(centerline);
            return rb;
        }

        /// <summary>
        /// Runs the handler synchronously and captures the pair passed to the callback; if the
        /// handler never calls back, the result stays (false, null).
        /// </summary>
        private static (bool ok, string msg) Align(Document doc, RebarAlignRequest req)
        {
            (bool, string) outcome = (false, null);
            var h = new RebarAlignHandler { Request = req, OnAlignFinished = (ok, msg) => outcome = (ok, msg) };
            h.Execute(new UIApplication(null) { ActiveUIDocument = new UIDocument(doc) });
            return outcome;
        }

        [Fact]
        public void Chain_AlignsReadableBarsAndSkipsOthers()
        {
            var doc = new Document();
            var reference = Bar(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)));
            var moving = Bar(doc, Line.CreateBound(new XYZ(12, 1, 0), new XYZ(20, 1, 0)));
            var unreadable = Bar(doc);

            var r = Align(doc, new RebarAlignRequest { ReferenceBar = reference, MovingBars = new List<Rebar> { moving, unreadable }, OverlapText = "400" });

            Assert.True(r.ok);
            // With one readable and one unreadable moving bar, the handler is expected to report
            // "1|1".
            Assert.Equal("1|1", r.msg);
            // Onto the reference line, its near end on the reference bar's start, then in by the 400 mm lap.
            var moved = moving.GetCenterlineCurves(true, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0)[0];
            // 400 mm is 400 / 304.8 ≈ 1.312 ft, so the moved bar's start should sit that far along
            // X from the reference bar's start at the origin.
            Assert.True(moved.GetEndPoint(0).DistanceTo(new XYZ(400 / 304.8, 0, 0)) < 1e-9);
        }

        [Fact]
        public void Overlap_MustBeMillimetresOrADiameterMultiple()
        {
            var doc = new Document();
            var reference = Bar(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)));
            var req = new RebarAlignRequest { ReferenceBar = reference, MovingBars = new List<Rebar>() };

            // The same request is reused with three overlap texts: a negative number is rejected,
            // a "d" multiple needs the reference bar's diameter (this bare bar has none to read),
            // and empty text asks for a value.
            req.OverlapText = "-5";
            Assert.Equal((false, "Invalid overlap value. Use mm (e.g. 400) or multiplier (e.g. 50d)."), Align(doc, req));
            req.OverlapText = "50d";
            Assert.Equal((false, "Could not read reference rebar diameter."), Align(doc, req));
            req.OverlapText = "";
            Assert.Equal((false, "Please enter an overlap value."), Align(doc, req));
        }
    }
}
