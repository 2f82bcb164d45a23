/*
 * Exposes AI-callable tools that read and change the parameters and types of the family open in
 * the Revit Family Editor. Each public method builds a work delegate that receives the
 * UIApplication, checks for an active family document with a FamilyManager, and returns an
 * anonymous object carrying a success flag plus an error or note. The delegate is handed to
 * RevitApiBridge.InvokeAsync under the tool's name. Every change runs in its own Transaction, so
 * each is a separate undo step. Private helpers map text tokens to Revit spec and group ids and
 * parse or format values, swallowing exceptions so one bad read blanks a field instead of failing
 * the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.VELMETIX
{
    /// <summary>
    /// Tools that act on the family document currently open in the Revit
    /// <b>Family Editor</b> (.rfa). Only a family document has a <c>FamilyManager</c>,
    /// so every tool here refuses to run on a project document.
    /// </summary>
    internal static class FamilyEditorTools
    {
        /// <summary>Lists the family's FamilyManager parameters (the open family in the Family Editor).</summary>
        [PilotTool("list_family_parameters",
            "Lists the parameters of the family currently open in the Family Editor (.rfa). For each: name, data type, group, instance/type, shared flag, formula, and the value in the current type. Use for 'bu family'de hangi parametreler var', 'list family parameters', 'show the family's formulas'. Family-document only — in a project use list_project_parameters instead.",
            ReadOnly = true, Category = "VELMETIX", Summary = "Lists the open family's FamilyManager parameters.")]
        public static Task<object> ListFamilyParameters()
        {
            // The work is written as a delegate over UIApplication and only runs when
            // RevitApiBridge invokes it, so nothing here touches the document until then.
            Func<UIApplication, object> work = app =>
            {
                // ActiveUIDocument is null when no document is open; the null-conditional turns
                // that case into doc == null instead of an exception.
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { success = false, error = "No active Revit document." };
                if (!doc.IsFamilyDocument)
                    return new { success = false, notAFamily = true, error = "The active document is a project, not a family. Open a .rfa in the Family Editor — or use list_project_parameters." };

                var fm = doc.FamilyManager;
                if (fm == null) return new { success = false, error = "FamilyManager unavailable." };
                // The current type is read once and used for every parameter's value; if there is
                // none, all values are reported as null.
                var currentType = fm.CurrentType;
                var list = new List<object>();
                // fm.Parameters is a non-generic set, so the foreach casts each item to
                // FamilyParameter.
                foreach (FamilyParameter fp in fm.Parameters)
                {
                    // Each property read is guarded on its own, so a property that throws blanks
                    // only that field and the parameter is still listed.
                    string name = TrySafe(() => fp.Definition?.Name);
                    string dt = "Text";
                    // dt stays "Text" when GetDataType throws, and ResolveSpecName also reports
                    // "Text" for any spec outside its table, so a currency-like or unusual spec
                    // may read back as Text.
                    try { dt = ResolveSpecName(fp.Definition?.GetDataType()); } catch { }
                    string formula = null;
                    try { formula = fp.Formula; } catch { }
                    string value = null;
                    // HasValue is checked first so a parameter with no value in the current type
                    // reports null rather than a default such as 0 or an empty string.
                    try { if (currentType != null && currentType.HasValue(fp)) value = ReadValueString(currentType, fp); } catch { }
                    list.Add(new
                    {
                        name,
                        dataType = dt,
                        group = TrySafe(() => SafeGroupLabel(fp)),
                        instance = SafeBool(() => fp.IsInstance),
                        shared = SafeBool(() => fp.IsShared),
                        readOnly = SafeBool(() => fp.IsReadOnly),
                        formula,
                        value,
                    });
                }
                // typeCount falls back to 0 through SafeInt if reading Types.Size throws, and
                // currentType is null when there is no current type.
                return new
                {
                    success = true,
                    family = doc.Title,
                    currentType = TrySafe(() => fm.CurrentType?.Name),
                    typeCount = SafeInt(() => fm.Types.Size),
                    count = list.Count,
                    parameters = list,
                };
            };
            // The returned task completes with whatever object the delegate returned, including
            // the failure objects above.
            return RevitApiBridge.InvokeAsync(work, "list_family_parameters");
        }

        /// <summary>Creates a parameter in the family open in the Family Editor.</summary>
        [PilotTool("create_family_parameter",
            "Creates a parameter in the family currently open in the Family Editor. dataType: Text, Integer, Number, Length, Area, Volume, Angle, YesNo, URL, MultilineText, Material, Currency. group is the 'Group parameter under' bucket (default 'Other'). instance=true → per-instance; false → per-type (default). Optionally set a formula. Use for 'family, 'add a Yes/No instance parameter'. Family-document only. Transaction-wrapped, Ctrl+Z undoable.",
            ReadOnly = false, Category = "VELMETIX", Summary = "Adds a FamilyManager parameter to the open family.")]
        public static Task<object> CreateFamilyParameter(
            [PilotParam("Parameter name (e.g. 'Width').", Required = true)] string name,
            [PilotParam("Data type: Text (default), Integer, Number, Length, Area, Volume, Angle, YesNo, URL, MultilineText, Material, Currency.", Required = false)] string dataType = "Text",
            [PilotParam("Group bucket: 'Identity Data', 'Dimensions', 'Constraints', 'Text', 'Data', 'Graphics', 'Materials and Finishes', 'Other'. Default 'Other'.", Required = false)] string group = "Other",
            [PilotParam("If true the parameter is per-instance; if false per-type (default).", Required = false)] bool instance = false,
            [PilotParam("Optional formula to assign after creation (e.g. 'Width * 2').", Required = false)] string formula = null)
        {
            Func<UIApplication, object> work = app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { success = false, error = "No active Revit document." };
                if (!doc.IsFamilyDocument)
                    return new { success = false, notAFamily = true, error = "Open a family (.rfa) in the Family Editor first — or use create_project_parameter for a project." };
                // A blank name is rejected before the FamilyManager is touched, so nothing in the
                // document changes.
                if (string.IsNullOrWhiteSpace(name)) return new { success = false, error = "Parameter name is required." };

                var fm = doc.FamilyManager;
                if (fm == null) return new { success = false, error = "FamilyManager unavailable." };

                // The data type is resolved before any transaction starts, so an unknown token
                // aborts with no change; for example "Yes/No" normalises to "yesno" and maps to
                // the Yes/No spec.
                var spec = ResolveSpecTypeId(dataType);
                if (spec == null) return new { success = false, error = $"Unknown dataType '{dataType}'." };
                // This step cannot fail: an unrecognised group token silently becomes the General
                // ("Other") group.
                var groupTypeId = ResolveGroupTypeId(group);

                try
                {
                    // The transaction name carries the parameter name, which is the label shown in
                    // Revit's undo list.
                    using (var t = new Transaction(doc, "Create family parameter: " + name))
                    {
                        t.Start();
                        // The name is trimmed here and in every reported message, so " Width "
                        // creates and reports "Width".
                        FamilyParameter fp = fm.AddParameter(name.Trim(), groupTypeId, spec, instance);
                        // The formula is only attempted for non-blank input; it is applied inside
                        // the same transaction as the creation.
                        if (!string.IsNullOrWhiteSpace(formula))
                        {
                            try { fm.SetFormula(fp, formula.Trim()); }
                            catch (Exception fex)
                            {
                                // A rejected formula still commits, so the new parameter is kept
                                // and the call reports success with formulaApplied = false and the
                                // Revit error text.
                                t.Commit();
                                return new { success = true, created = name.Trim(), formulaApplied = false, formulaError = fex.Message, note = $"Created '{name.Trim()}' but the formula was rejected: {fex.Message}" };
                            }
                        }
                        // Reaching this commit means the parameter was created and any formula
                        // given was accepted.
                        t.Commit();
                    }
                }
                catch (Exception ex) { return new { success = false, error = "Create failed: " + ex.Message }; }

                // dataType is the canonical name from ResolveSpecName (e.g. "bool" reports
                // "Yes/No"), while group echoes the caller's raw token rather than the resolved
                // group; formulaApplied is true only when a formula was given and accepted.
                return new { success = true, created = name.Trim(), dataType = ResolveSpecName(spec), group, mode = instance ? "instance" : "type", formulaApplied = !string.IsNullOrWhiteSpace(formula), note = $"Created family parameter '{name.Trim()}'. Undo with Ctrl+Z." };
            };
            return RevitApiBridge.InvokeAsync(work, "create_family_parameter");
        }

        /// <summary>Sets a family parameter's value (current type) and/or its formula.</summary>
        [PilotTool("set_family_parameter",
            "Sets a family parameter's VALUE (for the current type) and/or its FORMULA. Pass parameterName plus value and/or formula. Lengths accept units ('250mm', '1 m'); Yes/No accepts true/false. Setting a formula makes the parameter computed. Use for 'Width'i 300mm yap', 'set the Height formula to Width*1.5'. Family-document only. Transaction-wrapped, Ctrl+Z undoable.",
            ReadOnly = false, Category = "VELMETIX", Summary = "Sets a family parameter's value (current type) and/or formula.")]
        public static Task<object> SetFamilyParameter(
            [PilotParam("Parameter name (exact, case-insensitive).", Required = true)] string parameterName,
            [PilotParam("Value to set on the current type. Length accepts units ('250mm'); Yes/No 'true'/'false'.", Required = false)] string value = null,
            [PilotParam("Formula to assign (makes the parameter computed). Pass empty to leave the value path only.", Required = false)] string formula = null)
        {
            Func<UIApplication, object> work = app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { success = false, error = "No active Revit document." };
                if (!doc.IsFamilyDocument) return new { success = false, notAFamily = true, error = "Family-document only. Open a .rfa in the Family Editor." };
                if (string.IsNullOrWhiteSpace(parameterName)) return new { success = false, error = "parameterName is required." };
                // Null means "not supplied"; an empty formula is still a request (it clears the
                // formula), so this checks for null rather than blank.
                if (value == null && formula == null) return new { success = false, error = "Provide a value and/or a formula." };

                var fm = doc.FamilyManager;
                if (fm == null) return new { success = false, error = "FamilyManager unavailable." };

                // The lookup trims the requested name, compares case-insensitively, and stops at
                // the first match; a parameter whose name read throws compares as null and never
                // matches.
                FamilyParameter fp = null;
                foreach (FamilyParameter x in fm.Parameters)
                    if (string.Equals(TrySafe(() => x.Definition?.Name), parameterName.Trim(), StringComparison.OrdinalIgnoreCase)) { fp = x; break; }
                if (fp == null) return new { success = false, error = $"Parameter '{parameterName}' not found. Use list_family_parameters." };
                // The read-only check happens before a transaction is opened, so the refusal
                // leaves no undo entry.
                if (fp.IsReadOnly) return new { success = false, error = $"Parameter '{parameterName}' is read-only." };

                bool valueSet = false, formulaSet = false;
                string skipped = null;
                try
                {
                    using (var t = new Transaction(doc, "Set family parameter: " + parameterName))
                    {
                        t.Start();
                        // The formula is applied before the value so the check below sees the new
                        // formula: passing both a formula and a value sets the formula and skips
                        // the value.
                        if (formula != null)
                        {
                            // A blank formula is passed as null to clear it, which makes the
                            // parameter editable again in the same call.
                            fm.SetFormula(fp, string.IsNullOrWhiteSpace(formula) ? null : formula.Trim());  // empty string clears the formula
                            formulaSet = true;
                        }
                        // A whitespace-only value is ignored without a note, so the call may
                        // report "Nothing changed." with skipped left null.
                        if (value != null && !string.IsNullOrWhiteSpace(value))
                        {
                            // fp.Formula is read after any SetFormula above; a formula-driven
                            // parameter has its value computed, so an explicit value is not
                            // assigned.
                            if (!string.IsNullOrWhiteSpace(fp.Formula))
                            {
                                skipped = "Value skipped — the parameter is formula-driven.";
                            }
                            else
                            {
                                // AssignValue returns false with a note when the text cannot be
                                // parsed for the parameter's storage type; that note becomes the
                                // reported skip reason.
                                valueSet = AssignValue(fm, fp, value.Trim(), out string skipNote);
                                if (skipNote != null) skipped = skipNote;
                            }
                        }
                        // The transaction commits even when nothing was assigned, so a failed
                        // parse still leaves any formula change in place.
                        t.Commit();
                    }
                }
                catch (Exception ex) { return new { success = false, error = "Set failed: " + ex.Message }; }

                // Success needs at least one real change; e.g. value "abc" on an Integer parameter
                // with no formula gives success = false and note "Nothing changed. Cannot parse
                // 'abc' as integer."
                return new { success = valueSet || formulaSet, parameter = parameterName.Trim(), valueSet, formulaSet, skipped, note = (valueSet || formulaSet) ? $"Updated '{parameterName.Trim()}'. Undo with Ctrl+Z." : "Nothing changed. " + skipped };
            };
            return RevitApiBridge.InvokeAsync(work, "set_family_parameter");
        }

        /// <summary>Deletes a parameter from the family open in the Family Editor.</summary>
        [PilotTool("delete_family_parameter",
            "Deletes a parameter from the family open in the Family Editor. Use for 'delete the Width parameter', 'remove the family parameter X'. Family-document only. Transaction-wrapped, Ctrl+Z undoable.",
            ReadOnly = false, Category = "VELMETIX", Summary = "Removes a FamilyManager parameter from the open family.")]
        public static Task<object> DeleteFamilyParameter(
            [PilotParam("Parameter name to delete (exact, case-insensitive).", Required = true)] string parameterName)
        {
            Func<UIApplication, object> work = app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { success = false, error = "No active Revit document." };
                if (!doc.IsFamilyDocument) return new { success = false, notAFamily = true, error = "Family-document only. Open a .rfa in the Family Editor." };
                if (string.IsNullOrWhiteSpace(parameterName)) return new { success = false, error = "parameterName is required." };

                var fm = doc.FamilyManager;
                if (fm == null) return new { success = false, error = "FamilyManager unavailable." };

                FamilyParameter fp = null;
                // Same case-insensitive, first-match lookup as in SetFamilyParameter.
                foreach (FamilyParameter x in fm.Parameters)
                    if (string.Equals(TrySafe(() => x.Definition?.Name), parameterName.Trim(), StringComparison.OrdinalIgnoreCase)) { fp = x; break; }
                // Not finding the name fails before any transaction, so the document is untouched.
                if (fp == null) return new { success = false, error = $"Parameter '{parameterName}' not found." };

                try
                {
                    using (var t = new Transaction(doc, "Delete family parameter: " + parameterName))
                    {
                        t.Start();
                        // Removal happens inside the transaction; if RemoveParameter throws,
                        // disposal rolls back and the parameter stays.
                        fm.RemoveParameter(fp);
                        t.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // The hint about formula and label references is appended to every delete
                    // failure, whatever the underlying cause.
                    return new { success = false, error = "Delete failed: " + ex.Message + " (a parameter referenced by a formula or label can't be removed until those references are cleared)." };
                }

                return new { success = true, deleted = parameterName.Trim(), note = $"Deleted family parameter '{parameterName.Trim()}'. Undo with Ctrl+Z." };
            };
            return RevitApiBridge.InvokeAsync(work, "delete_family_parameter");
        }

        /// <summary>Lists / adds / deletes / renames / switches family types on the open family.</summary>
        [PilotTool("manage_family_types",
            "Manages the family types of the open family. action='list' returns all type names + the current one; 'add' creates a type (name required); 'delete' removes the current (or named) type; 'rename' renames the current type (name=new); 'setcurrent' switches the active type (name required). Use for 'add a new type: 600x600', 'list family types', 'switch to type X'. Family-document only. Mutations are transaction-wrapped, Ctrl+Z undoable.",
            ReadOnly = false, Category = "VELMETIX", Summary = "List / add / delete / rename / switch family types.")]
        public static Task<object> ManageFamilyTypes(
            [PilotParam("Action: 'list', 'add', 'delete', 'rename', 'setcurrent'.", Required = true)] string action,
            [PilotParam("Type name — required for add/rename/setcurrent; optional for delete (defaults to current).", Required = false)] string name = null)
        {
            Func<UIApplication, object> work = app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { success = false, error = "No active Revit document." };
                if (!doc.IsFamilyDocument) return new { success = false, notAFamily = true, error = "Family-document only. Open a .rfa in the Family Editor." };
                var fm = doc.FamilyManager;
                if (fm == null) return new { success = false, error = "FamilyManager unavailable." };

                // The action is trimmed and lower-cased so "SetCurrent" works; a null action
                // becomes "" and falls through to the unknown-action reply.
                string a = (action ?? "").Trim().ToLowerInvariant();
                if (a == "list")
                {
                    var names = new List<string>();
                    // Listing only reads, so no transaction is opened; a type whose name read
                    // throws appears as a null entry.
                    foreach (FamilyType t in fm.Types) names.Add(TrySafe(() => t.Name));
                    return new { success = true, currentType = TrySafe(() => fm.CurrentType?.Name), count = names.Count, types = names };
                }
                if (a == "add")
                {
                    if (string.IsNullOrWhiteSpace(name)) return new { success = false, error = "name is required for 'add'." };
                    // Type creation runs in its own transaction, so a duplicate or invalid name
                    // rolls back and is reported as "Add failed".
                    try { using (var t = new Transaction(doc, "Add family type: " + name)) { t.Start(); fm.NewType(name.Trim()); t.Commit(); } }
                    catch (Exception ex) { return new { success = false, error = "Add failed: " + ex.Message }; }
                    return new { success = true, action = "add", type = name.Trim(), note = $"Added family type '{name.Trim()}' (now current). Undo with Ctrl+Z." };
                }
                if (a == "setcurrent")
                {
                    if (string.IsNullOrWhiteSpace(name)) return new { success = false, error = "name is required for 'setcurrent'." };
                    FamilyType target = null;
                    // Type lookup is case-insensitive and takes the first match, as for
                    // parameters.
                    foreach (FamilyType t in fm.Types)
                        if (string.Equals(TrySafe(() => t.Name), name.Trim(), StringComparison.OrdinalIgnoreCase)) { target = t; break; }
                    if (target == null) return new { success = false, error = $"Type '{name}' not found." };
                    // Changing CurrentType is a document change and so needs a transaction; it is
                    // also the type that later value reads and writes use.
                    try { using (var t = new Transaction(doc, "Set current family type")) { t.Start(); fm.CurrentType = target; t.Commit(); } }
                    catch (Exception ex) { return new { success = false, error = "Switch failed: " + ex.Message }; }
                    return new { success = true, action = "setcurrent", type = name.Trim(), note = $"Current type is now '{name.Trim()}'." };
                }
                if (a == "rename")
                {
                    if (string.IsNullOrWhiteSpace(name)) return new { success = false, error = "name (new name) is required for 'rename'." };
                    // Only the current type can be renamed; to rename another type, switch to it
                    // with setcurrent first.
                    if (fm.CurrentType == null) return new { success = false, error = "No current type to rename." };
                    // The old name is captured before the rename so the reply can report both
                    // names.
                    string oldName = TrySafe(() => fm.CurrentType.Name);
                    try { using (var t = new Transaction(doc, "Rename family type")) { t.Start(); fm.RenameCurrentType(name.Trim()); t.Commit(); } }
                    catch (Exception ex) { return new { success = false, error = "Rename failed: " + ex.Message }; }
                    return new { success = true, action = "rename", from = oldName, to = name.Trim(), note = $"Renamed type '{oldName}' → '{name.Trim()}'. Undo with Ctrl+Z." };
                }
                // Delete works on the current type, optionally after switching to the named one.
                if (a == "delete")
                {
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        FamilyType target = null;
                        foreach (FamilyType t in fm.Types)
                            if (string.Equals(TrySafe(() => t.Name), name.Trim(), StringComparison.OrdinalIgnoreCase)) { target = t; break; }
                        if (target == null) return new { success = false, error = $"Type '{name}' not found." };
                        // The named type must become current first, because only DeleteCurrentType
                        // exists. A failure to switch is reported and nothing is deleted. The
                        // switch is its own transaction, so undoing the delete leaves the switch
                        // in place.
                        try { using (var t = new Transaction(doc, "Select type")) { t.Start(); fm.CurrentType = target; t.Commit(); } }
                        catch (Exception ex) { return new { success = false, error = "Switch failed: " + ex.Message }; }
                    }
                    // The name is read after any switch, so it names the type actually deleted; it
                    // is null when there is no current type or its name cannot be read.
                    string cur = TrySafe(() => fm.CurrentType?.Name);
                    if (cur == null) return new { success = false, error = "No current type to delete." };
                    // Deletion is its own transaction; if Revit refuses it, the type stays and the
                    // error text is returned.
                    try { using (var t = new Transaction(doc, "Delete family type")) { t.Start(); fm.DeleteCurrentType(); t.Commit(); } }
                    catch (Exception ex) { return new { success = false, error = "Delete failed: " + ex.Message }; }
                    return new { success = true, action = "delete", deleted = cur, note = $"Deleted family type '{cur}'. Undo with Ctrl+Z." };
                }
                // Any other action string, including an empty one, is rejected with the list of
                // accepted actions.
                return new { success = false, error = $"Unknown action '{action}'. Use list/add/delete/rename/setcurrent." };
            };
            return RevitApiBridge.InvokeAsync(work, "manage_family_types");
        }

        /// <summary>Parse + assign a text value to a family parameter for the current type. note=null on success.</summary>
        private static bool AssignValue(FamilyManager fm, FamilyParameter fp, string value, out string note)
        {
            // note stays null on every success path, and is set only when the method returns
            // false.
            note = null;
            switch (fp.StorageType)
            {
                // Text parameters take the value as given; the caller has already trimmed it.
                case StorageType.String:
                    fm.Set(fp, value);
                    return true;
                // Integer storage also backs Yes/No parameters, so the words true/yes/on map to 1
                // and false/no/off map to 0 for any integer parameter; e.g. "Yes" becomes 1 and
                // "42" parses to 42.
                case StorageType.Integer:
                    string v = value.Trim().ToLowerInvariant();
                    int iv;
                    if (v == "true" || v == "yes" || v == "1" || v == "on") iv = 1;
                    else if (v == "false" || v == "no" || v == "0" || v == "off") iv = 0;
                    else if (!int.TryParse(value, out iv)) { note = $"Cannot parse '{value}' as integer."; return false; }
                    fm.Set(fp, iv);
                    return true;
                // SetValueString is tried first so unit text such as "250mm" is read in the
                // document's units; only if it throws is the text parsed as an invariant-culture
                // number and stored unconverted as Revit's internal value.
                case StorageType.Double:
                    try { fm.SetValueString(fp, value); return true; } catch { }        // unit-aware parse first (e.g. "250mm")
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) { fm.Set(fp, d); return true; }
                    note = $"Cannot interpret '{value}' as a number/length."; return false;
                // Element ids are parsed as long and converted through IdUtil.FromLong, so only a
                // numeric id is accepted.
                case StorageType.ElementId:
                    if (!long.TryParse(value, out long lv)) { note = $"Cannot parse '{value}' as element id."; return false; }
                    fm.Set(fp, IdUtil.FromLong(lv));
                    return true;
                // Storage types not handled above get a false result and a note naming the storage
                // type.
                default:
                    note = $"Unsupported storage type {fp.StorageType}";
                    return false;
            }
        }

        /// <summary>Readable current-type value for a family parameter (null if unset).</summary>
        private static string ReadValueString(FamilyType type, FamilyParameter p)
        {
            // Each storage type is read with its matching accessor; integers and ids come back as
            // nullable values, and null means no value.
            switch (p.StorageType)
            {
                case StorageType.String: return type.AsString(p);
                case StorageType.Integer: { int? i = type.AsInteger(p); return i.HasValue ? i.Value.ToString() : null; }
                // AsValueString gives the unit-formatted text; if it is null, the raw internal
                // double is formatted with the current culture instead.
                case StorageType.Double:
                { string s = type.AsValueString(p); if (s == null) { double? d = type.AsDouble(p); if (d.HasValue) s = d.Value.ToString(); } return s; }
                case StorageType.ElementId:
                { var id = type.AsElementId(p); return id != null ? IdUtil.ToLong(id).ToString() : null; }
                default: return null;
            }
        }

        /// <summary>Map a friendly data-type token to a ForgeTypeId spec. null = unrecognised.</summary>
        private static ForgeTypeId ResolveSpecTypeId(string dataType)
        {
            // A null token becomes "text", but an empty string stays "" and is rejected; spaces
            // and slashes are removed, so "Yes/No" becomes "yesno" and "Multiline Text" becomes
            // "multilinetext".
            string t = (dataType ?? "text").Trim().ToLowerInvariant().Replace(" ", "").Replace("/", "");
            switch (t)
            {
                case "text": return SpecTypeId.String.Text;
                case "integer":
                case "int": return SpecTypeId.Int.Integer;
                case "real":
                case "number":
                case "double": return SpecTypeId.Number;        // dimensionless only; use 'length' for distances
                case "length": return SpecTypeId.Length;
                case "area": return SpecTypeId.Area;
                case "volume": return SpecTypeId.Volume;
                case "angle": return SpecTypeId.Angle;
                case "bool":
                case "boolean":
                case "yesno": return SpecTypeId.Boolean.YesNo;
                case "url": return SpecTypeId.String.Url;
                case "multilinetext":
                case "multiline": return SpecTypeId.String.MultilineText;
                case "material": return SpecTypeId.Reference.Material;
                case "currency": return SpecTypeId.Currency;
                default: return null;
            }
        }

        /// <summary>Friendly data-type name for a spec id, for read-back. "Text" if unrecognised (never null).</summary>
        private static string ResolveSpecName(ForgeTypeId s)
        {
            // Each check compares the spec by equality, and each name returned here maps back
            // through ResolveSpecTypeId after normalisation (e.g. "Yes/No" to "yesno").
            if (s == null) return "Text";
            try
            {
                if (s == SpecTypeId.String.Text) return "Text";
                if (s == SpecTypeId.Int.Integer) return "Integer";
                if (s == SpecTypeId.Number) return "Number";
                if (s == SpecTypeId.Length) return "Length";
                if (s == SpecTypeId.Area) return "Area";
                if (s == SpecTypeId.Volume) return "Volume";
                if (s == SpecTypeId.Angle) return "Angle";
                if (s == SpecTypeId.Boolean.YesNo) return "Yes/No";
                if (s == SpecTypeId.String.Url) return "URL";
                if (s == SpecTypeId.String.MultilineText) return "Multiline Text";
                if (s == SpecTypeId.Reference.Material) return "Material";
                if (s == SpecTypeId.Currency) return "Currency";
            }
            catch { }
            return "Text";
        }

        /// <summary>
        /// Map the friendly "group" token the LLM passed to a Forge <c>GroupTypeId</c>.
        /// Defaults to <c>GroupTypeId.General</c> ("Other"). Unknown groups fall
        /// back to General.
        /// </summary>
        private static ForgeTypeId ResolveGroupTypeId(string group)
        {
            // Unlike the data-type token, spaces are kept, so "IdentityData" without a space does
            // not match and falls back to General.
            string g = (group ?? "other").Trim().ToLowerInvariant();
            switch (g)
            {
                case "identity data":       return GroupTypeId.IdentityData;
                case "dimensions":          return GroupTypeId.Geometry;          // Revit 2022+ display label is "Dimensions"
                case "constraints":         return GroupTypeId.Constraints;
                case "text":                return GroupTypeId.Text;
                case "data":                return GroupTypeId.Data;
                case "graphics":            return GroupTypeId.Graphics;
                case "materials and finishes":
                case "materials":           return GroupTypeId.Materials;
                case "construction":        return GroupTypeId.Construction;
                case "general":
                case "other":               return GroupTypeId.General;
                default:                    return GroupTypeId.General;
            }
        }

        /// <summary>Friendly group label for the FamilyParameter's PropertiesGroup.</summary>
        private static string SafeGroupLabel(FamilyParameter p)
        {
            try
            {
                // The group comes from the definition's group id; Revit's display label for it is
                // returned, or null when there is no group or the lookup throws.
                ForgeTypeId gt = p.Definition?.GetGroupTypeId();
                if (gt != null)
                    return LabelUtils.GetLabelForGroup(gt);
            }
            catch { /* fall through */ }
            return null;
        }

        /// <summary>
        /// Returns null on any exception, so a failing name read in the lookups compares unequal to
        /// every requested name instead of aborting the search.
        /// </summary>
        private static string TrySafe(Func<string> f)
        {
            try { return f(); } catch { return null; }
        }
        /// <summary>Bool property read that swallows exceptions at their boundary.</summary>
        private static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }
        /// <summary>Int property read that swallows exceptions at their boundary.</summary>
        private static int SafeInt(Func<int> f) { try { return f(); } catch { return 0; } }
    }
}
