using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;
using PelveRio.ParaFlow.Core;

namespace PelveRio.ParaFlow.LiveEdit;

/// <summary>
/// Builds <see cref="LiveGridSheet"/> payloads from a category selection. Each
/// selected category becomes its own sheet. Each parameter becomes its own
/// column. Each element in the category becomes its own row.
///
/// Why per-category sheets:
///   A parameter of the same name means different things on different
///   categories (a Mark on a Wall isn't the same as a Mark on a Door).
///   Keeping them on separate sheets keeps the data honest.
///
/// Why not use the C# DataTable:
///   Column header names must be unique within a DataTable, but two selected
///   parameters can share a name (different binding families). We use a stable
///   per-column key instead and store the display name as metadata.
/// </summary>
public static class LiveGridLoader
{
    // Built-in parameter ids matched when resolving family/type names.
    private const long TypeNameParamValue = -1002050;
    /// <summary>
    /// The family-name id is checked in ReadValue; the type-name id only in FindTypeKeyColumnIndex.
    /// </summary>
    private const long FamilyNameParamValue = -1002051;
    private const long FamilyAndTypeNamesParamValue = -1002052;

    // Cell type of the body-section key cells that are cached.
    private const int KeyCellTypeValue = 2;

    /// <summary>
    /// Build one sheet per selected category. Element/parameter collection runs
    /// on the Revit API thread; the tab data is plain .NET objects by the time
    /// this returns, so it is safe to display on the UI thread.
    ///
    /// Categories without a CategoryId are skipped.
    /// </summary>
    public static List<LiveGridSheet> LoadFromCategoriesSelection(
        UIApplication uiapp,
        ScopeMode scope,
        IEnumerable<CategoryItem> selectedCategories,
        IEnumerable<ParamDescriptor> selectedParameters)
    {
        var result = new List<LiveGridSheet>();

        if (uiapp?.ActiveUIDocument?.Document is null) return result;
        if (selectedCategories is null || selectedParameters is null) return result;

        // Materialised once because the same list is walked again for every category.
        var selectedParams = selectedParameters.ToList();
        if (selectedParams.Count == 0) return result;

        var doc = uiapp.ActiveUIDocument.Document;

        // A null CategoryId would make the collector call and the category match below
        // meaningless, so those items are dropped.
        foreach (var cat in selectedCategories.Where(c => c is not null && c.CategoryId != null))
        {
            var sheet = new LiveGridSheet
            {
                Title = cat.Name,
            };

            // Columns first so we have stable keys to write into rows.
            int ci = 0;
            // Every category sheet gets the same column set, so key P0 names the same parameter on
            // every sheet.
            foreach (var pd in selectedParams)
            {
                sheet.Columns.Add(new LiveGridColumn
                {
                    ColumnKey  = $"P{ci++}",
                    Descriptor = pd,
                });
            }

            // Collect elements for this category, honoring Doc/View/Selection
            // scope so users who started in a scoped window don't see all
            // elements ignoring the scope they picked.
            var elements = ElementCollectorService
                .CollectElementsByCategoryIds(uiapp, scope, new List<ElementId> { cat.CategoryId })
                .Where(e => e?.Category is not null && e.Category.Id.ToLong() == cat.CategoryId.ToLong())
                .ToList();

            // Stamp each descriptor with the storage type found on the
            // elements before reading values, so the write path can route
            // text and double values by storage type.
            ResolveTextStorageFlags(elements, sheet.Columns);

            // Every row gets a value for every column key, so the grid never meets a missing key.
            foreach (var el in elements)
            {
                var row = new LiveGridRow
                {
                    UniqueId        = el.UniqueId,
                    ElementIdValue  = el.Id.ToLong(),
                    ElementName     = SafeName(el),
                    CategoryName    = cat.Name,
                };

                foreach (var col in sheet.Columns)
                {
                    var val = ReadValue(el, col.Descriptor);
                    row.InitialiseValue(col.ColumnKey, val);
                }

                sheet.Rows.Add(row);
            }

            result.Add(sheet);
        }

        return result;
    }

