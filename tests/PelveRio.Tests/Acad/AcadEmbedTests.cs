using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace PelveRio.Tests.Acad
{
    [Collection("acad")]
    public class AcadEmbedTests
    {
        [Fact]
        public void Embed_convert_writes_done_marker_when_no_image_resolves()
        {
            var doc = CadApp.DocumentManager.Add("acad.dwt");
            var db = doc.Database;
            var dwg = Path.Combine(Path.GetTempPath(), "embed_" + Guid.NewGuid().ToString("N") + ".dwg");
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var defs = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                var def = new RasterImageDef { SourceFileName = "missing_logo.png" };
                defs.SetAt("logo", def);
                var img = new RasterImage { ImageDefId = def.ObjectId };
                img.SetOrientation(Point3d.Origin, new Vector3d(4, 0, 0), new Vector3d(0, 3, 0));
                ms.AppendEntity(img);
                tr.AddNewlyCreatedDBObject(img, true);
                tr.Commit();
            }
            db.SaveAs(dwg, DwgVersion.Current);

            new PelveRio.AcadEmbed.Commands().VelmetixEmbedConvert();

            Assert.Equal("VELMETIX_EMBED_DONE|True|0|0|No images found.||", File.ReadAllText(dwg + ".hmkresult"));
            Assert.Contains("VELMETIX_EMBED_DONE: No images found.", doc.Editor.Text.ToString());
            doc.CloseAndDiscard();
        }
    }
}
