using System.Linq;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// One generated image returned by a tool, carried as base64 with its content type and an
    /// optional caption.
    /// </summary>
    internal sealed class PilotImageResult
    {
        public string Base64 { get; set; }
        public string MimeType { get; set; } = "image/png";
        public string Caption { get; set; }

        /// <param name="mimeType">Content type; defaults to image/png.</param>
        public PilotImageResult(string base64, string mimeType = "image/png", string caption = null)
        {
            Base64 = base64;
            // A null MIME type from the caller still becomes image/png.
            MimeType = mimeType ?? "image/png";
            Caption = caption;
        }
    }

    internal static class PilotJobs
    {
        /// <summary>
        /// Shared counter for every family, so ids are unique per process but not consecutive
        /// within one family, e.g. "clash-1" then "export-2".
        /// </summary>
        private static int _seq;
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Job> _jobs
            = new System.Collections.Concurrent.ConcurrentDictionary<string, Job>(System.StringComparer.OrdinalIgnoreCase);

        private sealed class Job
        {
            public string Id;
            public string Family;
            public string Kind;
            public string Target;
            public System.Threading.Tasks.Task<object> Work;
            public long StartedStamp;
            public System.DateTime StartedUtc;
        }

        /// <summary>
        /// Starts <paramref name="work"/> and registers it under a new job id, which is returned
        /// immediately — so a long run can be polled with <see cref="Status(string)"/> instead of
        /// sitting inside one tool call.
        /// <para>
        /// <paramref name="family"/> is the tool family the work belongs to and becomes the prefix
        /// of the job id. If starting the work throws, the job is registered as failed.
        /// </para>
        /// </summary>
        public static string Start(string family, string kind, string target,
            System.Func<System.Threading.Tasks.Task<object>> work)
        {
            if (work == null) throw new System.ArgumentNullException("work");
            // A blank family becomes "job", giving ids such as "job-3".
            string f = string.IsNullOrWhiteSpace(family) ? "job" : family.Trim();
            string id = f + "-" + System.Threading.Interlocked.Increment(ref _seq);
            var job = new Job
            {
                Id = id,
                Family = f,
                Kind = kind,
                Target = target,
                StartedStamp = System.Diagnostics.Stopwatch.GetTimestamp(),
                StartedUtc = System.DateTime.UtcNow,
            };
            try
            {
                // Synchronous throws from the factory are turned into a faulted task so Status
                // reports "failed" instead of Start throwing.
                job.Work = work();
            }
            catch (System.Exception e)
            {
                var faulted = new System.Threading.Tasks.TaskCompletionSource<object>();
                faulted.SetException(e);
                job.Work = faulted.Task;
            }
            // Registered only after Work is assigned, so readers never see a job without a task
            // from this path.
            _jobs[id] = job;
            PilotLog.Info("Job " + id + " started (" + kind + " on " + target + ").");
            return id;
        }

        /// <summary>
        /// Reports where a job has got to: running, succeeded (with its result), failed (with the
        /// error), or cancelled. Throws when the id does not exist.
        /// </summary>
        public static object Status(string id)
        {
            Job job;
            if (string.IsNullOrWhiteSpace(id) || !_jobs.TryGetValue(id, out job))
            {
                throw new System.ArgumentException(
                    "No job '" + id + "'. Job ids look like 'clash-1' and are returned by the tool that started the work.");
            }
            return Describe(job);
        }

        /// <summary>Every job this process has seen, optionally narrowed to one family, oldest first.</summary>
        public static object List(string family = null)
        {
            // Jobs are never removed, so the list grows for the life of the process.
            var q = _jobs.Values.OrderBy(j => j.StartedUtc);
            if (!string.IsNullOrWhiteSpace(family))
                q = q.Where(j => string.Equals(j.Family, family.Trim(), System.StringComparison.OrdinalIgnoreCase)).OrderBy(j => j.StartedUtc);
            return q.Select(Describe).ToList();
        }

        /// <summary>True while any job's work has not yet completed.</summary>
        public static bool AnyRunning()
        {
            foreach (var job in _jobs.Values)
            {
                var w = job.Work;
                if (w != null && !w.IsCompleted) return true;
            }
            return false;
        }

        private static object Describe(Job job)
        {
            var w = job.Work;
            // Elapsed time keeps counting from the start even after the job finished. Timestamp
            // ticks are converted using Frequency, e.g. 30,000,000 ticks at 10,000,000 per second
            // give 3000 ms.
            long elapsedMs = (System.Diagnostics.Stopwatch.GetTimestamp() - job.StartedStamp)
                             * 1000L / System.Diagnostics.Stopwatch.Frequency;
            string state;
            object result = null;
            string error = null;
            if (w == null) state = "unknown";
            else if (!w.IsCompleted) state = "running";
            else if (w.IsFaulted)
            {
                state = "failed";
                // The first inner exception is unwrapped so the message is the real failure, not
                // the aggregate wrapper text.
                var inner = w.Exception == null ? null : (w.Exception.InnerException ?? (System.Exception)w.Exception);
                error = inner != null ? inner.Message : "unknown error";
            }
            else if (w.IsCanceled) state = "cancelled";
            else
            {
                state = "succeeded";
                result = w.Result;
            }
            return new
            {
                id = job.Id,
                kind = job.Kind,
                target = job.Target,
                state = state,
                elapsedMs = elapsedMs,
                startedUtc = job.StartedUtc.ToString("s") + "Z",
                error = error,
                result = result,
                note = state == "running"
                    ? "The host is busy with this run; other tool calls will queue behind it until it finishes."
                    : null
            };
        }
    }

    /// <summary>
    /// Active-document tracking for multi-doc tool dispatch. <see cref="SetActive"/> /
    /// <see cref="Clear"/> are called when documents are opened, activated or closed; worker
    /// threads read <see cref="Title"/> / <see cref="HasDocument"/> so they can fail early
    /// when no doc is active and forward the active-doc title to the UI-thread handler.
    /// </summary>
    internal static class PilotDocState
    {
        /// <summary>
        /// Volatile so worker threads see the latest title set from the UI thread without locking.
        /// </summary>
        private static volatile string _title;

        public static void SetActive(string title)
        {
            // Whitespace-only titles are stored as null, so HasDocument is false for them.
            string t = string.IsNullOrWhiteSpace(title) ? null : title;
            _title = t;
        }

        public static void Clear()
        {
            _title = null;
        }

        public static bool HasDocument => !string.IsNullOrEmpty(_title);

        /// <summary>
        /// Never null; no active document reads as an empty string.
        /// </summary>
        public static string Title => _title ?? "";
    }
}
