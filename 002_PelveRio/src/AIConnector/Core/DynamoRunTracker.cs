using System;
using System.Collections.Generic;
using System.Reflection;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Remembers the graph runs the tools start and how each ended, by listening to the Dynamo
    /// model's EvaluationCompleted event (reached by reflection). Errors Dynamo reports there
    /// (for example a Revit API fault inside a node) land in the run's record.
    /// </summary>
    internal static class DynamoRunTracker
    {
        internal sealed class RunRecord
        {
            public string RunId { get; set; } = string.Empty;
            public string? Graph { get; set; }
            public int NodeCount { get; set; }
            public DateTime StartedUtc { get; set; }
            public DateTime? FinishedUtc { get; set; }
            public bool? Succeeded { get; set; }
            public string? Error { get; set; }
        }

        private static readonly object Gate = new object();
        private static readonly Dictionary<string, RunRecord> Runs = new Dictionary<string, RunRecord>();
        private static object? _armedModel;
        private static RunRecord? _current;

        public static bool IsArmed { get { lock (Gate) return _armedModel != null; } }

        public static string? LatestRunId { get { lock (Gate) return _current?.RunId; } }

        /// <summary>Subscribes once per model to EvaluationCompleted; false when this build has no such event.</summary>
        public static bool Arm(object? model)
        {
            if (model == null) return false;
            lock (Gate)
            {
                if (ReferenceEquals(_armedModel, model)) return true;
                try
                {
                    var evt = model.GetType().GetEvent("EvaluationCompleted", BindingFlags.Public | BindingFlags.Instance);
                    if (evt == null) return false;
                    var handler = Delegate.CreateDelegate(evt.EventHandlerType,
                        typeof(DynamoRunTracker).GetMethod(nameof(OnEvaluationCompleted), BindingFlags.NonPublic | BindingFlags.Static));
                    evt.AddEventHandler(model, handler);
                    _armedModel = model;
                    return true;
                }
                catch (Exception ex)
                {
                    PilotLog.Debug("DynamoRunTracker.Arm: " + ex.Message);
                    return false;
                }
            }
        }

        public static RunRecord BeginRun(string? graph, int nodeCount)
        {
            lock (Gate)
            {
                var rec = new RunRecord
                {
                    RunId = "run_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    Graph = graph,
                    NodeCount = nodeCount,
                    StartedUtc = DateTime.UtcNow,
                };
                Runs[rec.RunId] = rec;
                _current = rec;
                return rec;
            }
        }

        /// <summary>What is known about a run; empty for an unknown id.</summary>
        public static Dictionary<string, object?> Describe(string runId)
        {
            var d = new Dictionary<string, object?>();
            lock (Gate)
            {
                if (string.IsNullOrEmpty(runId) || !Runs.TryGetValue(runId, out var r)) return d;
                d["runId"] = r.RunId;
                d["graph"] = r.Graph;
                d["nodeCount"] = r.NodeCount;
                d["startedUtc"] = r.StartedUtc.ToString("o");
                d["status"] = r.FinishedUtc == null ? "running" : r.Succeeded == false ? "failed" : "completed";
                if (r.FinishedUtc != null) d["elapsedMs"] = (long)(r.FinishedUtc.Value - r.StartedUtc).TotalMilliseconds;
                if (!string.IsNullOrEmpty(r.Error)) d["error"] = r.Error;
            }
            return d;
        }

        private static void OnEvaluationCompleted(object sender, EventArgs e)
        {
            lock (Gate)
            {
                var rec = _current;
                if (rec == null || rec.FinishedUtc != null) return;
                rec.FinishedUtc = DateTime.UtcNow;
                rec.Succeeded = DynamoReflect.Bool(e, "EvaluationSucceeded") ?? true;
                var err = DynamoReflect.Get(e, "Error") as Exception;
                if (err != null) rec.Error = err.GetType().Name + ": " + err.Message;
            }
        }
    }
}
