using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace PelveRio.AcadConnector.Core
{
    /// <summary>
    /// Alias lines put in front of a script so names that two imported namespaces share resolve to
    /// the AutoCAD type, and diagnostics mapped back to the snippet's own line numbers.
    /// </summary>
    internal static class AcadScriptShim
    {
        private static readonly string[] Common =
        {
            "using Exception = System.Exception;",
        };

        private static readonly string[] Civil =
        {
            "using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;",
        };

        public static string PrependAliases(string code, bool civil, out int shimLines)
        {
            var lines = civil ? Common.Concat(Civil).ToList() : Common.ToList();
            shimLines = lines.Count;
            return string.Join("\n", lines) + "\n" + code;
        }

        /// <summary>One line per error: "line L, col C: CSnnnn message", lines counted in the caller's code.</summary>
        public static string FormatDiagnostics(IEnumerable<Diagnostic> diags, int shimLines) =>
            string.Join("\n", diags.Select(d =>
            {
                var pos = d.Location.GetLineSpan().StartLinePosition;
                return $"line {pos.Line + 1 - shimLines}, col {pos.Character + 1}: {d.Id} {d.GetMessage()}";
            }));
    }
}
