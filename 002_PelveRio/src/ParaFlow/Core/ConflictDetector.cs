/*
 * Finds three-way conflicts between Excel values, the live Revit model and the snapshot saved
 * under the profile's name at the last sync. Detect only visits elements whose UniqueId appears in
 * both the snapshot and the Excel data. For each of those it walks the snapshot's parameter names
 * and fetches the Revit value through the caller's getter. A cell is reported only when Excel and
 * Revit have both moved away from the snapshot and still disagree with each other. Each such cell
 * is added to the ConflictResult list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelveRio.ParaFlow.Persistence;
using PelveRio.Core.Utils;
using PelveRio.ParaFlow.Profiles;

namespace PelveRio.ParaFlow.Core
{
    public class ConflictCell
    {
        public string UniqueId { get; set; }
        public long ElementId { get; set; }
        public string ParameterName { get; set; }
        public bool IsInstance { get; set; }
        public Guid? SharedGuid { get; set; }
        public string ExcelValue { get; set; }
        public string RevitValue { get; set; }
        public string SnapshotValue { get; set; }
        public ConflictResolution Resolution { get; set; }
    }

    public class ConflictResult
    {
        /// <summary>
        /// Starts as an empty list, so callers can add or iterate without a null check;
        /// HasConflicts still guards against the list being set to null.
        /// </summary>
        public List<ConflictCell> Conflicts { get; set; } = new();
        public bool HasConflicts => Conflicts != null && Conflicts.Count > 0;
    }

    public static class ConflictDetector
    {
        public static ConflictResult Detect(ParamSyncProfile profile,
            IExcelValueReader excelReader,
            IEnumerable<Element> revitElements,
            Func<Element, string, string> revitValueGetter)
        {
            var result = new ConflictResult();
            // Any missing input returns the empty result instead of throwing: no profile, an empty
            // snapshot, no Excel values or no elements.
            if (profile == null) return result;

            var snapshot = SnapshotStore.Load(profile.Name);
            if (snapshot?.Values == null || snapshot.Values.Count == 0) return result;

            var excelData = excelReader?.ReadValues();
            if (excelData == null || excelData.Count == 0) return result;

            var elementsList = revitElements?.ToList();
            if (elementsList == null || elementsList.Count == 0) return result;

            foreach (var el in elementsList)
            {
                if (el == null) continue;
                var uid = el.UniqueId;
                if (string.IsNullOrEmpty(uid)) continue;
                if (!snapshot.Values.TryGetValue(uid, out var snapRow)) continue;
                if (!excelData.TryGetValue(uid, out var excelRow)) continue;

                // Only parameters recorded in the snapshot are compared, so Excel columns or Revit
                // parameters absent from the snapshot are never reported.
                foreach (var kv in snapRow)
                {
                    var paramName = kv.Key;
                    var snapVal = kv.Value ?? "";
                    excelRow.TryGetValue(paramName, out var excelVal);
                    excelVal = excelVal ?? "";
                    var revitVal = "";
                    try
                    {
                        // A null getter, or one that throws, leaves the Revit value as an empty
                        // string, so an unreadable parameter compares like a blank one.
                        var raw = revitValueGetter != null ? revitValueGetter(el, paramName) : null;
                        revitVal = raw ?? "";
                    }
                    catch { }

                    var excelDiff = !string.Equals(excelVal, snapVal, StringComparison.Ordinal);
                    var revitDiff = !string.Equals(revitVal, snapVal, StringComparison.Ordinal);
                    // Example: snapshot "A", Excel "B" and Revit "C" is reported. Excel "B" with
                    // Revit "A" is skipped because only Excel changed. Excel "B" with Revit "B"
                    // passes this test but is dropped by the next check because both sides agree.
                    if (!excelDiff || !revitDiff) continue;
                    if (string.Equals(excelVal, revitVal, StringComparison.Ordinal)) continue;

                    long eid = 0;
                    // If the id cannot be converted, the cell is still recorded, with ElementId 0.
                    try { eid = IdUtil.ToLong(el.Id); } catch { }

                    result.Conflicts.Add(new ConflictCell
                    {
                        UniqueId = uid,
                        ElementId = eid,
                        ParameterName = paramName,
                        ExcelValue = excelVal,
                        RevitValue = revitVal,
                        SnapshotValue = snapVal,
                    });
                }
            }

            return result;
        }
    }
}
