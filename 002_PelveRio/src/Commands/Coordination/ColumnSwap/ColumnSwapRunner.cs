/*
 * Replaces structural columns in a Revit document with non-structural columns of architectural
 * types that carry the same type names. The collectors gather structural columns from a view or
 * the selection, plus architectural column symbols keyed by lower-cased name. BuildPreview counts
 * how those columns match the pool. Run then takes each column in order: it resolves or duplicates
 * a target type, places a new instance at the same point or curve and base level, and reapplies
 * top level, offsets and rotation. It also copies matching parameter values and can move tags and
 * dimensions. Sources are deleted together after the loop, new columns can be unjoined, and the
 * archTypes dictionary is shared state that type creation reads and extends, while all outcomes go
 * into the caller's ColumnSwapResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;

namespace PelveRio.Commands.Coordination.ColumnSwap
{
    /// <summary>
    /// Core engine for the Column Swap tool. Collects structural columns,
    /// matches them by type name against a pool of architectural, creates
    /// missing architectural types on the fly, and swaps in new columns
    /// preserving geometry, level, offsets, rotation and parameters,
    /// optionally removing geometry joins afterwards.
    /// </summary>
    internal static class ColumnSwapRunner
    {
        /// <summary>
        /// Size parameter names tried in order when syncing section dimensions
        /// to newly created architectural column types. Not all column families
        /// use the same ones, hence the fallback chain.
        /// </summary>
        private static readonly Tuple<string, string>[] SizeParamPairs =
        {
            Tuple.Create("Width", "Depth"),
            Tuple.Create("b", "h"),
            Tuple.Create("B", "H"),
            Tuple.Create("bw", "hw")
        };

        /// <summary>
        /// BuiltInParameters that should NOT be copied from the source structural
        /// column to the newly created architectural column. These are either
        /// type/level identifiers that will be set by the placement step, or
        /// IFC export bindings tied to the structural category.
        /// </summary>
        private static readonly HashSet<BuiltInParameter> SkipBuiltinParams = BuildSkipBuiltinSet();

        /// <summary>
        /// Display names skipped when copying parameters, compared exactly and case-sensitively
        /// with each source definition name. This catches parameters that have no built-in id. It
        /// also keeps the level and offset values set by ApplyLevelOffset from being overwritten by
        /// the copy that runs after it.
        /// </summary>
        private static readonly HashSet<string> SkipParamNames = new HashSet<string>
        {
            "Family", "Family Name", "Type", "Type Name", "Type Id", "Family and Type",
            "Image", "Type Image", "Category", "Workset", "Edited by", "Design Option",
            "Phase Created", "Phase Demolished",
            "IfcGUID", "Type IfcGUID", "IFC Predefined Type", "IFC Export Type to",
            "Export to IFC", "Export to IFC As", "Export Type to IFC", "Export Type to IFC As",
            "Type IFC Predefined Type",
            "Length", "Volume",
            "Host Id", "Column Style", "Column Location Mark",
            "Has Association", "Moves With Grids", "Room Bounding",
            "Structural Material", "Rebar Cover - Top Face", "Rebar Cover - Bottom Face",
            "Rebar Cover - Other Faces",
            "Top Offset", "Base Offset", "Top Level", "Base Level", "Level"
        };

        /// <summary>
        /// Turns the name list into enum values at runtime with Enum.Parse instead of naming
        /// members directly, so a name the loaded API does not define drops out of the set rather
        /// than breaking the class.
        /// </summary>
        private static HashSet<BuiltInParameter> BuildSkipBuiltinSet()
        {
            string[] names =
            {
                "FAMILY_BASE_LEVEL_PARAM",
                "FAMILY_TOP_LEVEL_PARAM",
                "FAMILY_BASE_LEVEL_OFFSET_PARAM",
                "FAMILY_TOP_LEVEL_OFFSET_PARAM",
                "SCHEDULE_BASE_LEVEL_PARAM",
                "SCHEDULE_TOP_LEVEL_PARAM",
                "SCHEDULE_BASE_LEVEL_OFFSET_PARAM",
                "SCHEDULE_TOP_LEVEL_OFFSET_PARAM",
                "FAMILY_LEVEL_PARAM",
                "LEVEL_PARAM",
                "ELEM_FAMILY_PARAM",
                "ELEM_TYPE_PARAM",
                "ELEM_FAMILY_AND_TYPE_PARAM",
                "ELEM_CATEGORY_PARAM",
                "ELEM_CATEGORY_PARAM_MT",
                "ELEM_PARTITION_PARAM",
                "PHASE_CREATED",
                "PHASE_DEMOLISHED",
                "DESIGN_OPTION_ID",
                "SYMBOL_ID_PARAM",
                "HOST_ID_PARAM",
                "INSTANCE_FREE_HOST_PARAM",
                "INSTANCE_FREE_HOST_OFFSET_PARAM",
                "STRUCTURAL_BEND_DIR_ANGLE",
                "SLANTED_COLUMN_TYPE_PARAM",
                "HOST_VOLUME_COMPUTED",
                "HOST_AREA_COMPUTED",
                "IFC_GUID",
                "IFC_TYPE_GUID",
                "IFC_EXPORT_ELEMENT",
                "IFC_EXPORT_ELEMENT_AS",
                "IFC_EXPORT_PREDEFINED_TYPE"
            };

            var result = new HashSet<BuiltInParameter>();
            foreach (var n in names)
            {
                try
                {
                    // Enum.Parse throws for a name the enum does not define, and the empty catch
                    // leaves that entry out, so the set may hold fewer members than the list.
                    var bip = (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), n);
                    result.Add(bip);
                }
                catch
                {
                    // Skip if the BuiltInParameter isn't available on this host Revit build
                }
            }
            return result;
        }

        #region Preview

        /// <summary>
        /// Matched and Problematic count columns, not types. WillCreate holds each missing type
        /// name once, compared without regard to case, so "C30" and "c30" make one entry.
        /// </summary>
        public class PreviewSummary
        {
            public int Matched;
            public int Problematic;
            public HashSet<string> WillCreate = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only predicts outcomes and changes nothing. It expects archTypes keyed by lower-cased
        /// type names, because it looks each name up after ToLowerInvariant. Example: three columns
        /// of type "C30" with "c30" in the pool give Matched = 3, and two columns of an unmatched
        /// "C40" add one WillCreate entry.
        /// </summary>
        public static PreviewSummary BuildPreview(IList<FamilyInstance> strCols,
                                                   Dictionary<string, FamilySymbol> archTypes,
                                                   Document doc)
        {
            var summary = new PreviewSummary();
            foreach (var col in strCols)
            {
                try
                {
                    var familyType = doc.GetElement(col.GetTypeId()) as ElementType;
                    if (familyType == null)
                    {
                        // A type id that does not resolve to an ElementType, like any exception
                        // below, marks the column problematic instead of failing the whole
                        // preview.
                        summary.Problematic++;
                        continue;
                    }
                    string tn = familyType.Name.ToLowerInvariant();
                    if (archTypes.ContainsKey(tn))
                        summary.Matched++;
                    else
                        summary.WillCreate.Add(familyType.Name);
                }
                catch
                {
                    summary.Problematic++;
                }
            }
            return summary;
        }

        #endregion

        #region User Data

        /// <summary>
        /// Returns true when the parameter should NOT be copied from a structural
        /// column onto the new architectural column.
        /// </summary>
        private static bool IsSkippableParam(Parameter p)
        {
            // Null, read-only and valueless source parameters are rejected before the definition
            // is read at all.
            if (p == null || p.IsReadOnly) return true;
            if (!p.HasValue) return true;

            try
            {
                var def = p.Definition;
                if (def == null) return true;

                var internalDef = def as InternalDefinition;
                if (internalDef != null)
                {
                    var bip = internalDef.BuiltInParameter;
                    // A definition that is not built in reports INVALID, so only real built-in
                    // parameters are tested against the set, and the others fall through to the
                    // name test.
                    if (bip != BuiltInParameter.INVALID && SkipBuiltinParams.Contains(bip))
                        return true;
                }

                if (SkipParamNames.Contains(def.Name))
                    return true;
            }
            catch
            {
                // Any exception while reading the definition counts as skippable, so an odd
                // parameter is left out instead of aborting the copy.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies instance parameter values from the source structural column to
        /// the destination architectural column by matching parameter name and
        /// storage type. Returns the number of parameters successfully copied.
        /// </summary>
        private static int CopyUserData(Element src, Element dst, ColumnSwapResult result)
        {
            // Walks every source parameter and takes the first one seen for each definition name.
            // It writes that value to the destination parameter found by the same name, but only
            // when that parameter exists, is writable and shares the storage type. A value counts
            // toward the returned total once it is written without an exception.
            int copied = 0;
            var seenNames = new HashSet<string>(StringComparer.Ordinal);

            foreach (Parameter srcParam in src.Parameters)
            {
                try
                {
                    if (IsSkippableParam(srcParam)) continue;

                    string def = srcParam.Definition.Name;
                    // One element can carry several parameters with the same name. Only the first
                    // passes, since LookupParameter on the destination resolves a name to one
                    // parameter and a later one would overwrite it.
                    if (!seenNames.Add(def)) continue;

                    Parameter dstParam = dst.LookupParameter(def);
                    if (dstParam == null || dstParam.IsReadOnly) continue;
                    // Matching storage types let each typed getter feed the matching Set overload.
                    // A text parameter on one side and a number on the other is skipped rather
                    // than converted.
                    if (dstParam.StorageType != srcParam.StorageType) continue;

                    switch (srcParam.StorageType)
                    {
                        case StorageType.String:
                            string s = srcParam.AsString();
                            // A null string is skipped, so the destination keeps its own value.
                            if (s != null) { dstParam.Set(s); copied++; }
                            break;
                        case StorageType.Integer:
                            dstParam.Set(srcParam.AsInteger()); copied++;
                            break;
                        case StorageType.Double:
                            // Doubles move in internal units unchanged, so a length holds the same
                            // value on both elements.
                            dstParam.Set(srcParam.AsDouble()); copied++;
                            break;
                        case StorageType.ElementId:
                            var id = srcParam.AsElementId();
                            // Ids are copied as they are. That works because both columns live in
                            // the same document.
                            if (id != null) { dstParam.Set(id); copied++; }
                            break;
                    }
                }
                catch
                {
                    // Individual parameter failures should not abort the swap
                }
            }

            return copied;
        }

        #endregion

        #region Type size read/sync

        /// <summary>
        /// Reads the section-size parameter values on an ElementType, trying each
        /// known parameter-name pair in order. Returns null if no known pair is
        /// present with values.
        /// </summary>
        private static Tuple<double, double, string, string> GetTypeSize(ElementType t)
        {
            // Pairs are tried in SizeParamPairs order, and the first pair whose two names both
            // exist and hold values wins. Example: a type with b = 1.0 and h = 1.5 but no Width or
            // Depth returns (1.0, 1.5, "b", "h"), and those names then guide the lookup on the new
            // type.
            if (t == null) return null;
            foreach (var pair in SizeParamPairs)
            {
                Parameter pa = t.LookupParameter(pair.Item1);
                Parameter pb = t.LookupParameter(pair.Item2);
                if (pa != null && pb != null && pa.HasValue && pb.HasValue)
                    return Tuple.Create(pa.AsDouble(), pb.AsDouble(), pair.Item1, pair.Item2);
            }
            return null;
        }

        #endregion

        #region Get or create arch type

        /// <summary>
        /// Resolves a target symbol for a structural type. Item2 reports whether the symbol was
        /// newly duplicated, and a null Item1 means no target could be found or made. Every symbol
        /// it finds or creates is stored back in archTypes under the lower-cased source name, so
        /// later columns of the same type take the dictionary path. It needs an open transaction,
        /// because it may activate, duplicate and set parameters.
        /// </summary>
        private static Tuple<FamilySymbol, bool> GetOrCreateArchType(Dictionary<string, FamilySymbol> archTypes,
                                                                     ElementType srcStrType,
                                                                     Document doc,
                                                                     bool autoCreate)
        {
            if (srcStrType == null)
                return Tuple.Create((FamilySymbol)null, false);

            string typeName = srcStrType.Name;
            string key = typeName.ToLowerInvariant();

            FamilySymbol existing;
            if (archTypes.TryGetValue(key, out existing))
                return Tuple.Create(existing, false);

            // With auto-create off, or with no architectural type to copy from, a missing name
            // ends here with no target.
            if (!autoCreate || archTypes.Count == 0)
                return Tuple.Create((FamilySymbol)null, false);

            // The template is whichever symbol the dictionary enumerates first. New types inherit
            // its family and every value that the size sync below does not overwrite.
            FamilySymbol template = archTypes.Values.First();
            if (!template.IsActive)
            {
                template.Activate();
                doc.Regenerate();
            }

            // Scan ALL symbols of the template's family for an existing type with
            // the exact target name, so it is reused instead of duplicated again.
            try
            {
                // Only the template's own family is searched, so symbols of other families in the
                // pool are never reused here.
                foreach (var symId in template.Family.GetFamilySymbolIds())
                {
                    var existing2 = doc.GetElement(symId) as FamilySymbol;
                    if (existing2 == null) continue;
                    // The comparison is exact and case-sensitive, unlike the dictionary key. A
                    // sibling named "c30" does not satisfy source type "C30", which then goes on
                    // to duplication.
                    if (!string.Equals(existing2.Name, typeName, StringComparison.Ordinal)) continue;

                    // Found a real sibling. Register it and return without duplicating.
                    archTypes[key] = existing2;
                    if (!existing2.IsActive) existing2.Activate();
                    return Tuple.Create(existing2, false);
                }
            }
            catch
            {
                // If family enumeration fails for any reason, fall through to the
                // duplicate path with the generated fallback name below.
            }

            FamilySymbol newType = null;
            // Duplication is tried first with the source name. If that throws, a second try
            // appends "_auto_" and the current time of day to get a different name. If that also
            // throws, the column gets no target. Either way the symbol is registered under the key
            // of the original name.
            try { newType = template.Duplicate(typeName) as FamilySymbol; }
            catch
            {
                try
                {
                    string suffix = "_auto_" + DateTime.Now.ToString("HHmmss");
                    newType = template.Duplicate(typeName + suffix) as FamilySymbol;
                }
                catch
                {
                    return Tuple.Create((FamilySymbol)null, false);
                }
            }

            // A result that is not a FamilySymbol becomes null through the cast and yields no
            // target.
            if (newType == null)
                return Tuple.Create((FamilySymbol)null, false);

            // Sync section-size parameters from the source structural type onto the
            // new arch type. Without this, every new type inherits the template's
            // dimensions and the swap silently produces wrong-size columns.
            var srcSize = GetTypeSize(srcStrType);
            // When the source type has no known size pair, the new type keeps the template's
            // dimensions.
            if (srcSize != null)
            {
                double w = srcSize.Item1;
                double d = srcSize.Item2;
                string pA = srcSize.Item3;
                string pB = srcSize.Item4;

                Parameter dwA = newType.LookupParameter(pA);
                Parameter dwB = newType.LookupParameter(pB);

                // If the exact source-side names aren't present on the new type,
                // fall back to scanning for any known pair on the destination.
                if (dwA == null || dwB == null)
                {
                    // The scan stops at the first pair present under both names. If none is, dwA
                    // and dwB keep the lookups for the last pair, bw and hw, so either of those
                    // can still be set on its own below.
                    foreach (var pair in SizeParamPairs)
                    {
                        dwA = newType.LookupParameter(pair.Item1);
                        dwB = newType.LookupParameter(pair.Item2);
                        if (dwA != null && dwB != null) break;
                    }
                }

                if (dwA != null && !dwA.IsReadOnly)
                {
                    // Each dimension is set on its own and a failure is ignored, so one unwritable
                    // parameter blocks neither the other nor the type. Example: source b = 1.0 and
                    // h = 1.5 with a new type that has Width and Depth gives Width = 1.0 and Depth
                    // = 1.5.
                    try { dwA.Set(w); } catch { }
                }
                if (dwB != null && !dwB.IsReadOnly)
                {
                    try { dwB.Set(d); } catch { }
                }
            }

            // NewFamilyInstance needs an active symbol, so the new type is activated before it is
            // returned for placement.
            if (!newType.IsActive) newType.Activate();
            archTypes[key] = newType;
            return Tuple.Create(newType, true);
        }

        #endregion

        #region Column geometry capture + placement

        /// <summary>
        /// Returns null rather than zero when the parameter is absent or empty, so ApplyLevelOffset
        /// can tell an unset offset from a real 0 and skip it.
        /// </summary>
        private static double? GetBipDouble(Element e, BuiltInParameter bip)
        {
            Parameter p = e.get_Parameter(bip);
            return (p != null && p.HasValue) ? p.AsDouble() : (double?)null;
        }

        /// <summary>
        /// Same rule for ids: null means absent or empty, and callers test for InvalidElementId
        /// separately.
        /// </summary>
        private static ElementId GetBipId(Element e, BuiltInParameter bip)
        {
            Parameter p = e.get_Parameter(bip);
            return (p != null && p.HasValue) ? p.AsElementId() : null;
        }

        /// <summary>
        /// Snapshot of a source column's placement, taken before the new column exists. Point is
        /// filled whenever a snapshot is returned, while Curve is filled only for curve-driven
        /// columns. Levels and offsets may be null when the source lacks the parameter.
        /// </summary>
        private class GeometryData
        {
            public bool IsCurve;
            public XYZ Point;
            public Curve Curve;
            public double Rotation;
            public ElementId BaseLevelId;
            public ElementId TopLevelId;
            public double? BaseOffset;
            public double? TopOffset;
        }

        /// <summary>
        /// Reads placement geometry, levels, and offsets off a structural column.
        /// Returns null when the location isn't usable.
        /// </summary>
        private static GeometryData GetColumnGeometryData(FamilyInstance col)
        {
            Location loc = col.Location;
            if (loc == null) return null;

            var data = new GeometryData();

            // A curve location is checked first. Its start point stands in as the insertion point,
            // and rotation is fixed at 0 because the curve carries the orientation.
            var lc = loc as LocationCurve;
            if (lc != null && lc.Curve != null)
            {
                data.IsCurve = true;
                data.Curve = lc.Curve;
                data.Point = lc.Curve.GetEndPoint(0);
                data.Rotation = 0.0;
            }
            else
            {
                var lp = loc as LocationPoint;
                if (lp != null && lp.Point != null)
                {
                    data.IsCurve = false;
                    data.Point = lp.Point;
                    // If reading Rotation throws, 0 is stored, which ApplyRotation treats as no
                    // rotation.
                    try { data.Rotation = lp.Rotation; }
                    catch { data.Rotation = 0.0; }
                }
                else
                {
                    // A location that is neither curve nor point leaves nothing to place from, so
                    // Run reports the column and moves on.
                    return null;
                }
            }

            // Levels and offsets are read by built-in id rather than by display name.
            data.BaseLevelId = GetBipId(col, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
            data.TopLevelId = GetBipId(col, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
            data.BaseOffset = GetBipDouble(col, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
            data.TopOffset = GetBipDouble(col, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
            return data;
        }

        /// <summary>
        /// Places the new architectural column as a non-structural instance. The
        /// overload is chosen based on whether the source was curve-based
        /// (typically a slanted structural column).
        /// </summary>
        private static FamilyInstance PlaceArchColumn(GeometryData geo, FamilySymbol target,
                                                       Level baseLevel, Document doc)
        {
            // The curve overload takes start, end and slope from the source. The point overload
            // only gets the location, and rotation and top constraints are applied afterwards.
            // Both overloads pass NonStructural.
            if (geo.IsCurve)
                return doc.Create.NewFamilyInstance(geo.Curve, target, baseLevel, StructuralType.NonStructural);

            return doc.Create.NewFamilyInstance(geo.Point, target, baseLevel, StructuralType.NonStructural);
        }

        /// <summary>
        /// Sets the top level and the base/top offsets. Base level is already set
        /// by the creation call, so only the top level and offsets remain.
        /// </summary>
        private static void ApplyLevelOffset(FamilyInstance newCol, GeometryData geo)
        {
            // Each of the three values is written separately, only when it was captured and the
            // target parameter is writable. A rejected value is ignored and the value from
            // placement stays.
            if (geo.TopLevelId != null && geo.TopLevelId != ElementId.InvalidElementId)
            {
                Parameter pTop = newCol.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                if (pTop != null && !pTop.IsReadOnly)
                {
                    try { pTop.Set(geo.TopLevelId); } catch { }
                }
            }

            if (geo.BaseOffset.HasValue)
            {
                Parameter pBO = newCol.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                if (pBO != null && !pBO.IsReadOnly)
                {
                    try { pBO.Set(geo.BaseOffset.Value); } catch { }
                }
            }

            if (geo.TopOffset.HasValue)
            {
                Parameter pTO = newCol.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                if (pTO != null && !pTO.IsReadOnly)
                {
                    try { pTO.Set(geo.TopOffset.Value); } catch { }
                }
            }
        }

        /// <summary>
        /// Applies the original structural column's rotation about the insertion
        /// point to the new architectural column. Skipped for curve-based
        /// (slanted) columns since those already carry their own orientation.
        /// </summary>
        private static void ApplyRotation(FamilyInstance newCol, GeometryData geo, Document doc)
        {
            if (geo.IsCurve) return;
            // Rotation is in radians, and anything within 1e-9 of zero counts as none, so no
            // transform is applied. Example: a source rotated by π/2 turns the new column a
            // quarter turn about its insertion point.
            if (Math.Abs(geo.Rotation) <= 1e-9) return;

            XYZ pt = geo.Point;
            // The axis is a vertical line of unit length through the insertion point, so the
            // column turns in plan without leaving its location.
            var axis = Line.CreateBound(pt, new XYZ(pt.X, pt.Y, pt.Z + 1.0));
            try
            {
                ElementTransformUtils.RotateElement(doc, newCol.Id, axis, geo.Rotation);
            }
            catch
            {
                // Rotation failures are non-fatal
            }
        }

        #endregion

        #region Join cleanup

        /// <summary>
        /// Unjoins the host from every element it's joined with. Wrapped in
        /// try/catch per join so one failed unjoin doesn't stop the rest.
        /// </summary>
        public static int UnjoinFromAll(Element newCol, Document doc)
        {
            int removed = 0;
            try
            {
                // Only pairs still reported as joined at unjoin time are undone and counted. The
                // result is the number of joins actually removed, or 0 if enumeration fails.
                var joined = JoinGeometryUtils.GetJoinedElements(doc, newCol);
                if (joined == null) return 0;

                // Iterates over a list copy of the joined ids, taken before any unjoin happens.
                foreach (var otherId in joined.ToList())
                {
                    var other = doc.GetElement(otherId);
                    if (other == null) continue;
                    try
                    {
                        if (JoinGeometryUtils.AreElementsJoined(doc, newCol, other))
                        {
                            JoinGeometryUtils.UnjoinGeometry(doc, newCol, other);
                            removed++;
                        }
                    }
                    catch
                    {
                        // One failed unjoin shouldn't abort the rest
                    }
                }
            }
            catch
            {
                // If we can't enumerate joins, just move on
            }
            return removed;
        }

        #endregion

        #region Main run

        /// <summary>
        /// Processes columns in list order and needs an open transaction, because it creates,
        /// modifies and deletes elements. A failure inside one column's processing becomes a
        /// ColumnSwapErrorItem with a reason, and the loop continues. The method returns without
        /// touching result if any required argument is null.
        /// </summary>
        public static void Run(Document doc,
                                UIDocument uidoc,
                                IList<FamilyInstance> strCols,
                                Dictionary<string, FamilySymbol> archTypes,
                                ColumnSwapOptions options,
                                ColumnSwapResult result,
                                Action<int, int, string> progressCallback = null)
        {
            if (doc == null || strCols == null || archTypes == null || options == null || result == null)
                return;

            // Activate arch types: NewFamilyInstance requires an active symbol
            foreach (var at in archTypes.Values.ToList())
            {
                // All pool symbols are activated up front with a single regeneration, instead of
                // being checked before each placement.
                if (!at.IsActive) at.Activate();
            }
            doc.Regenerate();

            // Tag and dimension indexes are built once for the whole run. If building either one
            // throws, that kind of annotation is left out for every column. processedDimIds lasts
            // across all columns of this run and is handed to every dimension transfer.
            Dictionary<ElementId, List<IndependentTag>> tagIndex = null;
            Dictionary<ElementId, List<Dimension>> dimIndex = null;
            HashSet<ElementId> processedDimIds = null;
            if (options.TransferAnnotations)
            {
                try { tagIndex = AnnotationTransfer.BuildTagIndex(doc); }
                catch { tagIndex = null; }
                try { dimIndex = AnnotationTransfer.BuildDimensionIndex(doc); }
                catch { dimIndex = null; }
                processedDimIds = new HashSet<ElementId>();
            }

            var newColIds = new List<ElementId>();
            var sourceColIds = new List<ElementId>();
            var createdTypeNamesAll = new List<string>();

            int total = strCols.Count;
            int processed = 0;

            foreach (var col in strCols)
            {
                // The counter is bumped before reporting, so the first callback reads 1 of total
                // and the last reads total of total, including columns that then fail.
                processed++;
                var typeElem = doc.GetElement(col.GetTypeId()) as ElementType;
                long srcIdVal = col.Id.ToLong();
                string idText = "ID " + srcIdVal.ToString();
                string typeNameLabel = typeElem != null ? typeElem.Name : "(unknown)";

                if (progressCallback != null)
                {
                    // Exceptions from the caller's progress callback are swallowed, so a problem
                    // in the callback does not stop the swap.
                    try { progressCallback(processed, total, typeNameLabel); }
                    catch { }
                }

                try
                {
                    if (typeElem == null)
                    {
                        result.ErrorItems.Add(new ColumnSwapErrorItem
                        {
                            TypeName = typeNameLabel,
                            IdText = idText,
                            SourceElementIdValue = srcIdVal,
                            Reason = "Source type could not be resolved."
                        });
                        continue;
                    }

                    // Lookup and creation may add to archTypes, which belongs to the caller, so a
                    // type created here is seen by later columns and by the caller after the run.
                    var lookup = GetOrCreateArchType(archTypes, typeElem, doc, options.AutoCreateMissingTypes);
                    var target = lookup.Item1;
                    bool wasCreated = lookup.Item2;

                    if (target == null)
                    {
                        result.ErrorItems.Add(new ColumnSwapErrorItem
                        {
                            TypeName = typeNameLabel,
                            IdText = idText,
                            SourceElementIdValue = srcIdVal,
                            Reason = options.AutoCreateMissingTypes
                                ? "Target type could not be created."
                                : "No matching arch type and auto-create is off."
                        });
                        continue;
                    }
                    // Names are recorded when this column caused a creation, and the final list is
                    // de-duplicated at the end.
                    if (wasCreated)
                    {
                        createdTypeNamesAll.Add(typeElem.Name);
                    }

                    var geo = GetColumnGeometryData(col);
                    if (geo == null)
                    {
                        result.ErrorItems.Add(new ColumnSwapErrorItem
                        {
                            TypeName = typeNameLabel,
                            IdText = idText,
                            SourceElementIdValue = srcIdVal,
                            Reason = "No usable location (point or curve) on the column."
                        });
                        continue;
                    }

                    // Fallback to first level in doc if base level missing
                    ElementId levelId = geo.BaseLevelId;
                    // A missing or invalid base level falls back to the first Level the collector
                    // returns. A document with no levels fails the column.
                    if (levelId == null || levelId == ElementId.InvalidElementId)
                    {
                        Level firstLevel = new FilteredElementCollector(doc)
                            .OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                        if (firstLevel == null)
                        {
                            result.ErrorItems.Add(new ColumnSwapErrorItem
                            {
                                TypeName = typeNameLabel,
                                IdText = idText,
                                SourceElementIdValue = srcIdVal,
                                Reason = "No level found in the document."
                            });
                            continue;
                        }
                        levelId = firstLevel.Id;
                    }

                    var baseLevel = doc.GetElement(levelId) as Level;
                    var newCol = PlaceArchColumn(geo, target, baseLevel, doc);

                    if (newCol == null)
                    {
                        result.ErrorItems.Add(new ColumnSwapErrorItem
                        {
                            TypeName = typeNameLabel,
                            IdText = idText,
                            SourceElementIdValue = srcIdVal,
                            Reason = "NewFamilyInstance returned null."
                        });
                        continue;
                    }

                    // Order matters here: top level and offsets first, then rotation, then the
                    // parameter copy. The copy skips level and offset names and built-ins, so it
                    // cannot undo the constraints set here.
                    ApplyLevelOffset(newCol, geo);

                    ApplyRotation(newCol, geo, doc);

                    result.ParametersCopied += CopyUserData(col, newCol, result);

                    // Annotation transfer runs while the source column still exists, because
                    // sources are deleted only after the loop. Its failures are swallowed per
                    // column, so the placed column is kept.
                    if (options.TransferAnnotations)
                    {
                        if (tagIndex != null)
                        {
                            try { AnnotationTransfer.TransferTagsForColumn(col.Id, newCol, tagIndex, doc, result); }
                            catch { /* never break column creation because of tags */ }
                        }
                        if (dimIndex != null && processedDimIds != null)
                        {
                            try
                            {
                                AnnotationTransfer.TransferDimensionsForColumn(
                                    col.Id, col, newCol, dimIndex, processedDimIds, doc, result);
                            }
                            catch { /* never break column creation because of dims */ }
                        }
                    }

                    // Only columns that reach this point are queued for deletion, so a column that
                    // fails keeps its structural original in the model.
                    newColIds.Add(newCol.Id);
                    sourceColIds.Add(col.Id);
                    result.CreatedCount++;

                    result.SuccessItems.Add(new ColumnSwapSuccessItem
                    {
                        TypeName = typeNameLabel,
                        IdText = "ID " + newCol.Id.ToLong().ToString(),
                        NewElementIdValue = newCol.Id.ToLong()
                    });
                }
                catch (Exception ex)
                {
                    // Unexpected exceptions are cut down by TruncateMessage. The source id is
                    // still reported, and that column is not deleted.
                    result.ErrorItems.Add(new ColumnSwapErrorItem
                    {
                        TypeName = typeNameLabel,
                        IdText = idText,
                        SourceElementIdValue = srcIdVal,
                        Reason = TruncateMessage(ex.Message)
                    });
                }
            }

            // Delete all source columns in one bulk call
            if (sourceColIds.Count > 0)
            {
                try
                {
                    // One Delete call removes every replaced source. If it throws, DeletedCount
                    // stays unchanged and a single error row with source id 0 stands for the whole
                    // batch.
                    doc.Delete(sourceColIds);
                    result.DeletedCount = sourceColIds.Count;
                }
                catch (Exception ex)
                {
                    result.ErrorItems.Add(new ColumnSwapErrorItem
                    {
                        TypeName = "(bulk delete)",
                        IdText = "",
                        SourceElementIdValue = 0,
                        Reason = "Delete failed: " + TruncateMessage(ex.Message)
                    });
                }
            }

            // Regenerates after placement and deletion, before joins are read in the unjoin pass.
            doc.Regenerate();

            // Unjoin post-pass
            if (options.UnjoinAfterPlacement)
            {
                // Only the new columns are unjoined, each looked up again by id, and any id that
                // no longer resolves is skipped.
                foreach (var newId in newColIds)
                {
                    var el = doc.GetElement(newId);
                    if (el != null)
                    {
                        result.UnjoinCount += UnjoinFromAll(el, doc);
                    }
                }
            }

            // Names are de-duplicated and sorted with ordinal, case-sensitive comparison, so "C30"
            // and "c30" would both remain and upper-case letters sort before lower-case ones.
            result.AutoCreatedTypes = createdTypeNamesAll
                .Distinct(StringComparer.Ordinal)
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Example: a 200-character message becomes its first 160 characters plus an ellipsis, 161
        /// in all. A null or empty message becomes "(no message)".
        /// </summary>
        private static string TruncateMessage(string s)
        {
            if (string.IsNullOrEmpty(s)) return "(no message)";
            return s.Length <= 160 ? s : s.Substring(0, 160) + "…";
        }

        #endregion

        #region Collectors

        /// <summary>
        /// Collects architectural columns in the document keyed first by family
        /// name and then by symbol name (both lower-cased) for O(1) lookup from
        /// the runner match loop.
        /// </summary>
        public static Dictionary<string, Dictionary<string, FamilySymbol>> GetArchColumnFamilies(Document doc)
        {
            // Family names group case-insensitively, and inside a family each symbol is keyed by
            // its lower-cased name. When two symbols land on one key, the one enumerated later
            // replaces the earlier. Symbols without a family go under "(unknown)". OST_Columns is
            // the architectural column category, as opposed to OST_StructuralColumns used by the
            // structural collectors.
            var result = new Dictionary<string, Dictionary<string, FamilySymbol>>(StringComparer.OrdinalIgnoreCase);
            var archCols = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Columns)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>();

            foreach (var sym in archCols)
            {
                string famName = sym.Family != null ? sym.Family.Name : "(unknown)";
                Dictionary<string, FamilySymbol> byName;
                if (!result.TryGetValue(famName, out byName))
                {
                    byName = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
                    result[famName] = byName;
                }
                byName[sym.Name.ToLowerInvariant()] = sym;
            }
            return result;
        }

        /// <summary>
        /// Collects all structural columns placed in the given view.
        /// </summary>
        public static List<FamilyInstance> GetStrColumnsActiveView(Document doc, View view)
        {
            // A collector scoped to the view id returns only elements visible in that view.
            // WhereElementIsNotElementType drops types, and OfType keeps only FamilyInstance
            // objects.
            return new FilteredElementCollector(doc, view.Id)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .OfType<FamilyInstance>()
                .ToList();
        }

        /// <summary>
        /// Collects structural columns currently selected in the document.
        /// </summary>
        public static List<FamilyInstance> GetStrColumnsSelected(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            // Selected elements that are not family instances, or not in the structural column
            // category, are dropped without notice. An empty selection gives an empty list.
            var selIds = uidoc.Selection.GetElementIds();
            var result = new List<FamilyInstance>();
            foreach (var id in selIds)
            {
                var el = doc.GetElement(id) as FamilyInstance;
                if (el != null && el.Category != null &&
                    el.Category.Id.EqualsBuiltInCategory(BuiltInCategory.OST_StructuralColumns))
                {
                    result.Add(el);
                }
            }
            return result;
        }

        #endregion
    }
}
