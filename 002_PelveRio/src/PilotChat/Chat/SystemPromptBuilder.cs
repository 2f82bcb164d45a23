using System;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using PelveRio.AIConnector.Core;
using PelveRio.AIConnector.KnowledgeBase;
using PelveRio.PilotChat.Config;

namespace PelveRio.PilotChat.Chat
{
    /// <summary>
    /// Two-section system prompt: <see cref="Stable"/> holds rules + knowledge base + memory (stable across
    /// turns within a session and useful for OpenAI-compatible auto-prefix caching), and
    /// <see cref="Volatile"/> holds the live Revit snapshot (changes every turn). Providers with
    /// explicit cache control (e.g. OpenRouter) cache only the prefix and skip the suffix.
    /// </summary>
    internal sealed class SystemPromptParts
    {
        /// <summary>Concatenation — the byte-exact string the API receives.</summary>
        public string Combined
        {
            get
            {
                // With one side empty the other is returned alone, so Combined never holds a stray
                // empty part and always equals Stable + Volatile when both are set.
                if (string.IsNullOrEmpty(Stable)) return Volatile ?? string.Empty;
                if (string.IsNullOrEmpty(Volatile)) return Stable;
                return Stable + Volatile;
            }
        }

        public string Stable { get; set; }
        public string Volatile { get; set; }
    }

    /// <summary>
    /// System prompt with a live snapshot of the active Revit document so the LLM doesn't have to
    /// call a context tool to know what's happening. Built fresh per turn — it's a cheap property
    /// read off the UIApplication — so the model always sees the *current* selection / view, not
    /// the state from when the chat tab was opened.
    /// </summary>
    internal static class SystemPromptBuilder
    {
        // Cap how many element ids we mention inline so a 10k-element selection doesn't balloon the
        // prompt into context redline within a couple of turns.

        private const int SelectionIdCap = 20;

        /// <summary>Combined string version of <see cref="BuildParts"/> — kept for contexts (like the MCP
        /// server) that don't go through the chat-tab dispatcher and don't care about caching.</summary>
        public static string Build(UIApplication uiApp) => BuildParts(uiApp, chatProjectId: null).Combined;

        /// <summary>P1.2 Phase F — preferred API. "Stable" block holds rules + KB + memory (the
        /// stuff whose bytes only change when the user edits memory); "Volatile" block holds the
        /// live Revit snapshot which legitimately differs every turn. OpenAI auto-prefix caching keys on
        /// the leading bytes of the prompt, so keeping the snapshot out of the prefix preserves the cache
        /// hit when the active selection / view changes between turns. Providers with explicit cache
        /// control (OpenRouter) can tag the stable block with cache_control for the same effect.</summary>
        public static SystemPromptParts BuildParts(UIApplication uiApp, string chatProjectId)
        {
            // The version is read once here for the knowledge base in the stable block; the
            // volatile block reads it again for its own snapshot.
            var ver = SafeGet(() => uiApp?.Application?.VersionNumber);
            return new SystemPromptParts
            {
                Stable = BuildStableBlock(ver, chatProjectId),
                Volatile = BuildVolatileBlock(uiApp),
            };
        }

        /// <summary>Legacy combined builder.</summary>
        private static string BuildText(UIApplication uiApp) => BuildParts(uiApp, chatProjectId: null).Combined;

