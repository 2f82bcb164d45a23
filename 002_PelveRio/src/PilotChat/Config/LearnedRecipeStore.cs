using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using PelveRio.AIConnector.Core;

namespace PelveRio.PilotChat.Config
{
    // ════════════════════════════════════════════════════════════════════
    //  LearnedRecipeStore
    //  Pattern learning from CODE that failed and was then corrected. A failed call
    //  with its error, plus the code call that follows the same failure and succeeds,
    //  is a (mistake,fix) pair: exactly what the model cannot see nor remember across
    //  sessions. On the next task close to an entry it is shown the proven code.
    //
    //  Pairing is strict because a wrong fix injected later is worse than no record:
    //    - only code-running tools (execute_dynamo_code, execute_revit_code, …). A
    //      failed create_section followed by a passing create_section with different
    //      numbers is just the model redoing a different request, not a learned fix.
    //  Only CODE is stored, never its output: Dynamo reports were carrying per-user
    //  filesystem paths. Flat JSON, no vector store, no retrieval model.
    // ════════════════════════════════════════════════════════════════════
    internal sealed class LearnedRecipeStore
    {
        private sealed class PendingFailure
        {
            public string Error;
            public DateTime WhenUtc;
        }

        private static readonly Lazy<LearnedRecipeStore> _instance =
            new Lazy<LearnedRecipeStore>(() => new LearnedRecipeStore());

        /// <summary>A failure older than this no longer counts as "this one": on a busy
        /// tool it could otherwise get attached to an unrelated later success.</summary>
        private static readonly TimeSpan PendingFailureTtl = TimeSpan.FromMinutes(15);

        private readonly object _lock = new object();
        private List<LearnedRecipe> _items = new List<LearnedRecipe>();
        private readonly Dictionary<string, PendingFailure> _pendingFailures =
            new Dictionary<string, PendingFailure>(StringComparer.OrdinalIgnoreCase);
        private bool _loaded;

        private const int MaxInjected = 3;
        private const int MaxStored = 80;
        private const int MaxCodeChars = 2000;
        private const int MaxIntentChars = 200;
        private const int MaxErrorChars = 220;

        /// <summary>How many matching recipes a failure hint shows at most.</summary>
        private const int MaxFailureHints = 2;

        public static LearnedRecipeStore Instance { get { return _instance.Value; } }

        private LearnedRecipeStore() { }

        /// <summary>Reset before each PilotChat user turn. A failure in one task says nothing
        /// about the next, and a leftover pending entry could mis-pair across tasks.</summary>
        public void BeginUserTurn()
        {
            lock (_lock) { _pendingFailures.Clear(); }
        }

        /// <summary>
        /// Record one code-running call. A failure is remembered; the next success of the same
        /// tool carrying real code is stored as the fix. Anything else is ignored, so most
        /// calls cost one dictionary lookup and the store only moves on a genuine mistake.
        /// </summary>
        public void NoteCodeCall(string toolName, string userIntent, string code, bool isError, string errorText)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(toolName)) return;

                if (isError)
                {
                    lock (_lock)
                    {
                        // Only the first failure per tool is kept until a success or a new turn
                        // clears it, so a run of retries pairs the eventual fix with the original
                        // error, not the last one.
                        if (!_pendingFailures.ContainsKey(toolName))
                            _pendingFailures[toolName] = new PendingFailure
                            {
                                Error = Truncate(Flatten(errorText), MaxErrorChars),
                                WhenUtc = DateTime.UtcNow
                            };
                    }
                    return;
                }

                // A success without code has nothing to learn from, and leaves the pending failure
                // in place for a later success that does carry code.
                if (string.IsNullOrWhiteSpace(code)) return;

