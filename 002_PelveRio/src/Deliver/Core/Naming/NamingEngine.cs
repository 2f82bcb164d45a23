using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using PelveRio.Deliver.Core.Revit;
using PelveRio.Deliver.Core.Util;

namespace PelveRio.Deliver.Core.Naming
{
    /// <summary>
    /// Builds output file names from a <see cref="NamingRule"/> — tokens, parameters, separators,
    /// prefix/suffix — for sheets and views. Pure-ish (no UI).
    /// </summary>
    public class NamingEngine
    {
        // {Token} or {Token:Format}
        private static readonly Regex TokenRegex = new Regex(@"\{(?<key>[A-Za-z][A-Za-z0-9 _\-]*)(?::(?<fmt>[^}]+))?\}",
            RegexOptions.Compiled);

        /// <summary>Built-in tokens offered for sheet naming, formatted as the user might reference them.</summary>
        public static readonly IReadOnlyList<string> SheetTokens = new List<string>
        {
            "Sheet Number",
            "Sheet Name",
            "{Revision}",
            "{Discipline}",
            "{ProjectName}",
            "{ProjectNumber}",
            "{Date:yyyy-MM-dd}",
            "{Param:Custom Param}"
        };

        /// <summary>Built-in tokens offered for view naming.</summary>
        public static readonly IReadOnlyList<string> ViewTokens = new List<string>
        {
            "{ModelName}",
            "View Name",
            "View Type",
            "{ViewName}",
            "{ViewType}",
            "{Level}",
            "{Phase}",
            "{Discipline}",
            "{ProjectName}",
            "{ProjectNumber}",
            "{Date:yyyy-MM-dd}",
            "{Param:Custom Param}"
        };

        /// <summary>
        /// Build the final filename (no extension) for a single sheet using the current rule.
        /// </summary>
        public string BuildNameForSheet(Document doc, ViewSheet sheet, NamingRule rule, out List<string> warnings)
        {
            warnings = new List<string>();
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (sheet == null) throw new ArgumentNullException(nameof(sheet));
            if (rule == null) rule = new NamingRule();

            // A null or emptied parameter list falls back to the sheet number, so a sheet name is
            // never built from prefix and suffix alone.
            var parameters = rule.Parameters ?? new List<string> { "Sheet Number" };
            if (parameters.Count == 0) parameters = new List<string> { "Sheet Number" };
            var sep = rule.Separator ?? "_";

            var tokenValues = new List<string>();
            foreach (var tokenKey in parameters)
                tokenValues.Add(ResolveValue(doc, sheet, tokenKey, warnings));

            // Prefix and suffix are joined unsanitised and cleaned together with the tokens, so
            // characters that are invalid in file names become underscores in them too.
            string final = rule.Prefix + string.Join(sep, tokenValues) + rule.Suffix;
            final = MakeSafeFileName(final);

            // Empty tokens plus an empty prefix and suffix leave an empty or whitespace-only name.
            // The fallback then keeps every exported file from getting a blank name.
            if (string.IsNullOrWhiteSpace(final))
            {
                warnings.Add("Generated filename was empty. Fallback applied (SheetNumber_SheetName).");
                // The fallback is sanitised again because sheet numbers and names may hold
                // characters such as slashes.
                final = MakeSafeFileName(sheet.SheetNumber + "_" + sheet.Name);
            }

            return final;
        }

        /// <summary>
        /// Build the final filename (no extension) for a single view using the current rule.
        /// </summary>
        public string BuildNameForView(View view, NamingRule rule)
        {
            return BuildNameForView(view, rule, out _);
        }

        public string BuildNameForView(View view, NamingRule rule, out List<string> warnings)
        {
            warnings = new List<string>();
            // A null view gives an empty name rather than throwing, unlike the sheet path, which
            // throws on a null document or sheet.
            if (view == null) return "";
            if (rule == null) rule = new NamingRule();

            var parameters = rule.Parameters ?? new List<string>();
            var sep = rule.Separator ?? "_";
            string final;

            // With no parameters, a view falls back to its own name wrapped in prefix and suffix,
            // not to a sheet-number default.
            if (parameters.Count == 0)
                final = rule.Prefix + view.Name + rule.Suffix;
            else
            {
                var tokenValues = new List<string>();
                foreach (var tokenKey in parameters)
                    tokenValues.Add(ResolveValue(view.Document, view, tokenKey, warnings));
                final = rule.Prefix + string.Join(sep, tokenValues) + rule.Suffix;
            }

            final = MakeSafeFileName(final);

            if (string.IsNullOrWhiteSpace(final))
            {
                warnings.Add($"Generated filename was empty for view '{view.Name}'. Fallback applied.");
                final = MakeSafeFileName(view.Name);
            }

            return final;
        }

