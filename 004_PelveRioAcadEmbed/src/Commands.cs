/*
 * Replaces raster image references, and optionally PDF underlays, inside non-anonymous block table
 * records with embedded OLE objects that cover the same footprint. The command first collects jobs
 * in one committed transaction, then processes each job in turn: it puts a bitmap on the
 * clipboard, runs PASTECLIP, and polls the last entity until a new Ole2Frame appears. It
 * deep-clones that frame into the job's block, transforms the clone onto the original footprint,
 * and erases the pasted frame together with the replaced reference. Per job, the clipboard must be
 * filled and the last entity id recorded before the paste. Finally a one-line result file next to
 * the drawing reports the counts and the source files that are no longer referenced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal; // Required for Utils
using Autodesk.AutoCAD.Runtime;

namespace PelveRio.AcadEmbed
{
    /// <summary>
    /// Initialize and Terminate are empty, so all work happens inside the command below.
    /// </summary>
    public class Commands : IExtensionApplication
    {
        public void Initialize() { }
        public void Terminate() { }

        [CommandMethod("VELMETIX_EMBED_CONVERT")]
        public void VelmetixEmbedConvert()
        {
            // With no active document the command returns without writing a result file.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // Clipboard failures are ignored here, because every later SetImage call retries on
            // its own.
            try { Clipboard.Clear(); } catch { }

            string dwgPath = db.Filename;
            // For an unsaved drawing the folder is empty, so ResolveImagePath can only match
            // rooted paths, and WriteResultFile later writes nothing.
            string dwgFolder = string.IsNullOrEmpty(dwgPath) ? "" : Path.GetDirectoryName(dwgPath);

            List<RasterJob> jobs;
            // Collection runs in its own committed transaction, so no transaction is left open
            // while PASTECLIP runs for each job.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                jobs = CollectRasterJobs(tr, db, dwgFolder);
                tr.Commit();
            }

            // Returning here also skips the PDF step, even when VELMETIX_EMBED_PDFS is set.
            if (jobs.Count == 0)
            {
                WriteResultFile(dwgPath, true, 0, 0, "No images found.", new List<string>());
                ed.WriteMessage("\nVELMETIX_EMBED_DONE: No images found.\n");
                return;
            }

            ed.WriteMessage($"\nVELMETIX_EMBED_CONVERT Started. Jobs: {jobs.Count}\n");
            int success = 0; int fail = 0;
            List<string> filesToDelete = new List<string>();
            List<string> filesStillUsed = new List<string>();

            foreach (var job in jobs)
            {
                bool done = false;
                // Each job gets up to three attempts; a job that fails all three is counted once
                // in fail.
                int maxRetries = 3;

                // Basic Retry for Images
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    // ProcessSingleJob reports every failure, from a missing file to a failed deep
                    // clone, as false, which triggers another attempt.
                    if (ProcessSingleJob(doc, job))
                    {
                        done = true;
                        if (attempt > 1) ed.WriteMessage($"\n[OK after retry {attempt}] {job.BlockName}");
                        break;
                    }
                    else
                    {
                        if (attempt < maxRetries)
                        {
                            try { Clipboard.Clear(); } catch { }
                            // The delay grows with the attempt number: 300 ms after attempt 1 and
                            // 600 ms after attempt 2; there is no wait after the last attempt.
                            System.Threading.Thread.Sleep(300 * attempt); // Linear backoff
                            ed.WriteMessage($"\n[RETRY {attempt+1}/{maxRetries}] {job.BlockName}");
                        }
                    }
                }

                // Several references can share one image file, so a path can be added more than
                // once here, and the same path can also appear in filesStillUsed when another
                // reference to it failed.
                if (done) { success++; filesToDelete.Add(job.FullImagePath); }
                else { fail++; filesStillUsed.Add(job.FullImagePath); ed.WriteMessage($"\n[FAIL] {job.BlockName} ({maxRetries} attempts)"); }

                // A short pause between jobs gives the clipboard and the editor time to settle
                // before the next paste.
                System.Threading.Thread.Sleep(50);
            }
            // An image file that a reference left unembedded still shows is not deleted.
            filesToDelete.RemoveAll(filesStillUsed.Contains);

            // PDF underlays: optional. Set VELMETIX_EMBED_PDFS=1 to also rasterize and OLE-paste
            // PDF underlays. Default OFF.
            if (string.Equals(Environment.GetEnvironmentVariable("VELMETIX_EMBED_PDFS"), "1", StringComparison.Ordinal))
            {
                // Any exception from the PDF step is reported and swallowed, so the result file is
                // still written.
                try
                {
                    // Paths of embedded PDFs are appended to filesToDelete after the image filter
                    // has already run.
                    int pdfOk = ProcessPdfUnderlays(doc, filesToDelete);
                    if (pdfOk > 0) ed.WriteMessage($"\n[PDF] embedded {pdfOk} underlay(s).");
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n[PDF] skipped: " + ex.Message);
                }
            }

            // The success flag is always true here; the per-job outcome is carried by the two
            // counts.
            WriteResultFile(dwgPath, true, success, fail, "Process Completed.", filesToDelete);
            ed.WriteMessage($"\nVELMETIX_EMBED_DONE: Success={success}, Fail={fail}\n");
        }

        private bool ProcessSingleJob(Document doc, RasterJob job)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // A job whose image file has disappeared fails at once, yet it still goes through all
            // retries.
            if (!File.Exists(job.FullImagePath)) return false;

            // [Clip & Paste Logic]
            ObjectId lastIdBefore = GetLastObjectId(db);

            // lastIdBefore, taken before anything is pasted, is the baseline the poll loop
            // compares against to spot the pasted entity.
            try
            {
                using (Image origImg = Image.FromFile(job.FullImagePath))
                {
                    int origW = origImg.Width;
                    int origH = origImg.Height;
                    int maxDim = Math.Max(origW, origH);
                    // Images larger than 2500 px on their longer side are scaled down
                    // proportionally; for example, 5000×3000 gives a ratio of 0.5 and a 2500×1500
                    // bitmap, while smaller images keep their size.
                    double scaleRatio = (maxDim > 2500) ? (2500.0 / maxDim) : 1.0;
                    int nW = Math.Max(1, (int)Math.Round(origW * scaleRatio));
                    // The Math.Max(1, …) floor keeps extreme aspect ratios valid; 10000×1 would
                    // otherwise round its height to 0.
                    int nH = Math.Max(1, (int)Math.Round(origH * scaleRatio));

                    using (Bitmap resizedImg = new Bitmap(nW, nH))
                    {
                        using (Graphics g = Graphics.FromImage(resizedImg))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            // Transparent areas are filled with white only when
                            // ImageHasTransparency reports alpha; opaque images simply cover the
                            // whole new bitmap.
                            if (ImageHasTransparency(origImg)) g.Clear(Color.White);
                            g.DrawImage(origImg, 0, 0, nW, nH);
                            bool copied = false;
                            // SetImage throws while another process holds the clipboard, so it is
                            // tried up to ten times with 100 ms pauses, about one second in total.
                            for (int t = 0; t < 10; t++) { try { Clipboard.SetImage(resizedImg); copied = true; break; } catch { Thread.Sleep(100); } }
                            if (!copied) throw new System.Exception("Clipboard fail.");
                        }
                    }
                }
            }
            catch { return false; }

            // PASTECLIP
            try
            {
                // The paste lands at the WCS origin of the current space; its placement does not
                // matter because the entity is later cloned and transformed onto the raster's
                // footprint.
                ed.Command("_.PASTECLIP", new Point3d(0,0,0));
            }
            catch { return false; }
            
            // Force regen to ensure visibility
            try { ed.Command("_.REGEN"); } catch { }

            ObjectId newId = ObjectId.Null;
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 50 ms for up to 4 s until the last entity differs from the baseline and
            // opens as an Ole2Frame; any other new entity keeps the loop waiting.
            while (sw.ElapsedMilliseconds < 4000)
            {
                ObjectId curId = GetLastObjectId(db);
                if (curId != lastIdBefore && curId != ObjectId.Null)
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Opening with openErased true lets the type check also succeed on an
                        // entity that has already been erased.
                        try { if (tr.GetObject(curId, OpenMode.ForRead, false, true) is Ole2Frame) newId = curId; } catch { }
                        tr.Commit();
                    }
                    if (newId != ObjectId.Null) break;
                }
                Thread.Sleep(50);
            }

            if (newId == ObjectId.Null) return false;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    Entity ole = tr.GetObject(newId, OpenMode.ForWrite) as Entity;
                    // An entity of the wrong type is erased so that nothing stray is left behind,
                    // and the job fails.
                    if (ole == null || !(ole is Ole2Frame)) { ole?.Erase(); tr.Commit(); return false; }

                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // An indexer miss on the block name throws; the catch below then returns false
                    // and the uncommitted transaction is aborted.
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bt[job.BlockName], OpenMode.ForWrite);

                    ObjectIdCollection form = new ObjectIdCollection(new ObjectId[] { newId });
                    IdMapping map = new IdMapping();
                    // The frame is cloned into the block definition that owned the raster, so
                    // every insert of that block shows the OLE where the image was.
                    db.DeepCloneObjects(form, btr.ObjectId, map, false);

                    if (!map.Contains(newId)) throw new System.Exception("DeepClone failed.");
                    ObjectId cloneId = map[newId].Value;
                    Entity cloneEnt = tr.GetObject(cloneId, OpenMode.ForWrite) as Entity;

                    RasterImage ri = tr.GetObject(job.RasterId, OpenMode.ForWrite) as RasterImage;
                    if (ri != null)
                    {
                        // Disable LockAspectRatio to avoid COM exceptions on scaling
                        try { dynamic d = cloneEnt.AcadObject; d.LockAspectRatio = false; } catch { }

                        // Example: origin (10,20), X axis (0,1), Y axis (-1,0), Width 4, Height 2
                        // gives w=4, h=2, centre (10,20)+(0,2)+(-1,0)=(9,22), and an angle of 90°
                        // in the WCS XY plane.
                        CoordinateSystem3d c = ri.Orientation;
                        double w = (c.Xaxis.GetNormal() * ri.Width).Length;
                        double h = (c.Yaxis.GetNormal() * ri.Height).Length;
                        Point3d cPt = c.Origin + (c.Xaxis.GetNormal() * ri.Width * 0.5) + (c.Yaxis.GetNormal() * ri.Height * 0.5);
                        double ang = (c.Xaxis.GetNormal() * ri.Width).AngleOnPlane(new Plane(Point3d.Origin, Vector3d.ZAxis));
                        
                        Extents3d ext = cloneEnt.GeometricExtents;
                        double srcW = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X);
                        double srcH = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y);
                        // Degenerate extents fall back to 1 so the scale factors below never
                        // divide by zero.
                        if (srcW < 0.001) srcW = 1; if (srcH < 0.001) srcH = 1;
                        Point3d oldC = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) * 0.5, (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5, 0);

                        Matrix3d mCent = Matrix3d.Displacement(Point3d.Origin - oldC);
                        double sx = w / srcW, sy = h / srcH;
                        // Indices 0 and 5 of the row-major 4×4 array are the X and Y diagonal
                        // entries, which gives a non-uniform scale.
                        double[] arr = Matrix3d.Identity.ToArray(); arr[0] = sx; arr[5] = sy;
                        Matrix3d mScale = new Matrix3d(arr);
                        Matrix3d mRot = Matrix3d.Rotation(ang, Vector3d.ZAxis, Point3d.Origin);
                        Matrix3d mMove = Matrix3d.Displacement(cPt - Point3d.Origin);

                        // The transforms apply right to left: centre at the origin, scale, rotate,
                        // then move. Example: clone extents 100×50 and a target of 4×2 give sx =
                        // sy = 0.04.
                        cloneEnt.TransformBy(mMove * mRot * mScale * mCent);

                        ObjectId oldDefId = ri.ImageDefId;
                        // The raster is erased before the definition check, so IsImageDefInUse,
                        // which skips erased references, no longer counts it.
                        ri.Erase();
                        // The definition is erased only when no other live IMAGE entity references
                        // it; any failure here leaves the definition and still counts the job as a
                        // success.
                        try { if (oldDefId != ObjectId.Null && !oldDefId.IsErased && !IsImageDefInUse(tr, db, oldDefId)) { RasterImageDef rid = tr.GetObject(oldDefId, OpenMode.ForWrite) as RasterImageDef; if(rid!=null) rid.Erase(); } } catch { }
                    }

                    // Only the clone inside the block is kept; the pasted frame in the current
                    // space is removed.
                    ole.Erase();
                    tr.Commit();
                    ed.WriteMessage("\n[OK] " + job.BlockName);
                    return true;
                }
                catch { return false; }
            }
        }

        // ------------------------------------------------------------------
        //  PDF underlays  (PDFUNDERLAY  ->  rasterize  ->  OLE page)
        // ------------------------------------------------------------------
        private class PdfJob
        {
            /// <summary>
            /// Describes one underlay to replace: the block that owns it, the underlay entity, the
            /// resolved PDF path, and the page to render.
            /// </summary>
            public string BlockName;
            public ObjectId UnderlayId;
            public string PdfPath;
            public int PageIndex;
        }

        /// <summary>
        /// Finds PDFUNDERLAY entities in non-anonymous block table records,
        /// rasterizes the underlying PDF and replaces each one with an embedded OLE page —
        /// the same result the image embedding produces.
        /// </summary>
        private int ProcessPdfUnderlays(Document doc, List<string> processedFiles)
        {
            // Collection mirrors CollectRasterJobs: it scans non-anonymous records, resolves paths
            // with the same search order, and silently skips anything unresolved or unreadable.
            Database db = doc.Database;
            string dwg = db.Filename;
            string dwgFolder = string.IsNullOrEmpty(dwg) ? "" : Path.GetDirectoryName(dwg);

            var jobs = new List<PdfJob>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId btrId in bt)
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                    if (btr.IsAnonymous) continue;
                    foreach (ObjectId entId in btr)
                    {
                        // Matching on the DXF class name avoids opening entities that are not PDF
                        // underlays.
                        if (entId.ObjectClass.DxfName != "PDFUNDERLAY") continue;
                        try
                        {
                            UnderlayReference uref = tr.GetObject(entId, OpenMode.ForRead) as UnderlayReference;
                            if (uref == null) continue;
                            UnderlayDefinition udef = tr.GetObject(uref.DefinitionId, OpenMode.ForRead) as UnderlayDefinition;
                            if (udef == null || string.IsNullOrEmpty(udef.SourceFileName)) continue;

                            string pdfPath = ResolveImagePath(udef.SourceFileName, dwgFolder);
                            if (pdfPath == null) continue;

                            // Page 0 is always requested, so only the first page of each PDF is
                            // embedded.
                            jobs.Add(new PdfJob
                            {
                                BlockName = btr.Name,
                                UnderlayId = entId,
                                PdfPath = pdfPath,
                                PageIndex = 0
                            });
                        }
                        catch { }
                    }
                }
                tr.Commit();
            }

            int ok = 0;
            foreach (var job in jobs)
            {
                try
                {
                    // Only successful jobs are counted and added to processedFiles; a failing job
                    // is tried once, with no retries.
                    if (ProcessSinglePdf(doc, job)) { ok++; processedFiles.Add(job.PdfPath); }
                }
                catch { }
                Thread.Sleep(50);
            }
            return ok;
        }

        private bool ProcessSinglePdf(Document doc, PdfJob job)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // Unlike the image path, the target size comes from the underlay's axis-aligned
            // extents and no rotation is carried over.
            if (!File.Exists(job.PdfPath)) return false;

            // World-space size of the underlay this page will replace.
            double w, h;
            Point3d center;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity ul = tr.GetObject(job.UnderlayId, OpenMode.ForRead) as Entity;
                // Both early exits commit the read-only transaction before returning false.
                if (ul == null) { tr.Commit(); return false; }
                Extents3d e;
                try { e = ul.GeometricExtents; }
                catch { tr.Commit(); return false; }
                w = Math.Abs(e.MaxPoint.X - e.MinPoint.X);
                h = Math.Abs(e.MaxPoint.Y - e.MinPoint.Y);
                // Example: extents (0,0)-(200,100) give w=200, h=100 and centre (100,50).
                center = new Point3d((e.MinPoint.X + e.MaxPoint.X) * 0.5, (e.MinPoint.Y + e.MaxPoint.Y) * 0.5, 0);
                tr.Commit();
            }
            // A zero-size footprint would give zero scale factors, so such underlays are skipped.
            if (w < 1e-6 || h < 1e-6) return false;

            // Rasterize the PDF page.
            Bitmap page;
            // A failed render or a null bitmap ends the job; the rendered bitmap is disposed by
            // the using block below.
            if (!PdfRasterizer.TryRender(job.PdfPath, job.PageIndex, 1500.0, out page) || page == null)
                return false;

            ObjectId lastIdBefore = GetLastObjectId(db);
            try
            {
                using (page)
                {
                    Bitmap final = page;
                    // Composite over white so transparency survives the clipboard round-trip.
                    using (Bitmap withWhite = new Bitmap(final.Width, final.Height))
                    {
                        using (Graphics g = Graphics.FromImage(withWhite))
                        {
                            // Here the page is always composited over white, whereas images get a
                            // white fill only when alpha is detected.
                            g.Clear(Color.White);
                            g.DrawImage(final, 0, 0, final.Width, final.Height);
                            bool copied = false;
                            for (int t = 0; t < 10; t++)
                            {
                                try { Clipboard.SetImage(withWhite); copied = true; break; } catch { Thread.Sleep(100); }
                            }
                            // Returning inside the using blocks still disposes both bitmaps and
                            // the Graphics object.
                            if (!copied) return false;
                        }
                    }
                }
            }
            catch { return false; }

            // Paste and poll work the same way as in ProcessSingleJob, with the same 4 s limit and
            // Ole2Frame check.
            try { ed.Command("_.PASTECLIP", new Point3d(0, 0, 0)); }
            catch { return false; }
            try { ed.Command("_.REGEN"); } catch { }

            ObjectId newId = ObjectId.Null;
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 4000)
            {
                ObjectId curId = GetLastObjectId(db);
                if (curId != lastIdBefore && curId != ObjectId.Null)
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        try { if (tr.GetObject(curId, OpenMode.ForRead, false, true) is Ole2Frame) newId = curId; }
                        catch { }
                        tr.Commit();
                    }
                    if (newId != ObjectId.Null) break;
                }
                Thread.Sleep(50);
            }
            if (newId == ObjectId.Null) return false;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    Entity ole = tr.GetObject(newId, OpenMode.ForWrite) as Entity;
                    if (ole == null || !(ole is Ole2Frame)) { ole?.Erase(); tr.Commit(); return false; }

                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bt[job.BlockName], OpenMode.ForWrite);

                    ObjectIdCollection form = new ObjectIdCollection(new ObjectId[] { newId });
                    IdMapping map = new IdMapping();
                    // The clone goes into the block definition that owned the underlay, so every
                    // insert of that block shows the page.
                    db.DeepCloneObjects(form, btr.ObjectId, map, false);
                    if (!map.Contains(newId)) throw new System.Exception("DeepClone failed.");
                    ObjectId cloneId = map[newId].Value;
                    Entity cloneEnt = tr.GetObject(cloneId, OpenMode.ForWrite) as Entity;

                    try { dynamic d = cloneEnt.AcadObject; d.LockAspectRatio = false; } catch { }

                    // Fit the OLE into the underlay footprint.
                    Extents3d ext = cloneEnt.GeometricExtents;
                    double srcW = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X);
                    double srcH = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y);
                    if (srcW < 0.001) srcW = 1; if (srcH < 0.001) srcH = 1;
                    Point3d oldC = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) * 0.5, (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5, 0);

                    Matrix3d mCent = Matrix3d.Displacement(Point3d.Origin - oldC);
                    double[] arr = Matrix3d.Identity.ToArray(); arr[0] = w / srcW; arr[5] = h / srcH;
                    Matrix3d mScale = new Matrix3d(arr);
                    Matrix3d mMove = Matrix3d.Displacement(center - Point3d.Origin);
                    // Only centring, scaling and moving are applied, so the page keeps the WCS
                    // orientation even if the underlay was rotated.
                    cloneEnt.TransformBy(mMove * mScale * mCent);

                    // Erase the replaced underlay and the pasted source OLE.
                    Entity ulayWrite = tr.GetObject(job.UnderlayId, OpenMode.ForWrite) as Entity;
                    // The underlay is erased, but its definition is left in place.
                    ulayWrite?.Erase();
                    ole.Erase();
                    tr.Commit();
                    ed.WriteMessage("\n[PDF OK] " + Path.GetFileName(job.PdfPath));
                    return true;
                }
                catch { return false; }
            }
        }

        // --- Helpers ---

        private static bool ImageHasTransparency(Image img)
        {
            // Any exception returns true, which makes the caller fill with white to be safe.
            try
            {
                Bitmap bmp = img as Bitmap;
                // Images that are not Bitmaps report no transparency.
                if (bmp == null) return false;
                PixelFormat pf = bmp.PixelFormat;
                // Only pixel formats with an alpha channel are sampled; every other format is
                // treated as opaque.
                bool tCap = (pf == PixelFormat.Format32bppArgb || pf == PixelFormat.Format32bppPArgb || pf == PixelFormat.Format64bppArgb || pf == PixelFormat.Format64bppPArgb || pf == PixelFormat.Format16bppArgb1555);
                if (!tCap) return false;

                int w = bmp.Width, h = bmp.Height;
                (int x, int y)[] pts = new (int, int)[] { (0,0), (w-1,0), (0,h-1), (w-1,h-1), (w/2, h/2), (w/2, 0), (w/2, h-1), (0, h/2), (w-1, h/2) };
                // Only these nine pixels are read (the corners, the edge midpoints and the
                // centre); any alpha below 255 counts as transparency, and interior pixels
                // elsewhere are not examined.
                foreach (var p in pts) if (p.x < w && p.y < h) if (bmp.GetPixel(p.x, p.y).A < 255) return true;
                return false;
            } catch { return true; }
        }

        public static void WriteResultFile(string dwgPath, bool success, int sCount, int fCount, string msg, List<string> filesToDelete)
        {
            try
            {
                // An unsaved drawing has no path, so no result file is written.
                if (string.IsNullOrEmpty(dwgPath)) return;
                string resultPath = dwgPath + ".hmkresult";
                string delTxt = string.Join("??", filesToDelete);
                // Fields are separated by '|', an empty field comes before the file list, and the
                // files are joined with "??". Example: VELMETIX_EMBED_DONE|True|3|1|Process
                // Completed.||a.png??b.png.
                string line = $"VELMETIX_EMBED_DONE|{success}|{sCount}|{fCount}|{msg}||{delTxt}";
                // An existing result file is overwritten; write errors are swallowed.
                File.WriteAllText(resultPath, line);
            }
            catch { }
        }

        // Helper for Utils.EntLast
        private ObjectId GetLastObjectId(Database db)
        {
            // On an exception this returns Null, which the poll loops treat as no new entity.
            try { return Utils.EntLast(); }
            catch { return ObjectId.Null; }
        }

        private static bool IsImageDefInUse(Transaction tr, Database db, ObjectId defId)
        {
            // Unlike job collection, this scan includes anonymous block records, so references
            // anywhere in the database keep the definition alive.
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in bt)
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                foreach (ObjectId entId in btr)
                {
                    if (entId.ObjectClass.DxfName != "IMAGE") continue;
                    RasterImage r = tr.GetObject(entId, OpenMode.ForRead) as RasterImage;
                    // Erased references are ignored, which is why the caller erases its own raster
                    // before asking.
                    if (r != null && !r.IsErased && r.ImageDefId == defId) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Describes one raster reference to replace: the owning block name, the IMAGE entity, and
        /// the resolved image path.
        /// </summary>
        private class RasterJob { public string BlockName; public ObjectId RasterId; public string FullImagePath; }

        private static List<RasterJob> CollectRasterJobs(Transaction tr, Database db, string dwgFolder)
        {
            List<RasterJob> list = new List<RasterJob>();
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in bt)
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                if (btr.IsAnonymous) continue;
                foreach (ObjectId entId in btr)
                {
                    // The DXF class name is checked before opening, so only IMAGE entities are
                    // opened.
                    if (entId.ObjectClass.DxfName != "IMAGE") continue;
                    RasterImage ri = tr.GetObject(entId, OpenMode.ForRead) as RasterImage;
                    if (ri == null) continue;
                    try
                    {
                        RasterImageDef def = tr.GetObject(ri.ImageDefId, OpenMode.ForRead) as RasterImageDef;
                        // A definition with no source file, or one that fails to open, is skipped
                        // silently instead of counting as a failure.
                        if (def == null || string.IsNullOrEmpty(def.SourceFileName)) continue;
                        string path = ResolveImagePath(def.SourceFileName, dwgFolder);
                        // Unresolvable paths are dropped here, so missing images never appear in
                        // the success or fail counts.
                        if (path == null) continue;
                        list.Add(new RasterJob { BlockName = btr.Name, RasterId = entId, FullImagePath = path });
                    }
                    catch { }
                }
            }
            return list;
        }

        private static string ResolveImagePath(string rawPath, string dwgFolder)
        {
            // A rooted path that does not exist falls through; Path.Combine then returns that
            // rooted path unchanged as the first candidate, so only the bare-filename checks can
            // still match.
            if (Path.IsPathRooted(rawPath) && File.Exists(rawPath)) return rawPath;
            if (!string.IsNullOrEmpty(dwgFolder))
            {
                // Exists-check across: relative to the DWG folder, flat filename in the
                // DWG folder, and flat filename one level up.
                string[] candidates = new string[]
                {
                    Path.GetFullPath(Path.Combine(dwgFolder, rawPath)),
                    Path.Combine(dwgFolder, Path.GetFileName(rawPath))
                };
                // Example: for a raw path ..\img\a.png and a drawing folder D:\proj\dwg, the order
                // is D:\proj\img\a.png, then D:\proj\dwg\a.png, then D:\proj\a.png.
                foreach (string c in candidates)
                    if (File.Exists(c)) return c;

                string parent = Path.GetDirectoryName(dwgFolder);
                if (!string.IsNullOrEmpty(parent))
                {
                    string flat = Path.Combine(parent, Path.GetFileName(rawPath));
                    if (File.Exists(flat)) return flat;
                }
            }
            // Null means no candidate exists; an empty drawing folder leaves only the rooted
            // check.
            return null;
        }
    }
}
