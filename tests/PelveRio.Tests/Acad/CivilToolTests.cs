/*
 * Drives the Civil tool commands through the host's Call helper. Each test opens a fresh drawing
 * first and reads handles out of each JSON result to feed the next command. The first test chains
 * points into a point group, a TIN surface, an alignment, a surface profile and sampled stations.
 * The second compares two surfaces for cut and fill. The third checks a pipe network's name and a
 * style lookup that succeeds and one that fails.
 */
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;
using Xunit;
using static PelveRio.Tests.Acad.AcadHost;

namespace PelveRio.Tests.Acad
{
    // The Civil 3D tools behind the gate, on a stand-in drawing.
    [Collection("acad")]
    public class CivilToolTests
    {
        /// <summary>
        /// Reads one key of a result as a string; the tests use it to pass a handle from one
        /// command's output into the next command.
        /// </summary>
        private static string H(JObject r, string key) => (string)r[key]!;

        [Fact]
        public void Points_build_a_surface_that_an_alignment_profile_samples()
        {
            NewDrawing();
            // The four corners of a 100 by 100 square sit at elevations 10, 20, 30 and 20, and all
            // are described GND so that the GN* group filter below picks them up.
            foreach (var (x, y, z) in new[] { (0, 0, 10.0), (100, 0, 20.0), (100, 100, 30.0), (0, 100, 20.0) })
                Assert.True((bool)Call("create_cogo_point", new { x, y, elevation = z, description = "GND" })["success"]!);
            var group = H(Call("create_point_group", new { name = "Ground", rawDescriptionFilter = "GN*" }), "groupHandle");
            var surface = H(Call("create_tin_surface", new { name = "EG" }), "surfaceHandle");
            Assert.True((bool)Call("add_points_to_surface", new { surfaceHandle = surface, pointGroupHandle = group })["success"]!);

            var pl = H(Call("create_polyline", new { points = "0,50;100,50" }), "handle");
            var al = H(Call("create_alignment_from_polyline", new { polylineHandle = pl, name = "CL" }), "alignmentHandle");
            // The alignment runs from (0,50) to (100,50) along +x, so station 40 gives x 40, and
            // an offset of 5 lands at y 45, below the line.
            var pt = Call("alignment_station_offset_to_point", new { handle = al, station = 40, offset = 5 });
            Assert.Equal(40.0, (double)pt["point"]!["x"]!, 6);
            Assert.Equal(45.0, (double)pt["point"]!["y"]!, 6);
            var prof = Call("create_surface_profile", new { alignmentHandle = al, surfaceHandle = surface, name = "EG profile" });
            Assert.True((bool)prof["success"]!);
            var group2 = H(Call("create_sample_line_group", new { alignmentHandle = al, name = "SLG" }), "handle");
            // An interval of 25 from 0 to 130 asks for stations 0, 25, 50, 75, 100 and 125, since
            // 150 would pass the end station; that makes six tries.
            var lines = Call("add_sample_lines_by_interval", new { sampleLineGroupHandle = group2, startStation = 0, endStation = 130, interval = 25 });
            Assert.Equal(5, (int)lines["createdCount"]!);
            Assert.Equal(1, (int)lines["failedCount"]!); // station 125 lies past the 100-long alignment
        }

        [Fact]
        public void Volume_surface_answers_cut_fill_and_net()
        {
            NewDrawing();
            foreach (var (x, y) in new[] { (0, 0), (100, 0), (100, 100), (0, 100) })
            {
                Call("create_cogo_point", new { x, y, elevation = 0.0, description = "BASE" });
                // TOP rises from elevation 2 at x 0 to 12 at x 100 while BASE stays at 0, so the
                // solid between them averages 7 high over 10,000 square units: 70,000 of fill and
                // no cut.
                Call("create_cogo_point", new { x, y, elevation = 2 + x / 10.0, description = "TOP" });
            }
            // Each surface gets its own point group whose filter is the exact description, so EG
            // takes only the BASE points and FG takes only the TOP points.
            string Surface(string name, string desc)
            {
                var s = H(Call("create_tin_surface", new { name }), "surfaceHandle");
                Call("add_points_to_surface", new { surfaceHandle = s, pointGroupHandle = H(Call("create_point_group", new { name = desc, rawDescriptionFilter = desc }), "groupHandle") });
                return s;
            }
            var vol = Call("create_volume_surface", new { name = "EW", baseSurfaceHandle = Surface("EG", "BASE"), comparisonSurfaceHandle = Surface("FG", "TOP") });
            Assert.Equal(0.0, (double)vol["cutVolume"]!, 6);
            Assert.Equal(70000.0, (double)vol["fillVolume"]!, 6);
            Assert.Equal(70000.0, (double)vol["netVolume"]!, 6);
        }

        [Fact]
        public void Networks_and_styles_answer_what_they_did()
        {
            NewDrawing();
            Assert.Equal("Storm", (string)Call("create_pipe_network", new { name = "Storm" })["name"]!);
            var surface = H(Call("create_tin_surface", new { name = "EG" }), "surfaceHandle");
            Assert.True((bool)Call("set_civil_object_style", new { objectHandle = surface, styleName = "Standard" })["ok"]!);
            // A style name the drawing lacks yields an error string in the result instead of ok.
            var bad = Call("set_civil_object_style", new { objectHandle = surface, styleName = "Contours 1m" });
            Assert.Equal("surface style 'Contours 1m' not found.", (string)bad["error"]!);
        }
    }
}
