using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using PelveRio.Core.Utils;

namespace PelveRio.Commands.Formwork
{
    /// <summary>
    /// The formwork calculation. Every solid face of the target elements needs formwork unless it
    /// faces up (poured surface), is the underside of a foundation (rests on soil), or is covered
    /// by another element: the part of a face in contact with a neighbour's solid is found by
    /// intersecting a thin slab laid on the face with that solid. The remaining area (internal
    /// ft²) is written to the chosen Area parameter and, optionally, shown as DirectShapes.
    /// </summary>
    public static class FormworkRunner
    {
        /// <summary>Thickness of the slab laid on a face for the contact test, in feet (about 3 mm).</summary>
        private const double ContactDepthFt = 0.01;
        /// <summary>|normal.Z| above this counts as a horizontal face.</summary>
        private const double HorizontalDot = 0.99;
        /// <summary>Faces smaller than this (ft²) are ignored as slivers.</summary>
        private const double MinFaceAreaSqFt = 1e-4;

        public class Outcome
        {
            public int ElementCount;
            public int HostOk;
            public int HostSkip;
            public int DirectShapes;
            public int Wrote;
            public int Failed;
            public double TotalSqFt;
            /// <summary>Formwork area per category name, ft².</summary>
            public Dictionary<string, double> CategoryTotals = new Dictionary<string, double>();
            /// <summary>Formwork area per host element, ft².</summary>
            public Dictionary<ElementId, double> HostAreas = new Dictionary<ElementId, double>();
            public Dictionary<string, int> SkipReasons = new Dictionary<string, int>();

            public string SkipBreakdown =>
                string.Join("\n", SkipReasons.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + ": " + kv.Value));

            internal void Skip(string reason)
            {
                HostSkip++;
                SkipReasons[reason] = SkipReasons.TryGetValue(reason, out int n) ? n + 1 : 1;
            }
        }

        public static void Run(Document doc, View view, IList<BuiltInCategory> categories, string areaParamName,
            ElementId materialId, bool createDirectShapes, IntPtr owner, bool scopeIsSelection,
            IList<ElementId> picked, bool skipNonConcrete)
        {
            const string title = "VELMETIX Tools — Formwork";
            var sw = Stopwatch.StartNew();
            List<Element> hosts = CollectHosts(doc, view, categories, scopeIsSelection, picked);
            if (hosts.Count == 0)
            {
                FormworkConfirmDialog.Show("Nothing to calculate",
                    "No elements of the chosen categories were found in the chosen scope.",
                    windowTitle: title, icon: FormworkConfirmDialog.DialogIcon.Warning, ownerHandle: owner);
                return;
            }

            var progress = new FormworkProgressWindow();
            if (owner != IntPtr.Zero) new WindowInteropHelper(progress).Owner = owner;
            progress.Show();
            progress.SetTotal(hosts.Count);

            Outcome o;
            try
            {
                using (var tx = new Transaction(doc, "VELMETIX Formwork"))
                {
                    tx.Start();
                    o = Calculate(doc, hosts, areaParamName, materialId, createDirectShapes, skipNonConcrete,
                        (i, name) => progress.Report(i, "Calculating formwork…", name));
                    tx.Commit();
                }
            }
            finally
            {
                progress.Close();
            }
            sw.Stop();

            string scopeLabel = scopeIsSelection
                ? "Selection (" + hosts.Count + " elements)"
                : "Active view: " + (view?.Name ?? "");

            FormworkHistoryStorage.Append(doc, new FormworkHistoryEntry
            {
                ProjectName        = doc.Title ?? "",
                WindowsUser        = Environment.UserName ?? "",
                RevitUser          = doc.Application?.Username ?? "",
                ScopeLabel         = scopeLabel,
                ElementCount       = o.ElementCount,
                ProcessedCount     = o.HostOk,
                SkippedCount       = o.HostSkip,
                DirectShapeCount   = o.DirectShapes,
                WroteCount         = o.Wrote,
                FailedCount        = o.Failed,
                TotalAreaSqFt      = o.TotalSqFt,
                CategoryTotalsSqFt = new Dictionary<string, double>(o.CategoryTotals),
                DurationSeconds    = sw.Elapsed.TotalSeconds,
                SkipBreakdown      = o.SkipBreakdown,
            });

            var win = new FormworkResultWindow(o.HostOk, o.HostSkip, o.DirectShapes, o.Wrote, o.Failed,
                o.CategoryTotals, doc.Title, scopeLabel, o.SkipBreakdown);
            if (owner != IntPtr.Zero) new WindowInteropHelper(win).Owner = owner;
            win.ShowDialog();
        }