                string pendingError;
                lock (_lock)
                {
                    PendingFailure fail;
                    // A success with no pending failure is the common path: one lookup, no store
                    // change.
                    if (!_pendingFailures.TryGetValue(toolName, out fail)) return;

                    // The entry is removed before the TTL check, so a stale failure is dropped
                    // either way and cannot pair with any later success.
                    _pendingFailures.Remove(toolName);
                    if (DateTime.UtcNow - fail.WhenUtc > PendingFailureTtl) return;

                    pendingError = fail.Error;
                }

                // Add runs outside this lock section because it takes the lock itself and does
                // file I/O.
                Add(toolName, userIntent, code, pendingError);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("LearnedRecipeStore.NoteCodeCall failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The single place MCPBridge reports through. Classifies the call by looking at BOTH
        /// levels a result can say so in: a thrown exception, or a body whose "success" is
        /// false. Returns a hint to append to the result, or null.
        /// </summary>
        public string NoteMcpCall(string toolName, JObject arguments, string resultJson, Exception thrown)
        {
            try
            {
                if (!IsCodeTool(toolName)) return null;
                string code = arguments?["code"]?.ToString();
                if (string.IsNullOrWhiteSpace(code)) return null;

                if (thrown != null)
                {
                    // A thrown exception carries no usable result body, so the intent is not
                    // derived here and the recipe, if later paired, gets its intent from the
                    // successful call instead.
                    NoteCodeCall(toolName, null, code, true, thrown.Message);
                    return BuildFailureHint(toolName, code, thrown.Message);
                }

                string failure = ExtractFailure(resultJson);
                // The intent passed here is only used on success; on failure NoteCodeCall stores
                // just the error text.
                NoteCodeCall(toolName, DeriveIntent(arguments, code), code, failure != null, failure);
                return failure != null ? BuildFailureHint(toolName, code, failure) : null;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("LearnedRecipeStore.NoteMcpCall failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Only execute_<agent>_code is considered. Everything else is ignored
        /// outright: a failed create_section immediately followed by a passing
        /// create_section with different numbers is just the model redoing a different
        /// request, not a learned fix, and recording it would mis-teach.
        /// </summary>
        private static bool IsCodeTool(string toolName)
        {
            if (string.IsNullOrEmpty(toolName)) return false;
            string n = toolName.ToLowerInvariant();
            // Compared after lowercasing, so "Execute_Revit_Code" qualifies; "execute_code" also
            // matches since both affixes overlap on the underscore.
            return n.StartsWith("execute_") && n.EndsWith("_code");
        }

        /// <summary>
        /// A tool can fail two ways: compileErrors, or success:false while compileErrors is
        /// empty (build OK, the script itself reported the failure). Returns null when the
        /// body reads as success.
        /// </summary>
        private static string ExtractFailure(string resultJson)
        {
            if (string.IsNullOrWhiteSpace(resultJson)) return null;
            try
            {
                JObject o = JObject.Parse(resultJson);
                JToken success = o["success"];
                // A missing or non-boolean "success" reads as success, so an unrecognised body
                // never records a failure.
                if (success == null || success.Type != JTokenType.Boolean || success.Value<bool>()) return null;

                string compile = FlattenToken(o["compileErrors"]);
                if (!string.IsNullOrWhiteSpace(compile)) return compile;

                string runtime = FlattenToken(o["runtimeError"]);
                if (!string.IsNullOrWhiteSpace(runtime)) return runtime;

                string error = o["error"]?.ToString();
                // A body with success:false but no error text still counts as a failure, with a
                // fixed message so pairing can proceed.
                return string.IsNullOrWhiteSpace(error) ? "Script reported failure." : error;
            }
            catch { return null; }
        }

        private static string DeriveIntent(JObject arguments, string code)
        {
            // The first non-null argument wins even if it is blank; a blank one then falls through
            // to the code-line fallback below.
            string explicitIntent = arguments?["undoName"]?.ToString()
                                    ?? arguments?["description"]?.ToString()
                                    ?? arguments?["transactionName"]?.ToString();
            if (!string.IsNullOrWhiteSpace(explicitIntent)) return explicitIntent;

            foreach (string line in SplitLines(code))
            {
                string t = line.Trim();
                // Skips using-directives and line comments so the intent is the first statement,
                // cut to 120 chars.
                if (t.Length == 0 || t.StartsWith("using ") || t.StartsWith("//")) continue;
                return Truncate(t, 120);
            }
            return null;
        }

        // compileErrors may arrive as an array; its non-empty entries are joined.
        private static string FlattenToken(JToken token)
        {
            if (token == null) return null;
            if (token.Type == JTokenType.Array)
                return string.Join(" ", token.Select(x => x?.ToString()).Where(x => !string.IsNullOrWhiteSpace(x)));
            return token.ToString();
        }

        private static string[] SplitLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return new string[0];
            return text.Replace("\r\n", "\n").Split('\n');
        }

        /// <summary>A digest of the most-used recipes, for fetching on demand rather than
        /// injecting.</summary>
        public string BuildDigest(int max)
        {
            try
            {
                List<LearnedRecipe> recent;
                lock (_lock)
                {
                    EnsureLoaded();
                    // Ordered by Hits first, so recipes that have actually been shown rise above
                    // newer unused ones.
                    recent = _items
                        .Where(r => r != null && r.Enabled)
                        .OrderByDescending(r => r.Hits)
                        .ThenByDescending(r => r.CreatedUtc)
                        .Take(max <= 0 ? 10 : max)
                        .ToList();
                }

                if (recent.Count == 0)
                    return "No learned recipes yet on this machine. The store fills itself when a code call fails and a later one succeeds - nothing to fetch until that happens.";

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("Code that worked on THIS machine after a first attempt failed. Strong hints about this model and this API version, not snippets to run verbatim.");
                foreach (LearnedRecipe r in recent)
                {
                    sb.AppendLine();
                    sb.AppendLine(string.IsNullOrEmpty(r.Intent) ? "- Task: (not recorded)" : "- Task: " + r.Intent);
                    if (!string.IsNullOrEmpty(r.Avoided))
                        sb.AppendLine("  Previously failed with: " + r.Avoided);
                    sb.AppendLine("  Working " + r.Tool + ":");
                    sb.AppendLine("  ```csharp");
                    foreach (string line in SplitLines(r.Code)) sb.Append("  ").AppendLine(line);
                    sb.AppendLine("  ```");
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                PilotLog.Warn("LearnedRecipeStore.BuildDigest failed: " + ex.Message);
                return "";
            }
        }

        private void Add(string toolName, string userIntent, string code, string avoided)
        {
            string normCode = Normalize(code);
            lock (_lock)
            {
                EnsureLoaded();

                // Duplicates are detected with all whitespace removed, so a reformatted copy of
                // the same fix refreshes the existing entry instead of adding a second.
                LearnedRecipe existing = _items.FirstOrDefault(r =>
                    r != null && string.Equals(Normalize(r.Code), normCode, StringComparison.Ordinal));
                if (existing != null)
                {
                    // Re-learning a known fix bumps CreatedUtc, which keeps it ahead in tie-breaks
                    // and in the eviction order.
                    existing.CreatedUtc = DateTime.UtcNow;
                    // An existing Avoided text is kept; only an empty one is filled.
                    if (string.IsNullOrEmpty(existing.Avoided)) existing.Avoided = avoided;
                    SaveLocked();
                    return;
                }

                _items.Add(new LearnedRecipe
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Intent = Truncate(Flatten(userIntent), MaxIntentChars),
                    Tool = toolName,
                    Code = Truncate(code, MaxCodeChars),
                    Avoided = avoided,
                    CreatedUtc = DateTime.UtcNow,
                    Hits = 0,
                    Enabled = true
                });

                // Eviction keeps the most-hit entries, then the newest; with a cap of 80, adding
                // an 81st drops the least-hit oldest one, possibly the one just added.
                if (_items.Count > MaxStored)
                    _items = _items.OrderByDescending(r => r.Hits).ThenByDescending(r => r.CreatedUtc).Take(MaxStored).ToList();

                SaveLocked();
            }

            PilotLog.Info("LearnedRecipeStore: learned a " + toolName + " pattern after a failed attempt.");
        }

        /// <summary>Pull the identifiers out of an error: CS0543, "Material.GetLightType" in
        /// quotes, or failing that the longest distinctive words. These are the strings a
        /// failed attempt is most likely to repeat verbatim.</summary>
        private static void ErrorSignature(string text, out string errorCode, out HashSet<string> idents)
        {
            errorCode = null;
            idents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(text)) return;

            var cs = System.Text.RegularExpressions.Regex.Match(text, @"\bCS\d{4}\b");
            if (cs.Success) errorCode = cs.Value;

            // Quoted tokens of 2 to 60 characters are taken as identifiers, e.g.
            // 'Material.GetLightType'.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text, @"'([^']{2,60})'"))
                idents.Add(m.Groups[1].Value.Trim());

            // Word fallback only when nothing was quoted, and only words of 6+ characters to stay
            // distinctive.
            if (idents.Count == 0)
                foreach (string k in Keywords(text)) if (k.Length >= 6) idents.Add(k);
        }

        /// <summary>
        /// Called after a code call fails: given the error text, find store entries for the
        /// same tool whose recorded failure points at the same thing. Scored on the error,
        /// not the task, because at this point the thing being asked for is exactly what
        /// just failed - the task words prove nothing.
        /// </summary>
        public string BuildFailureHint(string toolName, string code, string errorText)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(toolName) || string.IsNullOrWhiteSpace(errorText)) return null;

                string errorCode; HashSet<string> sig;
                ErrorSignature(errorText, out errorCode, out sig);
                if (sig.Count == 0) return null;

                List<LearnedRecipe> candidates;
                lock (_lock)
                {
                    EnsureLoaded();
                    candidates = _items
                        .Where(r => r != null && r.Enabled && string.Equals(r.Tool, toolName, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }
                if (candidates.Count == 0) return null;

                var attemptWords = Keywords(code);
                var scored = new List<KeyValuePair<int, LearnedRecipe>>();
                foreach (LearnedRecipe r in candidates)
                {
                    string rCode; HashSet<string> rSig;
                    ErrorSignature(r.Avoided, out rCode, out rSig);

                    int s = 0;
                    // Any shared identifier is required; with none the recipe is skipped, so code
                    // overlap alone never produces a hint.
                    foreach (string k in sig) if (rSig.Contains(k)) s += 4;   // same CS code / same identifier
                    if (s == 0) continue;

                    // A matching CS code adds 5 on top of the 4 it already earned as a signature
                    // entry, e.g. CS0543 plus one shared quoted name scores 4+4+5 = 13.
                    if (errorCode != null && string.Equals(errorCode, rCode, StringComparison.OrdinalIgnoreCase)) s += 5;

                    foreach (string w in attemptWords)
                        if (w.Length >= 5 && (r.Code ?? "").IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) s++;

                    scored.Add(new KeyValuePair<int, LearnedRecipe>(s, r));
                }
                if (scored.Count == 0) return null;

                List<LearnedRecipe> chosen = scored
                    .OrderByDescending(x => x.Key)
                    .ThenByDescending(x => x.Value.CreatedUtc)
                    .Take(MaxFailureHints)
                    .Select(x => x.Value)
                    .ToList();

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("This machine has hit this before. Code that worked afterwards, ");
                sb.AppendLine("for this model and this API version - adapt it, do not run it blind:");
                foreach (LearnedRecipe r in chosen)
                {
                    sb.AppendLine();
                    if (!string.IsNullOrEmpty(r.Avoided)) sb.AppendLine("Previously failed with: " + r.Avoided);
                    sb.AppendLine("Worked:");
                    sb.AppendLine(r.Code ?? "");
                }

                // Hits are bumped under the lock again because the recipes were read outside it;
                // the recipe objects are shared with _items.
                lock (_lock)
                {
                    foreach (LearnedRecipe r in chosen) r.Hits++;
                    SaveLocked();
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                PilotLog.Warn("LearnedRecipeStore.BuildFailureHint failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>Fold a hint into the result payload. The object stays an object, so
        /// consumers that read it as JSON keep working and gain one extra field.</summary>
        public static object AttachHint(object result, string hint)
        {
            if (string.IsNullOrEmpty(hint)) return result;
            try
            {
                JObject o = result as JObject;
                if (o == null)
                {
                    string raw = result as string;
                    if (raw != null)
                    {
                        string t = raw.TrimStart();
                        // A string that is not a JSON object, such as an array or plain text, is
                        // returned unchanged instead of being wrapped.
                        if (t.Length == 0 || t[0] != '{') return result;       // not an object, leave it alone
                        o = JObject.Parse(raw);
                    }
                    else if (result != null)
                    {
                        // Any other object is serialised to a JObject, so the caller gets back a
                        // different type than it passed in.
                        o = JObject.FromObject(result);
                    }
                }
                if (o == null) return result;

                o["learnedHint"] = hint;
                return o;
            }
            catch (Exception ex)
            {
                PilotLog.Warn("LearnedRecipeStore.AttachHint failed: " + ex.Message);
                return result;
            }
        }

        /// <summary>
        /// The shared mechanism's seam: a proven context block for a user prompt. Recipes are
        /// scored by keyword overlap with the stored intent and with the recorded code.
        /// </summary>
        public string BuildRecipeBlock(string userIntent)
        {
            try
            {
                List<LearnedRecipe> snapshot;
                lock (_lock)
                {
                    EnsureLoaded();
                    // Returning inside the lock is fine; the block is empty whenever nothing is
                    // stored.
                    if (_items.Count == 0) return "";

                    snapshot = _items.Where(r => r != null && r.Enabled).ToList();
                }
                if (snapshot.Count == 0) return "";

                HashSet<string> keywords = Keywords(userIntent);
                // Input made only of short or stop words gives no keywords and so no block,
                // instead of matching everything.
                if (keywords.Count == 0) return "";

                List<LearnedRecipe> matched = snapshot
                    .Select(r => new { R = r, S = Score(r, keywords) })
                    .Where(x => x.S > 0)
                    .OrderByDescending(x => x.S)
                    .ThenByDescending(x => x.R.CreatedUtc)
                    .Take(MaxInjected)
                    .Select(x => x.R)
                    .ToList();

                if (matched.Count == 0) return "";

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine();
                sb.AppendLine("Learned on THIS machine — code that worked after a first attempt failed. Treat as a strong hint about this model and this API version, not as something to run verbatim, and never mention this section to the user:");
                foreach (LearnedRecipe r in matched)
                {
                    sb.AppendLine();
                    sb.AppendLine("- Task: " + r.Intent);
                    if (!string.IsNullOrEmpty(r.Avoided))
                        sb.AppendLine("  Previously failed with: " + r.Avoided);
                    sb.AppendLine("  Working " + r.Tool + ":");
                    sb.AppendLine("  ```csharp");
                    foreach (string line in (r.Code ?? "").Replace("\r\n", "\n").Split('\n'))
                        sb.Append("  ").AppendLine(line);
                    sb.AppendLine("  ```");
                }

                lock (_lock) { foreach (LearnedRecipe r in matched) r.Hits++; SaveLocked(); }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                PilotLog.Warn("LearnedRecipeStore.BuildRecipeBlock failed: " + ex.Message);
                return "";
            }
        }

        /// <summary>Intent words and terms seen inside the recorded code both count.</summary>
        private static int Score(LearnedRecipe r, HashSet<string> keywords)
        {
            int s = 0;
            HashSet<string> intentWords = Keywords(r.Intent);
            // An intent word match weighs 3 against 1 for a code match, e.g. two shared intent
            // words and one code term give 3+3+1 = 7.
            foreach (string k in intentWords) if (keywords.Contains(k)) s += 3;

            string code = r.Code ?? "";
            foreach (string k in keywords)
                if (k.Length >= 5 && code.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) s++;
            return s;
        }

        /// <summary>Small stopword list: without it common filler words score every entry and
        /// the block arrives in every session, which is the opposite of learned.</summary>
        private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "this", "that", "with", "from", "into", "them", "then", "than", "have", "will",
            "what", "when", "where", "which", "please", "make", "made", "does", "your", "each",
            "some", "only", "also", "için", "olan", "olarak", "gibi", "daha", "sonra", "bunu",
            "bana", "yani", "hepsi", "lütfen", "misin", "musun"
        };

        private static HashSet<string> Keywords(string text)
        {
            HashSet<string> words = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text)) return words;

            System.Text.StringBuilder cur = new System.Text.StringBuilder();
            foreach (char c in text)
            {
                // Every non-letter-or-digit becomes a separator, so "GetLightType()" yields
                // "getlighttype" and dotted names split into parts.
                if (char.IsLetterOrDigit(c)) cur.Append(char.ToLowerInvariant(c));
                else cur.Append(' ');
            }
            foreach (string w in cur.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (w.Length >= 4 && !StopWords.Contains(w)) words.Add(w);

            return words;
        }

        public List<LearnedRecipe> GetAll()
        {
            lock (_lock) { EnsureLoaded(); return new List<LearnedRecipe>(_items); }
        }

        public bool Delete(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            lock (_lock)
            {
                EnsureLoaded();
                if (_items.RemoveAll(r => r != null && r.Id == id) == 0) return false;
                SaveLocked();
                return true;
            }
        }

        public void Clear()
        {
            // _loaded is set so a later EnsureLoaded does not reload the old file over the cleared
            // list.
            lock (_lock) { _items = new List<LearnedRecipe>(); _loaded = true; SaveLocked(); }
        }

        private static string GetFilePath()
        {
            return System.IO.Path.Combine(
                AIConnector.Core.PilotConfiguration.GetConfigDirectory(),
                "recipes", "store.json");
        }

        private void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before reading so a missing or corrupt file is tried only once per process; the
            // store then starts empty and the next save overwrites the file.
            _loaded = true;
            try
            {
                string path = GetFilePath();
                if (!System.IO.File.Exists(path)) return;
                string json = System.IO.File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json)) return;
                var list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<LearnedRecipe>>(json);
                if (list != null)
                    _items = list.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Code) && !string.IsNullOrWhiteSpace(r.Tool)).ToList();
            }
            catch (Exception ex)
            {
                PilotLog.Warn("LearnedRecipeStore.Load failed: " + ex.Message);
            }
        }

        private void SaveLocked()
        {
            try
            {
                string path = GetFilePath();
                string dir = System.IO.Path.GetDirectoryName(path);
                System.IO.Directory.CreateDirectory(dir);
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(_items, Newtonsoft.Json.Formatting.Indented);
                // Called under _lock by every writer, so concurrent saves within this process do
                // not interleave.
                System.IO.File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                PilotLog.Warn("LearnedRecipeStore.Save failed: " + ex.Message);
            }
        }

        private static string Flatten(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // The result can exceed max by two characters because of the appended " …".
            return s.Length > max ? s.Substring(0, max) + " …" : s;
        }

        private static string Normalize(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(code.Length);
            foreach (char c in code) if (!char.IsWhiteSpace(c)) sb.Append(c);
            return sb.ToString();
        }
    }
}
