/*
 * Rotates a batch of model elements about vertical axes by a caller-given angle inside a single
 * transaction. Execute takes ids from an explicit array or from SubsetStore, and rejects zero
 * angles and oversized batches before touching the document. It then drops missing and pinned
 * elements. Each remaining element is rotated either about its own point from GetCenter, or as one
 * batch about a shared pivot with a per-element retry if the batch call throws. Every success and
 * failure is recorded in a BulkOutcome, whose counts, ids and subset id form the response.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.Elements
{
    /// <summary>
    /// Rotate elements about a vertical (Z) axis through a pivot point. Most
    /// Revit rotations the AI is asked for are "spin it around its base" or
    /// "orient N-S" operations — the pivot is the natural axis.
    ///
    /// Accepts an explicit `pivotX/pivotY` (feet), or "aboutOwnCenter=true"
    /// which rotates each element about its own location point, the midpoint of
    /// its location curve, or else the centre of its bounding box.
    /// </summary>
    internal static class RotateElementTool
    {
        /// <summary>
        /// Applied to the resolved id count before any document access, whether the ids came from
        /// elementIds or from a subset.
        /// </summary>
        private const int MaxBatchSize = 500;

        [PilotTool(
            "rotate_element",
            "Rotates elements about a vertical axis through (pivotX, pivotY) in feet, by an angle " +
            "in DEGREES. Positive = counter-clockwise. Pass either `elementIds` OR `subsetId` (from a " +
            "prior listing tool). Use for 'rotate this column 45° around its base'. Capped at " +
            "500 per call.",
            ReadOnly = false,
            Category = "Elements",
            Summary = "Rotates elements about a vertical axis at (pivotX, pivotY) by angle (degrees).")]
        public static async Task<object> Execute(
            [PilotParam("Rotation angle in degrees. Positive = counter-clockwise.", Required = true)]
            double angleDegrees = 0.0,
            [PilotParam("Pivot X in feet. Default: 0.", Required = false)]
            double pivotX = 0.0,
            [PilotParam("Pivot Y in feet. Default: 0.", Required = false)]
            double pivotY = 0.0,
            [PilotParam("If true, ignore pivotX/Y and rotate each element about its own " +
                        "location/centroid. Default: false.", Required = false)]
            bool aboutOwnCenter = false,
            [PilotParam("Element ids to rotate. Use this OR subsetId.", Required = false)]
            long[] elementIds = null,
            [PilotParam("Subset reference (e.g. 'set_a4f2b1c8') from a prior listing tool. " +
                        "Use this OR elementIds.", Required = false)]
            string subsetId = null)
        {
            // Angles within 1e-9 degrees of zero count as no rotation and are refused, so a
            // missing angle, which defaults to 0, is rejected here too.
            if (Math.Abs(angleDegrees) < 1e-9)
            {
                return new { success = false, error = "Rotation angle is zero — nothing to do." };
            }

            // elementIds wins whenever it has at least one entry; an empty array falls through to
            // subsetId. A subset that resolves to null is reported as expired, while one that
            // resolves to an empty list ends in the 'Provide either' error below.
            List<long> idList = null;
            if (elementIds != null && elementIds.Length > 0)
                idList = new List<long>(elementIds);
            else if (!string.IsNullOrWhiteSpace(subsetId))
            {
                idList = SubsetStore.Resolve(subsetId);
                if (idList == null)
                    return new { success = false,
                                 error = $"subset_id '{subsetId}' not found or expired. " +
                                         "Re-query the source listing tool to get a fresh id." };
            }
            if (idList == null || idList.Count == 0)
                return new { success = false, error = "Provide either elementIds or subsetId." };
            if (idList.Count > MaxBatchSize)
            {
                return new {
                    success = false,
                    totalRequested = idList.Count,
                    maxBatchSize = MaxBatchSize,
                    message = $"Batch size {idList.Count} exceeds the {MaxBatchSize}-element cap. " +
                              "Split the subset into smaller calls."
                };
            }

            return await RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return new { success = false, error = "No active Revit document." };

                // Revit takes radians: 90 degrees becomes 90 × π / 180 ≈ 1.5708. Positive angles
                // follow the right-hand rule about the upward axis, which is counter-clockwise
                // seen from above.
                double radians = angleDegrees * Math.PI / 180.0;
                var outcome = new BulkOutcome();
                var elements = new List<Element>();
                // Ids that do not convert, do not resolve, or name a pinned element are recorded
                // as failures and left out. If none remain, the call returns the grouped failures
                // without opening a transaction.
                foreach (long rawId in idList)
                {
                    var id = IdUtil.FromLong(rawId);
                    var el = id == null || id == ElementId.InvalidElementId ? null : doc.GetElement(id);
                    if (el == null) { outcome.Failed(rawId, "Element not found"); continue; }
                    if (el.Pinned)  { outcome.Failed(rawId, "Element is pinned"); continue; }
                    elements.Add(el);
                }
                if (elements.Count == 0)
                    return new { success = false, error = "No rotatable elements.", failures = outcome.FailureGroups() };

                try
                {
                    using (var t = new Transaction(doc, "Rotate elements"))
                    {
                        _ = t.Start();
                        // Own-center mode builds a separate one-foot vertical axis for each
                        // element, so each one spins in place. A failure on one element is
                        // recorded and the loop goes on with the rest inside the same transaction.
                        if (aboutOwnCenter)
                        {
                            foreach (var el in elements)
                            {
                                var center = GetCenter(el);
                                var axis = Line.CreateBound(center, center + XYZ.BasisZ);
                                try
                                {
                                    ElementTransformUtils.RotateElement(doc, el.Id, axis, radians);
                                    outcome.Succeeded(IdUtil.ToLong(el.Id));
                                }
                                catch (Exception ex) { outcome.Failed(IdUtil.ToLong(el.Id), ex.Message); }
                            }
                        }
                        else
                        {
                            // The pivot gets Z = 0, which does not change the result because the
                            // axis is vertical: rotating about a vertical line through (x, y, 0)
                            // is the same as rotating about one through (x, y, z) at any height.
                            var pivot = new XYZ(pivotX, pivotY, 0.0);
                            var axis = Line.CreateBound(pivot, pivot + XYZ.BasisZ);
                            // Rotate the whole batch in one call.
                            var ids = new List<ElementId>();
                            foreach (var el in elements) ids.Add(el.Id);
                            try
                            {
                                // No success is recorded until the batch call returns. If it
                                // throws, the catch below retries each element alone against the
                                // same axis and records each outcome separately.
                                ElementTransformUtils.RotateElements(doc, ids, axis, radians);
                                foreach (var el in elements) outcome.Succeeded(IdUtil.ToLong(el.Id));
                            }
                            catch
                            {
                                // Partial failure path: fall back to per-element.
                                foreach (var el in elements)
                                {
                                    try
                                    {
                                        ElementTransformUtils.RotateElement(doc, el.Id, axis, radians);
                                        outcome.Succeeded(IdUtil.ToLong(el.Id));
                                    }
                                    catch (Exception ex) { outcome.Failed(IdUtil.ToLong(el.Id), ex.Message); }
                                }
                            }
                        }
                        // Commit runs even when some elements failed, so the successful rotations
                        // are kept. An exception escaping the block leaves the transaction
                        // uncommitted instead.
                        _ = t.Commit();
                    }
                }
                catch (Exception ex)
                {
                    return new { success = false, error = "Rotate transaction failed: " + ex.Message };
                }

                // success is true when at least one element rotated, so a partial result still
                // reports success and lists its failures. pivotXY is null in own-center mode
                // because pivotX and pivotY were not used.
                return new
                {
                    success = outcome.SuccessCount > 0,
                    angleDegrees,
                    pivotXY = aboutOwnCenter ? null : (object)new { x = pivotX, y = pivotY },
                    aboutOwnCenter,
                    rotatedCount = outcome.SuccessCount,
                    failedCount = outcome.FailureCount,
                    rotatedIds = outcome.IdsOrNull(),
                    rotated_success_subset_id = outcome.SubsetIdOrNull("rotate_success"),
                    failures = outcome.FailureGroups()
                };
            }, "rotate_element");
        }

        /// <summary>
        /// Rotation pivot: location point, midpoint of the location curve, or the
        /// centre of the bounding box.
        /// </summary>
        private static XYZ GetCenter(Element el)
        {
            // Tries the element's location first: a LocationPoint gives its point, and a
            // LocationCurve gives the average of its two endpoints. Example: a wall from (0,0,0)
            // to (10,4,0) pivots at (5,2,0). For an arc this is the midpoint of the chord, not of
            // the arc itself.
            try
            {
                if (el.Location is LocationPoint lp && lp.Point != null) return lp.Point;
                if (el.Location is LocationCurve lc && lc.Curve != null)
                    return (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) * 0.5;
            }
            catch { }
            // With no usable location, the centre of the model bounding box (no view passed) is
            // used. Exceptions from either attempt are swallowed so the next fallback still runs.
            try
            {
                var bb = el.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            // Without a location or a bounding box, the element rotates about the project origin.
            return XYZ.Zero;
        }
    }
}