        /// <summary>Elements of the categories in the active view, or among the picked ids.</summary>
        public static List<Element> CollectHosts(Document doc, View view, IList<BuiltInCategory> categories,
            bool scopeIsSelection, IList<ElementId> picked)
        {
            if (doc == null || categories == null || categories.Count == 0) return new List<Element>();
            FilteredElementCollector collector;
            if (scopeIsSelection)
            {
                if (picked == null || picked.Count == 0) return new List<Element>();
                collector = new FilteredElementCollector(doc, picked.ToList());
            }
            else
            {
                collector = view != null ? new FilteredElementCollector(doc, view.Id) : new FilteredElementCollector(doc);
            }

            return collector.WhereElementIsNotElementType()
                .Where(e => !(e is DirectShape) && e.Category != null
                            && categories.Any(c => IdUtil.EqualsBuiltInCategory(e.Category.Id, c)))
                .ToList();
        }

        /// <summary>
        /// Computes and writes the formwork area of each host; must run inside an open transaction.
        /// </summary>
        public static Outcome Calculate(Document doc, IList<Element> hosts, string areaParamName, ElementId materialId,
            bool createDirectShapes, bool skipNonConcrete, Action<int, string> report = null)
        {
            var o = new Outcome { ElementCount = hosts.Count };
            var opt = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
            var solidCache = new Dictionary<long, List<Solid>>();

            for (int i = 0; i < hosts.Count; i++)
            {
                Element host = hosts[i];
                report?.Invoke(i + 1, host.Name);

                if (skipNonConcrete && !IsConcrete(doc, host)) { o.Skip("Not concrete"); continue; }

                List<Solid> solids = SolidsOf(host, opt, solidCache);
                if (solids.Count == 0) { o.Skip("No solid geometry"); continue; }

                Parameter p = host.LookupParameter(areaParamName ?? "");
                if (p == null) { o.Skip("Area parameter missing"); continue; }

                bool isFoundation = IdUtil.EqualsBuiltInCategory(host.Category.Id, BuiltInCategory.OST_StructuralFoundation);
                List<Solid> neighbours = NeighbourSolids(doc, host, opt, solidCache);

                double area = 0;
                var dsShapes = new List<GeometryObject>();
                foreach (Solid s in solids)
                {
                    foreach (Face f in s.Faces)
                    {
                        double faceArea = FormworkAreaOfFace(f, isFoundation, neighbours, out Solid slab);
                        if (faceArea <= 0) continue;
                        area += faceArea;
                        if (createDirectShapes && slab != null) dsShapes.Add(slab);
                    }
                }

                o.HostOk++;
                o.HostAreas[host.Id] = area;
                o.TotalSqFt += area;
                string cat = host.Category.Name ?? "";
                o.CategoryTotals[cat] = (o.CategoryTotals.TryGetValue(cat, out double t) ? t : 0) + area;

                if (!p.IsReadOnly && p.StorageType == StorageType.Double && p.Set(area)) o.Wrote++;
                else o.Failed++;

                if (dsShapes.Count > 0 && CreateDirectShape(doc, host, dsShapes, materialId)) o.DirectShapes++;
            }
            return o;
        }

