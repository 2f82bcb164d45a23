using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelveRio.Commands.Coordination.ColumnSwap
{
    /// <summary>
    /// IFailuresPreprocessor for the Column Swap transactions. For every failure
    /// that is not a warning and whose failing elements are all dimensions, the
    /// dimensions are deleted inside the live transaction and counted in
    /// <see cref="ElementsAutoCleared"/>.
    /// </summary>
    internal class ColumnSwapFailurePreprocessor : IFailuresPreprocessor
    {
        /// <summary>
        /// Counts deleted dimension ids, summed across every PreprocessFailures call made on this
        /// instance.
        /// </summary>
        public int ElementsAutoCleared { get; private set; }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            var messages = accessor.GetFailureMessages();
            if (messages == null || messages.Count == 0)
                return FailureProcessingResult.Continue;

            Document doc = null;
            try { doc = accessor.GetDocument(); } catch { }

            bool resolvedAny = false;

            foreach (FailureMessageAccessor fa in messages)
            {
                FailureSeverity sev;
                // A message whose severity cannot be read is skipped rather than treated as an
                // error.
                try { sev = fa.GetSeverity(); } catch { continue; }
                if (sev == FailureSeverity.Warning) continue;

                ICollection<ElementId> failingIds = null;
                try { failingIds = fa.GetFailingElementIds(); } catch { }
                if (failingIds == null || failingIds.Count == 0 || doc == null) continue;

                // A failure is handled only if every failing element is a Dimension; a single
                // non-dimension element, or a lookup error, leaves the whole failure untouched.
                bool allDims = true;
                var failingDims = new List<ElementId>();
                foreach (var fid in failingIds)
                {
                    try
                    {
                        var el = doc.GetElement(fid);
                        if (el is Dimension) failingDims.Add(fid);
                        else { allDims = false; break; }
                    }
                    catch { allDims = false; break; }
                }
                if (allDims && failingDims.Count > 0)
                {
                    accessor.DeleteElements(failingDims);
                    ElementsAutoCleared += failingDims.Count;
                    resolvedAny = true;
                }
            }

            // After a deletion, ProceedWithCommit is returned so Revit processes the failures
            // again with the dimensions gone; if nothing was deleted, Continue passes the failures
            // through to Revit's default handling.
            return resolvedAny
                ? FailureProcessingResult.ProceedWithCommit
                : FailureProcessingResult.Continue;
        }
    }
}