        /// <summary>
        /// Everything in this block must depend only on the version, the knowledge base and memory,
        /// not on selection or view, or the cached prefix would change every turn.
        /// </summary>
        private static string BuildStableBlock(string revitVersion, string chatProjectId)
        {
            var sb = new StringBuilder();
            sb.AppendLine("You are VELMETIX Pilot Chat, an AI assistant inside Autodesk Revit. Help architects and engineers query and modify the active model.");
            sb.AppendLine();
            sb.AppendLine("Rules:");
            // Language discipline. `grok` (and most non-English models) randomly answer in the wrong
            // language when the UI labels and trigger phrases mix languages. Hard rule:
            sb.AppendLine("- LANGUAGE (ABSOLUTE, overrides everything below): reply in the SAME language as the LAST user message. English in -> English out; Turkish in -> Turkish out. This covers EVERY word you emit, including the one-line progress sentences before tool calls — a reply whose narration is English and whose answer is Turkish is a bug, not a style. The Turkish words in these rules and in the knowledge base (kolon, duvar, 'Onaylıyor musun?', etc.) are TRIGGER ALIASES for matching user intent — they do NOT mean the user speaks Turkish and do NOT license a Turkish reply. Never mix languages in one reply. Default to English only when the user's language is genuinely unclear or mixed.");
            // Generic anti-ghost-action guard. Some tools are unknown to weaker models (grok) and they
            // fall back to *talking* about the action — "Changes complete!", "requires default coordinates
            // (0,0,0)", "valid types: …" — without ever invoking a tool. That looks like a working
            // sub-agent from the chat UI, even though the dispatch is a no-op. Universal rule:
            //   Not having the right tool is NOT a license to pretend.
            sb.AppendLine("- Call the tool in the SAME turn you talk about it. Writing \"I will…\" / \"Let me…\" and then STOPPING is a dead turn — the stopping is the fault, not the sentence.");
            // Asking before a change is limited to genuinely ambiguous intent and must end in a
            // literal question mark, so the UI and the model can tell a question from a flat
            // statement.
            sb.AppendLine("- CONFIRMATION: only ask before mutating when intent is genuinely ambiguous, and END the message with a real \"?\" (\"Onaylıyor musun?\" / \"Should I proceed?\"). Flat statements like \"I'll create the wall.\" are NOT questions. Otherwise just call the tool.");
            sb.AppendLine("- ERROR RECOVERY: on tool error/success=false, try a DIFFERENT approach (alias, parameter shape, execute_revit_code probe). Only surface \"I couldn't do this\" after 2-3 distinct failed attempts.");
            sb.AppendLine("- TOOL SELECTION: there are dedicated tools for common tasks (parameters, views, sheets, schedules, tags, dimensions, elements, export…). Before writing execute_revit_code, scan for a dedicated tool that fits — create a parameter → create_project_parameter, make a view → create_view, tag a view → tag_all_in_view, etc. execute_revit_code is the LAST RESORT for things no dedicated tool covers (incl. niche categories like MEP, rooms, or family editing that aren't exposed as tools by default); reach for it then, and use it freely when you do.");
            sb.AppendLine("- Before EACH tool call write ONE short sentence saying what you are about to do, then make the call in that same turn. The user watches these as progress — without them a long job reads as a frozen panel. ONE sentence means one sentence: no status recap, no bullet summary, no \"what I found so far\" section, no restatement of the plan. Save the summary for the FINAL answer, after the work is done.");
            sb.AppendLine("- LEAN INTO ACTION. Vague phrasing ('any', 'sen belirle', 'herhangi') means PICK a sensible default via execute_revit_code and proceed. Don't ping-pong asking for level/type/coordinates. Tell the user what you chose AFTER.");
            sb.AppendLine("- SCOPE WORDS: 'aktif viewdeki' / 'in active view' → view-scoped collector (NOT selection). Only 'seçili' / 'selected' means uiDoc.Selection. Plain noun with no scope on a destructive verb → default to active view.");
            // Category pairs are spelled out because a single-category scan can miss elements the
            // user means and lead to a false "none found".
            sb.AppendLine("- Categories are deceptive. 'kolon/column' → check BOTH OST_Columns AND OST_StructuralColumns. 'wall' → OST_Walls only (structural walls are OST_Walls too; OST_StructuralFraming is beams/braces, never walls). Never report 'no X found' without scanning relevant BuiltInCategory variants.");
            sb.AppendLine("- Don't invent parameter names — call get_element_parameters first if unsure.");
            sb.AppendLine("- Be concise. Summarize tool results; don't echo JSON.");
            sb.AppendLine("- NEVER show code/snippets/pseudocode in replies. Describe outcomes in plain language. Users come here to AVOID writing code.");
            sb.AppendLine("- FORMATTING: headings (## / ###) on their own line with blank lines around them. Bullets start with \"- \". Numbered \"1. \" (with space). Bold **text** with no leading/trailing glue to other words. Keep replies short — 2-4 short paragraphs or one short list.");
            sb.AppendLine();

            // Domain knowledge — compact always-on core (playbooks, footguns, searching skill, Revit API surface)
            // appended after the rules so fine detail overrides nothing above. Heavy data packs (252 BIC /
            // MEP-ELEC lists, OST category index) are NOT here — they're read on demand via read_knowledge_file.
            try
            {
                // The knowledge base is version-dependent, which ties the stable prefix to the
                // Revit version as well as to memory.
                var kb = KnowledgeBaseLoader.BuildCoreBlock(revitVersion);
                if (!string.IsNullOrEmpty(kb)) sb.Append(kb);
            }
            catch (Exception ex) { PilotLog.Warn("SystemPromptBuilder: knowledge base injection failed: " + ex.Message); }

            // Persistent memory — short user-authored facts that survive across sessions. Injected
            // after the rules so the per-project / global memory is the most recent thing the model
            // sees before the live Revit snapshot.
            try
            {
                // Memory is appended last in the stable block, so it sits closest to the live
                // snapshot that follows.
                var mem = MemoryStore.Instance.BuildMemoryBlock(chatProjectId);
                if (!string.IsNullOrEmpty(mem)) sb.Append(mem);
            }
            catch (Exception ex) { PilotLog.Warn("SystemPromptBuilder: memory injection failed: " + ex.Message); }
            return sb.ToString();
        }

