/*
 * Collects the outcome of one export run in four string lists and turns them into a text report.
 * Only Errors decides success. Summary writes counts first, then one section for each non-empty
 * list.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using PelveRio.Deliver.Core.Naming;
using PelveRio.Deliver.Presets;
using PelveRio.Deliver.Export.Dwg;
using PelveRio.Deliver.Export.Ifc;
using PelveRio.Deliver.Export.Nwc;
using PelveRio.Deliver.Export.Transmit;
namespace PelveRio.Deliver.Export
{
    public class DeliverRunResult
    {
        public List<string> Files { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Infos { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
        /// <summary>
        /// Warnings and infos never affect success; a run with 5 warnings and 0 errors still counts
        /// as succeeded.
        /// </summary>
        public bool Succeeded => Errors.Count == 0;
        public string Summary
        {
            get
            {
                // Example: 2 files, 1 warning, 0 errors, 1 info gives "Files: 2", "Warnings: 1",
                // "Errors: 0", a blank line, a "Warnings:" block, then "Info / Logs:". Infos get
                // no count line.
                var sb = new StringBuilder();
                sb.AppendLine($"Files: {Files.Count}");
                sb.AppendLine($"Warnings: {Warnings.Count}");
                sb.AppendLine($"Errors: {Errors.Count}");
                sb.AppendLine();
                if (Errors.Count > 0)
                {
                    sb.AppendLine("Errors:");
                    foreach (var e in Errors) sb.AppendLine("- " + e);
                    sb.AppendLine();
                }
                if (Warnings.Count > 0)
                {
                    sb.AppendLine("Warnings:");
                    foreach (var w in Warnings) sb.AppendLine("- " + w);
                    sb.AppendLine();
                }
                if (Infos.Count > 0)
                {
                    sb.AppendLine("Info / Logs:");
                    foreach (var i in Infos) sb.AppendLine("- " + i);
                }
                return sb.ToString();
            }
        }
    }
}
