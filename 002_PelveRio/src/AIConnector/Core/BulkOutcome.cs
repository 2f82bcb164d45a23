using System.Collections.Generic;
using System.Linq;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Accumulator every bulk write/query tool uses to keep its response
    /// payload bounded by DISTINCT REASONS rather than by per-item outcome
    /// volume. Success ids are stored as List&lt;long&gt; (8 bytes each).
    ///
    /// Lifecycle: one instance per tool invocation. <see cref="Succeeded"/> is
    /// called once per item the inner handler reports as applied;
    /// <see cref="Failed"/> is called once per item with its reason. At the
    /// end, the tool calls <see cref="BulkResponseEnvelope.WriteTo"/> with
    /// the populated outcome — enforcement of the 50-id cap, the won't-echo
    /// rule for &gt;50 outcomes, and the failed_by_reason aggregation all live
    /// there so every bulk tool ships the same shape.
    /// </summary>
    internal sealed class BulkOutcome
    {
        /// <summary>
        /// Hard cap on how many ids the response will ever echo in either
        /// direction. Documented to the model so guidance says "refine scope
        /// when success_count > 50 or you plan to chain another bulk call
        /// that may exceed 50 matches."
        /// </summary>
        public const int MaxIdsEchoed = 50;

        /// <summary>
        /// Lower cap for <c>failed_ids_sample</c>: most workflows want a few
        /// examples to eyeball, not the full failure-id list.
        /// <see cref="FailureGroups"/> carries the per-reason counts that
        /// actually tell you what went wrong.
        /// </summary>
        public const int FailureSampleIds = 5;

        // Ordered accumulation, no de-dup. The caller is expected to feed each
        // distinct item exactly once (e.g. from a foreach over FilteredElementCollector),
        // and since List<long>-of-ids is 8 bytes per item instead of HashSet<string>'s
        // ~40 bytes there's no reason to pay for membership-testing on write.
        private readonly List<long> _ok = new List<long>();
        /// <summary>
        /// Failures keep feed order and duplicates, same as successes.
        /// </summary>
        private readonly List<KeyValuePair<long, string>> _failed = new List<KeyValuePair<long, string>>();

        public void Succeeded(long id) => _ok.Add(id);
        /// <summary>
        /// A null reason is stored as "unspecified", so these failures group together rather than
        /// under a null key.
        /// </summary>
        public void Failed(long id, string reason) => _failed.Add(new KeyValuePair<long, string>(id, reason ?? "unspecified"));

        public int SuccessCount => _ok.Count;
        public int FailureCount => _failed.Count;

        /// <summary>
        /// True when the tool asked for work AND nothing succeeded. This is
        /// the batch-wide-failure signal <see cref="BulkResponseEnvelope.WriteTo"/>
        /// surfaces; without this flag, a caller would read <c>success: false</c>
        /// + 0 success ids + N failure records with no structured hint that
        /// every requested id was rejected.
        /// </summary>
        public bool ChangedNothing(int requested) => _ok.Count == 0 && requested > 0;

        /// <summary>
        /// Ordered histogram of failure reasons. Lets the caller learn "the
        /// whole batch was blocked by worksharing" in one line instead of
        /// inferring from an ids list that may be truncated. Returns
        /// <c>List&lt;object&gt;</c> with <c>{reason,count,ids_sample}</c> per
        /// group so the FlatObj marshaling path can serialize it directly.
        /// </summary>
        public List<object> FailureGroups()
        {
            // Groups are ordered by size, largest first. Ties keep first-seen order because
            // OrderByDescending is stable. Each group shows at most 5 ids, in feed order.
            return _failed
                .GroupBy(f => f.Value)
                .OrderByDescending(g => g.Count())
                .Select(g => (object)new
                {
                    reason = g.Key,
                    count = g.Count(),
                    ids_sample = g.Take(FailureSampleIds).Select(x => x.Key).ToList()
                })
                .ToList();
        }

        /// <summary>
        /// Full success-id list, or <c>null</c> when the total outcome count
        /// would bust the cap. Crossing to null is intentional — the caller
        /// relies on the presence/absence of <c>ids_succeeded</c> as a direct
        /// "should I chain another bulk call?" signal, and partial lists are
        /// more confusing than no list.
        /// </summary>
        public List<long> IdsOrNull()
        {
            // Returns the live internal list rather than a copy; at exactly 50 ids the list is
            // still returned, and at 51 it becomes null.
            return (_ok.Count <= MaxIdsEchoed) ? _ok : null;
        }

        /// <summary>
        /// When the scope crossed <see cref="MaxIdsEchoed"/>, persist the full
        /// id list in <see cref="SubsetStore"/> and return its subset id so the
        /// caller can pipe the scope straight into downstream tools via their
        /// <c>subset_id</c> field — no echo round-trip through the model.
        ///
        /// Returns null when the scope fits under the cap (callers branch on
        /// IdsOrNull() first) or when the store is unavailable / no ids landed.
        /// Callers are responsible for surfacing the returned id on the
        /// response envelope.
        /// </summary>
        public string SubsetIdOrNull(string label)
        {
            // Uses the same cutoff as IdsOrNull, so for any count exactly one of the two is
            // non-null, unless Store throws, in which case both are null.
            if (_ok.Count <= MaxIdsEchoed) return null;
            try { return SubsetStore.Store(_ok, label); }
            catch { return null; }
        }
    }
}