        private static string BuildVolatileBlock(UIApplication uiApp)
        {
            var sb = new StringBuilder();
            // The leading blank line keeps the snapshot off the end of the stable text when the
            // two are joined by plain concatenation.
            sb.AppendLine();
            try
            {
                var snap = SnapshotRevitState(uiApp);
                // A null snapshot means no UI application or no open document, reported explicitly
                // so the model does not treat it as missing data.
                if (snap == null)
                {
                    // No active doc — still emit a hint so the model knows context is genuinely empty vs. missing.
                    sb.AppendLine("Revit state: no active document.");
                }
                else
                {
                    sb.Append("Revit state: ");
                    sb.Append("v" + snap.RevitVersion);
                    if (snap.IsFamilyDocument) sb.Append(" · FAMILY EDITOR '" + snap.DocumentTitle + "'");
                    else sb.Append(" · project '" + snap.DocumentTitle + "'");
                    sb.Append($" · view '{snap.ActiveViewName}' ({snap.ActiveViewType})");
                    sb.Append(" · units " + snap.UnitSystem);
                    sb.Append($" · {snap.SelectionCount} selected");
                    // The category summary is shown only with a non-empty selection and a
                    // non-empty preview, so a failed selection read leaves just "0 selected".
                    if (snap.SelectionCount > 0 && !string.IsNullOrEmpty(snap.SelectionCategoriesPreview))
                        sb.Append(" (" + snap.SelectionCategoriesPreview + ")");
                    sb.AppendLine(".");
                    if (snap.IsFamilyDocument)
                    {
                        sb.AppendLine("You are in the FAMILY EDITOR (.rfa). Use the family tools — list_family_parameters, create_family_parameter, set_family_parameter, delete_family_parameter, manage_family_types — and execute_revit_code via doc.FamilyManager for geometry/flexing. Project-only tools (sheets, levels, project parameters, schedules, view templates) DO NOT apply in a family.");
                    }
                    if (snap.SelectionCount > 0 && !string.IsNullOrEmpty(snap.SelectionIdsPreview))
                    {
                        sb.Append("Selected ids: " + snap.SelectionIdsPreview);
                        if (snap.SelectionTruncated)
                            sb.AppendLine($" (first {SelectionIdCap} of {snap.SelectionCount}; use get_selected_elements for all).");
                        else sb.AppendLine(".");
                    }
                    // Revit 2027 breaking change: ElementId.IntegerValue is obsolete-removed and
                    // new ElementId(int) is gone — calling either throws MissingMethodException and
                    // the listener hangs the Revit main thread. A stale-memory prior keeps the model
                    // writing `.IntegerValue` no matter how many times execute_revit_code throws on it,
                    // so the only fix is to inject the correct 2027 pattern here, every turn.
                    int revitMajor;
                    // A non-numeric version, including the "(?)" fallback, fails the parse and
                    // skips this note.
                    if (int.TryParse(snap.RevitVersion, out revitMajor) && revitMajor >= 2027)
                    {
                        sb.AppendLine("Revit 2027 API note: in any execute_revit_code script, NEVER write ElementId.IntegerValue or new ElementId(123) — both were removed and crash the host. Use ElementId.Value and new ElementId(123L).");
                    }
                }
            }
            catch (Exception ex) { PilotLog.Warn("SystemPromptBuilder context snapshot failed: " + ex.Message); sb.AppendLine("Revit state: unavailable."); }
            return sb.ToString();
        }

