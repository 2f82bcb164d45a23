/*
 * Lists, adds, edits and deletes the parameters of an open family document through its
 * FamilyManager, and turns each outcome into a message for the user. Create, update and delete all
 * locate parameters with the case-insensitive FindByName. Update and delete call EnsureCurrentType
 * at most once per batch, before the first edit that needs a current type, and append a note when
 * that call had to create a type. Parameter type names map to spec ids through ResolveSpecTypeId,
 * while discipline, group labels and group ids come from ProjectParamService. API exceptions
 * raised for a single parameter are caught and reported in the message rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.DataBuild.Models;

namespace PelveRio.DataBuild.Core
{
    /// <summary>
    /// Authoring parameters in a FAMILY EDITOR document. A family has no project
    /// (shared-definition file or binding map), so the parameter is added straight
    /// through Document.FamilyManager.AddParameter with a spec + group. Changes apply
    /// directly to the open family document.
    /// </summary>
    public static class FamilyParamService
    {
        /// <summary>Existing editable family parameters for the open family document, as model rows.</summary>
        public static List<ParameterEntry> GetAllFamilyParameters(Document doc)
        {
            // A null document, a non-family document or an unreadable FamilyManager all yield an
            // empty list, never null.
            var list = new List<ParameterEntry>();
            if (doc == null || !doc.IsFamilyDocument) return list;
            FamilyManager fm;
            try { fm = doc.FamilyManager; } catch { return list; }
            if (fm == null) return list;

            // The owner category is read once and copied onto every row; if it cannot be read,
            // CategoriesDisplay becomes an empty string.
            string ownerCategory = null;
            try { ownerCategory = doc.OwnerFamily?.FamilyCategory?.Name; } catch { }

            foreach (FamilyParameter fp in fm.Parameters)
            {
                if (fp == null) continue;
                try
                {
                    var def = fp.Definition;
                    if (def == null || string.IsNullOrWhiteSpace(def.Name)) continue;

                    // These defaults remain when GetDataType throws or returns null, so an untyped
                    // definition is still listed as a Common Text parameter.
                    string disc = "Common", type = "Text";
                    try
                    {
                        ForgeTypeId spec = def.GetDataType();
                        if (spec != null)
                        {
                            type = ProjectParamService.ResolveParamTypeName(spec);
                            disc = ProjectParamService.ResolveDiscipline(spec);
                        }
                    }
                    catch { }

                    // A GUID is recorded only for shared parameters, and non-shared rows keep a
                    // null Guid.
                    Guid? guid = null;
                    try { if (fp.IsShared) guid = fp.GUID; } catch { }

                    // Formula-driven parameters count as read-only here, so UserModifiable is
                    // false for them as well.
                    bool readOnly = false;
                    try { readOnly = fp.IsReadOnly || fp.IsDeterminedByFormula; } catch { }

                    // If the API refuses the flags, IsInstance falls back to true and IsShared to
                    // false through SafeBool.
                    list.Add(new ParameterEntry
                    {
                        IsFamilyScope = true,
                        IsBuiltIn = IsBuiltIn(fp),
                        Guid = guid,
                        Name = def.Name,
                        Discipline = disc,
                        ParameterType = type,
                        GroupUnder = ProjectParamService.SafeGetGroupLabel(def),
                        IsInstance = SafeBool(() => fp.IsInstance, true),
                        IsShared = SafeBool(() => fp.IsShared, false),
                        IsExisting = true,
                        CategoriesDisplay = ownerCategory ?? string.Empty,
                        Visible = true,
                        UserModifiable = !readOnly
                    });
                }
                catch { /* a definition the API refuses to read — never break the list */ }
            }

            // Rows are returned ordered by Name, whatever order FamilyManager.Parameters
            // enumerates them in.
            return list.OrderBy(p => p.Name).ToList();
        }

        /// <summary>
        /// Adds a typed parameter to the open family document via FamilyManager. The spec
        /// (type) is required by the API, so the Revit type maps to a ForgeTypeId.
        /// </summary>
        public static bool CreateFamilyParameter(Document doc, ParameterEntry entry, out string error)
        {
            error = null;
            if (doc == null || !doc.IsFamilyDocument) { error = "Not a family document."; return false; }
            if (entry == null || string.IsNullOrWhiteSpace(entry.Name)) { error = "No parameter name."; return false; }

            FamilyManager fm;
            try { fm = doc.FamilyManager; } catch { fm = null; }
            if (fm == null) { error = "FamilyManager unavailable."; return false; }

            // The name is trimmed before use, and the duplicate check ignores case, so "width" is
            // rejected when "Width" already exists.
            string name = entry.Name.Trim();
            if (FindByName(fm, name) != null)
            {
                error = "'" + name + "' already exists in this family.";
                return false;
            }

            // A null or unrecognised type name resolves to a Text spec and is not rejected.
            ForgeTypeId spec = ResolveSpecTypeId(entry.ParameterType);
            // A row with no GroupUnder is placed in the group resolved for "General".
            ForgeTypeId group = ProjectParamService.ResolveGroupTypeId(entry.GroupUnder ?? "General");

            try
            {
                fm.AddParameter(name, group, spec, entry.IsInstance);
                return true;
            }
            catch (Exception ex)
            {
                // The API's own exception message is passed back to the caller as the error text.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Applies CHANGED rows (matched by OriginalName -> Name): rename, instance/type
        /// and group.
        /// </summary>
        public static int UpdateFamilyParameters(Document doc, List<ParameterEntry> entries, out string message)
        {
            message = null;
            int updated = 0;
            List<string> skipped = new List<string>();
            if (doc == null || !doc.IsFamilyDocument) { message = "Not a family document."; return 0; }
            if (entries == null || entries.Count == 0) { message = "Nothing to update."; return 0; }
            FamilyManager fm;
            try { fm = doc.FamilyManager; } catch { fm = null; }
            if (fm == null) { message = "FamilyManager unavailable."; return 0; }

            // These two locals make EnsureCurrentType run at most once for the whole batch and
            // keep the name of any type it created for the final note.
            bool typeEnsured = false;
            string createdTypeName = null;

            foreach (var e in entries)
            {
                if (e == null || string.IsNullOrWhiteSpace(e.Name)) continue;
                // The row is matched by OriginalName first and then by its current Name, so rows
                // that were never renamed, or whose original has already been renamed, still find
                // their parameter.
                string lookup = string.IsNullOrWhiteSpace(e.OriginalName) ? e.Name : e.OriginalName;
                FamilyParameter fp = FindByName(fm, lookup) ?? FindByName(fm, e.Name);
                if (fp == null) { skipped.Add(e.Name + " (not found)"); continue; }
                try
                {
                    // Read-only and formula-driven parameters are skipped before any change is
                    // attempted, and the reason is recorded.
                    if (fp.IsReadOnly) { skipped.Add(e.Name + " (read-only)"); continue; }
                    if (fp.IsDeterminedByFormula) { skipped.Add(e.Name + " (driven by a formula)"); continue; }

                    bool changed = false;
                    var warns = new List<string>();
                    string wantedName = (e.Name ?? string.Empty).Trim();

                    // Revit REQUIRES a current type before any parameter is modified or
                    // renamed, so one is ensured before the first change that needs it.
                    if (!typeEnsured)
                    {
                        // A current type is needed only when this row would actually change
                        // something: the instance flag, the name, or the group checked below.
                        bool would_toggle = fp.IsInstance != e.IsInstance
                            || (!string.IsNullOrEmpty(wantedName) && !string.Equals(fp.Definition.Name, wantedName, StringComparison.Ordinal));
                        if (!would_toggle)
                        {
                            try
                            {
                                var def0 = fp.Definition as InternalDefinition;
                                ForgeTypeId want0 = ProjectParamService.ResolveGroupTypeId(e.GroupUnder ?? "General");
                                // Any failure while comparing groups leaves would_toggle false, so
                                // no type is created on that row's account.
                                would_toggle = def0 != null && want0 != null && def0.GetGroupTypeId() != want0;
                            }
                            catch { }
                        }

                        if (would_toggle)
                        {
                            createdTypeName = EnsureCurrentType(doc, fm);
                            typeEnsured = true;
                        }
                    }

                    // The comparison is ordinal, so a case-only change such as "width" to "Width"
                    // counts as a rename even though the lookup ignored case.
                    if (!string.IsNullOrEmpty(wantedName) && !string.Equals(fp.Definition.Name, wantedName, StringComparison.Ordinal))
                    {
                        // Renaming a shared parameter is refused with a warning, and the row's
                        // other changes still proceed.
                        if (fp.IsShared) warns.Add("shared parameters cannot be renamed here");
                        else
                        {
                            try { fm.RenameParameter(fp, wantedName); changed = true; }
                            catch (Exception ex) { warns.Add("rename: " + ex.Message); }
                        }
                    }

                    if (fp.IsInstance != e.IsInstance)
                    {
                        try
                        {
                            // MakeInstance or MakeType is chosen from the row's IsInstance flag,
                            // and only when it differs from the parameter's current scope.
                            if (e.IsInstance) fm.MakeInstance(fp); else fm.MakeType(fp);
                            changed = true;
                        }
                        catch (Exception ex) { warns.Add("instance/type: " + ex.Message); }
                    }

                    // The group is set only when the resolved id differs from the definition's
                    // current group, so an unchanged group does not count as an update.
                    ForgeTypeId group = ProjectParamService.ResolveGroupTypeId(e.GroupUnder ?? "General");
                    if (group != null)
                    {
                        try
                        {
                            var def = fp.Definition as InternalDefinition;
                            if (def == null) warns.Add("group: not settable on this parameter");
                            else if (def.GetGroupTypeId() != group) { def.SetGroupTypeId(group); changed = true; }
                        }
                        catch (Exception ex) { warns.Add("group: " + ex.Message); }
                    }

                    // A row that changed something but also collected warnings is counted in
                    // updated and also listed among the skipped entries with its warnings.
                    if (changed) updated++;
                    if (warns.Count > 0) skipped.Add(e.Name + " (" + string.Join("; ", warns) + ")");
                }
                catch (Exception ex) { skipped.Add(e.Name + " (" + ex.Message + ")"); }
            }

            message = BuildReport(updated, skipped, "updated");
            // The note appears only when EnsureCurrentType actually created a type during this
            // batch.
            if (createdTypeName != null)
                message += " Note: this family had no types — type '" + createdTypeName + "' was created because Revit requires one for these edits.";
            return updated;
        }

        /// <summary>
        /// Makes sure the family has a current type. Returns the name of a newly created
        /// type, or null when one already existed. A type-less family (common for a
        /// brand-new family-template document) rejects every parameter modification.
        /// </summary>
        private static string EnsureCurrentType(Document doc, FamilyManager fm)
        {
            // An existing current type means nothing is created and null is returned.
            try { if (fm.CurrentType != null) return null; } catch { }
            try
            {
                if (fm.Types.Size > 0)
                {
                    // If types exist but none is current, the first enumerated type is made
                    // current and the loop exits immediately.
                    foreach (FamilyType ft in fm.Types) { fm.CurrentType = ft; return null; }
                }
            }
            catch { }
            try
            {
                // The new type is named after the document title without its extension, so a title
                // of "Chair.rfa" gives "Chair"; a blank result falls back to "Type 1".
                string name = null; try { name = System.IO.Path.GetFileNameWithoutExtension(doc.Title); } catch { }
                if (string.IsNullOrWhiteSpace(name)) name = "Type 1";
                var created = fm.NewType(name);
                // When NewType throws, null is returned, so no note is added even though no type
                // exists.
                return created != null ? created.Name : name;
            }
            catch { return null; }
        }

        /// <summary>
        /// Deletes checked family parameters via FamilyManager.RemoveParameter.
        /// Built-in family parameters refuse removal and are skipped with a reason.
        /// </summary>
        public static int DeleteFamilyParameters(Document doc, List<ParameterEntry> entries, out string message)
        {
            message = null;
            int deleted = 0;
            List<string> builtIn = new List<string>();
            List<string> skipped = new List<string>();
            if (doc == null || !doc.IsFamilyDocument) { message = "Not a family document."; return 0; }
            if (entries == null || entries.Count == 0) { message = "Nothing to delete."; return 0; }
            FamilyManager fm;
            try { fm = doc.FamilyManager; } catch { fm = null; }
            if (fm == null) { message = "FamilyManager unavailable."; return 0; }

            bool typeEnsured = false;
            string createdType = null;

            foreach (var e in entries)
            {
                if (e == null || string.IsNullOrWhiteSpace(e.Name)) continue;
                // Deletion matches by Name only, case-insensitively, and ignores OriginalName.
                FamilyParameter fp = FindByName(fm, e.Name);
                if (fp == null) { skipped.Add(e.Name + " (not found)"); continue; }
                // Built-in parameters are collected separately so the report can explain why they
                // were kept.
                if (IsBuiltIn(fp)) { builtIn.Add(e.Name); continue; }
                try
                {
                    if (fp.IsReadOnly) { skipped.Add(e.Name + " (read-only)"); continue; }
                    // Unlike update, delete ensures a current type before the first removal that
                    // gets past the built-in and read-only checks.
                    if (!typeEnsured)
                    {
                        createdType = EnsureCurrentType(doc, fm);
                        typeEnsured = true;
                    }
                    fm.RemoveParameter(fp);
                    deleted++;
                }
                catch (Exception ex)
                {
                    string msg = ex.Message ?? string.Empty;
                    // An exception whose message contains "builtIn" in any case is reported as a
                    // built-in parameter rather than as an ordinary skip.
                    if (msg.IndexOf("builtIn", StringComparison.OrdinalIgnoreCase) >= 0)
                        builtIn.Add(e.Name);
                    else
                        skipped.Add(e.Name + " (" + msg + ")");
                }
            }

            message = BuildDeleteReport(deleted, builtIn, skipped);
            if (createdType != null)
                message += " Note: this family had no types — type '" + createdType + "' was created because Revit requires one for these edits.";
            return deleted;
        }

        /// <summary>Built-in (negative-id) family parameter — Revit blocks their removal.</summary>
        private static bool IsBuiltIn(FamilyParameter fp)
        {
            // A negative element id marks a built-in parameter, and any failure to read the id
            // counts as not built-in.
            try { return fp != null && PelveRio.Core.Utils.IdUtil.ToLong(fp.Id) < 0L; }
            catch { return false; }
        }

        private static string BuildDeleteReport(int deleted, List<string> builtIn, List<string> skipped)
        {
            var parts = new List<string>();
            if (deleted > 0) parts.Add(deleted + " parameter(s) deleted.");
            if (builtIn.Count > 0)
            {
                string names = string.Join(", ", builtIn.Take(3));
                if (builtIn.Count > 3) names += " and " + (builtIn.Count - 3) + " more";
                // When built-in parameters were the only entries, the long explanation is used.
                // With five of them it reads "all 5 are Revit's own built-in family parameters (A,
                // B, C and 2 more)", and otherwise a short "kept" sentence is used.
                parts.Add(deleted == 0 && skipped.Count == 0
                    ? "Nothing deleted — " + (builtIn.Count == 1 ? "that is" : "all " + builtIn.Count
                        + " are") + " Revit's own built-in family parameter" + (builtIn.Count == 1 ? "" : "s") + " (" + names
                    + "). Every family of this category carries them, so Revit does not allow removing them. "
                    + "Only parameters you added to this family can be deleted."
                    : builtIn.Count + " built-in parameter(s) kept (" + names + ") — Revit does not allow removing them.");
            }
            if (skipped.Count > 0)
            {
                // At most three skipped entries are named, and the rest are summarised as a count.
                string detail = string.Join(", ", skipped.Take(3));
                if (skipped.Count > 3) detail += " and " + (skipped.Count - 3) + " more";
                parts.Add(skipped.Count + " skipped: " + detail + ".");
            }
            // If nothing was deleted, kept or skipped, for example when every row had a blank
            // name, the report falls back to "Nothing to delete."
            return parts.Count > 0 ? string.Join(" ", parts) : "Nothing to delete.";
        }

        /// <summary>Family parameter by name (case-insensitive), or null.</summary>
        private static FamilyParameter FindByName(FamilyManager fm, string name)
        {
            // Null or blank names never match anything.
            if (fm == null || string.IsNullOrWhiteSpace(name)) return null;
            foreach (FamilyParameter fp in fm.Parameters)
            {
                // The first parameter whose name matches without regard to case is returned, and
                // null definitions are passed over.
                if (fp?.Definition != null && string.Equals(fp.Definition.Name, name, StringComparison.OrdinalIgnoreCase))
                    return fp;
            }
            return null;
        }

        internal static ForgeTypeId ResolveSpecTypeId(string paramTypeName)
        {
            // Matching is done on the trimmed, upper-cased name, so "yes/no " and "Yes/No" both
            // map to the Yes/No spec.
            switch ((paramTypeName ?? "Text").Trim().ToUpperInvariant())
            {
                case "INTEGER":        return SpecTypeId.Int.Integer;
                case "NUMBER":         return SpecTypeId.Number;
                case "LENGTH":         return SpecTypeId.Length;
                case "AREA":           return SpecTypeId.Area;
                case "VOLUME":         return SpecTypeId.Volume;
                case "ANGLE":          return SpecTypeId.Angle;
                case "YES/NO":         return SpecTypeId.Boolean.YesNo;
                case "URL":            return SpecTypeId.String.Url;
                case "MULTILINE TEXT": return SpecTypeId.String.MultilineText;
                case "MATERIAL":       return SpecTypeId.Reference.Material;
                case "IMAGE":          return SpecTypeId.Reference.Image;
                case "CURRENCY":       return SpecTypeId.Currency;
                default:               return SpecTypeId.String.Text;
            }
        }

        /// <summary>
        /// Returns the fallback value whenever the read throws, which lets the object initializer
        /// above survive API refusals.
        /// </summary>
        private static bool SafeBool(Func<bool> read, bool fallback)
        {
            try { return read(); } catch { return fallback; }
        }
        private static string BuildReport(int ok, List<string> skipped, string verb)
        {
            // With no skips the message is "N parameter(s) updated." Otherwise up to four entries
            // are named, so 2 updated and 6 skipped reads "2 updated, 6 skipped: a, b, c, d and 2
            // more."
            if (skipped.Count == 0) return ok + " parameter(s) " + verb + ".";
            string names = string.Join(", ", skipped.Take(4));
            if (skipped.Count > 4) names += " and " + (skipped.Count - 4) + " more";
            return ok + " " + verb + ", " + skipped.Count + " skipped: " + names + ".";
        }
    }
}
