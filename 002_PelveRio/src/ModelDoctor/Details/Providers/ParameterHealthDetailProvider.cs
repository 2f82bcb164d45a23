/*
 * Converts the DataBuild project parameter scan into a table of parameters whose health level is
 * set and is not "Healthy", grouped by Health and Scope. Scan progress is forwarded to ctx.Beat
 * and the scan receives the cancellation token. Cancellation, whether signalled by exception or
 * noticed after the scan, yields a Cancelled table. Any other exception is stored in ErrorMessage.
 */
using System;
using PelveRio.DataBuild.Core;
using PelveRio.DataBuild.Models;

namespace PelveRio.ModelDoctor.Details.Providers
{
    public sealed class ParameterHealthDetailProvider : IDetailProvider
    {
        public string CheckId { get { return "parameter_health"; } }

        public DetailTable Build(DetailContext ctx)
        {
            DetailTable t = new DetailTable();
            t.CheckId = CheckId;
            t.Title = "Parameter Health";
            t.Description = "Coverage per bound parameter. Orphan = bound but never filled; Underused = under 30%; Inconsistent = under 80%.";
            t.Columns.Add(new DetailColumn("Parameter", "Parameter", 0, false));
            t.Columns.Add(new DetailColumn("Health", "Health", 130, false));
            t.Columns.Add(new DetailColumn("Coverage", "Coverage", 110, true));
            t.Columns.Add(new DetailColumn("Filled", "Filled", 90, true));
            t.Columns.Add(new DetailColumn("Total", "Elements", 95, true));
            t.Columns.Add(new DetailColumn("Categories", "Categories", 95, true));
            t.Columns.Add(new DetailColumn("Scope", "Scope", 100, false));
            t.Columns.Add(new DetailColumn("Shared", "Shared", 80, false));
            t.GroupByKeys.Add("Health");
            t.GroupByKeys.Add("Scope");
            // NeedsSelection is false, so the action is available without ticked rows.
            t.Actions.Add(new DetailAction("open_databuild_audit", "Fix in DataBuild Audit", false,
                "The full parameter workbench: value distribution, typo clusters, bulk fill.") { NeedsSelection = false });

            var doc = ctx.Doc;
            try
            {
                var stats = ParameterAuditService.ScanProject(doc, p => ctx.Beat(p.Current, p.Total), ctx.Token, true);
                // A null scan result returns the empty table with no error and no cancel flag.
                if (stats == null)
                {
                    return t;
                }

                // If cancellation was requested while the scan ran, the results are discarded.
                if (ctx.Token.IsCancellationRequested)
                {
                    t.Cancelled = true;
                    return t;
                }

                foreach (ParameterUsageStat s in stats)
                {
                    if (s == null)
                    {
                        continue;
                    }

                    string health = s.HealthLevel;
                    // Rows with an empty health level are dropped as well as "Healthy" ones.
                    if (string.IsNullOrEmpty(health) || health == "Healthy")
                    {
                        continue;
                    }

                    // The row id is 0 because a row describes a parameter, not an element, so all
                    // rows share that id.
                    DetailRow r = t.AddRow(0);
                    r.Set("Parameter", s.Name);
                    r.Set("Health", health);
                    r.Set("Coverage", s.CoverageDisplay);
                    r.Set("Filled", s.FilledElements.ToString());
                    r.Set("Total", s.TotalElements.ToString());
                    r.Set("Categories", s.CategoryCount.ToString());
                    r.Set("Scope", s.IsInstanceBinding ? "Instance" : "Type");
                    r.Set("Shared", s.IsShared ? "Yes" : "");
                }
            }
            catch (OperationCanceledException)
            {
                t.Cancelled = true;
            }
            catch (Exception ex)
            {
                t.ErrorMessage = ex.Message;
            }

            return t;
        }
    }
}
