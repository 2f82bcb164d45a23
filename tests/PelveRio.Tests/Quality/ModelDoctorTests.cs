/*
 * Tests the model health tools on a small model built by Model: an empty sheet, a view placed on
 * no sheet, and a duplicate-mark warning between two walls both marked W1. Scans run the default
 * engine's checks into Diagnostics, which then feed detail tables, reports, history, the health
 * score and fixes. The warning tests analyse the document's Warnings list into fix recipes and
 * apply one recipe by key. History and fix-log tests write to stores that persist beyond the test,
 * so each uses a GUID-based project name to read back only its own entries.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.ModelDoctor.Core;
using PelveRio.ModelDoctor.Fixes;
using PelveRio.ModelDoctor.History;
using PelveRio.ModelDoctor.UI.Tabs;
using PelveRio.ModelDoctor.Warnings;
using Xunit;

namespace PelveRio.Tests.Quality
{
    public class ModelDoctorTests
    {
        private static Element Wall(Document doc, string mark)
        {
            var w = doc.AddElement(new Element { Name = "Wall", Category = Category.Of(BuiltInCategory.OST_Walls) });
            w.AddParameter("Mark", StorageType.String, mark);
            return w;
        }

        /// <summary>
        /// Builds a failure message with a fresh definition id, the given text and the ids of the
        /// named elements; called with no elements, it names none.
        /// </summary>
        private static FailureMessage Warning(string text, params Element[] els) =>
            new FailureMessage(new FailureDefinitionId(System.Guid.NewGuid())) { Description = text }.SetFailingElements(els.Select(e => e.Id).ToList());

        private static Document Model()
        {
            var doc = new Document { Title = "Clinic" };
            // This sheet has no views placed, and the working plan below is on no sheet, so each
            // is flagged once.
            doc.AddElement(new ViewSheet { SheetNumber = "A900", Name = "Empty", Category = Category.Of(BuiltInCategory.OST_Sheets) });
            doc.AddElement(new ViewPlan { Name = "Working plan", ViewType = ViewType.FloorPlan });
            doc.Warnings.Add(Warning("Elements have duplicate 'Mark' values.", Wall(doc, "W1"), Wall(doc, "W1")));
            return doc;
        }

        [Fact]
        public void Scan_finds_the_model_problems_and_scores_below_full_health()
        {
            var doc = Model();

            ScanResult r = ScanEngine.CreateDefault().Run(new ScanContext { Doc = doc, Scope = ScanScope.WholeModel }, recordHistory: false);

            Diagnostic Get(string id) => r.Diagnostics.Single(d => d.Id == id);
            // The default engine yields 13 diagnostics; the three looked up each find the single
            // problem Model planted, and the score lands between 1 and 99.
            Assert.Equal(13, r.Diagnostics.Count);
            Assert.Equal(1, Get("warnings").Count);
            Assert.Equal(1, Get("empty_sheets").Count);
            Assert.Equal(1, Get("views_unplaced").Count);
            Assert.InRange(r.Score, 1, 99);
        }

        [Fact]
        public void Details_reports_and_history_follow_a_scan()
        {
            var doc = Model();
            ScanResult r = ScanEngine.CreateDefault().Run(new ScanContext { Doc = doc }, recordHistory: false);
            string project = "test-" + System.Guid.NewGuid();

            var table = PelveRio.ModelDoctor.Details.DetailRegistry.For("empty_sheets").Build(new PelveRio.ModelDoctor.Details.DetailContext { Doc = doc });
            string html = PelveRio.ModelDoctor.UI.ReportBuilder.ToHtml(r, null);
            string md = PelveRio.ModelDoctor.UI.ReportBuilder.ToMarkdown(r, null);
            string csv = PelveRio.ModelDoctor.UI.ReportBuilder.ToCsv(r, null);
            // An older entry with score 70 is appended first, so Recent lists it before this scan
            // and LastScore returns the scan's score.
            ModelDoctorHistory.Append(project, 70, 9, 0);
            ModelDoctorHistory.Append(project, r.Score, r.TotalIssues, r.CriticalCount);

            Assert.Equal("A900", table.Rows.Single().Value("Number"));
            Assert.All(new[] { html, md, csv }, text => Assert.Contains("Views not on sheets", text));
            Assert.Equal(new[] { 70, r.Score }, ModelDoctorHistory.Recent(project, 5).Select(h => h.Score).ToArray());
            Assert.Equal(r.Score, ModelDoctorHistory.LastScore(project));
        }

        [Fact]
        public void Delete_unplaced_views_fix_previews_then_deletes_the_view()
        {
            var doc = Model();
            var ctx = new ScanContext { Doc = doc };
            var fix = (DeleteUnplacedViewsFix)FixRegistry.For("views_unplaced");
            var diag = new PelveRio.ModelDoctor.Checks.UnplacedViewsCheck().Run(ctx);

            // The preview counts the one unplaced view without deleting it; Apply then deletes it,
            // as the last assert checks.
            FixPreview preview = fix.BuildLivePreview(diag, ctx);
            FixResult result = fix.Apply(ctx);

            Assert.Equal(1, preview.AffectedCount);
            Assert.True(result.Success);
            Assert.Equal(1, result.AffectedCount);
            Assert.DoesNotContain(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>(), v => v.Name == "Working plan");
        }

        [Fact]
        public void Health_score_weights_each_check_and_skips_errored_ones()
        {
            var diags = new List<Diagnostic>
            {
                new Diagnostic { Id = "warnings", Count = 150 },        // weight 3, half-score at 150 -> 50
                new Diagnostic { Id = "empty_sheets", Count = 0 },      // weight 0.75 -> 100
                new Diagnostic { Id = "naming", Count = 999, ErrorMessage = "boom" },
            };

            // The score is the weighted mean of contributing checks: (3 × 50 + 0.75 × 100) / 3.75
            // = 225 / 3.75 = 60, and the errored naming check is left out of both the sum and the
            // weights.
            HealthScoreResult hs = HealthScore.Evaluate(diags);

            Assert.Equal(60, hs.Score);
            Assert.Equal(2, hs.ContributingChecks);
            Assert.Equal("warnings", hs.Lines.First().Id);
            // With no diagnostics to weigh, the score is 100.
            Assert.Equal(100, HealthScore.Evaluate(new List<Diagnostic>()).Score);
        }

        [Fact]
        public void Warning_recipes_bucket_warnings_and_renumber_duplicate_marks()
        {
            var doc = Model();
            // Adds an identical-instances warning between walls A and B and an off-axis warning
            // naming no elements, giving three warnings in total.
            doc.Warnings.Add(Warning("There are identical instances in the same place. This will result in double counting in schedules.", Wall(doc, "A"), Wall(doc, "B")));
            doc.Warnings.Add(Warning("Line is slightly off axis and may cause inaccuracies."));

            WarningAnalysis a = WarningFixEngine.Analyze(doc);
            var groups = WarningExplorerEngine.Analyze(doc);
            // Only dup_marks is applied, so the destructive identical_instances recipe is left
            // unused.
            FixResult applied = WarningFixEngine.Apply(doc, new List<string> { "dup_marks" });

            Assert.Equal(3, a.TotalCount);
            // Only the off-axis warning has no recipe, so it is the one manual warning; recipes
            // are offered for dup_marks and identical_instances.
            Assert.Equal(1, a.ManualCount);
            Assert.Equal(new[] { "dup_marks", "identical_instances" }, a.Options.Select(o => o.Key));
            Assert.True(WarningFixEngine.IsDestructiveKey("identical_instances"));
            // Explorer groups sort fixable ones first and then by key, which puts the unmatched
            // group with a null key last.
            Assert.Equal(new[] { "dup_marks", "identical_instances", null }, groups.OrderByDescending(g => g.IsFixable).ThenBy(g => g.RecipeKey).Select(g => g.RecipeKey).ToArray());
            Assert.Equal(1, applied.AffectedCount);
            var marks = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls).Select(w => w.LookupParameter("Mark").AsString()).ToList();
            // The second W1 wall becomes W1-2, while A and B keep their marks because
            // identical_instances was not applied.
            Assert.Equal(new[] { "W1", "W1-2", "A", "B" }, marks);
        }

        [Fact]
        public void Snapshot_compare_shows_changes_against_the_baseline()
        {
            HistoryEntry Entry(int score, int warnings) => new HistoryEntry
            {
                Ts = "2026-01-0" + score % 9, Score = score, Total = warnings, Critical = 0,
                Checks = new List<CheckSnap> { new CheckSnap { Id = "warnings", Title = "Warnings", Count = warnings, Supported = true } },
            };

            // The first entry is compared with the second as baseline: score 80 against 70 gives
            // +10, and 12 warnings against 20 gives -8; a null entry gives the "No scan selected"
            // header.
            ScanSnapshot snap = ScanSnapshotBuilder.From(Entry(80, 12), Entry(70, 20));

            Assert.EndsWith("score 80 (+10)", snap.Header);
            Assert.Equal("-8", snap.Rows.Single().DeltaText);
            Assert.Equal("No scan selected", ScanSnapshotBuilder.From(null).Header);
        }

        [Fact]
        public void Fix_log_keeps_each_fix_as_a_readable_line()
        {
            // The name holds double quotes, so finding the entry by Project shows the log line
            // keeps such text intact; the GUID makes the match unique.
            string project = "Clinic \"B\" " + System.Guid.NewGuid();

            FixAuditLog.Append(project, "Delete unplaced views", 4);

            FixLogEntry e = FixAuditLog.ReadAll().Last(x => x.Project == project);
            Assert.Equal("Delete unplaced views", e.Fix);
            Assert.Equal(4, e.Count);
        }

        [Fact]
        public void Duplicate_type_names_lose_only_revit_copy_suffixes()
        {
            // A space-separated trailing number or "(n)" is removed and the rest trimmed; "v2" and
            // "(2a)" are not treated as such suffixes, and a name that is only "(2)" is kept.
            Assert.Equal("Wall", DuplicateTypeRules.StripSuffix("Wall 2"));
            Assert.Equal("Wall", DuplicateTypeRules.StripSuffix("Wall (3) "));
            Assert.Equal("Door v2", DuplicateTypeRules.StripSuffix("Door v2"));
            Assert.Equal("Wall (2a)", DuplicateTypeRules.StripSuffix("Wall (2a)"));
            Assert.Equal("(2)", DuplicateTypeRules.StripSuffix("(2)"));
        }
    }
}
