/*
 * Builds a static lookup from diagnostic id to fix action once, on first use of the class, and
 * answers queries against it. For returns null for an empty or unknown id, and Has is For checked
 * for null.
 */
using System.Collections.Generic;
using PelveRio.ModelDoctor.Core;

namespace PelveRio.ModelDoctor.Fixes
{
    // Maps a diagnostic to its (single, optional) action.
    public static class FixRegistry
    {
        private static readonly Dictionary<string, IFixAction> _byDiag = Build();

        private static Dictionary<string, IFixAction> Build()
        {
            var d = new Dictionary<string, IFixAction>();
            Register(d, new PurgeFix());
            Register(d, new TagUntaggedFix());
            Register(d, new NamingRenameFix());
            Register(d, new DuplicateTypesPurgeFix());
            Register(d, new DeleteUnplacedViewsFix());

            return d;
        }

        private static void Register(Dictionary<string, IFixAction> d, IFixAction f)
        {
            // Indexer assignment means a later fix with the same DiagnosticId replaces the earlier
            // one; a fix with no id is never stored and so can never be found.
            if (f != null && !string.IsNullOrEmpty(f.DiagnosticId)) d[f.DiagnosticId] = f;
        }

        public static IFixAction For(string diagnosticId)
        {
            if (string.IsNullOrEmpty(diagnosticId)) return null;
            IFixAction f;
            return _byDiag.TryGetValue(diagnosticId, out f) ? f : null;
        }

        public static bool Has(string diagnosticId) { return For(diagnosticId) != null; }
    }
}