        /// <summary>
        /// Resolve a naming token to its value on the given element. Supports three forms:
        /// <list type="bullet">
        /// <item><description>Synthetic tokens: <c>Sheet Number</c>, <c>Sheet Name</c>, <c>View Name</c>, <c>View Type</c>.</description></item>
        /// <item><description>Expression with braces: <c>{Revision}</c>, <c>{SheetName}</c>, <c>{Discipline}</c>, <c>{ProjectName}</c>, <c>{Date:yyyy-MM-dd}</c>, <c>{ModelName}</c>, <c>{ViewType}</c>, <c>{ViewName}</c>, <c>{Level}</c>, <c>{Phase}</c>, <c>{Param:Anything}</c>, <c>{ProjectNumber}</c>.</description></item>
        /// <item><description>Plain instance/type parameter name — falls back to reading it off the element (e.g. <c>Comments</c>, <c>Mark</c>, <c>Department</c>).</description></item>
        /// </list>
        /// </summary>
        private string ResolveValue(Document doc, Element host, string token, List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(token)) return "";

            // Synthetic tokens used by the mode dropdown.
            if (host is ViewSheet vs)
            {
                // The synthetic labels with spaces are checked before brace expressions, so "Sheet
                // Number" is never read as a parameter named that.
                if (token.Equals("Sheet Number", StringComparison.OrdinalIgnoreCase))
                    return vs.SheetNumber ?? "";
                if (token.Equals("Sheet Name", StringComparison.OrdinalIgnoreCase))
                    return vs.Name ?? "";
            }
            // A ViewSheet is also a View, so a sheet host can resolve "View Name" and "View Type"
            // here as well.
            if (host is View vw)
            {
                if (token.Equals("View Name", StringComparison.OrdinalIgnoreCase))
                    return vw.Name ?? "";
                // This yields the raw enum name, e.g. "FloorPlan". The braced {ViewType} yields
                // the display label with spaces removed instead.
                if (token.Equals("View Type", StringComparison.OrdinalIgnoreCase))
                    return vw.ViewType.ToString();
            }

            // Expression form: {Token} possibly with {Token:Format} or {Param:Name}.
            if (token.IndexOf('{') >= 0 && token.IndexOf('}') > 0)
            {
                var expanded = ExpandTokens(token, doc, host, warnings);
                return expanded ?? "";
            }

            // Plain parameter name (Revit instance or shared).
            var v = RevitParamReader.GetParamAsString(host, token) ?? "";
            // An empty plain parameter still returns "", so the separator appears twice in a row.
            // The warning is the only sign of this.
            if (string.IsNullOrWhiteSpace(v))
            {
                var hostDesc = host is ViewSheet s ? $"{s.SheetNumber} - {s.Name}" : host?.Name ?? "?";
                warnings.Add($"Parameter is empty: '{token}' for {hostDesc}");
            }
            return v;
        }

        /// <summary>
        /// Expand all <c>{key}</c> / <c>{key:format}</c> tokens in a pattern string and return the result.
        /// Tokens that we cannot resolve are left as a literal <c>{...}</c> so the user can see exactly what
        /// wasn't understood, and a warning is appended.
        /// </summary>
        public string ExpandTokens(string raw, Document doc, Element host, List<string> warnings)
        {
            // A null pattern becomes "" so callers can join results without null checks.
            if (string.IsNullOrEmpty(raw)) return raw ?? "";

            return TokenRegex.Replace(raw, m =>
            {
                // The regex lets keys contain spaces, hyphens and underscores. Only surrounding
                // spaces are trimmed, so "{Project Name}" falls through to the unknown-token case.
                var key = m.Groups["key"].Value.Trim();
                var fmt = m.Groups["fmt"].Success ? m.Groups["fmt"].Value : null;

                var value = ResolveTokenKey(key, fmt, doc, host);
                if (value == null)
                {
                    warnings.Add($"Unknown token: {m.Value}");
                    // Braces in a literal kept here later pass through MakeSafeFileName unchanged,
                    // because they are legal file-name characters.
                    return m.Value; // keep literal so it's obvious
                }
                return value;
            });
        }

        private string ResolveTokenKey(string key, string fmt, Document doc, Element host)
        {
            // Token names are matched case-insensitively; the format argument keeps its case.
            switch (key.ToLowerInvariant())
            {
                case "projectname":     return doc?.ProjectInformation?.Name ?? "";
                case "projectnumber":   return doc?.ProjectInformation?.Number ?? "";
                case "modelname":       return CleanModelTitle(doc?.Title);
                case "sheetnumber":     return (host as ViewSheet)?.SheetNumber ?? "";
                case "sheetname":       return (host as ViewSheet)?.Name ?? "";
                case "revision":        return ReadRevisionLabel(host as ViewSheet);
                case "viewname":        return (host as View)?.Name ?? "";
                case "viewtype":
                {
                    var vt = (host as View)?.ViewType;
                    if (vt == null) return "";
                    // E.g. the display label "Floor Plan" becomes "FloorPlan".
                    return ViewTypeLabels.ToDisplay(vt.Value).Replace(" ", "");
                }
                case "discipline":      return ReadDiscipline(host);
                case "phase":           return ReadPhase(host);
                case "level":           return ReadLevel(host);
                case "date":
                {
                    // A custom format that throws, such as "{Date:%}", drops back to ISO date
                    // order instead of failing the whole name.
                    var f = string.IsNullOrWhiteSpace(fmt) ? "yyyy-MM-dd" : fmt;
                    // Local time with the current culture is used, so the same format can differ
                    // between machines for culture-sensitive patterns.
                    try { return DateTime.Now.ToString(f); }
                    catch { return DateTime.Now.ToString("yyyy-MM-dd"); }
                }
                case "param":
                {
                    // {Param:Custom Param} is identical to a bare parameter name; the explicit form is
                    // useful when the parameter name itself contains characters that look like a token.
                    var raw = string.IsNullOrWhiteSpace(fmt)
                        ? null
                        : RevitParamReader.GetParamAsString(host, fmt);
                    return raw ?? "";
                }
                default:
                    // Only null means unknown. Every known key returns at least "" so that it is
                    // replaced.
                    return null; // unknown → caller leaves the token literal
            }
        }

