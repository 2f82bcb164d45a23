/*
 * Finds Revit categories, parameters, distinct values and matching elements for a filtering UI,
 * within three search scopes (whole document, active graphical view, current selection) and within
 * loaded link documents. Host element collection goes through GetElementsOfCategory and
 * EnumerateCategoryElements; in family documents these also add uncategorized family geometry
 * under the owner category. Parameter lists come from sampling one element per type, and
 * GetSimpleValue reads every value as a display string. Single-rule, multi-rule and linked
 * searches all compare those strings, parsing numbers only for the ordered operators. Most Revit
 * calls sit in empty catches, so a failure yields a partial or empty result rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.FilterStudio.Models;
using PelveRio.Core.Utils;

namespace PelveRio.FilterStudio.Core
{
    /// <summary>
    /// Stateless: every method takes the document and UI document as arguments, and the only shared
    /// data are the scan limits and the pseudo-parameter name set, so the public methods need no
    /// call order.
    /// </summary>
    public static class SelectionEngine
    {
        // Parameter scan limits: iterate at most this many elements and
        // inspect parameters on at most this many distinct element types.
        private const int ParamScanMaxElements = 5000;
        /// <summary>
        /// ScanCategoryParams stops at whichever bound is reached first; elements without a type
        /// never count toward the type bound.
        /// </summary>
        private const int ParamScanMaxTypes = 300;

        /// <summary>
        /// Returns the categories offered for picking, keyed by category id as a long so each
        /// appears once, sorted by name. Document scope reads the document's category table, or in
        /// a family the categories of its non-type elements; view and selection scopes use only
        /// categories of elements actually in that scope. An exception midway returns whatever was
        /// collected before it.
        /// </summary>
        public static List<CategoryWrapper> GetCategoriesByScope(Document doc, UIDocument uidoc, SearchScope scope)
        {
            var catDict = new Dictionary<long, CategoryWrapper>();
            if (doc == null) return new List<CategoryWrapper>();

            try
            {
                // For Document scope this returns an empty list, so elems only matters for the
                // view and selection branch below and for the family selection check.
                List<Element> elems = GetElementsByScope(doc, uidoc, scope);

                // Full document: iterate document categories directly
                // Family document: iterate elements to find categories (Document.Settings.Categories not available)
                if (scope == SearchScope.Document && doc.IsFamilyDocument)
                {
                    // Family editor: iterate elements to discover categories
                    var famCol = new FilteredElementCollector(doc).WhereElementIsNotElementType();
                    foreach (var fe in famCol)
                    {
                        Category fcat = null;
                        // Reading Category can throw for some elements; those elements are treated
                        // as uncategorized and skipped.
                        try { fcat = fe.Category; } catch { }
                        if (fcat == null) continue;
                        if (!IsValidCategory(fcat, doc)) continue;
                        long fl = IdUtil.ToLong(fcat.Id);
                        if (!catDict.ContainsKey(fl))
                            catDict.Add(fl, new CategoryWrapper { Name = fcat.Name, Id = fcat.Id, BicValue = fl });
                    }
                }
                else if (scope == SearchScope.Document)
                {
                    // Iterate Document Categories via API only (no hardcoded fallbacks)
                    foreach (Category cat in doc.Settings.Categories)
                    {
                        // Filtering by UI visibility and category type keeps internal categories
                        // of the table out of the picker.
                        if (!IsValidCategory(cat, doc)) continue;
                        long val = IdUtil.ToLong(cat.Id);
                        if (!catDict.ContainsKey(val))
                            catDict.Add(val, new CategoryWrapper { Name = cat.Name, Id = cat.Id, BicValue = val });
                    }
                }
                else
                {
                    foreach (var e in elems)
                    {
                        // Elements without a category are skipped here; in a family document the
                        // owner-category step below can still add their category.
                        if (e.Category != null && IsValidCategory(e.Category, doc))
                        {
                            long val = IdUtil.ToLong(e.Category.Id);
                            if (!catDict.ContainsKey(val))
                            {
                                catDict.Add(val, new CategoryWrapper { Name = e.Category.Name, Id = e.Category.Id, BicValue = val });
                            }
                        }
                    }
                }

                // In a family editor, geometry created with Create.NewFamilyDrawing belongs to
                // the family's OWNER category but Element.Category returns null for it.
                // Surface the owner category so it appears in the FilterStudio category list —
                // but only when the file actually has uncategorized geometry, otherwise the
                // category would have nothing it could match.
                if (doc.IsFamilyDocument)
                {
                    bool hasEligible;
                    // The test for uncategorized geometry follows the scope: the selected elements
                    // themselves, the active view, or the whole document when InvalidElementId is
                    // passed as the view id.
                    if (scope == SearchScope.CurrentSelection)
                        hasEligible = elems != null && elems.Any(FamilyGeometryUtil.IsUncategorizedGeometry);
                    else if (scope == SearchScope.ActiveView)
                    {
                        // Without a graphical view hasEligible stays false, so the owner category
                        // is not added for the ActiveView scope.
                        View av = GetGraphicalView(doc, uidoc);
                        hasEligible = av != null && FamilyGeometryUtil.HasUncategorizedGeometry(doc, av.Id);
                    }
                    else
                        hasEligible = FamilyGeometryUtil.HasUncategorizedGeometry(doc, ElementId.InvalidElementId);

                    if (hasEligible)
                    {
                        ElementId ownerCatId = FamilyGeometryUtil.GetOwnerCategoryId(doc);
                        if (ownerCatId != null)
                        {
                            long ownerVal = IdUtil.ToLong(ownerCatId);
                            // Skipped when the owner category was already found through
                            // categorized elements, so it is never listed twice.
                            if (!catDict.ContainsKey(ownerVal))
                            {
                                Category ownerCat = null;
                                // GetCategory may throw or return null; in either case the owner
                                // category is not added.
                                try { ownerCat = Category.GetCategory(doc, ownerCatId); } catch { }
                                if (ownerCat != null)
                                {
                                    catDict.Add(ownerVal, new CategoryWrapper
                                    {
                                        Name = ownerCat.Name,
                                        Id = ownerCatId,
                                        BicValue = ownerVal
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            // Sorting by display name keeps the picker order independent of collection order.
            return catDict.Values.OrderBy(c => c.Name).ToList();
        }

        /// <summary>
        /// Accepts only categories shown in the UI that are model categories; annotation categories
        /// are also accepted inside family documents, and every other category type is rejected.
        /// Example: an annotation category in a project file fails at the inFamily check and
        /// returns false.
        /// </summary>
        private static bool IsValidCategory(Category cat, Document doc)
        {
            if (cat == null || !cat.IsVisibleInUI) return false;
            if (cat.CategoryType != CategoryType.Model)
            {
                // Family editor: family geometry may live on Annotation categories.
                bool inFamily = false;
                // IsFamilyDocument is read defensively; if it throws, the document is treated as a
                // project.
                try { inFamily = doc != null && doc.IsFamilyDocument; } catch { }
                if (!inFamily) return false;
                if (cat.CategoryType != CategoryType.Annotation)
                    return false;
            }

            // The category id is cast to a built-in category so it can be compared against a fixed
            // list of three excluded built-in ids, which are rejected even when visible and of an
            // accepted type.
            BuiltInCategory bic = (BuiltInCategory)IdUtil.ToLong(cat.Id);
            if (bic == (BuiltInCategory)(-2001352L) || bic == (BuiltInCategory)(-2000500L) || bic == (BuiltInCategory)(-2000278L))
                return false;

            return true;
        }

        /// <summary>
        /// Smart Select offers every parameter found on any of the selected categories (union).
        /// </summary>
        public static List<ParameterWrapper> GetParametersForSmartSelect(Document doc, UIDocument uidoc, SearchScope scope, List<CategoryWrapper> selectedCategories, System.Threading.CancellationToken token = default)
        {
            return GetAllParamsInternal(doc, uidoc, scope, selectedCategories, true, token);
        }

        /// <summary>
        /// Colorize offers only parameters present on all selected categories (intersection).
        /// </summary>
        public static List<ParameterWrapper> GetParametersForColorize(Document doc, UIDocument uidoc, SearchScope scope, List<CategoryWrapper> selectedCategories, System.Threading.CancellationToken token = default)
        {
            return GetAllParamsInternal(doc, uidoc, scope, selectedCategories, false, token);
        }

        /// <summary>
        /// Seeds the result from the first category, then merges each later category by name with
        /// ordinal comparison. Example: category A has {Mark, Level} and B has {Level, Width};
        /// intersection leaves {Level} and union gives {Level, Mark, Width}. For a name found in
        /// several categories, the wrapper and storage type from the first category that had it are
        /// kept.
        /// </summary>
        private static List<ParameterWrapper> GetAllParamsInternal(Document doc, UIDocument uidoc, SearchScope scope, List<CategoryWrapper> cats, bool isUnion, System.Threading.CancellationToken token = default)
        {
            if (cats == null || cats.Count == 0) return new List<ParameterWrapper>();

            // Scan parameters PER CATEGORY, then union (Smart Select) or intersect (Colorize).
            // This keeps the results consistent with SearchElements: both scan element
            // parameters, so a parameter like "Function" (instance-only on stairs) shows up
            // in BOTH the Smart Select and Colorize dropdowns when the category has it.
            var allParams = new Dictionary<string, ParameterWrapper>(StringComparer.Ordinal);

            foreach (var p in ScanCategoryParams(doc, uidoc, scope, cats[0], token))
            {
                if (!allParams.ContainsKey(p.Name)) allParams[p.Name] = p;
            }

            for (int i = 1; i < cats.Count; i++)
            {
                // Cancellation stops merging but still returns the partial result, so in
                // intersection mode the list may hold names not checked against the remaining
                // categories.
                if (token.IsCancellationRequested) break;
                var catParams = ScanCategoryParams(doc, uidoc, scope, cats[i], token);
                if (isUnion)
                {
                    foreach (var p in catParams)
                    {
                        if (!allParams.ContainsKey(p.Name)) allParams[p.Name] = p;
                    }
                }
                else
                {
                    // Intersection
                    var nextNames = new HashSet<string>(catParams.Select(p => p.Name), StringComparer.Ordinal);
                    var keysToRemove = allParams.Keys.Where(k => !nextNames.Contains(k)).ToList();
                    foreach (var k in keysToRemove) allParams.Remove(k);

                    // Once the intersection is empty no later category can add names back, so
                    // scanning further would be wasted.
                    if (allParams.Count == 0) break; // early exit if empty
                }
            }

            return allParams.Values.OrderBy(p => p.Name).ToList();
        }

        /// <summary>
        /// Returns the parameter names available on one category within the scope. Samples one
        /// element per distinct type plus at most one typeless element, then reads each sample's
        /// instance parameters, type parameters and injected system pseudo-parameters. pNames
        /// deduplicates names case-sensitively, so the first storage type seen for a name wins.
        /// </summary>
        private static List<ParameterWrapper> ScanCategoryParams(Document doc, UIDocument uidoc, SearchScope scope, CategoryWrapper cat, System.Threading.CancellationToken token = default)
        {
            var pList = new List<ParameterWrapper>();
            var pNames = new HashSet<string>();

            // Local helper that writes into pList and pNames of the enclosing method; it applies
            // the same filters as AddLinkP.
            void AddP(Parameter n)
            {
                if (n == null || n.Definition == null) return;
                string pn = n.Definition.Name;
                if (string.IsNullOrWhiteSpace(pn)) return;
                if (pn.StartsWith("__")) return; // Revit internal preferences
                // Example: a name starting with IfcExport that is 31 characters long is dropped,
                // while one of 30 characters or fewer is kept.
                if (pn.StartsWith("IfcExport") && pn.Length > 30) return; // Long IFC export placeholders
                if (pNames.Add(pn))
                {
                    pList.Add(new ParameterWrapper { Name = pn, StorageType = n.StorageType });
                }
            }

            // Collect up to ParamScanMaxTypes distinct element types. Iterating by type means
            // we inspect each distinct property set once, which is much cheaper than
            // walking every element, and still returns essentially every parameter.
            // A maximum of ParamScanMaxElements elements is iterated to bound latency.
            var typeIdToSeen = new HashSet<long>();
            var typeElements = new List<Element>();
            Element fallbackElement = null;
            int iterCount = 0;

            try
            {
                foreach (var el in EnumerateCategoryElements(doc, uidoc, scope, cat))
                {
                    // The counter is incremented before the check, so at most ParamScanMaxElements
                    // elements are examined.
                    if (++iterCount > ParamScanMaxElements) break;
                    // 0x1FF masks the low nine bits, so the token is polled only every 512
                    // elements (512, 1024, ...) to keep the loop cheap.
                    if ((iterCount & 0x1FF) == 0 && token.IsCancellationRequested) break;

                    ElementId typeId = el.GetTypeId();
                    if (typeId == null || typeId == ElementId.InvalidElementId)
                    {
                        // Instance-only element (no type): keep one sample to
                        // guarantee coverage, but don't chase further variants.
                        if (fallbackElement == null) fallbackElement = el;
                        continue;
                    }
                    long tid = IdUtil.ToLong(typeId);
                    // Add returns false for a type that was already sampled, so later instances of
                    // the same type are skipped.
                    if (!typeIdToSeen.Add(tid)) continue;
                    typeElements.Add(el);
                    if (typeElements.Count >= ParamScanMaxTypes) break;
                }
            }
            catch { }

            // The typeless sample is appended after the loop, so the list can hold one more entry
            // than ParamScanMaxTypes.
            if (fallbackElement != null) typeElements.Add(fallbackElement);
            // An empty category or scope yields no parameters, not even the injected system ones.
            if (typeElements.Count == 0) return pList;

            foreach (var e in typeElements)
            {
                // Instance parameters
                foreach (Parameter p in e.Parameters) AddP(p);

                // Type parameters
                ElementId typeId = e.GetTypeId();
                // The typeless sample fails this test, so only its instance and system parameters
                // are read.
                if (typeId != ElementId.InvalidElementId)
                {
                    Element typeElement = doc.GetElement(typeId);
                    if (typeElement != null)
                    {
                        foreach (Parameter p in typeElement.Parameters) AddP(p);
                    }
                }
                // System pseudo-parameters are checked on each sample, so a name with no value on
                // one sample can still be added from a later sample.
                InjectSystemParams(e, pList, pNames);
            }
            return pList;
        }

        /// <summary>
        /// Adds friendly names for built-in values that GetSimpleValue can resolve, but only when
        /// this element has a value for them. Family and Type is added without a check, and Family
        /// Name and Type Name are added as strings even when they have no value. Names already
        /// present, from real parameters or earlier samples, are left as they are.
        /// </summary>
        private static void InjectSystemParams(Element e, List<ParameterWrapper> pList, HashSet<string> pNames)
        {
            var sysParams = new List<(string Name, BuiltInParameter Id)> {
                ("Family Name", BuiltInParameter.ELEM_FAMILY_PARAM),
                ("Type Name", BuiltInParameter.ELEM_TYPE_PARAM),
                ("Family and Type", BuiltInParameter.INVALID),
                ("Category", BuiltInParameter.ELEM_CATEGORY_PARAM),
                ("Level", BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM),
                ("Workset", BuiltInParameter.ELEM_PARTITION_PARAM),
                ("Phase Created", BuiltInParameter.PHASE_CREATED),
                ("Phase Demolished", BuiltInParameter.PHASE_DEMOLISHED),
                ("Design Option", BuiltInParameter.DESIGN_OPTION_PARAM),
                ("Host", BuiltInParameter.HOST_ID_PARAM)
            };

            foreach (var sys in sysParams)
            {
                if (pNames.Contains(sys.Name)) continue;

                // Family and Type is composed by GetSimpleValue from two other values, so it has
                // no built-in parameter and is listed as a string whenever it is not yet present.
                if (sys.Name == "Family and Type")
                {
                    pNames.Add(sys.Name);
                    pList.Add(new ParameterWrapper { Name = sys.Name, StorageType = StorageType.String });
                    continue;
                }

                Parameter p = e.get_Parameter(sys.Id);

                // Example: an element whose schedule-level parameter is missing or empty but which
                // has a family level gets Level with the family level's storage type.
                if (sys.Name == "Level")
                {
                    if (p == null || !p.HasValue)
                        p = e.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                }

                if (p != null && p.HasValue)
                {
                    pNames.Add(sys.Name);
                    pList.Add(new ParameterWrapper { Name = sys.Name, StorageType = p.StorageType });
                }
                else if (sys.Name == "Type Name" || sys.Name == "Family Name")
                {
                    // These two names are offered even when unresolved on the instance, because
                    // GetSimpleValue falls back to the type element for them.
                    pNames.Add(sys.Name);
                    pList.Add(new ParameterWrapper { Name = sys.Name, StorageType = StorageType.String });
                }
            }
        }

        /// <summary>
        /// Resolves a parameter name to a display string through a chain of lookups. It tries an
        /// exact lookup on the element, then a case-insensitive scan, then built-in fallbacks for
        /// the pseudo-names, then the same steps on the element's type, and finally formats the
        /// result by storage type. Returns null when nothing is found and an empty string when a
        /// parameter exists but gives no usable text; callers treat both as no value.
        /// </summary>
        public static string GetSimpleValue(Element e, string paramName)
        {
            if (e == null) return null;

            // Example: family Door and type Single give 'Door: Single'. If one part is empty only
            // the other is returned; if both are empty the type name's null or empty value is
            // returned.
            if (paramName == "Family and Type")
            {
                string famName = GetSimpleValue(e, "Family Name");
                string typeName = GetSimpleValue(e, "Type Name");
                if (string.IsNullOrEmpty(famName)) return typeName;
                if (string.IsNullOrEmpty(typeName)) return famName;
                return $"{famName}: {typeName}";
            }

            // LookupParameter needs the exact name. For pseudo-names the case-insensitive scan is
            // skipped, so the built-in lookup below is used instead of a parameter whose name
            // differs only in case.
            Parameter p = e.LookupParameter(paramName);

            // fallback: search by iterating parameters
            if (p == null && !PseudoParamNames.Contains(paramName))
            {
                p = FindParameterByName(e, paramName);
            }

            if (p == null)
            {
                // Handle system parameters fallbacks
                if (paramName == "Family Name") p = e.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM);
                else if (paramName == "Type Name") p = e.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM);
                else if (paramName == "Category") p = e.get_Parameter(BuiltInParameter.ELEM_CATEGORY_PARAM);
                else if (paramName == "Workset") p = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                else if (paramName == "Phase Created") p = e.get_Parameter(BuiltInParameter.PHASE_CREATED);
                else if (paramName == "Phase Demolished") p = e.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                else if (paramName == "Design Option") p = e.get_Parameter(BuiltInParameter.DESIGN_OPTION_PARAM);
                else if (paramName == "Host") p = e.get_Parameter(BuiltInParameter.HOST_ID_PARAM);
                else if (paramName == "Level")
                {
                    // Schedule level first; otherwise fall back to the family level.
                    p = e.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM)
                        ?? e.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                }
            }

            // If not found on instance, check type
            if (p == null || !p.HasValue)
            {
                // Also reached when the instance parameter exists but has no value; a type
                // parameter of the same name then replaces it.
                ElementId typeId = e.GetTypeId();
                if (typeId != ElementId.InvalidElementId)
                {
                    Element typeElem = e.Document.GetElement(typeId);
                    if (typeElem != null)
                    {
                        Parameter tp = typeElem.LookupParameter(paramName);
                        if (tp == null && !PseudoParamNames.Contains(paramName))
                        {
                            tp = FindParameterByName(typeElem, paramName);
                        }

                        if (tp == null)
                        {
                            // On type elements the family name is read from ALL_MODEL_FAMILY_NAME,
                            // not from the ELEM_FAMILY_PARAM used on instances.
                            if (paramName == "Type Name") tp = typeElem.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM);
                            else if (paramName == "Family Name") tp = typeElem.get_Parameter(BuiltInParameter.ALL_MODEL_FAMILY_NAME);
                        }

                        // tp replaces p even when tp has no value; the formatting below then
                        // produces an empty string or whatever AsValueString yields.
                        if (tp != null) p = tp;
                    }
                }
            }

            // Fallback for Type Name when element itself is a type
            if ((p == null || !p.HasValue) && paramName == "Type Name")
            {
                // When the element has a type, that type's Name is returned directly, or null if
                // the type element cannot be found.
                ElementId typeId = e.GetTypeId();
                if (typeId != ElementId.InvalidElementId)
                {
                    return e.Document.GetElement(typeId)?.Name;
                }
                // Applies when e is itself a type element, whose own name is its type name.
                if (e is ElementType)
                {
                    return e.Name;
                }
            }

            if (p == null) return null;

            // Display string first
            string val = p.AsValueString();
            // AsValueString gives unit-formatted text, so the numeric comparisons later parse this
            // text, unit suffix included.
            if (!string.IsNullOrEmpty(val)) return val;

            // Fallback strings
            switch (p.StorageType)
            {
                // An unset string parameter becomes an empty string, never null.
                case StorageType.String: return p.AsString() ?? "";
                case StorageType.Integer:
                    // The workset id is translated to its workset name; if the table lookup throws
                    // or finds nothing, the raw number is returned as text.
                    if (paramName == "Workset")
                    {
                        int wsId = p.AsInteger();
                        WorksetId wsIdObj = new WorksetId(wsId);
                        try
                        {
                            Workset ws = e.Document.GetWorksetTable().GetWorkset(wsIdObj);
                            if (ws != null) return ws.Name;
                        }
                        catch { }
                        return wsId.ToString();
                    }
                    return p.AsInteger().ToString();
                // Uses invariant culture and at most two decimals: 3.14159 becomes '3.14' and 2.0
                // becomes '2'.
                case StorageType.Double: return p.AsDouble().ToString("0.##", CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    ElementId eid = p.AsElementId();
                    // An invalid id falls through to the empty string; a valid id resolves to the
                    // referenced element's name, or empty if that element is missing.
                    if (eid != ElementId.InvalidElementId)
                    {
                        Element el = e.Document.GetElement(eid);
                        return el?.Name ?? "";
                    }
                    break;
            }
            return "";
        }

        /// <summary>
        /// Case-insensitive substring test: an empty needle matches anything, and an empty haystack
        /// matches only an empty needle.
        /// </summary>
        public static bool ContainsCI(string haystack, string needle)
        {
            if (string.IsNullOrEmpty(needle)) return true;
            if (string.IsNullOrEmpty(haystack)) return false;
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Linear scan that returns the first parameter whose definition name matches while
        /// ignoring case, or null if none matches.
        /// </summary>
        private static Parameter FindParameterByName(Element e, string targetName)
        {
            foreach (Parameter p in e.Parameters)
            {
                if (p.Definition != null && p.Definition.Name.Equals(targetName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return p;
                }
            }
            return null;
        }


        /// <summary>
        /// Collects distinct non-empty display values across the categories. Stops at 20000 scanned
        /// elements, 200 distinct values or cancellation, whichever comes first. An exception in
        /// one category is swallowed and the next category is still scanned. Values are
        /// deduplicated case-sensitively and sorted with the default string order.
        /// </summary>
        public static List<string> GetValuesForSmartSelect(Document doc, UIDocument uidoc, SearchScope scope, List<CategoryWrapper> cats, ParameterWrapper param, System.Threading.CancellationToken token = default)
        {
            var vals = new HashSet<string>();
            if (cats == null || param == null) return new List<string>();

            int totalScanned = 0;
            bool exceeded = false;

            foreach (var cat in cats)
            {
                if (exceeded) break;
                if (token.IsCancellationRequested) break;
                try
                {
                    foreach (var e in EnumerateCategoryElements(doc, uidoc, scope, cat))
                    {
                        // The counter is shared across all categories, so a large first category
                        // can use up the budget before later categories are reached.
                        if (++totalScanned > 20000) { exceeded = true; break; }
                        // Checked before the next value is read, so the set holds at most 200
                        // values.
                        if (vals.Count >= 200) { exceeded = true; break; }

                        // Polls the token every 512 elements; setting exceeded also stops the
                        // outer category loop.
                        if ((totalScanned & 0x1FF) == 0 && token.IsCancellationRequested)
                        {
                            exceeded = true;
                            break;
                        }

                        string v = GetSimpleValue(e, param.Name);
                        if (!string.IsNullOrEmpty(v)) vals.Add(v);
                    }
                }
                catch { }
            }

            return vals.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Gives every element a grouping key; elements with no value share the '&lt;Empty&gt;'
        /// key.
        /// </summary>
        public static string GetValueForColorize(Element e, string paramName)
        {
            string v = GetSimpleValue(e, paramName);
            if (!string.IsNullOrEmpty(v)) return v;
            return "<Empty>";
        }

        /// <summary>
        /// Runs the single-rule search once per category and concatenates the results; cats is
        /// enumerated without a null check, so it must not be null.
        /// </summary>
        public static List<ElementId> SearchElementsMultiCategory(Document doc, UIDocument uidoc, SearchScope scope, List<CategoryWrapper> cats, ParameterWrapper param, string op, string val)
        {
            var ids = new List<ElementId>();
            foreach (var cat in cats)
            {
                var elems = GetElementsOfCategory(doc, uidoc, scope, cat);
                ids.AddRange(SearchElements(doc, elems, param, op, val));
            }
            return ids;
        }

        /// <summary>
        /// Tests one rule against each element's display string. The existence operators look only
        /// at emptiness, text operators compare while ignoring case, and ordered operators compare
        /// numbers extracted from the text. The branching mirrors MatchValue, and an unknown
        /// operator matches nothing.
        /// </summary>
        public static List<ElementId> SearchElements(Document doc, List<Element> sourceElements, ParameterWrapper paramWrapper, string op, string userVal)
        {
            var matchedIds = new List<ElementId>();
            if (paramWrapper == null) return matchedIds;

            string searchVal = userVal ?? "";

            // Hash for multi-value 'In List'
            var searchListSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Example: 'A, B;C' becomes the set {A, B, C}; entries are trimmed, empty entries are
            // dropped, and membership ignores case.
            if (op == "In List" && userVal != null)
            {
                foreach (var x in userVal.Split(new[] { ',', ';', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    searchListSet.Add(x.Trim());
            }

            // Double parse once
            double userDouble = 0;
            // Commas become dots before invariant parsing: '1,5' parses as 1.5, but '1,234'
            // becomes 1.234 rather than 1234. If parsing fails, the ordered operators match
            // nothing.
            bool isUserDouble = double.TryParse(userVal?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out userDouble);

            foreach (var e in sourceElements)
            {
                string v = GetSimpleValue(e, paramWrapper.Name);
                if (op == "Has No Value")
                {
                    if (string.IsNullOrEmpty(v)) matchedIds.Add(e.Id);
                    continue;
                }
                if (op == "Has Value")
                {
                    if (!string.IsNullOrEmpty(v)) matchedIds.Add(e.Id);
                    continue;
                }

                // An empty value counts as not equal to and not containing any search text, so the
                // two negated text operators match it and every other operator rejects it.
                if (string.IsNullOrEmpty(v))
                {
                    // Handle fallbacks for 'Does Not Equal' or 'Does Not Contain' when target is empty
                    if (op == "Does Not Equal" || op == "Does Not Contain")
                        matchedIds.Add(e.Id);
                    continue;
                }

                bool match = false;

                if (op == "Equals") match = string.Equals(v, searchVal, StringComparison.OrdinalIgnoreCase);
                else if (op == "Does Not Equal") match = !string.Equals(v, searchVal, StringComparison.OrdinalIgnoreCase);
                else if (op == "Contains") match = ContainsCI(v, searchVal);
                else if (op == "Does Not Contain") match = !ContainsCI(v, searchVal);
                else if (op == "Starts With") match = v.StartsWith(searchVal, StringComparison.OrdinalIgnoreCase);
                else if (op == "In List") { if (searchListSet.Contains(v)) match = true; }
                else if (isUserDouble)
                {
                    // Example: element text '2500 mm' extracts 2500, so 'Is Greater Than' with
                    // 2000 matches; units are not converted.
                    double elemDouble = ExtractDouble(v);
                    if (!double.IsNaN(elemDouble))
                    {
                        if (op == "Is Greater Than") match = elemDouble > userDouble;
                        else if (op == "Is Less Than") match = elemDouble < userDouble;
                        else if (op == "Is Greater or Equal") match = elemDouble >= userDouble;
                        else if (op == "Is Less or Equal") match = elemDouble <= userDouble;
                    }
                }
                if (match) matchedIds.Add(e.Id);
            }
            return matchedIds;
        }

        /// <summary>
        /// Takes the first run of digits, dots and commas with an optional leading minus, turns
        /// commas into dots and parses it; NaN means no number was found. Example: 'Level 3' gives
        /// 3, '-1,5 m' gives -1.5, and '1.2.3' fails to parse and gives NaN.
        /// </summary>
        private static double ExtractDouble(string input)
        {
            var match = Regex.Match(input, @"-?[\d.,]+");
            if (match.Success && double.TryParse(match.Value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
            {
                return result;
            }
            return double.NaN;
        }

        /// <summary>
        /// Lists the non-type elements of one category within the scope. In a family document whose
        /// owner category is the requested one, it then appends the uncategorized geometry for the
        /// same scope. An exception returns the elements gathered up to that point.
        /// </summary>
        public static List<Element> GetElementsOfCategory(Document doc, UIDocument uidoc, SearchScope scope, CategoryWrapper cat)
        {
            List<Element> elems = new List<Element>();
            try
            {
                if (scope == SearchScope.Document)
                {
                    elems = new FilteredElementCollector(doc).OfCategoryId(cat.Id).WhereElementIsNotElementType().ToList();
                }
                else if (scope == SearchScope.ActiveView)
                {
                    View v = GetGraphicalView(doc, uidoc);
                    if (v != null)
                        elems = new FilteredElementCollector(doc, v.Id).OfCategoryId(cat.Id).WhereElementIsNotElementType().ToList();
                }
                else
                {
                    // Selection scope keeps only selected elements whose category id equals the
                    // requested one; uncategorized selections are handled by the family step
                    // below.
                    foreach (var id in uidoc.Selection.GetElementIds())
                    {
                        Element e = doc.GetElement(id);
                        if (e?.Category?.Id == cat.Id) elems.Add(e);
                    }
                }

                // Family editor: Element.Category is null for geometry created with
                // Create.NewFamilyDrawing — it belongs to the family's owner category, which is
                // exactly the category the category list offered for it. Sweep those elements.
                if (doc != null && cat != null && doc.IsFamilyDocument
                    && FamilyGeometryUtil.IsOwnerCategory(doc, cat.Id))
                {
                    if (scope == SearchScope.CurrentSelection)
                    {
                        foreach (var id in uidoc.Selection.GetElementIds())
                        {
                            Element e = doc.GetElement(id);
                            if (FamilyGeometryUtil.IsUncategorizedGeometry(e))
                                elems.Add(e);
                        }
                    }
                    else
                    {
                        // InvalidElementId as the view id asks for uncategorized geometry across
                        // the whole family document.
                        ElementId viewId = ElementId.InvalidElementId;
                        bool applicable = true;
                        if (scope == SearchScope.ActiveView)
                        {
                            View av = GetGraphicalView(doc, uidoc);
                            // Without a graphical view the sweep is skipped, which matches the
                            // empty result of the view branch above.
                            if (av == null) applicable = false;
                            else viewId = av.Id;
                        }
                        if (applicable)
                            elems.AddRange(FamilyGeometryUtil.GetUncategorizedGeometry(doc, viewId));
                    }
                }
            }
            catch { }
            return elems;
        }

        /// <summary>
        /// Prefers the UI document's active graphical view and falls back to the document's active
        /// view; returns null when neither is available or both throw.
        /// </summary>
        private static View GetGraphicalView(Document doc, UIDocument uidoc)
        {
            View v = null;
            try { v = uidoc?.ActiveGraphicalView; } catch { }
            if (v == null)
            {
                try { v = doc.ActiveView; } catch { }
            }
            return v;
        }

        /// <summary>
        /// Cheap count of category elements across the given categories.
        /// Bails out early once the count exceeds the given threshold. Does NOT
        /// account for the family-document uncategorized geometry the category
        /// list occasionally offers.
        /// </summary>
        public static int EstimateElementCount(Document doc, UIDocument uidoc, SearchScope scope,
            System.Collections.Generic.IList<CategoryWrapper> cats, int stopAbove = int.MaxValue)
        {
            if (doc == null || cats == null || cats.Count == 0) return 0;
            // Selection scope returns the raw selection size and ignores the categories entirely.
            if (scope == SearchScope.CurrentSelection)
            {
                try { return uidoc?.Selection?.GetElementIds()?.Count ?? 0; }
                catch { return 0; }
            }

            View view = null;
            if (scope == SearchScope.ActiveView)
            {
                view = GetGraphicalView(doc, uidoc);
                if (view == null) return 0;
            }

            int total = 0;
            foreach (var cat in cats)
            {
                // Categories without an id are skipped; if the collector fails for one category it
                // adds nothing and counting continues.
                if (cat?.Id == null) continue;
                try
                {
                    FilteredElementCollector col = scope == SearchScope.Document
                        ? new FilteredElementCollector(doc).OfCategoryId(cat.Id).WhereElementIsNotElementType()
                        : new FilteredElementCollector(doc, view.Id).OfCategoryId(cat.Id).WhereElementIsNotElementType();
                    total += col.GetElementCount();
                }
                catch { }
                // Checked only after each category, so the returned count can exceed stopAbove by
                // up to one category's elements.
                if (total > stopAbove) return total;
            }
            return total;
        }

        /// <summary>
        /// Lazily yields a category's elements within the scope, so callers that stop early on scan
        /// limits or cancellation avoid collecting everything. Family documents delegate to
        /// GetElementsOfCategory, which builds its whole list first. Exceptions raised during
        /// iteration reach the caller's loop, and each caller wraps that loop in a try block.
        /// </summary>
        private static IEnumerable<Element> EnumerateCategoryElements(Document doc, UIDocument uidoc, SearchScope scope, CategoryWrapper cat)
        {
            if (cat == null) yield break;
            if (cat.Id == null) yield break;

            // Family editor path: per-category collection is delegated to
            // GetElementsOfCategory, which already pulls in FamilyGeometryUtil extras
            // (uncategorized geometry owned by the family's category).
            // Without this branch the init scan of a geometry-only family returns nothing
            // and the category combo stays empty after the user picks a scope.
            bool isFamilyDoc = false;
            try { isFamilyDoc = doc != null && doc.IsFamilyDocument; } catch { }
            if (isFamilyDoc)
            {
                foreach (var e in GetElementsOfCategory(doc, uidoc, scope, cat))
                    yield return e;
                yield break;
            }

            if (scope == SearchScope.Document)
            {
                var col = new FilteredElementCollector(doc).OfCategoryId(cat.Id).WhereElementIsNotElementType();
                foreach (var e in col) yield return e;
                yield break;
            }

            if (scope == SearchScope.ActiveView)
            {
                View view = GetGraphicalView(doc, uidoc);
                if (view == null) yield break;

                var col = new FilteredElementCollector(doc, view.Id).OfCategoryId(cat.Id).WhereElementIsNotElementType();
                foreach (var e in col) yield return e;
                yield break;
            }

            // Any scope other than Document and ActiveView is treated as the current selection.
            var ids = uidoc.Selection.GetElementIds();
            foreach (var id in ids)
            {
                Element e = doc.GetElement(id);
                if (e?.Category?.Id == cat.Id) yield return e;
            }
        }

        /// <summary>
        /// Returns the non-type elements of the view or selection scope. Document scope returns an
        /// empty list without collecting anything, and GetCategoriesByScope reads the category
        /// table in that case instead.
        /// </summary>
        public static List<Element> GetElementsByScope(Document doc, UIDocument uidoc, SearchScope scope)
        {
            if (scope == SearchScope.Document) return new List<Element>();

            List<Element> elems = new List<Element>();
            try
            {
                if (scope == SearchScope.ActiveView)
                {
                    View v = GetGraphicalView(doc, uidoc);
                    if (v != null)
                        elems = new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType().ToList();
                }
                else if (scope == SearchScope.CurrentSelection)
                {
                    ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
                    foreach (ElementId id in ids)
                    {
                        Element e = doc.GetElement(id);
                        // Ids that no longer resolve to an element are skipped.
                        if (e != null) elems.Add(e);
                    }
                }
            }
            catch { }
            return elems;
        }

        /// <summary>
        /// Loaded Revit link instances whose link document is available.
        /// Unloaded links have no loaded document, so they are excluded.
        /// </summary>
        public static List<RevitLinkInstance> GetLoadedLinks(Document doc)
        {
            var links = new List<RevitLinkInstance>();
            if (doc == null) return links;
            try
            {
                foreach (RevitLinkInstance li in
                    new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    if (li.GetLinkDocument() != null) links.Add(li);
                }
            }
            catch { }
            return links;
        }

        /// <summary>
        /// Union of categories found across all loaded link documents.
        /// </summary>
        public static List<CategoryWrapper> GetLinkCategories(Document doc)
        {
            var catDict = new Dictionary<long, CategoryWrapper>();
            foreach (RevitLinkInstance link in GetLoadedLinks(doc))
            {
                Document ld = link.GetLinkDocument();
                if (ld == null) continue;
                try
                {
                    int scanned = 0;
                    // Categories are deduplicated across all links by their long id, so the first
                    // link that has a category supplies its name.
                    var col = new FilteredElementCollector(ld).WhereElementIsNotElementType();
                    foreach (Element e in col)
                    {
                        // At most 60000 elements are examined per link instance, so a category
                        // that appears only late in a large link can be missing from the list.
                        if (++scanned > 60000) break; // bound the picker scan
                        Category cat = e.Category;
                        // Validity is judged against the link document, so annotation categories
                        // are accepted only when the link is itself a family document.
                        if (cat == null || !IsValidCategory(cat, ld)) continue;
                        long val = IdUtil.ToLong(cat.Id);
                        if (catDict.ContainsKey(val)) continue;

                        // Link documents are separate documents, so resolve a destination
                        // category id valid in the HOST document. BicValue stays the universal
                        // link-side BuiltInCategory, which the filter rule path uses in the host doc.
                        ElementId hostCatId = cat.Id;
                        try
                        {
                            Category hostCat = Category.GetCategory(doc, (BuiltInCategory)val);
                            // If the host has no such category or the lookup throws, the link-side
                            // id is kept.
                            if (hostCat != null) hostCatId = hostCat.Id;
                        }
                        catch { }

                        catDict.Add(val, new CategoryWrapper { Name = cat.Name, Id = hostCatId, BicValue = val });
                    }
                }
                catch { }
            }
            return catDict.Values.OrderBy(c => c.Name).ToList();
        }

        /// <summary>
        /// Elements of a category living in loaded link documents, paired with the link instance.
        /// </summary>
        private static List<KeyValuePair<RevitLinkInstance, Element>> GetLinkElementsWithSource(Document doc, CategoryWrapper cat)
        {
            var list = new List<KeyValuePair<RevitLinkInstance, Element>>();
            if (cat == null || cat.BicValue == 0) return list;
            BuiltInCategory bic = (BuiltInCategory)cat.BicValue;

            foreach (RevitLinkInstance link in GetLoadedLinks(doc))
            {
                Document ld = link.GetLinkDocument();
                if (ld == null) continue;
                try
                {
                    // Every non-type element of the category in each link is collected, with no
                    // limit on count.
                    foreach (Element e in new FilteredElementCollector(ld).OfCategory(bic).WhereElementIsNotElementType())
                        list.Add(new KeyValuePair<RevitLinkInstance, Element>(link, e));
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Union of parameter definitions across the linked elements of the selected
        /// categories.
        ///
        /// Per-category scanning: elements are grouped by their TYPE so only
        /// one representative per type (plus one element without a type) is inspected.
        /// </summary>
        public static List<ParameterWrapper> GetLinkParameters(Document doc, List<CategoryWrapper> cats)
        {
            var pList = new List<ParameterWrapper>();
            var pNames = new HashSet<string>();
            if (cats == null) return pList;

            foreach (var cat in cats)
            {
                var sourced = GetLinkElementsWithSource(doc, cat);
                var linkedElems = sourced.Select(kv => kv.Value).ToList();
                if (linkedElems.Count == 0) continue;

                var seenTypes = new HashSet<long>();
                var repElements = new List<Element>();
                Element noTypeSample = null;
                foreach (Element e in linkedElems)
                {
                    ElementId tid = e.GetTypeId();
                    if (tid == null || tid == ElementId.InvalidElementId)
                    {
                        if (noTypeSample == null) noTypeSample = e;
                        continue;
                    }
                    if (seenTypes.Add(IdUtil.ToLong(tid))) repElements.Add(e);
                }
                if (noTypeSample != null) repElements.Add(noTypeSample);
                if (repElements.Count == 0) repElements.Add(linkedElems[0]);

                foreach (Element e in repElements)
                {
                    // Instance parameters
                    foreach (Parameter p in e.Parameters) AddLinkP(p, pList, pNames);

                    // Type parameters
                    ElementId typeId = e.GetTypeId();
                    if (typeId != ElementId.InvalidElementId)
                    {
                        // The type is resolved in the element's own document, which is the link,
                        // not the host.
                        Element typeElement = e.Document.GetElement(typeId);
                        if (typeElement != null)
                        {
                            foreach (Parameter p in typeElement.Parameters) AddLinkP(p, pList, pNames);
                        }
                    }
                    InjectSystemParams(e, pList, pNames);
                }
            }
            return pList.OrderBy(p => p.Name).ToList();
        }

        /// <summary>
        /// Same filters as the local AddP in ScanCategoryParams: null or blank names, names
        /// starting with two underscores and IfcExport names longer than 30 characters are dropped,
        /// and the first storage type per name wins.
        /// </summary>
        private static void AddLinkP(Parameter p, List<ParameterWrapper> pList, HashSet<string> pNames)
        {
            if (p == null || p.Definition == null) return;
            string pn = p.Definition.Name;
            if (string.IsNullOrWhiteSpace(pn)) return;
            if (pn.StartsWith("__")) return; // Revit internal preferences
            if (pn.StartsWith("IfcExport") && pn.Length > 30) return; // Long IFC export placeholders
            if (pNames.Add(pn))
                pList.Add(new ParameterWrapper { Name = pn, StorageType = p.StorageType });
        }

        /// <summary>
        /// Up to 200 distinct linked values of the chosen parameter (for the value combo).
        /// </summary>
        public static List<string> GetLinkValues(Document doc, List<CategoryWrapper> cats, ParameterWrapper param)
        {
            var vals = new HashSet<string>();
            if (cats == null || param == null) return new List<string>();
            foreach (var cat in cats)
            {
                foreach (var pair in GetLinkElementsWithSource(doc, cat))
                {
                    // The cap is checked before each element and again after each category, so at
                    // most 200 values are gathered.
                    if (vals.Count >= 200) break;
                    string v = GetSimpleValue(pair.Value, param.Name);
                    if (!string.IsNullOrEmpty(v)) vals.Add(v);
                }
                if (vals.Count >= 200) break;
            }
            return vals.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Pairs a linked element id with the link instance it came from, since the id only
        /// identifies an element inside that link's document.
        /// </summary>
        public class LinkedMatch
        {
            public RevitLinkInstance Link;
            public ElementId LinkedElementId;
        }

        /// <summary>
        /// Matches rule set against linked elements only; returns link-tagged results.
        /// (Links cannot be selected/coloured like host elements, so results must pair
        /// with their source link instance for the caller to act on.)
        /// </summary>
        public static List<LinkedMatch> SearchLinks(Document doc, List<CategoryWrapper> cats, ParameterWrapper param, string op, string userVal)
        {
            // Parses the list and the number the same way as SearchElements, then passes each
            // comparison to MatchValue.
            var matches = new List<LinkedMatch>();
            if (param == null || cats == null) return matches;

            string searchVal = userVal ?? "";
            var searchListSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (op == "In List" && userVal != null)
                foreach (var x in userVal.Split(new[] { ',', ';', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    searchListSet.Add(x.Trim());

            double userDouble = 0;
            bool isUserDouble = double.TryParse(userVal?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out userDouble);

            foreach (var cat in cats)
            {
                foreach (var pair in GetLinkElementsWithSource(doc, cat))
                {
                    string v = GetSimpleValue(pair.Value, param.Name);
                    if (MatchValue(v, op, searchVal, searchListSet, isUserDouble, userDouble))
                        matches.Add(new LinkedMatch { Link = pair.Key, LinkedElementId = pair.Value.Id });
                }
            }
            return matches;
        }

        // ---------- Multi-rule matching (AND / OR) ----------

        private sealed class PreparedRule
        {
            public string ParamName;
            public string Op;
            /// <summary>
            /// Holds the raw search text, not lowercased; case is handled by the ignore-case
            /// comparisons in MatchValue.
            /// </summary>
            public string SearchLower;
            public HashSet<string> List;
            public bool IsNumeric;
            /// <summary>
            /// Parsed search number, meaningful only when IsNumeric is true; otherwise zero.
            /// </summary>
            public double Num;
        }

        /// <summary>
        /// Parses a rule's list and number once, so matching many elements reuses the results; the
        /// parsing follows SearchElements.
        /// </summary>
        private static PreparedRule Prepare(FilterRuleRow r)
        {
            var pr = new PreparedRule
            {
                ParamName = r.Parameter?.Name,
                Op = r.Operator,
                SearchLower = r.Value ?? "",
                List = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            };
            if (r.Operator == "In List" && r.Value != null)
            {
                foreach (var x in r.Value.Split(new[] { ',', ';', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    pr.List.Add(x.Trim());
            }
            double d;
            pr.IsNumeric = double.TryParse(r.Value?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out d);
            pr.Num = d;
            return pr;
        }

        private static List<PreparedRule> PrepareAll(IList<FilterRuleRow> rules)
        {
            var prepared = new List<PreparedRule>();
            if (rules == null) return prepared;
            foreach (var r in rules)
            {
                // Rows without a parameter or an operator are dropped, so incomplete rows are
                // ignored rather than failing the search.
                if (r?.Parameter == null || string.IsNullOrEmpty(r.Operator)) continue;
                prepared.Add(Prepare(r));
            }
            return prepared;
        }

        /// <summary>
        /// Short-circuits: AND stops at the first failing rule and OR at the first passing one.
        /// Because result starts at matchAll, an empty rule list would give true for AND and false
        /// for OR, but both callers return before that case.
        /// </summary>
        private static bool ElementMatchesRules(Element e, List<PreparedRule> rules, bool matchAll)
        {
            bool result = matchAll;
            foreach (var pr in rules)
            {
                // Values are read per rule, so two rules on the same parameter read it twice.
                string v = GetSimpleValue(e, pr.ParamName);
                bool match = MatchValue(v, pr.Op, pr.SearchLower, pr.List, pr.IsNumeric, pr.Num);
                if (matchAll)
                {
                    if (!match) { result = false; break; }
                }
                else
                {
                    if (match) { result = true; break; }
                }
            }
            return result;
        }

        /// <summary>
        /// Multiple rules applied to each element: OR (matchAll=false) or AND (matchAll=true).
        /// </summary>
        public static List<ElementId> SearchElementsMultiRule(Document doc, UIDocument uidoc, SearchScope scope,
            List<CategoryWrapper> cats, IList<FilterRuleRow> rules, bool matchAll,
            System.Threading.CancellationToken token = default)
        {
            var ids = new List<ElementId>();
            var prepared = PrepareAll(rules);
            // With no usable rules nothing is returned, rather than every element.
            if (cats == null || prepared.Count == 0) return ids;

            foreach (var cat in cats)
            {
                if (token.IsCancellationRequested) break;
                try
                {
                    int cnt = 0;
                    foreach (var e in EnumerateCategoryElements(doc, uidoc, scope, cat))
                    {
                        // Polls the token every 512 elements within a category; breaking only ends
                        // the current category, and the outer check then stops the rest.
                        if ((++cnt & 0x1FF) == 0 && token.IsCancellationRequested) break;
                        if (ElementMatchesRules(e, prepared, matchAll))
                            ids.Add(e.Id);
                    }
                }
                catch { }
            }
            return ids;
        }

        /// <summary>
        /// Multiple rules applied to linked elements only; link-tagged results.
        /// </summary>
        public static List<LinkedMatch> SearchLinksMultiRule(Document doc, List<CategoryWrapper> cats,
            IList<FilterRuleRow> rules, bool matchAll, System.Threading.CancellationToken token = default)
        {
            var matches = new List<LinkedMatch>();
            var prepared = PrepareAll(rules);
            if (cats == null || prepared.Count == 0) return matches;

            foreach (var cat in cats)
            {
                if (token.IsCancellationRequested) break;
                foreach (var pair in GetLinkElementsWithSource(doc, cat))
                {
                    if (ElementMatchesRules(pair.Value, prepared, matchAll))
                        matches.Add(new LinkedMatch { Link = pair.Key, LinkedElementId = pair.Value.Id });
                }
            }
            return matches;
        }

        /// <summary>
        /// Comparison shared by the linked and multi-rule searches. Example: value '12 mm' with 'Is
        /// Less Than' and user number 20 gives true, and with 'Starts With' and search text 'mm'
        /// gives false.
        /// </summary>
        private static bool MatchValue(string elemVal, string op, string searchVal, HashSet<string> searchList, bool isUserNumeric, double userDouble)
        {
            if (op == "Has No Value") return string.IsNullOrEmpty(elemVal);
            if (op == "Has Value") return !string.IsNullOrEmpty(elemVal);
            if (string.IsNullOrEmpty(elemVal))
            {
                return op == "Does Not Equal" || op == "Does Not Contain";
            }
            if (op == "Equals") return string.Equals(elemVal, searchVal, StringComparison.OrdinalIgnoreCase);
            if (op == "Does Not Equal") return !string.Equals(elemVal, searchVal, StringComparison.OrdinalIgnoreCase);
            if (op == "Contains") return ContainsCI(elemVal, searchVal);
            if (op == "Does Not Contain") return !ContainsCI(elemVal, searchVal);
            if (op == "Starts With") return elemVal.StartsWith(searchVal, StringComparison.OrdinalIgnoreCase);
            // searchList is filled only for In List; for other operators it is empty and not
            // consulted.
            if (op == "In List") return searchList.Contains(elemVal);
            if (isUserNumeric)
            {
                double elemDouble = ExtractDouble(elemVal);
                if (!double.IsNaN(elemDouble))
                {
                    if (op == "Is Greater Than") return elemDouble > userDouble;
                    if (op == "Is Less Than") return elemDouble < userDouble;
                    if (op == "Is Greater or Equal") return elemDouble >= userDouble;
                    if (op == "Is Less or Equal") return elemDouble <= userDouble;
                }
            }
            // Reached for an unknown operator, non-numeric search text with an ordered operator,
            // or element text that contains no number.
            return false;
        }

        /// <summary>
        /// Names with built-in fallbacks in GetSimpleValue, for which the case-insensitive scan is
        /// skipped. Family and Type is absent because GetSimpleValue handles it before any lookup.
        /// </summary>
        private static readonly HashSet<string> PseudoParamNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Family Name", "Type Name", "Category", "Workset", "Phase Created", "Phase Demolished", "Design Option", "Host", "Level"
        };

        private class ParameterComparer : IEqualityComparer<ParameterWrapper>
        {
            /// <summary>
            /// Equality is by name only, with ordinal comparison; the storage type is ignored.
            /// </summary>
            public bool Equals(ParameterWrapper x, ParameterWrapper y) => x.Name == y.Name;
            public int GetHashCode(ParameterWrapper obj) => obj.Name.GetHashCode();
        }
    }
}