    /// <summary>
    /// Never throws: any failure reads as an empty string, which callers treat as a blank cell.
    /// </summary>
    internal static string ReadValue(Element el, ParamDescriptor pd)
    {
        try
        {
            var p = ParamAccess.FindParameter(el, pd);
            // A parameter without a value reads as "", not "0", so unset and zero stay distinct.
            if (p is null || !p.HasValue) return "";

            switch (p.StorageType)
            {
                case StorageType.Double:
                    return ParamValueUtil.GetValueAsString(el.Document, p);
                case StorageType.Integer:
                    // AsValueString may give a display form (such as yes/no) for an integer; the
                    // raw integer is the fallback when it is empty.
                    var s = p.AsValueString();
                    return string.IsNullOrEmpty(s) ? p.AsInteger().ToString() : s;
                case StorageType.String:
                    return p.AsString() ?? "";
                case StorageType.ElementId:
                {
                    // Family and type references resolve to readable names:
                    //
                    //   family-name parameter      → FamilyName alone.
                    //   family-and-type parameter  → "FamilyName: TypeName".
                    //   Anything else              → plain Name.
                    var refEl = el.Document?.GetElement(p.AsElementId());
                    if (refEl is null) return "";

                    // INVALID stays when the definition isn't internal, so only the plain-name
                    // branch below can run.
                    var biEp = BuiltInParameter.INVALID;
                    try
                    {
                        if (p.Definition is InternalDefinition id)
                            biEp = id.BuiltInParameter;
                    }
                    catch { /* some definitions don't expose an InternalDefinition */ }

                    // Only element types carry a family name; a family parameter that points at
                    // any other element falls through to its Name.
                    if (refEl is ElementType et &&
                        ((long)biEp == FamilyNameParamValue ||
                         (long)biEp == FamilyAndTypeNamesParamValue))
                    {
                        var famName = "";
                        try { famName = et.FamilyName ?? ""; } catch { }
                        // A blank family name falls back to the type name, so this never returns
                        // an empty label for a valid type.
                        if ((long)biEp == FamilyNameParamValue)
                            return string.IsNullOrWhiteSpace(famName) ? et.Name : famName;
                        // With no family name the result is the bare type name, e.g. "Type A"
                        // rather than ": Type A".
                        return (string.IsNullOrWhiteSpace(famName) ? "" : famName + ": ") + et.Name;
                    }

                    // ElementId parameters are shown as names, never as raw id numbers.
                    return refEl.Name ?? "";
                }
                default:
                    return p.AsValueString() ?? "";
            }
        }
        catch
        {
            return "";
        }
    }