        /// <summary>
        /// Strip well-known suffixes Revit adds when the user works on a detached/separated copy of a
        /// workshared file. Copying those would feed stray <c>_detached</c> names into every filename, so the
        /// {ModelName} token returns the canonical model name regardless of which copy is open.
        /// </summary>
        private static string CleanModelTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return "";
            var trimmed = title.Trim();
            // Only one suffix is removed, and only at the end. E.g. "Tower_detached" becomes
            // "Tower", but "Tower_detached_separated" becomes "Tower_detached".
            foreach (var suffix in new[] { "_detached", "_separated" })
            {
                if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return trimmed.Substring(0, trimmed.Length - suffix.Length);
            }
            return trimmed;
        }

        private static string ReadRevisionLabel(ViewSheet sheet)
        {
            if (sheet == null) return "";
            try
            {
                var p = sheet.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION);
                return p?.AsString() ?? "";
            }
            catch { return ""; }
        }

        private static string ReadDiscipline(Element host)
        {
            if (host == null) return "";
            try
            {
                // Built-in param: VIEW_DISCIPLINE.
                var p = host.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
                // An integer storage type is required before AsValueString, so that the enum label
                // (e.g. "Architectural") is read and not the number.
                if (p != null && p.StorageType == StorageType.Integer)
                {
                    var s = p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }
            }
            catch { }
            // Fall through to the shared-parameter name.
            return RevitParamReader.GetParamAsString(host, "Discipline") ?? "";
        }

        private static string ReadPhase(Element host)
        {
            try
            {
                if (host is View view)
                {
                    var p = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
                    // The phase is stored as an element id and resolved through the view's own
                    // document. A missing element gives "".
                    if (p != null && p.StorageType == StorageType.ElementId)
                    {
                        var phase = view.Document?.GetElement(p.AsElementId()) as Phase;
                        return phase?.Name ?? "";
                    }
                }
            }
            catch { }
            return "";
        }

        private static string ReadLevel(Element host)
        {
            try
            {
                // A plan's GenLevel comes first. Other views try the "Associated Level" parameter,
                // then a parameter named "Level".
                if (host is ViewPlan vp)
                {
                    var lvl = vp.GenLevel;
                    if (lvl != null && !string.IsNullOrEmpty(lvl.Name)) return lvl.Name;
                }
                if (host is View vw)
                {
                    var p = vw.LookupParameter("Associated Level");
                    var s = p?.AsString();
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            catch { }
            // Any exception above still reaches this generic lookup.
            return RevitParamReader.GetParamAsString(host, "Level") ?? "";
        }

        // =========================
        //  File name sanitisation
        // =========================

        /// <summary>
        /// Replace characters that are illegal in file names with underscores, collapse double spaces,
        /// trim surrounding whitespace and trailing dots.
        /// </summary>
        public static string MakeSafeFileName(string raw)
        {
            if (raw == null) raw = "";
            var sanitized = raw.Trim();

            // Replacement runs before the trim of dots, so a name ending in "/." ends up with a
            // trailing underscore.
            foreach (var c in Path.GetInvalidFileNameChars())
                sanitized = sanitized.Replace(c, '_');

            // The second trim handles whitespace exposed after a trailing dot is removed. E.g. "A.
            // ." becomes "A. " and then "A.". Only one pass is made, so a trailing dot can remain.
            sanitized = sanitized.Trim().TrimEnd('.');
            // Spaces are collapsed after the trim, so space runs inside the name shrink to one
            // space while ends are already trimmed.
            while (sanitized.Contains("  "))
                sanitized = sanitized.Replace("  ", " ");

            return sanitized;
        }

        /// <summary>
        /// Safely wrap a user-provided separator for filenames.  Invalid path chars become underscores.
        /// A null or empty separator becomes <c>_</c>.
        /// </summary>
        public static string MakeSafeSeparator(string raw)
        {
            // Whitespace-only separators are kept as they are. Only null or empty becomes "_".
            if (string.IsNullOrEmpty(raw)) return "_";
            var bad = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();
            foreach (var ch in raw)
                sb.Append(bad.Contains(ch) ? '_' : ch);
            return sb.ToString();
        }
    }
}
