using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using PelveRio.DataBuild.Models;

namespace PelveRio.DataBuild.Core
{
    public static class ProjectParamService
    {
        private static readonly string[] StandardGroupLabels = new[]
        {
            "Analysis Results", "Analytical Alignment", "Analytical Model", "Constraints",
            "Construction", "Data", "Dimensions", "Division Geometry", "Electrical",
            "Electrical - Circuiting", "Electrical - Lighting", "Electrical - Loads",
            "Electrical Analysis", "Electrical Engineering", "Energy Analysis",
            "Fire Protection", "Forces", "General", "Graphics", "Green Building Properties",
            "IFC Parameters", "Identity Data", "Layers", "Life Safety", "Materials and Finishes",
            "Mechanical", "Mechanical - Flow", "Mechanical - Loads", "Model Properties",
            "Moments", "Other", "Overall Legend", "Phasing", "Photometrics", "Plumbing",
            "Primary End", "Rebar Set", "Releases / Member Forces", "Secondary End",
            "Segments and Fittings", "Set", "Slab Shape Edit", "Structural",
            "Structural Analysis", "Structural Section Dimensions", "Sub-Division",
            "Text", "Title Text", "Visibility", "Visualization"
        };

        public static List<ParameterEntry> GetAllProjectParameters(Document doc)
        {
            var result = new List<ParameterEntry>();
            if (doc == null) return result;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                try
                {
                    Definition def = it.Key;
                    if (def == null) continue;
                    var binding = it.Current as ElementBinding;
                    if (binding == null) continue;
                    if (!seen.Add(def.Name)) continue;

                    bool isInstance = binding is InstanceBinding;

                    var cats = new List<string>();
                    if (binding.Categories != null)
                        foreach (Category c in binding.Categories)
                            cats.Add(c.Name);
                    cats.Sort();

                    Guid? guid = null;
                    bool isShared = false;

                    if (def is ExternalDefinition extDef)
                    {
                        guid = extDef.GUID;
                        isShared = true;
                    }

                    if (!isShared)
                    {
                        try
                        {
                            var collector = new FilteredElementCollector(doc)
                                .OfClass(typeof(ParameterElement));
                            foreach (ParameterElement pe in collector)
                            {
                                Definition def2 = pe.GetDefinition();
                                if (string.Equals(def2?.Name, def.Name, StringComparison.OrdinalIgnoreCase))
                                {
                                    var spe = pe as SharedParameterElement;
                                    if (spe != null)
                                    {
                                        isShared = true;
                                        guid = spe.GuidValue;
                                    }
                                    break;
                                }
                            }
                        }
                        catch { }
                    }

                    string discipline = "Common";
                    string paramType = "Text";
                    try
                    {
                        var spec = def.GetDataType();
                        if (spec != null)
                        {
                            paramType = ResolveParamTypeName(spec);
                            discipline = ResolveDiscipline(spec);
                        }
                    }
                    catch { }

                    string groupLabel = SafeGetGroupLabel(def);

                    result.Add(new ParameterEntry
                    {
                        Guid = guid,
                        Name = def.Name,
                        Discipline = discipline,
                        ParameterType = paramType,
                        GroupUnder = groupLabel,
                        IsInstance = isInstance,
                        IsShared = isShared,
                        IsExisting = true,
                        CategoriesDisplay = string.Join(" | ", cats),
                        Visible = true,
                        UserModifiable = true
                    });
                }
                catch { }
            }

            return result.OrderBy(p => p.Name).ToList();
        }

        public static List<string> GetAllGroupLabels()
        {
            var allowed = new HashSet<string>(StandardGroupLabels, StringComparer.OrdinalIgnoreCase);
            var labels = new List<string>();

            try
            {
                var groupProps = typeof(GroupTypeId).GetProperties(
                    BindingFlags.Static | BindingFlags.Public);
                foreach (var prop in groupProps)
                {
                    try
                    {
                        var val = prop.GetValue(null) as ForgeTypeId;
                        if (val == null) continue;
                        if (!string.IsNullOrEmpty(val.TypeId) &&
                            !val.TypeId.StartsWith("autodesk.parameter.group:",
                                StringComparison.OrdinalIgnoreCase))
                            continue;

                        string label = null;
                        try { label = LabelUtils.GetLabelForGroup(val); } catch { }

                        if (string.IsNullOrWhiteSpace(label))
                            label = TypeIdToGroupLabel(val.TypeId);

                        if (!string.IsNullOrWhiteSpace(label) &&
                            allowed.Contains(label) &&
                            !labels.Contains(label))
                            labels.Add(label);
                    }
                    catch { }
                }
            }
            catch { }

            // Ensure all standard labels are present
            foreach (var label in StandardGroupLabels)
            {
                if (!labels.Contains(label)) labels.Add(label);
            }

            labels.Sort();
            return labels;
        }

        public static int DeleteProjectParameters(
            Document doc,
            IList<ParameterEntry> entries,
            out List<string> errors,
            out List<ParameterEntry> succeeded,
            out List<ParameterEntry> stillPending)
        {
            errors = new List<string>();
            succeeded = new List<ParameterEntry>();
            stillPending = new List<ParameterEntry>();
            int deletedCount = 0;

            foreach (var entry in entries)
            {
                if (TryDeleteOne(doc, entry, errors))
                {
                    deletedCount++;
                    succeeded.Add(entry);
                }
                else
                {
                    stillPending.Add(entry);
                }
            }

            return deletedCount;
        }

