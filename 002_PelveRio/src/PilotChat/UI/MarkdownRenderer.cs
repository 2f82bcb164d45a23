/*
 * Turns a chat message's markdown into a lazy sequence of WPF Inlines for a TextBlock. It replaces
 * fenced code blocks with a placeholder and repairs common spacing faults. It then reads each line
 * for a bullet, numbered item or heading prefix, and finally splits the rest into bold, italic and
 * inline-code runs. Lines are joined by LineBreak inlines.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
namespace PelveRio.PilotChat.UI {
    internal static class MarkdownRenderer {
        /// <summary>
        /// Called once per inline code span; falls back to a fixed light grey brush when there is
        /// no application or it defines no InlineCodeBg brush.
        /// </summary>
        private static Brush ResolveInlineCodeBg() {
            try {
                var app = Application.Current;
                if (app != null) {
                    var b = app.Resources["InlineCodeBg"] as Brush;
                    if (b != null) return b;
                }
            } catch { }
            return new SolidColorBrush(Color.FromRgb(0xE8, 0xEA, 0xED));
        }
        /// <summary>
        /// Bold is tried first so "**b**" is not taken as italic. Group 2 is bold, 3 is italic and
        /// 4 is code; for "a **b** `c`" that yields "a ", Bold "b", " ", then code "c".
        /// </summary>
        private static readonly Regex InlinePattern =
            new Regex(@"(\*\*([^\*]+)\*\*|\*([^\*\n]+)\*|`([^`\n]+)`)", RegexOptions.Compiled);
        private static readonly FontFamily MonoFont =
            new FontFamily("Consolas, Cascadia Mono, monospace");
        /// <summary>
        /// The lazy match makes each pair of fences close separately; a lone unclosed fence is not
        /// matched and stays in the text.
        /// </summary>
        private static readonly Regex FencedCodeBlock =
            new Regex(@"```[\s\S]*?```", RegexOptions.Compiled);
        /// <summary>
        /// For "12. item", group 1 is "12" and the match length is 4, so the item text starts at
        /// index 4.
        /// </summary>
        private static readonly Regex NumberedListPattern =
            new Regex(@"^(\d+)\.\s+", RegexOptions.Compiled);
        public static IEnumerable<Inline> ToInlines(string markdown) {
            if (string.IsNullOrEmpty(markdown)) yield break;
            string cleaned = FencedCodeBlock.Replace(markdown, "_(code omitted)_");
            cleaned = NormalizeAndRepair(cleaned);
            var lines = cleaned.Split('\n');
            bool firstLine = true;
            for (int i = 0; i < lines.Length; i++) {
                var line = lines[i];
                // A break goes before every line but the first, so n lines give n-1 breaks, and a
                // blank line still yields an empty Run.
                if (!firstLine) yield return new LineBreak();
                firstLine = false;
                string trimmed = line.TrimStart();
                // Leading indentation is dropped for list items, and "* " is taken here as a
                // bullet before the inline pattern could see it.
                if (trimmed.StartsWith("- ") || trimmed.StartsWith("* ")) {
                    yield return new Run("•  ");
                    foreach (var r in ParseInlineMarkers(trimmed.Substring(2))) yield return r;
                    continue;
                }
                var numMatch = NumberedListPattern.Match(trimmed);
                if (numMatch.Success) {
                    // The number is rebuilt from the digits, so "3.   x" renders as "3. x".
                    yield return new Run(numMatch.Groups[1].Value + ". ");
                    foreach (var r in ParseInlineMarkers(trimmed.Substring(numMatch.Length)))
                        yield return r;
                    continue;
                }
                // Heading text is not passed through ParseInlineMarkers, so any asterisks or
                // backticks in it show literally.
                if (trimmed.StartsWith("### ")) { yield return MakeHeading(trimmed.Substring(4), 12.5); continue; }
                if (trimmed.StartsWith("## ")) { yield return MakeHeading(trimmed.Substring(3), 13.5); continue; }
                if (trimmed.StartsWith("# ")) { yield return MakeHeading(trimmed.Substring(2), 14.5); continue; }
                // Plain lines use the untrimmed line, so their leading spaces are kept.
                foreach (var r in ParseInlineMarkers(line)) yield return r;
            }
        }
        private static string NormalizeAndRepair(string text) {
            if (string.IsNullOrEmpty(text)) return text;
            // Lone CR and CRLF both become LF so the Split on '\n' sees every line end; TrimEnd
            // removes trailing blank lines that would add empty breaks.
            text = text.Replace("\r\n", "\n").Replace("\r", "\n").TrimEnd();
            // A heading run glued to punctuation is moved to its own line, for example "done.##
            // Next" becomes "done.\n\n## Next"; "C# x" is left alone because "C" is a word
            // character.
            text = Regex.Replace(text, @"([^\n\s#\w])(#{1,3}\s)", "$1\n\n$2");
            // "1.First" becomes "1. First"; the lookahead skips digits so "1.5" stays a decimal.
            text = Regex.Replace(text, @"(?m)^(\s*\d+)\.(?=[^\s\d])", "$1. ");
            text = Regex.Replace(text, @"(?m)^(\s*)•(?=\S)", "$1• ");
            // "-Item" becomes "- Item" for the bullet check; a negative number such as "-5" is
            // left as it is.
            text = Regex.Replace(text, @"(?m)^(\s*)-(?=[^\s\d])", "$1- ");
            text = Regex.Replace(text, @"\*\*([^\*\n]+?)\*\*(?=[.,;:!?])", "**$1**");
            return text;
        }
        private static Inline MakeHeading(string body, double size) {
            var b = new Bold(new Run(body));
            b.FontSize = size;
            return b;
        }
        /// <summary>
        /// Empty input yields one empty Run so every line contributes at least one inline; text
        /// between matches is emitted as plain Runs.
        /// </summary>
        private static IEnumerable<Inline> ParseInlineMarkers(string text) {
            if (string.IsNullOrEmpty(text)) { yield return new Run(""); yield break; }
            int lastIndex = 0;
            foreach (Match m in InlinePattern.Matches(text)) {
                if (m.Index > lastIndex) yield return new Run(text.Substring(lastIndex, m.Index - lastIndex));
                if (m.Groups[2].Success && m.Groups[2].Length > 0) yield return new Bold(new Run(m.Groups[2].Value));
                else if (m.Groups[3].Success && m.Groups[3].Length > 0) yield return new Italic(new Run(m.Groups[3].Value));
                else if (m.Groups[4].Success && m.Groups[4].Length > 0) yield return new Run(m.Groups[4].Value) { FontFamily = MonoFont, Background = ResolveInlineCodeBg() };
                else yield return new Run(m.Value);
                // Moves the cursor past the match so the next gap starts where this marker ended.
                lastIndex = m.Index + m.Length;
            }
            // Emits any text after the last marker, or the whole string when nothing matched.
            if (lastIndex < text.Length) yield return new Run(text.Substring(lastIndex));
        }
    }
}
