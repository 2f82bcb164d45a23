/*
 * Tests linking, managing and repairing linked files in a host document, plus source-kind
 * detection and named presets. LinkEngine.Run takes a LinkRequest of models and options, reports
 * phases through a progress callback and returns one result item per included model.
 * LinkManageEngine works on rows from Inventory, which the tests read again after each operation
 * so every step sees the current link state. File_ creates the files in temporary folders, and the
 * host's Calls list records link operations that several asserts check.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Deliver.Batch;
using PelveRio.LinkHub.Core;
using Xunit;

namespace PelveRio.Tests.Quality
{
    public class LinkHubTests
    {
        /// <summary>
        /// Creates a real file whose content is its own name and returns its full path, so
        /// existence checks on it pass.
        /// </summary>
        private static string File_(string dir, string name)
        {
            string p = Path.Combine(dir, name);
            File.WriteAllText(p, name);
            return p;
        }

        [Fact]
        public void Links_revit_and_cad_files_pinned_and_reports_a_missing_one()
        {
            string dir = DeliverTests.TempDir();
            var host = new Document { Title = "Host" };
            host.ActiveView = host.AddElement(new ViewPlan { Name = "L1" });
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(host) };
            // Gone.dwg is never written and Skipped.rvt has Include set to false, so three of the
            // four models are processed and one of those fails.
            var req = new LinkRequest
            {
                Models =
                {
                    new BatchModelInfo { Path = File_(dir, "Structure.rvt") },
                    new BatchModelInfo { Path = File_(dir, "Survey.dwg") },
                    new BatchModelInfo { Path = Path.Combine(dir, "Gone.dwg") },
                    new BatchModelInfo { Path = File_(dir, "Skipped.rvt"), Include = false },
                },
                Options = new LinkOptions { Positioning = LinkPositioning.OriginToOrigin, Pin = true, WorksetMode = WorksetMode.None },
            };
            var phases = new List<LinkPhase>();

            // The callback records every reported phase, and CancellationToken.None lets the run
            // finish.
            LinkRunResult r = LinkEngine.Run(ui, host, req, p => phases.Add(p.Phase), CancellationToken.None);

            Assert.Equal(3, r.Items.Count);
            var rvt = new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Single();
            Assert.True(rvt.Pinned);
            // The single RevitLinkInstance above is Structure.rvt; the DWG is checked through the
            // recorded Link call ending in its file name instead.
            Assert.Contains(host.Calls, c => c.StartsWith("Link ") && c.EndsWith("Survey.dwg"));
            // Items follow the order of the included models: Structure, Survey, then the missing
            // Gone.dwg, which fails with a not-found error.
            Assert.Equal(new[] { LinkPhase.Done, LinkPhase.Done, LinkPhase.Failed }, r.Items.Select(i => i.FinalPhase).ToArray());
            Assert.Equal(new[] { "CAD file not found." }, r.Items[2].Errors);
            Assert.Contains(LinkPhase.Placing, phases);
        }

        [Fact]
        public void Manage_inventories_and_unloads_then_reloads_a_link()
        {
            string dir = DeliverTests.TempDir();
            var host = new Document { Title = "Host" };
            var type = host.AddElement(new RevitLinkType
            {
                Name = "Structure.rvt",
                Reference = new ExternalFileReference(new ModelPath(File_(dir, "Structure.rvt")), ExternalFileReferenceType.RevitLink),
            });
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(host) };

            // The first inventory feeds Unload; Reload and each later step take a fresh inventory,
            // so each works on the state the previous step left.
            List<ManagedLink> rows = LinkManageEngine.Inventory(host);
            ManageResult unloaded = LinkManageEngine.Unload(ui, host, rows, null, CancellationToken.None);
            ManageResult reloaded = LinkManageEngine.Reload(ui, host, LinkManageEngine.Inventory(host), null, CancellationToken.None);
            // The path type is read back from the link type before Remove deletes it.
            LinkManageEngine.SetPathType(host, LinkManageEngine.Inventory(host), PathType.Relative);
            PathType after = type.PathType;
            ManageResult removed = LinkManageEngine.Remove(host, LinkManageEngine.Inventory(host));

            Assert.Equal(ManagedLinkKind.RevitLink, rows.Single().Kind);
            Assert.Equal(1, unloaded.Ok);
            Assert.Equal(1, reloaded.Ok);
            Assert.Equal(LinkedFileStatus.Loaded, type.GetLinkedFileStatus());
            Assert.Contains("Link.Unload Structure.rvt", host.Calls);
            Assert.Equal(PathType.Relative, after);
            Assert.Equal(1, removed.Ok);
            Assert.Empty(LinkManageEngine.Inventory(host));
        }

        [Fact]
        public void Auto_repair_repoints_a_link_whose_file_moved()
        {
            string oldDir = DeliverTests.TempDir(), newDir = DeliverTests.TempDir();
            var host = new Document { Title = "Host" };
            // The link type points at a file in oldDir that is never written and is marked
            // NotFound; the only real copy is written to newDir.
            var type = host.AddElement(new RevitLinkType
            {
                Name = "Structure.rvt",
                Reference = new ExternalFileReference(new ModelPath(Path.Combine(oldDir, "Structure.rvt")), ExternalFileReferenceType.RevitLink) { LinkedFileStatus = LinkedFileStatus.NotFound },
            });
            string moved = File_(newDir, "Structure.rvt");
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(host) };

            // AutoRepair looks in newDir for the missing file, and the asserts show it repointed
            // the reference there and reloaded the link.
            ManageResult r = LinkManageEngine.AutoRepair(ui, host, LinkManageEngine.Inventory(host), newDir, true, null, CancellationToken.None);

            Assert.Equal(1, r.Ok);
            Assert.Equal(moved, ModelPathUtils.ConvertModelPathToUserVisiblePath(type.GetExternalFileReference().GetAbsolutePath()));
            Assert.Equal(LinkedFileStatus.Loaded, type.GetLinkedFileStatus());
        }

        [Fact]
        public void Source_kind_follows_the_file_extension_and_cloud_flag()
        {
            // Extension matching ignores case (.RVT), .dgn counts as CAD, and a cloud model is Rvt
            // even with an .ifc name.
            Assert.Equal(SourceKind.Rvt, LinkEngine.KindOf(new BatchModelInfo { Path = "a.RVT" }));
            Assert.Equal(SourceKind.Ifc, LinkEngine.KindOf(new BatchModelInfo { Path = "a.ifc" }));
            Assert.Equal(SourceKind.PointCloud, LinkEngine.KindOf(new BatchModelInfo { Path = "a.rcp" }));
            Assert.Equal(SourceKind.Cad, LinkEngine.KindOf(new BatchModelInfo { Path = "a.dgn" }));
            Assert.Equal(SourceKind.Rvt, LinkEngine.KindOf(new BatchModelInfo { Path = "Cloud model.ifc", IsCloud = true }));
        }

        [Fact]
        public void Presets_are_stored_by_name_ignoring_case()
        {
            // A GUID makes the preset name unique, so the test does not meet presets left by other
            // runs.
            string name = "Test preset " + System.Guid.NewGuid();
            LinkHubPresetStore.Upsert(new LinkHubPreset { Name = name, Positioning = "CenterToCenter", Items = { new LinkHubPresetItem { Path = "a.rvt" } } });
            // Upserting the same name in upper case replaces the first preset instead of adding a
            // second one, so Get returns Positioning "Site".
            LinkHubPresetStore.Upsert(new LinkHubPreset { Name = name.ToUpperInvariant(), Positioning = "Site" });

            LinkHubPreset back = LinkHubPresetStore.Get(name);
            // Delete with the original casing removes the merged preset, after which Get returns
            // null.
            LinkHubPresetStore.Delete(name);

            Assert.Equal("Site", back.Positioning);
            Assert.Null(LinkHubPresetStore.Get(name));
        }
    }
}
