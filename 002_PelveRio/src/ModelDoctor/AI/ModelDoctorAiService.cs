/*
 * Produces short plain-text explanations of Model Doctor findings and Revit warnings by sending a
 * single user turn to the streaming LLM client from PilotChatApp. Both public explain methods
 * build a prompt and a cache key, then share RunAsync, which checks a process-wide cache first,
 * calls the model, and stores only non-empty replies. IsConfigured tells callers whether a client
 * can be created at all, and GetCached returns an earlier answer without a call. A missing client
 * yields null, while a failed generation yields a readable error line rather than an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelveRio.ModelDoctor.Core;
using PelveRio.PilotChat;
using PelveRio.PilotChat.Llm;

namespace PelveRio.ModelDoctor.AI
{
    /// <summary>"Explain with AI" for a Model Doctor finding. Reuses the same LLM client Pilot uses
    /// (PelveRio.PilotChat.Llm); if that is unavailable we simply don't offer the button.</summary>
    internal static class ModelDoctorAiService
    {
        /// <summary>
        /// Sent as the system prompt on every request, together with the 400-token output cap set
        /// in RunAsync.
        /// </summary>
        private const string SystemPrompt =
            "You are a senior Revit BIM QA expert helping inside an Autodesk Revit add-in. Explain the given "
          + "finding in 2-4 short sentences: why it matters, its downstream cost on documentation and coordination, "
          + "and the safest way to resolve it. Be concrete and practical. Plain text, no markdown headings. Reply in English.";

        /// <summary>Cache keyed by diagnostic id (or warning text) so refreshing a pane reuses the
        /// explanation instead of calling the model again.</summary>
        private static readonly ConcurrentDictionary<string, string> _cache =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Creates a client only to test whether one is available; any exception counts as not
        /// configured.
        /// </summary>
        public static bool IsConfigured()
        {
            try { return PilotChatApp.TryCreateClient() != null; } catch { return false; }
        }

        /// <summary>Returns a previously generated explanation without calling the model, or null.</summary>
        public static string GetCached(string key)
        {
            // A null or empty key never reaches the dictionary, so it always reads as no
            // explanation.
            if (string.IsNullOrEmpty(key)) { return null; }
            string s; return _cache.TryGetValue(key, out s) ? s : null;
        }

        /// <summary>Explain a finding. Cached per diagnostic id; never throws (returns null / an error line).</summary>
        public static Task<string> ExplainAsync(Diagnostic d, CancellationToken ct)
        {
            if (d == null) { return Task.FromResult<string>(null); }
            // The key is the diagnostic id, so findings that share an id also share one cached
            // answer.
            return RunAsync(d.Id, BuildDiagnosticMessage(d), ct);
        }

        /// <summary>Explain what a specific Revit warning means and how to fix it (inline on the warning row).</summary>
        public static Task<string> ExplainWarningAsync(string description, int count, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(description)) { return Task.FromResult<string>(null); }
            // The 'warn:' prefix keeps warning keys apart from diagnostic ids. The count appears
            // in the prompt but not in the key, so the same text with a different count reuses the
            // first answer.
            string msg = "Revit warning: " + description + "\nOccurrences: " + count
                + "\nExplain what causes this and the safest way to resolve it.";
            return RunAsync("warn:" + description, msg, ct);
        }

        private static async Task<string> RunAsync(string cacheKey, string userMessage, CancellationToken ct)
        {
            // On a cache hit the method returns without creating a client. An empty cached string
            // is treated as a miss, although empty answers are never stored.
            string cached = GetCached(cacheKey);
            if (!string.IsNullOrEmpty(cached)) { return cached; }

            ILlmClient client = null;
            // With no client the result is null, which is distinct from the error line returned
            // when a call fails.
            try { client = PilotChatApp.TryCreateClient(); } catch { client = null; }
            if (client == null) { return null; }

            // Single-turn request with no history, a low temperature for steady wording, and
            // output capped at 400 tokens.
            LlmRequest req = new LlmRequest
            {
                SystemPrompt = SystemPrompt,
                Turns = new List<LlmTurn> { new LlmTurn { Role = LlmRole.User, Text = userMessage } },
                Temperature = 0.3,
                MaxOutputTokens = 400
            };
            StringBuilder sb = new StringBuilder();
            // Text deltas are collected as they arrive so there is something to return if the
            // final response has no text; other event kinds are ignored.
            IProgress<LlmStreamEvent> progress = new Progress<LlmStreamEvent>(delegate (LlmStreamEvent ev)
            {
                if (ev != null && ev.Kind == LlmStreamEventKind.TextDelta && ev.TextDelta != null) { sb.Append(ev.TextDelta); }
            });
            LlmResponse resp;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, which is also where
                // Progress<T> posts its callbacks.
                resp = await client.GenerateStreamingAsync(req, progress, ct).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation through ct, becomes a visible message that
                // is not cached, so a later call tries again.
                return "Explanation failed: " + ex.Message;
            }
            // Prefers the final response text and falls back to the streamed deltas. For example,
            // a response with empty Text after deltas 'Use ' and 'pins ' gives 'Use pins' once
            // trimmed.
            string text = (resp != null && !string.IsNullOrEmpty(resp.Text)) ? resp.Text : sb.ToString();
            text = (text ?? "").Trim();
            // Only non-empty answers are cached, so a blank reply is requested again next time.
            if (!string.IsNullOrEmpty(text)) { _cache[cacheKey] = text; }
            return text;
        }

        /// <summary>
        /// Builds the user turn from the finding. The description is optional and at most 8
        /// breakdown rows are listed, so a finding with 12 rows sends only its first 8.
        /// </summary>
        private static string BuildDiagnosticMessage(Diagnostic d)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Finding: " + d.Title);
            if (!string.IsNullOrEmpty(d.Description)) { sb.AppendLine("Detail: " + d.Description); }
            sb.AppendLine("Severity: " + d.Severity);
            sb.AppendLine("Count: " + d.Count);
            if (d.Breakdown != null && d.Breakdown.Count > 0)
            {
                sb.AppendLine("Breakdown (top):");
                int i = 0;
                foreach (Breakdown b in d.Breakdown)
                {
                    // The check runs before i is incremented, so rows 0 to 7 are written and the
                    // loop exits on the ninth.
                    if (i++ >= 8) { break; }
                    sb.AppendLine("  - " + b.Label + ": " + b.Count);
                }
            }
            return sb.ToString();
        }
    }
}