        private static bool TryDeleteOne(Document doc, ParameterEntry entry, List<string> errors)
        {
            bool bindingRemovedOk = false;
            try
            {
                var toRemove = new List<Definition>();
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();

                while (it.MoveNext())
                {
                    Definition def = it.Key;
                    if (def == null) continue;
                    if (!string.Equals(def.Name, entry.Name, StringComparison.OrdinalIgnoreCase)) continue;

                    if (def is ExternalDefinition ext)
                    {
                        if (entry.Guid.HasValue && ext.GUID != entry.Guid.Value) continue;
                    }

                    toRemove.Add(def);
                }

                foreach (var def in toRemove)
                {
                    try
                    {
                        if (doc.ParameterBindings.Remove(def))
                            bindingRemovedOk = true;
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"{entry.Name}: binding remove threw — {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add($"{entry.Name}: binding remove threw — {ex.Message}");
            }

            try
            {
                var collector = new FilteredElementCollector(doc)
                    .OfClass(typeof(ParameterElement));
                var deleteIds = new List<ElementId>();

                foreach (ParameterElement pe in collector)
                {
                    if (pe is GlobalParameter) continue;
                    if (entry.Guid.HasValue && pe is SharedParameterElement spe && spe.GuidValue != entry.Guid.Value) continue;
                    string defName = null;
                    try { defName = pe.GetDefinition()?.Name; } catch { }
                    if (string.Equals(defName, entry.Name, StringComparison.OrdinalIgnoreCase))
                        deleteIds.Add(pe.Id);
                }

                if (deleteIds.Count > 0)
                {
                    var deleted = doc.Delete(deleteIds);
                    if (deleted != null && deleted.Count > 0)
                        bindingRemovedOk = true;
                }
            }
            catch (Exception ex)
            {
                errors.Add($"{entry.Name}: element delete failed — {ex.Message}");
            }

            if (bindingRemovedOk)
                return true;

            return false;
        }

        public static bool SafeReInsertBinding(Document doc, Definition def, ElementBinding newBinding, string groupName)
        {
            if (TryReInsertNative(doc, def, newBinding, groupName))
                return true;

            // A failed insert rolls the removal back, so the parameter keeps its binding and values.
            using (var st = new SubTransaction(doc))
            {
                st.Start();
                try { doc.ParameterBindings.Remove(def); } catch { }
                if (SafeInsertBinding(doc, def, newBinding, groupName)) { st.Commit(); return true; }
                st.RollBack();
                return false;
            }
        }

        private static string DisciplineLabel(CategoryType t)
        {
            switch (t)
            {
                case CategoryType.Model:           return "Model";
                case CategoryType.Annotation:      return "Annotation";
                case CategoryType.AnalyticalModel: return "Analytical";
                default:                            return null;
            }
        }

        private static bool TryReInsertNative(Document doc, Definition def, ElementBinding newBinding, string groupName)
        {
            if (!string.Equals(groupName, "Other", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    ForgeTypeId groupTypeId = ResolveGroupTypeId(groupName);
                    var methods = doc.ParameterBindings.GetType().GetMethod("ReInsert",
                        new[] { typeof(Definition), typeof(Binding), typeof(ForgeTypeId) });
                    if (methods != null)
                    {
                        object result = methods.Invoke(doc.ParameterBindings, new object[] { def, newBinding, groupTypeId });
                        if (!(result is bool b) || b) return true;
                    }
                }
                catch { }
            }

            try
            {
                Type bpgType = Type.GetType("Autodesk.Revit.DB.BuiltInParameterGroup, RevitAPI");
                if (bpgType != null)
                {
                    object bpg = ResolveBuiltInParamGroup(groupName, bpgType);
                    var methods = doc.ParameterBindings.GetType().GetMethod("ReInsert",
                        new[] { typeof(Definition), typeof(Binding), bpgType });
                    if (methods != null && bpg != null)
                    {
                        object result = methods.Invoke(doc.ParameterBindings, new object[] { def, newBinding, bpg });
                        if (!(result is bool b) || b) return true;
                    }
                }
            }
            catch { }

            try
            {
                var methods = doc.ParameterBindings.GetType().GetMethod("ReInsert",
                    new[] { typeof(Definition), typeof(Binding) });
                if (methods != null)
                {
                    object result = methods.Invoke(doc.ParameterBindings, new object[] { def, newBinding });
                    if (!(result is bool b) || b) return true;
                }
            }
            catch { }

            return false;
        }

        public static int AssignCategories(
            Document doc,
            IList<ParameterEntry> parameters,
            IList<ElementId> categoryIds,
            out List<string> errors)
        {
            errors = new List<string>();
            int assignedCount = 0;

            foreach (var entry in parameters)
            {
                if (!entry.IsExisting) continue;
                try
                {
                    DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                    it.Reset();
                    while (it.MoveNext())
                    {
                        Definition def = it.Key;
                        if (def == null) continue;
                        if (!string.Equals(def.Name, entry.Name, StringComparison.OrdinalIgnoreCase)) continue;

                        if (entry.Guid.HasValue)
                        {
                            if (def is ExternalDefinition ext && ext.GUID != entry.Guid.Value) continue;
                        }

                        var existingBinding = it.Current as ElementBinding;
                        if (existingBinding == null) continue;

                        var currentCatIds = new HashSet<ElementId>();
                        foreach (Category cat in existingBinding.Categories)
                        {
                            if (cat != null && cat.Id != null)
                                currentCatIds.Add(cat.Id);
                        }

                        var targetCatIds = new HashSet<ElementId>();
                        foreach (var id in categoryIds)
                        {
                            Category cat = Category.GetCategory(doc, id);
                            if (cat != null && cat.AllowsBoundParameters)
                                targetCatIds.Add(id);
                        }

                        if (targetCatIds.Count == 0)
                        {
                            errors.Add($"{entry.Name}: refusing to unbind all categories (at least one binding required — delete the parameter to fully unbind).");
                            break;
                        }

                        var disciplineSet = new HashSet<CategoryType>();
                        foreach (var id in targetCatIds)
                        {
                            var cat = Category.GetCategory(doc, id);
                            if (cat != null) disciplineSet.Add(cat.CategoryType);
                        }
                        foreach (Category cat in existingBinding.Categories)
                        {
                            if (cat != null) disciplineSet.Add(cat.CategoryType);
                        }
                        if (disciplineSet.Count > 1)
                        {
                            var labels = new List<string>();
                            foreach (var t in disciplineSet)
                            {
                                var label = DisciplineLabel(t);
                                if (label != null) labels.Add(label);
                            }
                            errors.Add($"{entry.Name}: Revit can't bind one parameter to categories from different discipline groups ({string.Join(" + ", labels)}). Pick categories from a single group (Model, Annotation, or Analytical) — or create a separate parameter for the other group.");
                            break;
                        }

                        var wantedToAdd = new List<ElementId>();
                        foreach (var id in targetCatIds)
                        {
                            if (!currentCatIds.Contains(id))
                                wantedToAdd.Add(id);
                        }

                        var wantedToRemove = new List<ElementId>();
                        foreach (var id in currentCatIds)
                        {
                            if (!targetCatIds.Contains(id))
                                wantedToRemove.Add(id);
                        }

                        if (wantedToAdd.Count == 0 && wantedToRemove.Count == 0)
                            break;

                        var catSet = doc.Application.Create.NewCategorySet();
                        foreach (var id in targetCatIds)
                        {
                            Category cat = Category.GetCategory(doc, id);
                            if (cat != null) catSet.Insert(cat);
                        }

                        ElementBinding newBinding;
                        if (existingBinding is InstanceBinding)
                            newBinding = doc.Application.Create.NewInstanceBinding(catSet);
                        else
                            newBinding = doc.Application.Create.NewTypeBinding(catSet);

                        SafeReInsertBinding(doc, def, newBinding, entry.GroupUnder ?? "General");

                        bool verified = false;
                        var missingFromReInsert = new List<string>();
                        try
                        {
                            var postMap = doc.ParameterBindings[def] as ElementBinding;
                            var postIds = new HashSet<ElementId>();
                            if (postMap != null)
                            {
                                foreach (Category cat in postMap.Categories)
                                {
                                    if (cat != null && cat.Id != null) postIds.Add(cat.Id);
                                }
                            }
                            verified = targetCatIds.SetEquals(postIds);
                            if (!verified)
                            {
                                foreach (var id in targetCatIds)
                                {
                                    if (!postIds.Contains(id))
                                    {
                                        var cat = Category.GetCategory(doc, id);
                                        missingFromReInsert.Add(cat != null ? cat.Name : id.ToString());
                                    }
                                }
                            }
                        }
                        catch { verified = false; }

                        if (verified)
                            assignedCount++;
                        else
                        {
                            string tail = missingFromReInsert.Count > 0
                                ? $" Revit rejected these categories: {string.Join(", ", missingFromReInsert)} — they're likely incompatible with this parameter's type or binding mode (e.g. a Type parameter on an instance-only annotation category)."
                                : " Try unbinding and re-binding it, or recreate the parameter if it persists.";
                            errors.Add($"{entry.Name}: Revit could not update the category binding for this parameter.{tail}");
                        }
                        break;
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"{entry.Name}: {ex.Message}");
                }
            }

            return assignedCount;
        }

        public static int CreateProjectParametersBatch(
            Document doc,
            IList<ParameterEntry> entries,
            IList<ElementId> categoryIds,
            out List<string> errors,
            out List<ParameterEntry> succeeded)
        {
            errors = new List<string>();
            succeeded = new List<ParameterEntry>();
            if (entries == null || entries.Count == 0) return 0;

            string originalSpFilename = null;
            string tempFile = null;
            var app = doc.Application;

            try
            {
                CategorySet categorySet = BuildCategorySet(doc, categoryIds);
                if (categorySet.IsEmpty)
                {
                    errors.Add("No valid categories selected for batch create.");
                    return 0;
                }

                var sb = new StringBuilder();
                sb.Append("# This is a Revit shared parameter file.\r\n");
                sb.Append("# Do not edit manually.\r\n");
                sb.Append("*META\tVERSION\tMINVERSION\r\n");
                sb.Append("META\t2\t1\r\n");
                sb.Append("*GROUP\tID\tNAME\r\n");
                sb.Append("GROUP\t1\tDataBuild\r\n");
                sb.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");

                var guidByEntry = new Dictionary<ParameterEntry, Guid>();
                var nameByEntry = new Dictionary<ParameterEntry, string>();
                foreach (var e in entries)
                {
                    if (string.IsNullOrWhiteSpace(e.Name))
                    {
                        errors.Add("(blank): parameter name is empty — skipped.");
                        continue;
                    }
                    string safeName = Sanitize(e.Name);
                    string safeDesc = Sanitize(e.Description);
                    Guid g = e.Guid ?? Guid.NewGuid();
                    guidByEntry[e] = g;
                    nameByEntry[e] = safeName;

                    sb.AppendFormat(
                        "PARAM\t{0}\t{1}\t{2}\t\t1\t{3}\t{4}\t{5}\t{6}\r\n",
                        g.ToString().ToLowerInvariant(),
                        safeName,
                        MapParamTypeToSPDataType(e.ParameterType),
                        e.Visible != false ? 1 : 0,
                        safeDesc,
                        e.UserModifiable != false ? 1 : 0,
                        e.HideWhenNoValue != false ? 1 : 0);
                }

                if (guidByEntry.Count == 0)
                {
                    errors.Add("No valid entries to create.");
                    return 0;
                }

                tempFile = Path.Combine(Path.GetTempPath(),
                    "DataBuild_BatchSP_" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(tempFile, sb.ToString(), Encoding.Unicode);

                originalSpFilename = app.SharedParametersFilename;
                app.SharedParametersFilename = tempFile;
                var spFile = app.OpenSharedParameterFile();
                if (spFile == null)
                {
                    errors.Add("Could not open temp shared-parameter file at: " + tempFile);
                    return 0;
                }

                DefinitionGroup group = null;
                foreach (DefinitionGroup grp in spFile.Groups)
                {
                    if (string.Equals(grp.Name, "DataBuild", StringComparison.Ordinal))
                    {
                        group = grp;
                        break;
                    }
                }
                if (group == null)
                {
                    errors.Add("Temp SP file loaded but 'DataBuild' group missing.");
                    return 0;
                }

                var extByGuid = new Dictionary<Guid, ExternalDefinition>();
                foreach (Definition d in group.Definitions)
                {
                    if (d is ExternalDefinition e)
                        extByGuid[e.GUID] = e;
                }

                foreach (var entry in entries)
                {
                    if (!guidByEntry.ContainsKey(entry)) continue;
                    Guid g = guidByEntry[entry];

                    ExternalDefinition def;
                    if (!extByGuid.TryGetValue(g, out def) || def == null)
                    {
                        string safeName = nameByEntry[entry];
                        foreach (var kv in extByGuid)
                        {
                            if (string.Equals(kv.Value.Name, safeName, StringComparison.Ordinal))
                            {
                                def = kv.Value;
                                break;
                            }
                        }
                    }
                    if (def == null)
                    {
                        errors.Add(entry.Name + ": definition missing in temp SP file.");
                        continue;
                    }

                    try
                    {
                        ElementBinding binding = entry.IsInstance
                            ? (ElementBinding)app.Create.NewInstanceBinding(categorySet)
                            : (ElementBinding)app.Create.NewTypeBinding(categorySet);

                        SafeInsertBinding(doc, def, binding, entry.GroupUnder ?? "General");
                        entry.Guid = def.GUID;
                        succeeded.Add(entry);
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"{entry.Name}: {ex.Message}");
                    }
                }

                return succeeded.Count;
            }
            catch (Exception ex)
            {
                errors.Add("Batch create failed: " + ex.Message);
                return succeeded.Count;
            }
            finally
            {
                try { if (originalSpFilename != null) app.SharedParametersFilename = originalSpFilename; }
                catch { }
                try { if (tempFile != null && File.Exists(tempFile)) File.Delete(tempFile); }
                catch { }
            }
        }

        public static bool CreateProjectParameter(
            Document doc,
            ParameterEntry entry,
            IList<ElementId> categoryIds,
            out string error)
        {
            error = null;
            string originalSpFilename = null;
            string tempFile = null;
            var app = doc.Application;

            try
            {
                if (string.IsNullOrWhiteSpace(entry.Name))
                {
                    error = "Parameter name is empty.";
                    return false;
                }

                CategorySet categorySet = BuildCategorySet(doc, categoryIds);
                if (categorySet.IsEmpty)
                {
                    error = "No valid categories selected.";
                    return false;
                }

                string safeName = Sanitize(entry.Name);
                string safeDesc = Sanitize(entry.Description);
                Guid guid = entry.Guid ?? Guid.NewGuid();

                string tempPath = Path.GetTempPath();
                tempFile = Path.Combine(tempPath, "DataBuild_TempSP_" + Guid.NewGuid().ToString("N") + ".txt");
                string spContent =
                    "# This is a Revit shared parameter file.\r\n" +
                    "# Do not edit manually.\r\n" +
                    "*META\tVERSION\tMINVERSION\r\n" +
                    "META\t2\t1\r\n" +
                    "*GROUP\tID\tNAME\r\n" +
                    "GROUP\t1\tDataBuild\r\n" +
                    "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n" +
                    string.Format("PARAM\t{0}\t{1}\t{2}\t\t1\t{3}\t{4}\t{5}\t{6}\r\n",
                        guid.ToString().ToLowerInvariant(),
                        safeName,
                        MapParamTypeToSPDataType(entry.ParameterType),
                        entry.Visible != false ? 1 : 0,
                        safeDesc,
                        entry.UserModifiable != false ? 1 : 0,
                        entry.HideWhenNoValue != false ? 1 : 0);

                File.WriteAllText(tempFile, spContent, Encoding.Unicode);

                originalSpFilename = app.SharedParametersFilename;
                app.SharedParametersFilename = tempFile;
                var spFile = app.OpenSharedParameterFile();
                if (spFile == null)
                {
                    error = "Could not open temp shared-parameter file at: " + tempFile;
                    return false;
                }

                DefinitionGroup group = null;
                foreach (DefinitionGroup g in spFile.Groups)
                {
                    if (string.Equals(g.Name, "DataBuild", StringComparison.Ordinal))
                    {
                        group = g;
                        break;
                    }
                }
                if (group == null)
                {
                    error = "Temp SP file loaded but 'DataBuild' group missing (found "
                            + spFile.Groups.Size + " groups).";
                    return false;
                }

                ExternalDefinition globalDef = null;
                foreach (Definition d in group.Definitions)
                {
                    if (d is ExternalDefinition ext && ext.GUID == guid)
                    {
                        globalDef = ext;
                        break;
                    }
                }
                if (globalDef == null)
                {
                    foreach (Definition d in group.Definitions)
                    {
                        if (d is ExternalDefinition ext && string.Equals(ext.Name, entry.Name, StringComparison.Ordinal))
                        {
                            globalDef = ext;
                            break;
                        }
                    }
                }
                if (globalDef == null)
                {
                    error = "Definition '" + entry.Name + "' not found in temp SP file (group has " + group.Definitions.Size + " def(s)).";
                    return false;
                }

                ElementBinding binding = entry.IsInstance
                    ? (ElementBinding)app.Create.NewInstanceBinding(categorySet)
                    : (ElementBinding)app.Create.NewTypeBinding(categorySet);

                SafeInsertBinding(doc, globalDef, binding, entry.GroupUnder ?? "General");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                try { if (originalSpFilename != null) app.SharedParametersFilename = originalSpFilename; }
                catch { }
                try { if (tempFile != null && File.Exists(tempFile)) File.Delete(tempFile); }
                catch { }
            }
        }

        private static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        public static bool CreateSharedParameter(
            Document doc,
            SharedParamEntry spEntry,
            string sharedParamFilePath,
            IList<ElementId> categoryIds,
            bool isInstance,
            string groupUnder,
            out string error)
        {
            error = null;
            try
            {
                var app = doc.Application;
                string originalSpFilename = app.SharedParametersFilename;
                app.SharedParametersFilename = sharedParamFilePath;

                var spFile = app.OpenSharedParameterFile();
                if (spFile == null)
                {
                    error = "Could not open SP file.";
                    return false;
                }

                DefinitionGroup group = null;
                foreach (DefinitionGroup g in spFile.Groups)
                {
                    if (string.Equals(g.Name, spEntry.Group, StringComparison.OrdinalIgnoreCase))
                    {
                        group = g;
                        break;
                    }
                }
                if (group == null)
                {
                    error = "Group '" + spEntry.Group + "' not found.";
                    return false;
                }

                ExternalDefinition def = null;
                foreach (Definition d in group.Definitions)
                {
                    if (d is ExternalDefinition ext && ext.GUID == spEntry.Guid)
                    {
                        def = ext;
                        break;
                    }
                }
                if (def == null)
                {
                    error = "Parameter '" + spEntry.Name + "' not found.";
                    return false;
                }

                CategorySet catSet = BuildCategorySet(doc, categoryIds);
                if (catSet.IsEmpty)
                {
                    error = "No valid categories.";
                    return false;
                }

                ElementBinding binding = isInstance
                    ? (ElementBinding)app.Create.NewInstanceBinding(catSet)
                    : (ElementBinding)app.Create.NewTypeBinding(catSet);

                SafeInsertBinding(doc, def, binding, groupUnder ?? "General");

                app.SharedParametersFilename = originalSpFilename;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static HashSet<ElementId> _annotationWhitelistIds;

        private static readonly HashSet<BuiltInCategory> AnnotationWhitelist = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Views,
            BuiltInCategory.OST_Sheets,
            BuiltInCategory.OST_Schedules,
            BuiltInCategory.OST_Viewports,
            BuiltInCategory.OST_Revisions,
            BuiltInCategory.OST_RevisionClouds,
            BuiltInCategory.OST_TitleBlocks,
            BuiltInCategory.OST_Matchline,
            BuiltInCategory.OST_ColorFillSchema,
            BuiltInCategory.OST_ColorFillLegends,
            BuiltInCategory.OST_AreaSchemes,
            BuiltInCategory.OST_ProjectInformation,
            BuiltInCategory.OST_ProjectBasePoint,
            BuiltInCategory.OST_SharedBasePoint,
        };

        private static HashSet<ElementId> AnnotationWhitelistIds
        {
            get
            {
                if (_annotationWhitelistIds == null)
                {
                    _annotationWhitelistIds = new HashSet<ElementId>();
                    foreach (var bic in AnnotationWhitelist)
                    {
                        try
                        {
                            var eid = PelveRio.Core.Utils.IdUtil.FromLong((int)bic);
                            if (eid != ElementId.InvalidElementId)
                                _annotationWhitelistIds.Add(eid);
                        }
                        catch { }
                    }
                }
                return _annotationWhitelistIds;
            }
        }

        private static string GetDiscipline(Category cat)
        {
            if (AnnotationWhitelistIds.Contains(cat.Id))
                return "Annotation";

            switch (cat.CategoryType)
            {
                case CategoryType.Model:           return "Model";
                case CategoryType.Annotation:      return "Annotation";
                case CategoryType.AnalyticalModel: return "Analytical";
                default:                            return null;
            }
        }

        public static List<CategoryEntry> GetAllBindableCategories(Document doc)
        {
            var result = new List<CategoryEntry>();
            if (doc == null) return result;

            foreach (Category cat in doc.Settings.Categories)
            {
                if (!cat.AllowsBoundParameters) continue;
                string discipline = GetDiscipline(cat);
                if (discipline == null) continue;

                var entry = new CategoryEntry
                {
                    Name = cat.Name,
                    CategoryId = cat.Id,
                    Discipline = discipline
                };

                if (cat.SubCategories != null)
                {
                    foreach (Category sub in cat.SubCategories)
                    {
                        if (!sub.AllowsBoundParameters) continue;
                        entry.Children.Add(new CategoryEntry
                        {
                            Name = cat.Name + " | " + sub.Name,
                            CategoryId = sub.Id,
                            Discipline = discipline
                        });
                    }
                }

                result.Add(entry);
            }

            return result.OrderBy(c => c.Name).ToList();
        }

        private static bool SafeInsertBinding(Document doc, Definition def, ElementBinding binding, string groupName)
        {
            bool inserted = false;
            bool isOtherGroup = string.Equals(groupName, "Other", StringComparison.OrdinalIgnoreCase);

            if (!inserted && !isOtherGroup)
            {
                try
                {
                    ForgeTypeId groupTypeId = ResolveGroupTypeId(groupName);

                    var insertMethodsWithGroup = doc.ParameterBindings.GetType().GetMethod("Insert",
                        new[] { typeof(Definition), typeof(Binding), typeof(ForgeTypeId) });
                    if (insertMethodsWithGroup != null)
                    {
                        object result = insertMethodsWithGroup.Invoke(doc.ParameterBindings, new object[] { def, binding, groupTypeId });
                        if (!(result is bool b) || b) inserted = true;
                    }
                }
                catch { }
            }

            if (!inserted)
            {
                try
                {
                    Type bpgType = Type.GetType("Autodesk.Revit.DB.BuiltInParameterGroup, RevitAPI");
                    if (bpgType != null)
                    {
                        object bpg = ResolveBuiltInParamGroup(groupName, bpgType);
                        var insertMethodsWithBpg = doc.ParameterBindings.GetType().GetMethod("Insert",
                            new[] { typeof(Definition), typeof(Binding), bpgType });
                        if (insertMethodsWithBpg != null && bpg != null)
                        {
                            object result = insertMethodsWithBpg.Invoke(doc.ParameterBindings, new object[] { def, binding, bpg });
                            if (!(result is bool b) || b) inserted = true;
                        }
                    }
                }
                catch { }
            }

            if (!inserted)
            {
                try
                {
                    var insertMethodsNoGroup = doc.ParameterBindings.GetType().GetMethod("Insert",
                        new[] { typeof(Definition), typeof(Binding) });
                    if (insertMethodsNoGroup != null)
                    {
                        object result = insertMethodsNoGroup.Invoke(doc.ParameterBindings, new object[] { def, binding });
                        if (!(result is bool b) || b) inserted = true;
                    }
                }
                catch { }
            }

            return inserted;
        }

        internal static ForgeTypeId ResolveGroupTypeId(string groupName)
        {
            if (groupName == null) return GroupTypeId.General;
            try
            {
                var groupProps = typeof(GroupTypeId).GetProperties(
                    BindingFlags.Static | BindingFlags.Public);
                foreach (var prop in groupProps)
                {
                    var val = prop.GetValue(null) as ForgeTypeId;
                    if (val == null) continue;
                    var label = LabelUtils.GetLabelForGroup(val);
                    if (string.Equals(label, groupName, StringComparison.OrdinalIgnoreCase))
                        return val;
                }
            }
            catch { }
            return GroupTypeId.General;
        }

        private static object ResolveBuiltInParamGroup(string groupName, Type enumType)
        {
            string name;
            string key = (groupName ?? "general").ToLowerInvariant();
            switch (key)
            {
                case "general":                        name = "PG_GENERAL"; break;
                case "identity data":                  name = "PG_IDENTITY_DATA"; break;
                case "dimensions":                     name = "PG_GEOMETRY"; break;
                case "constraints":                    name = "PG_CONSTRAINTS"; break;
                case "construction":                   name = "PG_CONSTRUCTION"; break;
                case "data":                           name = "PG_DATA"; break;
                case "electrical":                     name = "PG_ELECTRICAL"; break;
                case "energy analysis":                name = "PG_ENERGY_ANALYSIS"; break;
                case "ifc parameters":                 name = "PG_IFC"; break;
                case "materials and finishes":         name = "PG_MATERIALS"; break;
                case "mechanical":                     name = "PG_MECHANICAL"; break;
                case "plumbing":                       name = "PG_PLUMBING"; break;
                case "text":                           name = "PG_TEXT"; break;
                case "visibility":                     name = "PG_VISIBILITY"; break;
                case "analysis results":               name = "PG_ANALYSIS_RESULTS"; break;
                case "electrical - circuiting":        name = "PG_ELECTRICAL_CIRCUITING"; break;
                case "electrical - lighting":          name = "PG_ELECTRICAL_LIGHTING"; break;
                case "electrical - loads":             name = "PG_ELECTRICAL_LOADS"; break;
                case "electrical analysis":            name = "PG_ELECTRICAL_ANALYSIS"; break;
                case "fire protection":                name = "PG_FIRE_PROTECTION"; break;
                case "forces":                         name = "PG_FORCES"; break;
                case "graphics":                       name = "PG_GRAPHICS"; break;
                case "life safety":                    name = "PG_LIFE_SAFETY"; break;
                case "mechanical - flow":              name = "PG_MECHANICAL_FLOW"; break;
                case "mechanical - loads":             name = "PG_MECHANICAL_LOADS"; break;
                case "moments":                        name = "PG_MOMENTS"; break;
                case "other":                          name = "PG_UNDEFINED"; break;
                case "phasing":                        name = "PG_PHASING"; break;
                case "photometrics":                   name = "PG_LIGHT_PHOTOMETRICS"; break;
                case "primary end":                    name = "PG_PRIMARY_END"; break;
                case "rebar set":                      name = "PG_REBAR_SYSTEM_LAYERS"; break;
                case "secondary end":                  name = "PG_SECONDARY_END"; break;
                case "structural":                     name = "PG_STRUCTURAL"; break;
                case "structural analysis":            name = "PG_STRUCTURAL_ANALYSIS"; break;
                default:                               name = "PG_GENERAL"; break;
            }
            try
            {
                return Enum.Parse(enumType, name);
            }
            catch
            {
                return Enum.GetValues(enumType).GetValue(0);
            }
        }

        internal static string SafeGetGroupLabel(Definition def)
        {
            if (def == null) return "General";
            try
            {
                var gmName = def.GetType().GetMethod("GetGroupTypeId");
                if (gmName != null)
                {
                    var fid = gmName.Invoke(def, null) as ForgeTypeId;
                    if (fid != null)
                    {
                        string label = LabelUtils.GetLabelForGroup(fid);
                        if (!string.IsNullOrWhiteSpace(label)) return label;

                        string guessed = TypeIdToGroupLabel(fid.TypeId);
                        if (guessed != null) return guessed;
                    }
                }
            }
            catch { }
            try
            {
                var pm = def.GetType().GetProperty("ParameterGroup");
                if (pm != null)
                {
                    var bpg = pm.GetValue(def);
                    if (bpg != null)
                    {
                        try
                        {
                            var lm = typeof(LabelUtils).GetMethod("GetLabelFor",
                                new[] { bpg.GetType() });
                            if (lm != null)
                            {
                                string val = lm.Invoke(null, new[] { bpg }) as string;
                                if (!string.IsNullOrWhiteSpace(val)) return val;
                            }
                        }
                        catch { }

                        string guessed = BuiltInParamGroupToLabel(bpg.ToString());
                        if (guessed != null) return guessed;
                    }
                }
            }
            catch { }
            return "General";
        }

        private static string TypeIdToGroupLabel(string typeId)
        {
            if (string.IsNullOrWhiteSpace(typeId)) return null;
            switch (typeId)
            {
                case "autodesk.parameter.group:adskModelProperties-1.0.0": return "Model Properties";
                case "autodesk.parameter.group:analysisResults-1.0.0":     return "Analysis Results";
                case "autodesk.parameter.group:analyticalAlignment-1.0.0": return "Analytical Alignment";
                case "autodesk.parameter.group:analyticalModel-1.0.0":    return "Analytical Model";
                case "autodesk.parameter.group:constraints-1.0.0":        return "Constraints";
                case "autodesk.parameter.group:construction-1.0.0":       return "Construction";
                case "autodesk.parameter.group:couplerArray-1.0.0":       return "Set";
                case "autodesk.parameter.group:data-1.0.0":               return "Data";
                case "autodesk.parameter.group:dimensions-1.0.0":         return "Dimensions";
                case "autodesk.parameter.group:divisionGeometry-1.0.0":  return "Division Geometry";
                case "autodesk.parameter.group:electrical-1.0.0":         return "Electrical";
                case "autodesk.parameter.group:electricalAnalysis-1.0.0":return "Electrical Analysis";
                case "autodesk.parameter.group:electricalCircuiting-1.0.0": return "Electrical - Circuiting";
                case "autodesk.parameter.group:electricalEngineering-1.0.0":return "Electrical Engineering";
                case "autodesk.parameter.group:electricalLighting-1.0.0": return "Electrical - Lighting";
                case "autodesk.parameter.group:electricalLoads-1.0.0":    return "Electrical - Loads";
                case "autodesk.parameter.group:energyAnalysis-1.0.0":     return "Energy Analysis";
                case "autodesk.parameter.group:fireProtection-1.0.0":     return "Fire Protection";
                case "autodesk.parameter.group:forces-1.0.0":             return "Forces";
                case "autodesk.parameter.group:general-1.0.0":            return "General";
                case "autodesk.parameter.group:graphics-1.0.0":           return "Graphics";
                case "autodesk.parameter.group:greenBuilding-1.0.0":      return "Green Building Properties";
                case "autodesk.parameter.group:identityData-1.0.0":       return "Identity Data";
                case "autodesk.parameter.group:ifc-1.0.0":                return "IFC Parameters";
                case "autodesk.parameter.group:lifeSafety-1.0.0":         return "Life Safety";
                case "autodesk.parameter.group:lightPhotometrics-1.0.0": return "Photometrics";
                case "autodesk.parameter.group:materials-1.0.0":          return "Materials and Finishes";
                case "autodesk.parameter.group:mechanical-1.0.0":         return "Mechanical";
                case "autodesk.parameter.group:mechanicalAirflow-1.0.0":  return "Mechanical - Flow";
                case "autodesk.parameter.group:mechanicalLoads-1.0.0":   return "Mechanical - Loads";
                case "autodesk.parameter.group:moments-1.0.0":            return "Moments";
                case "autodesk.parameter.group:overallLegend-1.0.0":     return "Overall Legend";
                case "autodesk.parameter.group:phasing-1.0.0":            return "Phasing";
                case "autodesk.parameter.group:plumbing-1.0.0":           return "Plumbing";
                case "autodesk.parameter.group:primaryEnd-1.0.0":         return "Primary End";
                case "autodesk.parameter.group:rebarArray-1.0.0":         return "Rebar Set";
                case "autodesk.parameter.group:rebarSystemLayers-1.0.0": return "Layers";
                case "autodesk.parameter.group:releasesMemberForces-1.0.0": return "Releases / Member Forces";
                case "autodesk.parameter.group:secondaryEnd-1.0.0":       return "Secondary End";
                case "autodesk.parameter.group:segmentsFittings-1.0.0":   return "Segments and Fittings";
                case "autodesk.parameter.group:slabShapeEdit-1.0.0":      return "Slab Shape Edit";
                case "autodesk.parameter.group:structural-1.0.0":         return "Structural";
                case "autodesk.parameter.group:structuralAnalysis-1.0.0":return "Structural Analysis";
                case "autodesk.parameter.group:structuralSectionDimensions-1.0.0": return "Structural Section Dimensions";
                case "autodesk.parameter.group:text-1.0.0":               return "Text";
                case "autodesk.parameter.group:title-1.0.0":             return "Title Text";
                case "autodesk.parameter.group:toposolidSubdivision-1.0.1": return "Sub-Division";
                case "autodesk.parameter.group:visibility-1.0.0":         return "Visibility";
                case "autodesk.parameter.group:visualization-1.0.0":     return "Visualization";
                default: return null;
            }
        }

        private static string BuiltInParamGroupToLabel(string enumMemberName)
        {
            if (string.IsNullOrWhiteSpace(enumMemberName)) return null;
            switch (enumMemberName.ToUpperInvariant())
            {
                case "PG_GENERAL":                        return "General";
                case "PG_GEOMETRY":                       return "Dimensions";
                case "PG_CONSTRAINTS":                    return "Constraints";
                case "PG_IDENTITY_DATA":                  return "Identity Data";
                case "PG_DATA":                           return "Data";
                case "PG_CONSTRUCTION":                   return "Construction";
                case "PG_ELECTRICAL":                     return "Electrical";
                case "PG_ELECTRICAL_CIRCUITING":          return "Electrical - Circuiting";
                case "PG_ELECTRICAL_LIGHTING":            return "Electrical - Lighting";
                case "PG_ELECTRICAL_LOADS":               return "Electrical - Loads";
                case "PG_ELECTRICAL_ANALYSIS":            return "Electrical Analysis";
                case "PG_ENERGY_ANALYSIS":                return "Energy Analysis";
                case "PG_FIRE_PROTECTION":                return "Fire Protection";
                case "PG_FORCES":                         return "Forces";
                case "PG_GRAPHICS":                       return "Graphics";
                case "PG_IFC":                            return "IFC Parameters";
                case "PG_MATERIALS":                      return "Materials and Finishes";
                case "PG_MECHANICAL":                     return "Mechanical";
                case "PG_MECHANICAL_FLOW":                return "Mechanical - Flow";
                case "PG_MECHANICAL_LOADS":               return "Mechanical - Loads";
                case "PG_MOMENTS":                        return "Moments";
                case "PG_PHASING":                        return "Phasing";
                case "PG_LIGHT_PHOTOMETRICS":             return "Photometrics";
                case "PG_PLUMBING":                       return "Plumbing";
                case "PG_PRIMARY_END":                    return "Primary End";
                case "PG_REBAR_SYSTEM_LAYERS":            return "Rebar Set";
                case "PG_SECONDARY_END":                  return "Secondary End";
                case "PG_STRUCTURAL":                     return "Structural";
                case "PG_STRUCTURAL_ANALYSIS":            return "Structural Analysis";
                case "PG_TEXT":                           return "Text";
                case "PG_VISIBILITY":                     return "Visibility";
                case "PG_LIFE_SAFETY":                    return "Life Safety";
                case "PG_ANALYSIS_RESULTS":               return "Analysis Results";
                case "PG_UNDEFINED":                      return "General";
                default: return null;
            }
        }

        private static CategorySet BuildCategorySet(Document doc, IList<ElementId> ids)
        {
            var catSet = new CategorySet();
            foreach (var id in ids)
            {
                Category cat = Category.GetCategory(doc, id);
                if (cat != null && cat.AllowsBoundParameters)
                    catSet.Insert(cat);
            }
            return catSet;
        }

        public static string MapParamTypeToSPDataType(string paramType)
        {
            if (paramType == null) return "TEXT";
            switch (paramType.ToUpperInvariant().Replace(" ", "").Replace("/", ""))
            {
                case "TEXT":
                    return "TEXT";
                case "INTEGER":
                    return "INTEGER";
                case "NUMBER":
                    return "NUMBER";
                case "LENGTH":
                    return "LENGTH";
                case "AREA":
                    return "AREA";
                case "VOLUME":
                    return "VOLUME";
                case "ANGLE":
                    return "ANGLE";
                case "YESNO":
                    return "YESNO";
                case "URL":
                    return "URL";
                case "MULTILINETEXT":
                    return "MULTILINETEXT";
                case "MATERIAL":
                    return "MATERIAL";
                case "IMAGE":
                    return "IMAGE";
                case "CURRENCY":
                    return "CURRENCY";
                case "MASSDENSITY":
                    return "MASS_DENSITY";
                case "FORCE":
                    return "FORCE";
                case "STRESS":
                    return "STRESS";
                case "MOMENT":
                    return "MOMENT";
                case "SLOPE":
                    return "SLOPE";
                case "REINFORCEMENTLENGTH":
                    return "REINFORCEMENT_LENGTH";
                case "MASS":
                    return "MASS";
                case "MASSPERUNITLENGTH":
                    return "MASS_PER_UNIT_LENGTH";
                default:
                    return "TEXT";
            }
        }

        public static string MapSPDataTypeToParamType(string spDataType)
        {
            if (string.IsNullOrWhiteSpace(spDataType)) return "Text";
            switch (spDataType.ToUpperInvariant().Replace(" ", "").Replace("_", "").Replace("/", ""))
            {
                case "TEXT":
                    return "Text";
                case "INTEGER":
                    return "Integer";
                case "NUMBER":
                    return "Number";
                case "LENGTH":
                    return "Length";
                case "AREA":
                    return "Area";
                case "VOLUME":
                    return "Volume";
                case "ANGLE":
                    return "Angle";
                case "YESNO":
                    return "YesNo";
                case "URL":
                    return "URL";
                case "MULTILINETEXT":
                    return "MultilineText";
                case "MATERIAL":
                    return "Material";
                case "IMAGE":
                    return "Image";
                case "CURRENCY":
                    return "Currency";
                case "MASSDENSITY":
                    return "MassDensity";
                case "FORCE":
                    return "Force";
                case "STRESS":
                    return "Stress";
                case "MOMENT":
                    return "Moment";
                case "SLOPE":
                    return "Slope";
                default:
                    return "Text";
            }
        }

        internal static string ResolveParamTypeName(ForgeTypeId s)
        {
            // Map ForgeTypeId to a stable Revit-English string for the UI layer.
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
            if (s == SpecTypeId.Reference.Image) return "Image";
            if (s == SpecTypeId.Currency) return "Currency";
            return "Text";
        }

        internal static string ResolveDiscipline(ForgeTypeId s)
        {
            if (s == null) return "Common";
            string tid = s.TypeId ?? string.Empty;
            if (tid.Contains(":electrical:"))     return "Electrical";
            if (tid.Contains(":energy:"))         return "Energy";
            if (tid.Contains(":hvac:"))           return "HVAC";
            if (tid.Contains(":infrastructure:")) return "Infrastructure";
            if (tid.Contains(":piping:"))         return "Piping";
            if (tid.Contains(":structural:"))     return "Structural";
            return "Common";
        }
    }
}