        private static RevitSnapshot SnapshotRevitState(UIApplication uiApp)
        {
            if (uiApp == null) return null;
            var uiDoc = uiApp.ActiveUIDocument;
            var doc = uiDoc?.Document;
            if (doc == null) return null;
            // Each field is wrapped on its own so one failing property shows as "(?)" (or false)
            // instead of dropping the whole snapshot.
            var s = new RevitSnapshot
            {
                RevitVersion = SafeGet(() => uiApp.Application.VersionNumber),
                DocumentTitle = SafeGet(() => doc.Title),
                ActiveViewName = SafeGet(() => doc.ActiveView?.Name),
                ActiveViewType = SafeGet(() => doc.ActiveView?.ViewType.ToString()),
                UnitSystem = ResolveUnitSystem(doc),
                IsFamilyDocument = SafeBool(() => doc.IsFamilyDocument),
            };
            try
            {
                var ids = uiDoc.Selection.GetElementIds();
                s.SelectionCount = ids?.Count ?? 0;
                if (s.SelectionCount > 0)
                {
                    var categoryCounts = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
                    // Capacity is bounded by the cap, so a very large selection costs only its
                    // count, not its size, in the preview list.
                    var idsPreview = new System.Collections.Generic.List<long>(System.Math.Min(s.SelectionCount, SelectionIdCap));
                    foreach (var id in ids)
                    {
                        var el = doc.GetElement(id);
                        var cat = el?.Category?.Name ?? "(no category)";
                        // Category counting runs over the whole selection even though ids are
                        // capped at 20, so the top-5 summary reflects everything selected.
                        categoryCounts[cat] = categoryCounts.TryGetValue(cat, out var existing) ? existing + 1 : 1;
                        if (idsPreview.Count < SelectionIdCap) idsPreview.Add(PelveRio.Core.Utils.IdUtil.ToLong(id));
                    }
                    // Top-5 categories by count for a quick mental map of what's selected.
                    s.SelectionCategoriesPreview = string.Join(", ", categoryCounts
                        .OrderByDescending(kv => kv.Value)
                        .Take(5)
                        .Select(kv => $"{kv.Key} ({kv.Value})"));
                    s.SelectionIdsPreview = string.Join(", ", idsPreview);
                    // Truncation follows from counts alone: 30 selected gives 20 previewed and a
                    // true flag; 20 or fewer gives false.
                    s.SelectionTruncated = s.SelectionCount > idsPreview.Count;
                }
            }
            catch { /* selection accessor can transiently fail during document switch */ }
            return s;
        }

        private static string ResolveUnitSystem(Document doc)
        {
            try
            {
                var units = doc.GetUnits();
                if (units == null) return "(?)";
                // Look up DisplayUnitSystem by reflection so versions without the property fall back to "(?)".
                var prop = units.GetType().GetProperty("DisplayUnitSystem");
                if (prop != null)
                {
                    var value = prop.GetValue(units);
                    return value?.ToString() ?? "(?)";
                }
                return "(?)";
            }
            catch { return "(?)"; }
        }

        /// <summary>
        /// A null result and an exception both map to "(?)", so callers never see null from these
        /// reads.
        /// </summary>
        private static string SafeGet(Func<string> f) { try { return f() ?? "(?)"; } catch { return "(?)"; } }
        private static bool SafeBool(System.Func<bool> f) { try { return f(); } catch { return false; } }

        private sealed class RevitSnapshot
        {
            public string RevitVersion;
            public string DocumentTitle;
            public string ActiveViewName;
            public string ActiveViewType;
            public string UnitSystem;
            public int SelectionCount;
            public string SelectionCategoriesPreview;
            public string SelectionIdsPreview;
            public bool SelectionTruncated;
            /// <summary>True when the active document is a .rfa family editor session. The volatile
            /// block adds a dedicated directive so the model doesn't try to call project-only tools
            /// (list_sheets, list_levels, etc.) on what's actually a family document.</summary>
            public bool IsFamilyDocument;
        }
    }
}