    internal static string SafeName(Element el)
    {
        try { return el?.Name ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Read each column's parameter off the first element that has it and
    /// stamp its storage type (text or double) onto the descriptor.
    /// </summary>
    private static void ResolveTextStorageFlags(
        List<Element> elements,
        List<LiveGridColumn> columns)
    {
        // With no elements the descriptors keep whatever storage flags they already had.
        if (elements == null || columns == null || elements.Count == 0) return;

        foreach (var col in columns)
        {
            // Descriptors come from the caller's selection and are shared by every category sheet,
            // so each category's pass overwrites the flags left by the one before.
            var desc = col?.Descriptor;
            if (desc == null) continue;

            foreach (var el in elements)
            {
                try
                {
                    var p = ParamAccess.FindParameter(el, desc);
                    // Elements without the parameter are skipped, so the first element that has it
                    // decides the type.
                    if (p is null) continue;

                    desc.IsTextStorage   = p.StorageType == StorageType.String;
                    desc.IsNumericDouble = p.StorageType == StorageType.Double;
                    // One element is enough; storage type is taken to be the same for all elements
                    // of the category.
                    break;
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Build one LiveGridSheet per selected schedule. Each sheet's columns come
    /// from the schedule's visible field order (skipping hidden fields), and
    /// rows come from the elements shown in the schedule.
    ///
    /// Why this isn't category-equivalent:
    ///   Schedules ARE the source of truth for what fields the user cares about,
    ///   so the Live Edit grid mirrors the schedule's field set rather than
    ///   substituting its own.
    ///
    /// Round-trip semantics:
    ///   Each schedule field that corresponds to a writable Element parameter
    ///   becomes an editable column. Calculated fields and fields that don't
    ///   map to writable params are still shown for context and are flagged
    ///   read-only on their descriptor.
    /// </summary>
    public static List<LiveGridSheet> LoadFromSchedulesSelection(
        UIApplication uiapp,
        IEnumerable<ViewSchedule> selectedSchedules)
    {
        var result = new List<LiveGridSheet>();

        if (uiapp?.ActiveUIDocument?.Document is null) return result;
        if (selectedSchedules is null) return result;

        var doc = uiapp.ActiveUIDocument.Document;

        foreach (var schedule in selectedSchedules.Where(s => s is not null))
        {
            LiveGridSheet sheet;
            // A schedule that throws while being built is dropped rather than failing the whole
            // load.
            try   { sheet = BuildScheduleSheet(doc, schedule); }
            catch { continue; }
            if (sheet is not null) result.Add(sheet);
        }

        return result;
    }

    private static LiveGridSheet BuildScheduleSheet(Document doc, ViewSchedule schedule)
    {
        // Key schedules, material takeoffs, titleblock revision schedules and
        // schedules without instance/type fields are shown as a read-only
        // GetCellText grid instead of a per-element one.
        if (NeedsRenderedMode(schedule))
            return BuildRenderedScheduleSheet(schedule);

        var sheet = new LiveGridSheet { Title = schedule.Name };

        var def = schedule.Definition;
        // Field order includes hidden fields; the column loop below skips them, so column index i
        // matches the i-th visible schedule column.
        var fieldOrder = def.GetFieldOrder();
        var isMaterialTakeoff = def.IsMaterialTakeoff;

        // Elements shown in the schedule view; the first one serves as a
        // probe for parameter storage types.
        List<Element> collectedForSchedule = new FilteredElementCollector(doc, schedule.Id)
            .WhereElementIsNotElementType()
            .ToElements()
            .ToList();

        // Filter to the schedule's category — FilteredElementCollector(doc, view.Id)
        // can include elements from other categories too. When the schedule's
        // definition has no specific category, leave the list untouched.
        var schedulePrimaryCatId = def.CategoryId;
        // Multi-category schedules report an invalid CategoryId, and filtering would then drop
        // everything.
        if (schedulePrimaryCatId != ElementId.InvalidElementId)
        {
            collectedForSchedule = collectedForSchedule
                .Where(e => e?.Category is not null && e.Category.Id.ToLong() == schedulePrimaryCatId.ToLong())
                .ToList();
        }

        // Null when the schedule shows no elements; columns are still built, just without storage
        // flags.
        Element sampleElement = collectedForSchedule.FirstOrDefault();

        int idx = 0;
        foreach (var fid in fieldOrder)
        {
            var f = def.GetField(fid);
            // Hidden fields are skipped here and in FindTypeKeyColumnIndex alike, so column
            // indices line up with the body cache's column indices.
            if (f is null || f.IsHidden) continue;

            var fieldName = f.GetName();

            // Negative parameter ids are built-in parameters; positive ids are
            // parameter elements whose name and shared GUID we capture.
            Guid? sharedGuid = null;
            BuiltInParameter? biMaybe = null;
            var fidLong = f.ParameterId.ToLong();
            if (fidLong < 0)
            {
                // Built-in parameter ids fit in an int, so the narrowing cast keeps the value.
                try { biMaybe = (BuiltInParameter)(int)fidLong; }
                catch { biMaybe = null; }
            }
            else if (f.ParameterId != ElementId.InvalidElementId)
            {
                try
                {
                    var fieldParam = doc.GetElement(f.ParameterId);
                    // A parameter element's name takes over from the field's display name so the
                    // lookup below matches the element's parameter.
                    if (fieldParam is ParameterElement pe)
                        fieldName = pe.Name;
                    if (fieldParam is SharedParameterElement spe)
                        sharedGuid = spe.GuidValue;
                }
                catch { /* some params (virtual) aren't real elements */ }
            }

            // Calculated and read-only fields are still surfaced as columns so
            // the grid shows every schedule field.
            bool isReadOnly = IsFieldReadOnly(f);

            // Determine whether the underlying param is text- or double-storage
            // from the actual Element parameter (if reachable).
            bool isText = false;
            bool isDouble = false;
            var isInstance = f.FieldType == ScheduleFieldType.Instance;
            // Material takeoff never reaches this point (it is rendered mode); the check guards
            // the probe all the same.
            if (sampleElement is not null && !isMaterialTakeoff)
            {
                try
                {
                    var probeDesc = new ParamDescriptor
                    {
                        Name      = fieldName,
                        IsInstance = isInstance,
                        IsShared   = sharedGuid.HasValue,
                        SharedGuid = sharedGuid,
                        BuiltIn    = biMaybe,
                    };
                    var probeParam = ParamAccess.FindParameter(sampleElement, probeDesc);
                    if (probeParam is not null)
                    {
                        isText = probeParam.StorageType == StorageType.String;
                        isDouble = probeParam.StorageType == StorageType.Double;
                        // Refine the read-only hint with the actual param state.
                        if (!isReadOnly && probeParam.IsReadOnly)
                            isReadOnly = true;
                    }
                }
                catch { /* keep text=false; fall through */ }
            }

            var descriptor = new ParamDescriptor
            {
                Name         = fieldName,
                IsInstance   = isInstance,
                IsReadOnly   = isReadOnly,
                IsShared     = sharedGuid.HasValue,
                SharedGuid   = sharedGuid,
                BuiltIn      = biMaybe,
                IsTextStorage = isText,
                IsNumericDouble = isDouble,
            };

            sheet.Columns.Add(new LiveGridColumn
            {
                ColumnKey  = $"P{idx++}",
                Descriptor = descriptor,
            });
        }

        // Cache the schedule's body rows keyed by the type/key column text, so
        // blank cells can be filled from what the schedule itself displays.
        var typeNameResolved = FindTypeKeyColumnIndex(def, out bool isTypeNameKey, out bool keyIsFamilyAndType);
        Dictionary<string, Dictionary<int, string>> bodyCacheKeyed = null;
        // -1 means no instance or type field is visible, leaving the cache null and no blank-cell
        // fallback.
        if (typeNameResolved >= 0)
        {
            bodyCacheKeyed = BuildBodyCache(schedule, typeNameResolved);
        }

        // For type-keyed schedules, keep only the elements whose type key
        // appears among the schedule's body rows — unless none match, in which
        // case the full element list stays.
        if (isTypeNameKey && bodyCacheKeyed is not null && bodyCacheKeyed.Count > 0)
        {
            var validKeys = new HashSet<string>(bodyCacheKeyed.Keys, StringComparer.Ordinal);
            var filtered = collectedForSchedule
                .Where(el =>
                {
                    var k = BuildTypeCacheKey(doc, el, keyIsFamilyAndType);
                    return k is not null && validKeys.Contains(k);
                })
                .ToList();
            // An empty match falls back to all elements, so a key composition mismatch can't empty
            // the sheet.
            if (filtered.Count > 0)
                collectedForSchedule = filtered;
        }

        foreach (var el in collectedForSchedule)
        {
            var row = new LiveGridRow
            {
                UniqueId       = el.UniqueId,
                ElementIdValue = el.Id.ToLong(),
                ElementName    = SafeName(el),
                CategoryName   = el.Category?.Name ?? schedule.Name,
            };

            // An empty key never matches, since BuildBodyCache skips empty keys.
            var elTypeKey = BuildTypeCacheKey(doc, el, keyIsFamilyAndType) ?? "";
            for (int i = 0; i < sheet.Columns.Count; i++)
            {
                var col = sheet.Columns[i];
                var val = ReadValue(el, col.Descriptor);

                // Blank cell: fall back to the text the schedule's own body
                // row shows for this element's type.
                if (string.IsNullOrEmpty(val)
                    && !col.Descriptor.IsInstance
                    && bodyCacheKeyed is not null
                    && !string.IsNullOrEmpty(elTypeKey)
                    && bodyCacheKeyed.TryGetValue(elTypeKey, out var bodyRow)
                    && bodyRow.TryGetValue(i, out var resolved))
                {
                    val = resolved ?? "";
                }

                row.InitialiseValue(col.ColumnKey, val);
            }

            sheet.Rows.Add(row);
        }

        return sheet;
    }

    /// <summary>
    /// Build the type key string for an element from its resolved type
    /// (<c>el.GetTypeId()</c>). It is matched against the keys produced by
    /// <see cref="BuildBodyCache"/>, so both must use the same composition rule.
    ///
    /// When <paramref name="familyAndType"/> is true this produces
    /// "&lt;FamilyName&gt;: &lt;TypeName&gt;"; when false it produces the bare
    /// type name.
    /// </summary>
    private static string BuildTypeCacheKey(Document doc, Element el, bool familyAndType)
    {
        try
        {
            var typeId = el.GetTypeId();
            // Elements without a type return null and so never match a cached key.
            if (typeId is null || typeId == ElementId.InvalidElementId) return null;
            var et = doc.GetElement(typeId);
            if (et is null) return null;

            var typeName = et.Name ?? "";
            if (!familyAndType) return typeName;

            var fam = (et as ElementType)?.FamilyName;
            // Must produce the same "Family: Type" text the schedule shows in its family-and-type
            // column, or no key will match.
            return string.IsNullOrEmpty(fam) ? typeName : fam + ": " + typeName;
        }
        catch { return null; }
    }

    /// <summary>
    /// Find the visible column index of the schedule's type/key column, used
    /// as the body cache's key column.
    ///
    /// Detection logic, in priority order:
    ///   1. The first visible instance or type field whose parameter is the
    ///      family-and-type-names or the type-name built-in parameter.
    ///   2. Otherwise the first visible instance or type field.
    ///
    /// <paramref name="isTypeNameKey"/> is set only by (1); the
    /// family-and-type-names match additionally sets
    /// <paramref name="keyIsFamilyAndType"/>, so the caller can tell
    /// "FamilyName: TypeName" keying apart from bare type-name keying.
    /// Returns -1 when no instance or type field is visible.
    /// </summary>
    private static int FindTypeKeyColumnIndex(ScheduleDefinition def, out bool isTypeNameKey, out bool keyIsFamilyAndType)
    {
        isTypeNameKey = false;
        keyIsFamilyAndType = false;
        // Counts visible fields only, giving the schedule's on-screen column index.
        int visible = 0;
        foreach (var fid in def.GetFieldOrder())
        {
            var f = def.GetField(fid);
            if (f is null || f.IsHidden) continue;

            if (f.FieldType == ScheduleFieldType.Instance ||
                f.FieldType == ScheduleFieldType.ElementType)
            {
                var paramIdLong = f.ParameterId.ToLong();
                // Only instance or type fields are tested for the built-in ids; other visible
                // fields still advance the index.
                if (paramIdLong == FamilyAndTypeNamesParamValue ||
                    paramIdLong == TypeNameParamValue)
                {
                    isTypeNameKey = true;
                    keyIsFamilyAndType =
                        paramIdLong == FamilyAndTypeNamesParamValue;
                    // Stops at the first match in field order, so an earlier type-name field wins
                    // over a later family-and-type field.
                    return visible;
                }
            }
            visible++;
        }

        // Fallback: first visible instance or type field.
        visible = 0;
        foreach (var fid in def.GetFieldOrder())
        {
            var f = def.GetField(fid);
            if (f is null || f.IsHidden) continue;
            if (f.FieldType == ScheduleFieldType.Instance ||
                f.FieldType == ScheduleFieldType.ElementType)
                return visible;
            visible++;
        }

        return -1;
    }

    /// <summary>
    /// Build a cache of body rows keyed by the text in column <paramref name="keyColIdx"/>.
    /// Each entry maps column index to the cell text the schedule displays.
    /// The first row seen for a key wins.
    /// </summary>
    private static Dictionary<string, Dictionary<int, string>> BuildBodyCache(
        ViewSchedule schedule, int keyColIdx)
    {
        var cache = new Dictionary<string, Dictionary<int, string>>(StringComparer.Ordinal);
        try
        {
            var body = schedule.GetTableData()?.GetSectionData(SectionType.Body);
            if (body is null) return cache;

            int rowCount = body.NumberOfRows;
            int colCount = body.NumberOfColumns;
            // A key index beyond the body's width, e.g. 5 of 4 columns, yields an empty cache
            // instead of throwing.
            if (keyColIdx < 0 || keyColIdx >= colCount) return cache;

            // Only rows whose key cell has the expected cell type are cached.
            for (int r = 0; r < rowCount; r++)
            {
                CellType ct;
                try { ct = body.GetCellType(r, keyColIdx); }
                catch { continue; }
                // Cells of any other type in the key column, such as header rows, are left out of
                // the cache.
                if ((int)ct != KeyCellTypeValue) continue;

                string key = SafeGetCellText(schedule, SectionType.Body, r, keyColIdx);
                if (string.IsNullOrEmpty(key)) continue;
                // With several body rows for one key, e.g. itemised rows of the same type, only
                // the first is kept.
                if (cache.ContainsKey(key)) continue;

                var rowDict = new Dictionary<int, string>();
                for (int c = 0; c < colCount; c++)
                    rowDict[c] = SafeGetCellText(schedule, SectionType.Body, r, c);
                cache[key] = rowDict;
            }
        }
        catch { /* swallow — cache is a best-effort enhancement */ }
        return cache;
    }

    /// <summary>
    /// Schedule shapes where the per-element data model doesn't apply and we
    /// need to fall back to GetCellText for display:
    /// <list type="bullet">
    /// <item>Key Schedule — values are key-driven and shared, fundamentally
    /// different from per-element field reads.</item>
    /// <item>Material Takeoff — rows are dynamic per-material breakdowns of
    /// aggregated quantities; per-element read/write doesn't carry meaning.</item>
    /// <item>Titleblock Revision — virtual rendering of revision records, not
    /// real element parameters.</item>
    /// <item>Any schedule with no visible, non-calculated instance or type
    /// field.</item>
    /// </list>
    /// </summary>
    private static bool NeedsRenderedMode(ViewSchedule schedule)
    {
        try
        {
            if (schedule.Definition.IsKeySchedule) return true;
            if (schedule.IsTitleblockRevisionSchedule) return true;
            if (schedule.Definition.IsMaterialTakeoff) return true;

            var def = schedule.Definition;
            bool hasInstanceOrType = false;
            foreach (var fid in def.GetFieldOrder())
            {
                var f = def.GetField(fid);
                // Calculated fields don't count: a schedule of only calculated fields has nothing
                // to edit element by element.
                if (f is null || f.IsHidden || f.IsCalculatedField) continue;
                var ft = f.FieldType;
                if (ft == ScheduleFieldType.Instance || ft == ScheduleFieldType.ElementType)
                { hasInstanceOrType = true; break; }
            }
            if (!hasInstanceOrType) return true;
        }
        catch { /* ignore — fall back to struct mode */ }
        return false;
    }

    /// <summary>
    /// A schedule field is read-only when it is calculated, has no parameter,
    /// is neither an instance nor a type field, or is flagged by
    /// <see cref="ParamReadOnlyHints"/>.
    /// </summary>
    private static bool IsFieldReadOnly(ScheduleField f)
    {
        if (f is null) return true;
        if (f.IsCalculatedField) return true;
        // A field with no parameter has nothing to write back to.
        if (f.ParameterId == ElementId.InvalidElementId) return true;
        var ft = f.FieldType;
        if (ft != ScheduleFieldType.Instance && ft != ScheduleFieldType.ElementType)
            return true;

        // ParameterId of a BuiltInParameter (negative value).
        var fidLong = f.ParameterId.ToLong();
        if (fidLong < 0)
        {
            try
            {
                var bi = (BuiltInParameter)(int)fidLong;
                if (ParamReadOnlyHints.IsAlwaysReadOnly(bi, f.GetName()))
                    return true;
            }
            catch { /* unknown bi — keep going */ }
        }
        else
        {
            // Non-built-in parameters are checked by name alone.
            if (ParamReadOnlyHints.IsAlwaysReadOnly(null, f.GetName()))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Read every row of the body section as text and shape it into a read-only
    /// LiveGridSheet. Column count comes from the body; headers from the body's
    /// first row, else positional placeholders.
    /// </summary>
    private static LiveGridSheet BuildRenderedScheduleSheet(ViewSchedule schedule)
    {
        // Pick the most specific reason. Revit's ReadOnly contract differs by
        // shape and the user deserves to know WHY they can't type into cells.
        string reason;
        if (schedule.Definition.IsMaterialTakeoff)
            reason = "Material Takeoff — rows are per-material breakdowns, group headers, and subtotals, not individual elements. Revit's API forbids writing to these cells. To edit element parameters, open a normal schedule of the same category instead.";
        else if (schedule.Definition.IsKeySchedule)
            reason = "Key Schedule — values are key-driven and shared across elements. Edit the key entries in Revit's schedule view; this Live Edit grid is view-only.";
        else if (schedule.IsTitleblockRevisionSchedule)
            reason = "Titleblock Revision Schedule — managed by Revit's Revisions / Sheet Issues dialog, not by per-cell editing.";
        else
            reason = "This schedule has calculated, count, or material-quantity fields that aren't element parameters. Use a plain instance/type schedule to edit element data.";

        var sheet = new LiveGridSheet
        {
            Title          = schedule.Name,
            IsReadOnlyView = true,
            ReadOnlyReason = reason,
        };

        TableData td;
        try
        {
            td = schedule.GetTableData();
        }
        catch
        {
            // The sheet still carries its title and read-only reason even with no table data.
            return sheet;
        }

        var body = td?.GetSectionData(SectionType.Body);
        // An empty body yields a sheet with no columns and no rows.
        if (body is null || body.NumberOfRows <= 0 || body.NumberOfColumns <= 0)
            return sheet;

        int cols = body.NumberOfColumns;

        // Headers — body row 0; otherwise fall back to "Col N".
        for (int c = 0; c < cols; c++)
        {
            // Body row 0 is taken as the header row; it is not repeated among the data rows.
            string header = SafeGetCellText(schedule, SectionType.Body, 0, c);
            sheet.Columns.Add(new LiveGridColumn
            {
                ColumnKey  = $"C{c}",
                Descriptor = new ParamDescriptor
                {
                    Name       = string.IsNullOrWhiteSpace(header) ? $"Col {c + 1}" : header,
                    IsInstance = true,
                    IsReadOnly = true,
                },
            });
        }

        // Body rows after the header row.
        for (int r = 1; r < body.NumberOfRows; r++)
        {
            // Rendered rows map to no element: empty UniqueId and id 0.
            var row = new LiveGridRow
            {
                UniqueId       = "",
                ElementIdValue = 0,
                ElementName    = "",
                CategoryName   = schedule.Name,
            };
            for (int c = 0; c < cols; c++)
            {
                string cellText = SafeGetCellText(schedule, SectionType.Body, r, c);
                row.InitialiseValue($"C{c}", cellText ?? "");
            }
            sheet.Rows.Add(row);
        }

        return sheet;
    }

    /// <summary>
    /// Defensive wrapper — Revit raises when a schedule has fewer columns than
    /// requested, or a header/footer section is missing. We treat any failure
    /// as an empty cell so a partial schedule still renders.
    /// </summary>
    private static string SafeGetCellText(ViewSchedule schedule, SectionType section, int row, int col)
    {
        try { return schedule.GetCellText(section, row, col) ?? ""; }
        catch { return ""; }
    }
}
