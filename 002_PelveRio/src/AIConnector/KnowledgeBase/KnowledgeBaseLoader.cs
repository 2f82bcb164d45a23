/*
 * Reads markdown templates embedded as assembly resources and parses an optional frontmatter
 * header for name, description, applies-to clause and sort order. It filters the templates by a
 * Revit version number and joins them into prompt text. LoadAll is the shared path: it lists
 * resources, calls ParseEntry (with the delimiter and key-value helpers) and AppliesTo, then
 * sorts. BuildBlock joins every applicable template. BuildCoreBlock includes a fixed core set in
 * full and lists the rest by name only. Both builders keep a single-version cache guarded by one
 * lock, while GetByName and GetLazyEntries reload from resources on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using PelveRio.AIConnector.Core;

namespace PelveRio.AIConnector.KnowledgeBase
{
    internal static class KnowledgeBaseLoader
    {
        /// <summary>
        /// Resource names must contain this segment, matched ordinally and case-sensitively, and
        /// must end in .md for LoadAll to treat them as templates.
        /// </summary>
        private const string KnowledgeBaseSegment = ".KnowledgeBase.";

        // Templates listed here go into the always-on core block of the
        // system prompt. Every other template is fetched on demand via the
        // get_knowledge_template MCP tool.
        private static readonly HashSet<string> CoreTemplateNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "router",            // the menu itself — every turn consults it
            "ux-defaults",      // session defaults + greeting + act-first
            "ux-reporting",     // checkmark/cross reporting format
            "safety-destructive" // delete/modify/type-change confirmation prompt
        };

        /// <summary>
        /// This lock is shared by both builders. The volatile fields let the fast path read without
        /// taking the lock, and the locked path re-checks before rebuilding, so concurrent first
        /// calls for one version build it only once.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Single-slot cache for BuildBlock holding one version at a time, so alternating between
        /// versions rebuilds on each switch. _cachedFileCount backs LoadedTemplateCount.
        /// </summary>
        private static volatile string _cachedRevitVersion;
        private static volatile string _cachedBlock;
        private static volatile int _cachedFileCount;

        // Cache separating the core block (always-loaded) from the lazy
        // templates (not in any system prompt — fetched on demand).
        private static volatile string _cachedCoreBlock;
        /// <summary>
        /// Version key for _cachedCoreBlock, kept apart from _cachedRevitVersion so the full block
        /// and the core block can be cached for different versions.
        /// </summary>
        private static volatile string _cachedCoreVersion;

        /// <summary>
        /// Returns a single combined prompt block containing every KB template
        /// that applies to the given Revit version. Empty string when nothing
        /// applies or on any load error — callers treat the empty string as
        /// "no template content to inject".
        /// </summary>
        public static string BuildBlock(string revitVersion)
        {
            // A null or empty version becomes "0", and other input is only trimmed. "0" still
            // parses as an integer in AppliesTo, so with no version an entry marked "2024+" is
            // excluded while one marked "always" stays.
            string normalized = string.IsNullOrEmpty(revitVersion) ? "0" : revitVersion.Trim();
            string cached = _cachedBlock;
            // Lock-free fast path: when the last build was for this same version, the cached text
            // is returned without locking.
            if (cached != null && string.Equals(_cachedRevitVersion, normalized, StringComparison.Ordinal))
            {
                return cached;
            }

            lock (_lock)
            {
                // Re-check under the lock, because another thread may have built this version
                // while this one was waiting.
                if (_cachedBlock != null && string.Equals(_cachedRevitVersion, normalized, StringComparison.Ordinal))
                {
                    return _cachedBlock;
                }

                try
                {
                    List<KnowledgeBaseEntry> loaded = LoadAll(normalized);
                    string assembled = AssembleBlock(loaded);
                    _cachedBlock = assembled;
                    _cachedRevitVersion = normalized;
                    _cachedFileCount = loaded.Count;

                    if (loaded.Count == 0)
                    {
                        PilotLog.Info("KnowledgeBaseLoader: no templates applied (Revit version " + normalized + ").");
                    }
                    else
                    {
                        PilotLog.Info("KnowledgeBaseLoader: loaded " + loaded.Count + " template(s) for Revit " + normalized + " (" + assembled.Length + " chars).");
                    }

                    return assembled;
                }
                catch (Exception ex)
                {
                    PilotLog.Warn("KnowledgeBaseLoader.BuildBlock failed: " + ex.Message);
                    // A failure is cached as the empty string for this version, so later calls
                    // return it at once instead of retrying. Only a different version triggers a
                    // new load.
                    _cachedBlock = string.Empty;
                    _cachedRevitVersion = normalized;
                    _cachedFileCount = 0;
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Count from the latest BuildBlock load. It is 0 before any call, after a failure, or when
        /// nothing applied, and BuildCoreBlock never updates it.
        /// </summary>
        public static int LoadedTemplateCount
        {
            get { return _cachedFileCount; }
        }

        /// <summary>
        /// Returns the prompt block for CORE templates only — those whose
        /// filename slug is in <see cref="CoreTemplateNames"/>. Lazily-loaded
        /// templates are excluded; model fetches them via
        /// <c>get_knowledge_template</c> when its turn-time pick matches.
        /// </summary>
        public static string BuildCoreBlock(string revitVersion)
        {
            // Same normalization and double-checked caching as BuildBlock, but against the
            // separate core cache fields.
            string normalized = string.IsNullOrEmpty(revitVersion) ? "0" : revitVersion.Trim();
            string cached = _cachedCoreBlock;
            if (cached != null && string.Equals(_cachedCoreVersion, normalized, StringComparison.Ordinal))
            {
                return cached;
            }

            lock (_lock)
            {
                if (_cachedCoreBlock != null && string.Equals(_cachedCoreVersion, normalized, StringComparison.Ordinal))
                {
                    return _cachedCoreBlock;
                }

                try
                {
                    // Templates are loaded once and partitioned. An entry is core when its name,
                    // with underscores turned into hyphens and trimmed, is in CoreTemplateNames,
                    // compared case-insensitively. For example, "UX_Defaults" becomes
                    // "UX-Defaults" and matches "ux-defaults".
                    List<KnowledgeBaseEntry> all = LoadAll(normalized);
                    List<KnowledgeBaseEntry> core = new List<KnowledgeBaseEntry>();
                    foreach (KnowledgeBaseEntry e in all)
                    {
                        if (CoreTemplateNames.Contains(NormalizeName(e.Name)))
                        {
                            core.Add(e);
                        }
                    }
                    List<KnowledgeBaseEntry> lazy = new List<KnowledgeBaseEntry>();
                    foreach (KnowledgeBaseEntry e in all)
                    {
                        if (!CoreTemplateNames.Contains(NormalizeName(e.Name)))
                        {
                            lazy.Add(e);
                        }
                    }

                    // Lazy entries contribute only their names to the text. With no core entries
                    // the result is empty even when lazy templates exist.
                    string assembled = AssembleCoreBlock(core, lazy);
                    _cachedCoreBlock = assembled;
                    _cachedCoreVersion = normalized;
                    // all.Count - core.Count equals lazy.Count, since every entry lands in exactly
                    // one of the two lists.
                    PilotLog.Info("KnowledgeBaseLoader: core block ready — " + core.Count + " core template(s), " + (all.Count - core.Count) + " lazy-loadable (" + assembled.Length + " chars).");
                    return assembled;
                }
                catch (Exception ex)
                {
                    PilotLog.Warn("KnowledgeBaseLoader.BuildCoreBlock failed: " + ex.Message);
                    // As in BuildBlock, a failure is cached as empty for this version, so it is
                    // not retried until the version changes.
                    _cachedCoreBlock = string.Empty;
                    _cachedCoreVersion = normalized;
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Lookup helper for the get_knowledge_template MCP tool handler.
        /// Returns null when the name doesn't match any loaded template
        /// (after the per-Revit-version applies-to filter). Names are
        /// matched case-insensitively on the frontmatter <c>name:</c>
        /// field, falling back to the filename slug when no frontmatter
        /// declared a name — matches the existing BuildBlock semantics.
        /// </summary>
        public static KnowledgeBaseEntry GetByName(string name, string revitVersion)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            // Both sides go through NormalizeName and are compared case-insensitively, so
            // "debug_view_tools" and "Debug-View-Tools" find the same entry. The first match in
            // LoadAll's sorted order wins.
            string normalized = NormalizeName(name);
            // Uncached: every lookup rereads and reparses all template resources.
            List<KnowledgeBaseEntry> entries = LoadAll(string.IsNullOrEmpty(revitVersion) ? "0" : revitVersion);
            foreach (KnowledgeBaseEntry e in entries)
            {
                if (string.Equals(NormalizeName(e.Name), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return e;
                }
            }
            return null;
        }

        /// <summary>
        /// Coerce a template name to the canonical hyphenated slug form used
        /// on disk. Accepts either <c>debug_view_tools</c> (legacy snake)
        /// or <c>debug-view-tools</c> (slug) on input and returns the slug.
        /// </summary>
        private static string NormalizeName(string s)
        {
            // Only underscores are changed and outer whitespace trimmed; case is kept, so callers
            // must compare case-insensitively. Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            return s.Replace('_', '-').Trim();
        }

        /// <summary>
        /// All KB entries that apply to the given Revit version and are NOT in
        /// <see cref="CoreTemplateNames"/> — the templates fetched on demand
        /// via <c>get_knowledge_template</c>.
        /// </summary>
        public static List<KnowledgeBaseEntry> GetLazyEntries(string revitVersion)
        {
            // Applies the same core test as BuildCoreBlock but reloads from resources instead of
            // using the cache.
            List<KnowledgeBaseEntry> all = LoadAll(string.IsNullOrEmpty(revitVersion) ? "0" : revitVersion);
            List<KnowledgeBaseEntry> lazy = new List<KnowledgeBaseEntry>();
            foreach (KnowledgeBaseEntry e in all)
            {
                if (!CoreTemplateNames.Contains(NormalizeName(e.Name)))
                {
                    lazy.Add(e);
                }
            }
            return lazy;
        }

        private static string AssembleCoreBlock(List<KnowledgeBaseEntry> coreTemplates, List<KnowledgeBaseEntry> lazyTemplates)
        {
            // With no core templates, no block is produced at all.
            if (coreTemplates == null || coreTemplates.Count == 0) return string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("# VELMETIX Pilot Knowledge Base — Core");
            sb.AppendLine();
            sb.AppendLine("Internal context for YOU (the assistant). NOT chat output. Apply when relevant; do not quote or echo to the user.");
            sb.AppendLine();
            List<string> lazyNames = new List<string>();
            if (lazyTemplates != null) foreach (KnowledgeBaseEntry e in lazyTemplates) lazyNames.Add(e.Name);
            // The count and names describe the lazy list passed in. Names appear as stored, not
            // normalized.
            sb.Append("This is the ALWAYS-LOADED core (" + coreTemplates.Count + " template(s)). Additional templates are LAZY — call the **get_knowledge_template** tool with a slug name to fetch any of the " + lazyNames.Count + " on-demand templates listed in 00_router.md.");
            if (lazyNames.Count > 0)
            {
                sb.Append(" They are: " + string.Join(", ", lazyNames.ToArray()) + ".");
            }
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("Fetch only what the current turn actually needs. Once fetched, the template lives in conversation history for the rest of the session — no need to refetch.");
            sb.AppendLine();
            foreach (KnowledgeBaseEntry entry in coreTemplates)
            {
                sb.AppendLine("---");
                sb.AppendLine();
                // The heading is the frontmatter description when present, otherwise the template
                // name.
                string heading = string.IsNullOrWhiteSpace(entry.Description)
                    ? entry.Name
                    : entry.Description;
                sb.Append("## ");
                sb.AppendLine(heading);
                sb.AppendLine();
                // TrimEnd drops trailing blank lines, so the single blank line appended after each
                // body is the only gap before the next separator.
                sb.AppendLine(entry.Body.TrimEnd());
                sb.AppendLine();
            }
            return sb.ToString();
        }

        public static List<KnowledgeBaseEntry> LoadAll(string revitVersion)
        {
            // This never throws for per-resource problems. If resources cannot be listed, the
            // result is an empty list. A resource that cannot be read, has no content or fails the
            // version filter is skipped.
            Assembly assembly = Assembly.GetExecutingAssembly();
            List<KnowledgeBaseEntry> results = new List<KnowledgeBaseEntry>();

            string[] names;
            try
            {
                names = assembly.GetManifestResourceNames();
            }
            catch (Exception ex)
            {
                PilotLog.Warn("KnowledgeBaseLoader: GetManifestResourceNames failed: " + ex.Message);
                return results;
            }

            foreach (string resourceName in names)
            {
                if (resourceName == null) continue;
                // The segment check selects knowledge-base resources, and the extension check then
                // drops any non-markdown resource among them.
                if (resourceName.IndexOf(KnowledgeBaseSegment, StringComparison.Ordinal) < 0) continue;
                if (!resourceName.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) continue;

                string content;
                try
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream == null) continue;
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            content = reader.ReadToEnd();
                        }
                    }
                }
                catch (Exception ex)
                {
                    PilotLog.Warn("KnowledgeBaseLoader: failed to read " + resourceName + ": " + ex.Message);
                    continue;
                }

                KnowledgeBaseEntry entry = ParseEntry(resourceName, content);
                if (entry == null) continue;
                // Version filtering runs per entry after parsing, because the clause comes from
                // that entry's frontmatter.
                if (!AppliesTo(entry.AppliesTo, revitVersion)) continue;
                results.Add(entry);
            }

            // Entries are sorted by Order ascending, then by Name ignoring case. Entries with no
            // order keep the default 100, so an entry with order 10 comes first and two order-100
            // entries fall back to alphabetical name.
            results.Sort(delegate(KnowledgeBaseEntry a, KnowledgeBaseEntry b)
            {
                int byOrder = a.Order.CompareTo(b.Order);
                if (byOrder != 0) return byOrder;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });

            return results;
        }

        private static string AssembleBlock(List<KnowledgeBaseEntry> templates)
        {
            if (templates == null || templates.Count == 0) return string.Empty;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("# VELMETIX Pilot Knowledge Base");
            sb.AppendLine();
            sb.AppendLine("The reference material below is internal context for YOU (the assistant). It is NOT chat output. Apply it when relevant; do not quote, paste, or echo it back to the user. The user does not see this section.");
            sb.AppendLine();
            sb.AppendLine("Loaded " + templates.Count + " template(s) — entries are routing tables (ref_*), workflow recipes (wf_*), execute_revit_code escape-hatch recipes (code_*), diagnostic checklists (diag_*), UX/safety policies (ux_*/safety_*).");
            sb.AppendLine();

            foreach (KnowledgeBaseEntry entry in templates)
            {
                sb.AppendLine("---");
                sb.AppendLine();
                // Same layout as the core block: separator, heading, blank line, trimmed body,
                // blank line.
                string heading = string.IsNullOrWhiteSpace(entry.Description)
                    ? entry.Name
                    : entry.Description;
                sb.Append("## ");
                sb.AppendLine(heading);
                sb.AppendLine();
                sb.AppendLine(entry.Body.TrimEnd());
                sb.AppendLine();
            }

            return sb.ToString();
        }

        private static KnowledgeBaseEntry ParseEntry(string resourceName, string content)
        {
            // Empty resources produce no entry, and LoadAll then skips them.
            if (string.IsNullOrEmpty(content)) return null;

            // The fallback name is the text between the last two dots. For
            // "Asm.KnowledgeBase.wf_walls.md", the extension is cut to leave
            // "Asm.KnowledgeBase.wf_walls", and the text after the last remaining dot gives
            // "wf_walls". With no dot, or only a leading or trailing dot, the full resource name
            // is kept.
            string derivedName = resourceName;
            int lastDot = derivedName.LastIndexOf('.');
            if (lastDot > 0 && lastDot < derivedName.Length - 1)
            {
                derivedName = derivedName.Substring(0, lastDot);
                int previousDot = derivedName.LastIndexOf('.');
                if (previousDot >= 0)
                {
                    derivedName = derivedName.Substring(previousDot + 1);
                }
            }

            string name = derivedName;
            string description = null;
            // Defaults used when there is no frontmatter or a key is absent: the template applies
            // to every version, sorts at 100, and the whole content is its body.
            string appliesTo = "always";
            int order = 100;
            string body = content;

            int idx = 0;
            // A leading byte-order-mark character is skipped, so the delimiter check starts at the
            // real first character.
            if (content.Length > 0 && content[0] == '\uFEFF')
            {
                idx = 1;
            }

            // Frontmatter is recognized only when the very first line, after any byte-order mark,
            // is three dashes followed by nothing but whitespace.
            if (LooksLikeFrontmatterDelimiter(content, idx))
            {
                int afterFirstDelim = AdvancePastLine(content, idx);
                if (afterFirstDelim > idx)
                {
                    // FindFrontmatterEnd returns -1 when there is no closing line, and returns
                    // afterFirstDelim when the closing line directly follows the opening one.
                    // Neither is greater, so in both cases the whole content, delimiters included,
                    // stays as the body and no keys are read.
                    int yamlEnd = FindFrontmatterEnd(content, afterFirstDelim);
                    if (yamlEnd > afterFirstDelim)
                    {
                        string yaml = content.Substring(afterFirstDelim, yamlEnd - afterFirstDelim);
                        ParseYamlIsh(yaml, ref name, ref description, ref appliesTo, ref order);

                        // The body starts after the closing delimiter's line; when that line ends
                        // the file, the body is empty.
                        int afterClosingDelim = AdvancePastLine(content, yamlEnd);
                        if (afterClosingDelim >= 0 && afterClosingDelim < content.Length)
                        {
                            body = content.Substring(afterClosingDelim);
                        }
                        else
                        {
                            body = string.Empty;
                        }
                    }
                }
            }

            return new KnowledgeBaseEntry
            {
                ResourceName = resourceName,
                Name = name ?? derivedName,
                Description = description,
                AppliesTo = appliesTo ?? "always",
                Order = order,
                Body = body ?? string.Empty
            };
        }

        private static bool LooksLikeFrontmatterDelimiter(string content, int start)
        {
            // Requires three dashes at start and then only whitespace up to the first line break
            // or the end of the text. So "---  " qualifies, but "----" and "--- x" do not.
            if (start < 0 || start + 3 > content.Length) return false;
            if (content[start] != '-' || content[start + 1] != '-' || content[start + 2] != '-') return false;
            for (int i = start + 3; i < content.Length; i++)
            {
                char c = content[i];
                if (c == '\n' || c == '\r') return true;
                if (!char.IsWhiteSpace(c)) return false;
            }
            return true;
        }

        private static int AdvancePastLine(string content, int from)
        {
            // Returns the index just past the next '\n', or the text length if there is none. A
            // '\r' before the '\n' is passed over as part of the line.
            int i = from;
            while (i < content.Length && content[i] != '\n') i++;
            if (i < content.Length) i++;
            return i;
        }

        private static int FindFrontmatterEnd(string content, int from)
        {
            // Scans line by line from the first frontmatter line, treating both '\r' and '\n' as
            // line ends. It returns the start index of the first line made of three dashes plus
            // optional whitespace.
            int i = from;
            while (i < content.Length)
            {
                int lineStart = i;
                while (i < content.Length && content[i] != '\n' && content[i] != '\r') i++;
                int lineEnd = i;

                // After each line, any run of line-break characters is skipped together, so blank
                // lines are consumed before the next line starts.
                int len = lineEnd - lineStart;
                if (len >= 3 && content[lineStart] == '-' && content[lineStart + 1] == '-' && content[lineStart + 2] == '-')
                {
                    bool rest = true;
                    for (int j = lineStart + 3; j < lineEnd; j++)
                    {
                        if (!char.IsWhiteSpace(content[j])) { rest = false; break; }
                    }
                    if (rest) return lineStart;
                }

                while (i < content.Length && (content[i] == '\n' || content[i] == '\r')) i++;
            }
            return -1;
        }

        private static void ParseYamlIsh(string yaml, ref string name, ref string description, ref string appliesTo, ref int order)
        {
            // Splitting on '\r' and '\n' separately turns each CRLF into an extra empty entry,
            // which the length check then skips.
            string[] lines = yaml.Split(new[] { '\r', '\n' });
            foreach (string raw in lines)
            {
                string line = raw == null ? "" : raw;
                if (line.Length == 0) continue;
                // Indented lines are skipped, so nested or continued values are ignored and only
                // top-level "key: value" lines count. Lines starting with # are treated as
                // comments.
                if (line[0] == ' ' || line[0] == '\t') continue;
                if (line[0] == '#') continue;

                int colon = line.IndexOf(':');
                // A line with no colon, or a colon at position 0, has no key. The split uses the
                // first colon, so "description: Walls: join rules" gives key "description" and
                // value "Walls: join rules".
                if (colon <= 0) continue;

                string key = line.Substring(0, colon).Trim().ToLowerInvariant();
                string value = colon + 1 < line.Length ? line.Substring(colon + 1).Trim() : "";

                // One pair of matching outer quotes is removed, so a quoted 2024+ becomes 2024+. A
                // lone quote or a mismatched pair is left in place.
                if (value.Length >= 2)
                {
                    bool doubleQuoted = value[0] == '"' && value[value.Length - 1] == '"';
                    bool singleQuoted = value[0] == '\'' && value[value.Length - 1] == '\'';
                    if (doubleQuoted || singleQuoted)
                    {
                        value = value.Substring(1, value.Length - 2);
                    }
                }

                // Keys are lowercased, so "Name" and "NAME" both match. Unknown keys are ignored,
                // blank values leave the current value, and a later duplicate key overwrites an
                // earlier one.
                switch (key)
                {
                    case "name":
                        if (!string.IsNullOrWhiteSpace(value)) name = value;
                        break;
                    case "description":
                        if (!string.IsNullOrWhiteSpace(value)) description = value;
                        break;
                    case "applies-to":
                    case "applies_to":
                    case "appliesto":
                        if (!string.IsNullOrWhiteSpace(value)) appliesTo = value;
                        break;
                    case "order":
                        int parsedOrder;
                        // An order that does not parse as an integer keeps the previous value,
                        // which is 100 unless an earlier order line set it.
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedOrder))
                            order = parsedOrder;
                        break;
                }
            }
        }

        private static bool AppliesTo(string clause, string revitVersion)
        {
            // A blank clause, or always, * or any, accepts every version, and never rejects every
            // version. Matching is case-insensitive after trimming.
            if (string.IsNullOrWhiteSpace(clause)) return true;
            string c = clause.Trim().ToLowerInvariant();
            if (c == "always" || c == "*" || c == "any") return true;
            if (c == "never") return false;

            int version;
            // When the version is not an integer, every clause other than never is accepted. The
            // "0" that callers substitute for a missing version does parse, so "2024+" then fails.
            if (!int.TryParse(revitVersion, NumberStyles.Integer, CultureInfo.InvariantCulture, out version))
            {
                return true;
            }

            // Forms are checked in this order: "N+" means N or later, "-N" means N or earlier,
            // "A-B" is an inclusive range, and a bare number is an exact match. For version 2025,
            // "2024+" passes, "-2023" fails, "2022-2024" fails and "2025" passes.
            if (c.EndsWith("+", StringComparison.Ordinal))
            {
                int threshold;
                if (int.TryParse(c.Substring(0, c.Length - 1), out threshold))
                {
                    return version >= threshold;
                }
                // A recognized form whose bound does not parse accepts the template instead of
                // excluding it; the branches below behave the same way.
                return true;
            }

            if (c.StartsWith("-", StringComparison.Ordinal))
            {
                int upper;
                if (int.TryParse(c.Substring(1), out upper))
                {
                    return version <= upper;
                }
                return true;
            }

            int dash = c.IndexOf('-');
            if (dash > 0 && dash < c.Length - 1)
            {
                int low, high;
                if (int.TryParse(c.Substring(0, dash), out low) &&
                    int.TryParse(c.Substring(dash + 1), out high))
                {
                    return version >= low && version <= high;
                }
                return true;
            }

            int exact;
            if (int.TryParse(c, out exact))
            {
                return version == exact;
            }

            // Any other unrecognized clause also accepts the template.
            return true;
        }
    }

    /// <summary>
    /// A parsed template: Name is the frontmatter name or the name derived from the resource name,
    /// AppliesTo holds the raw version clause, Order is the sort key, and Body is the text after
    /// the frontmatter.
    /// </summary>
    internal sealed class KnowledgeBaseEntry
    {
        public string ResourceName { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string AppliesTo { get; set; }
        public int Order { get; set; }
        public string Body { get; set; }
    }
}