        /// <summary>
        /// Area of the face that needs formwork: 0 for up-facing faces and foundation undersides,
        /// otherwise the face area less the part in contact with a neighbour. slab is the thin
        /// solid laid on the face (for DirectShapes), when one could be built.
        /// </summary>
        private static double FormworkAreaOfFace(Face f, bool isFoundation, List<Solid> neighbours, out Solid slab)
        {
            slab = null;
            double faceArea = f.Area;
            if (faceArea < MinFaceAreaSqFt) return 0;

            XYZ n = NormalOf(f);
            if (n != null && n.Z > HorizontalDot) return 0;
            if (n != null && isFoundation && n.Z < -HorizontalDot) return 0;
            if (n == null) return faceArea;

            try { slab = GeometryCreationUtilities.CreateExtrusionGeometry(f.GetEdgesAsCurveLoops(), n, ContactDepthFt); }
            catch { slab = null; }
            if (slab == null) return faceArea;

            double contact = 0;
            foreach (Solid nb in neighbours)
            {
                Solid inter;
                try { inter = BooleanOperationsUtils.ExecuteBooleanOperation(slab, nb, BooleanOperationsType.Intersect); }
                catch { continue; }
                if (inter != null && inter.Volume > 0) contact += inter.Volume / ContactDepthFt;
            }
            return Math.Max(0, faceArea - contact);
        }

        private static XYZ NormalOf(Face f)
        {
            if (f is PlanarFace pf) return pf.FaceNormal;
            try
            {
                BoundingBoxUV bb = f.GetBoundingBox();
                return f.ComputeNormal((bb.Min + bb.Max) / 2.0);
            }
            catch { return null; }
        }

        /// <summary>Solids of the elements whose bounding boxes touch the host's.</summary>
        private static List<Solid> NeighbourSolids(Document doc, Element host, Options opt, Dictionary<long, List<Solid>> cache)
        {
            var result = new List<Solid>();
            BoundingBoxXYZ bb = host.get_BoundingBox(null);
            if (bb == null) return result;
            var pad = new XYZ(ContactDepthFt, ContactDepthFt, ContactDepthFt);
            var filter = new BoundingBoxIntersectsFilter(new Outline(bb.Min - pad, bb.Max + pad));
            long hostId = IdUtil.ToLong(host.Id);
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(filter))
            {
                if (IdUtil.ToLong(e.Id) == hostId || e is DirectShape) continue;
                result.AddRange(SolidsOf(e, opt, cache));
            }
            return result;
        }

        private static List<Solid> SolidsOf(Element e, Options opt, Dictionary<long, List<Solid>> cache)
        {
            long key = IdUtil.ToLong(e.Id);
            if (cache.TryGetValue(key, out var cached)) return cached;
            var list = new List<Solid>();
            try { Collect(e.get_Geometry(opt), list); } catch { }
            cache[key] = list;
            return list;
        }

        private static void Collect(GeometryElement geom, List<Solid> acc)
        {
            if (geom == null) return;
            foreach (GeometryObject g in geom)
            {
                if (g is Solid s && s.Volume > 0) acc.Add(s);
                else if (g is GeometryInstance gi) Collect(gi.GetInstanceGeometry(), acc);
            }
        }

        /// <summary>
        /// True when one of the element's materials is of the concrete class or is named so.
        /// </summary>
        private static bool IsConcrete(Document doc, Element host)
        {
            foreach (ElementId id in host.GetMaterialIds(false))
            {
                if (!(doc.GetElement(id) is Material m)) continue;
                if ((m.MaterialClass ?? "").IndexOf("concrete", StringComparison.OrdinalIgnoreCase) >= 0
                    || (m.Name ?? "").IndexOf("concrete", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private static bool CreateDirectShape(Document doc, Element host, List<GeometryObject> shapes, ElementId materialId)
        {
            try
            {
                var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                ds.SetShape(shapes);
                ds.Name = "VELMETIX Formwork " + IdUtil.ToLong(host.Id);
                if (materialId != null && materialId != ElementId.InvalidElementId)
                    ds.LookupParameter("Material")?.Set(materialId);
                return true;
            }
            catch { return false; }
        }
    }
}
