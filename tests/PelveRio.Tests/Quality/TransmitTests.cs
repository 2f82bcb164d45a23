/*
 * Tests TransmitService, which bundles a saved host model and its Revit links into an RVT_Package
 * folder under the output folder, together with a transmittal in CSV, HTML and Excel form. Errors
 * and written files are collected on the DeliverRunResult passed to Run, which the tests inspect
 * afterwards.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using PelveRio.Deliver.Export;
using PelveRio.Deliver.Export.Transmit;
using Xunit;

namespace PelveRio.Tests.Quality
{
    public class TransmitTests
    {
        [Fact]
        public void Package_holds_host_and_link_and_a_transmittal_in_three_formats()
        {
            string src = DeliverTests.TempDir();
            string hostPath = Path.Combine(src, "Tower.rvt");
            string linkPath = Path.Combine(src, "Structure.rvt");
            File.WriteAllText(hostPath, "host");
            File.WriteAllText(linkPath, "link");
            // PathName points at the written Tower.rvt and the link type at the written
            // Structure.rvt, so both files exist on disk to be copied.
            var doc = new Document { Title = "Tower", PathName = hostPath, IsModified = false, Application = new Autodesk.Revit.ApplicationServices.Application() };
            doc.AddElement(new RevitLinkType
            {
                Name = "Structure.rvt",
                Reference = new ExternalFileReference(new ModelPath(linkPath), ExternalFileReferenceType.RevitLink),
            });
            string output = DeliverTests.TempDir();
            var res = new DeliverRunResult();

            TransmitService.Run(doc, new TransmitService.Request { OutputFolder = output }, res);

            string bundle = Path.Combine(output, "RVT_Package");
            Assert.Empty(res.Errors);
            Assert.True(File.Exists(Path.Combine(bundle, "Links", "Structure.rvt")));
            // The host copy lands directly in the bundle folder, while links go into its Links
            // subfolder.
            Assert.Contains(res.Files, f => f.EndsWith(".rvt") && Path.GetDirectoryName(f) == bundle);
            Assert.Contains("Structure.rvt", File.ReadAllText(Path.Combine(bundle, "Transmittal.csv")));
            Assert.Contains("Structure.rvt", File.ReadAllText(Path.Combine(bundle, "Transmittal.html")));
            using (var wb = new XLWorkbook(Path.Combine(bundle, "Transmittal.xlsx")))
                Assert.Contains(wb.Worksheet("Transmittal").CellsUsed(), c => c.GetString() == "Structure.rvt");
        }

        [Fact]
        public void Cloud_model_in_error_mode_is_refused_before_any_file_is_bundled()
        {
            string linkPath = Path.Combine(DeliverTests.TempDir(), "Structure.rvt");
            File.WriteAllText(linkPath, "link");
            var doc = new Document { Title = "Tower", PathName = "cloud://US/project/model", IsModified = false, Application = new Autodesk.Revit.ApplicationServices.Application() };
            doc.AddElement(new RevitLinkType
            {
                Name = "Structure.rvt",
                Reference = new ExternalFileReference(new ModelPath(linkPath), ExternalFileReferenceType.RevitLink),
            });
            string output = DeliverTests.TempDir();
            var res = new DeliverRunResult();

            TransmitService.Run(doc, new TransmitService.Request { OutputFolder = output, Options = new TransmitOptions { CloudConvertMode = "Error" } }, res);

            Assert.Contains(res.Errors, e => e.Contains("refusing to bundle"));
            Assert.False(File.Exists(Path.Combine(output, "RVT_Package", "Links", "Structure.rvt")));
        }
    }
}
