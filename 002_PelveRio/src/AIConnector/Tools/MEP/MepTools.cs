/*
 * Exposes three tools that create ducts, pipes and logical MEP systems in the active Revit
 * document. Each tool runs its work through RevitApiBridge.InvokeAsync and returns either an
 * anonymous result object or a ToolError. Duct and pipe creation follow the same pipeline: resolve
 * the level, resolve the element type and system type through ResolveType, reject coincident
 * endpoints, then create the element inside a single transaction. System creation gathers
 * unconnected connectors of one domain from the given elements via GetConnectorManager. It then
 * calls the document's creation API with a classification chosen by ParseEnum. Every validation
 * returns early, so a transaction is opened only after all inputs have resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelveRio.AIConnector.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using PelveRio.Core.Utils;

namespace PelveRio.AIConnector.Tools.MEP
{
    /// <summary>
    /// Mechanical / plumbing tools — create ducts, pipes, and systems.
    /// Ducts/pipes are largely parameterized; system creation from connectors
    /// is advanced and carries honest guidance.
    /// </summary>
    internal static class MepTools
    {
        /// <summary>
        /// The level, duct type and system type are resolved in that order, and the first error is
        /// returned as is, before any model change. Only once all three have resolved are the
        /// endpoints checked and the duct created.
        /// </summary>
        [PilotTool("create_duct",
            "Creates a duct between two 3D points (Revit internal feet). " +
            "Smart defaults: omitted level → lowest level; omitted ductType → first duct type; " +
            "omitted systemType → first mechanical system type. Use for 'add a duct from A to B'. " +
            "Returns the new duct id.",
            ReadOnly = false, Category = "MEP", Summary = "Creates a duct between two points.")]
        public static Task<object> CreateDuct(
            [PilotParam("Start X (feet).", Required = true)] double startX,
            [PilotParam("Start Y (feet).", Required = true)] double startY,
            [PilotParam("Start Z (feet).", Required = true)] double startZ,
            [PilotParam("End X (feet).", Required = true)] double endX,
            [PilotParam("End Y (feet).", Required = true)] double endY,
            [PilotParam("End Z (feet).", Required = true)] double endZ,
            [PilotParam("Level name. Default: lowest level.")] string? levelName = null,
            [PilotParam("Duct type name. Default: first available.")] string? ductType = null,
            [PilotParam("Mechanical system type name. Default: first available.")] string? systemType = null)
        {
            // Everything inside the lambda runs through RevitApiBridge under the tool name
            // "create_duct". Whatever the lambda returns, whether a ToolError or the anonymous
            // success object, becomes the task result.
            return RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return ToolError.NoActiveDocument();

                // ResolveLevel hands back a tuple. A non-null error is passed straight back to the
                // caller.
                var (level, levelError) = ElementResolver.ResolveLevel(doc, levelName);
                if (levelError != null) return levelError;

                // With ductType blank, ResolveType takes the first DuctType the collector yields.
                // It reports an error when the project has none, or when the given name matches
                // none of them.
                var resolvedDuctType = ResolveType<DuctType>(doc, ductType, "duct type", out var dtError);
                if (dtError != null) return dtError;

                var resolvedSysType = ResolveType<MechanicalSystemType>(doc, systemType, "mechanical system type", out var stError);
                if (stError != null) return stError;

                var start = new XYZ(startX, startY, startZ);
                var end = new XYZ(endX, endY, endZ);
                // Endpoints closer than 1e-6 feet count as identical. For example, (0,0,10) to
                // (0,0,10) has length 0 and fails, as does (0,0,0) to (0.0000001,0,0).
                if ((end - start).GetLength() < 1e-6)
                    return ToolError.Fail("Start and end points are the same.");

                Duct? duct;
                try
                {
                    // The using declaration disposes the transaction when the try block exits. If
                    // Duct.Create throws, Commit is never reached.
                    using var t = new Transaction(doc, "Create duct");
                    t.Start();
                    // The null-forgiving operators rely on the earlier error checks having passed.
                    duct = Duct.Create(doc,
                        resolvedSysType!.Id,
                        resolvedDuctType!.Id,
                        level!.Id,
                        start, end);
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // A failure in Start, Create or Commit becomes a failure result carrying the
                    // exception message.
                    return ToolError.Fail("Duct creation failed: " + ex.Message);
                }

                // The resolved type and system names are echoed back, so a caller who relied on
                // defaults learns which ones were used.
                return new
                {
                    created = true,
                    ductId = ElementResolver.Describe(doc, duct),
                    ductType = resolvedDuctType!.Name,
                    systemType = resolvedSysType!.Name,
                    message = $"Created duct '{resolvedDuctType.Name}' on level '{level!.Name}'."
                };
            }, "create_duct");
        }

        /// <summary>
        /// Same flow as CreateDuct, but with PipeType and PipingSystemType resolved through
        /// ResolveType and Pipe.Create in place of Duct.Create.
        /// </summary>
        [PilotTool("create_pipe",
            "Creates a pipe between two 3D points (Revit internal feet). " +
            "Smart defaults: omitted level → lowest level; omitted pipeType → first pipe type; " +
            "omitted systemType → first piping system type. Use for 'add a pipe from A to B'. " +
            "Returns the new pipe id.",
            ReadOnly = false, Category = "MEP", Summary = "Creates a pipe between two points.")]
        public static Task<object> CreatePipe(
            [PilotParam("Start X (feet).", Required = true)] double startX,
            [PilotParam("Start Y (feet).", Required = true)] double startY,
            [PilotParam("Start Z (feet).", Required = true)] double startZ,
            [PilotParam("End X (feet).", Required = true)] double endX,
            [PilotParam("End Y (feet).", Required = true)] double endY,
            [PilotParam("End Z (feet).", Required = true)] double endZ,
            [PilotParam("Level name. Default: lowest level.")] string? levelName = null,
            [PilotParam("Pipe type name. Default: first available.")] string? pipeType = null,
            [PilotParam("Piping system type name. Default: first available.")] string? systemType = null)
        {
            return RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return ToolError.NoActiveDocument();

                var (level, levelError) = ElementResolver.ResolveLevel(doc, levelName);
                if (levelError != null) return levelError;

                var resolvedPipeType = ResolveType<PipeType>(doc, pipeType, "pipe type", out var ptError);
                if (ptError != null) return ptError;

                var resolvedSysType = ResolveType<PipingSystemType>(doc, systemType, "piping system type", out var stError);
                if (stError != null) return stError;

                var start = new XYZ(startX, startY, startZ);
                var end = new XYZ(endX, endY, endZ);
                // Same zero-length rule as for ducts: segments under 1e-6 feet are refused before
                // any transaction starts.
                if ((end - start).GetLength() < 1e-6)
                    return ToolError.Fail("Start and end points are the same.");

                Pipe? pipe;
                try
                {
                    using var t = new Transaction(doc, "Create pipe");
                    t.Start();
                    pipe = Pipe.Create(doc,
                        resolvedSysType!.Id,
                        resolvedPipeType!.Id,
                        level!.Id,
                        start, end);
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Exceptions from the transaction or from Pipe.Create are reported with their
                    // message rather than rethrown.
                    return ToolError.Fail("Pipe creation failed: " + ex.Message);
                }

                return new
                {
                    created = true,
                    pipeId = ElementResolver.Describe(doc, pipe),
                    pipeType = resolvedPipeType!.Name,
                    systemType = resolvedSysType!.Name,
                    message = $"Created pipe '{resolvedPipeType.Name}' on level '{level!.Name}'."
                };
            }, "create_pipe");
        }

        /// <summary>
        /// The requested domain decides both which connectors are collected and which creation call
        /// and classification enum are used.
        /// </summary>
        [PilotTool("create_mep_system",
            "Creates a logical MEP system from a set of elements that have free (unconnected) " +
            "connectors of the right domain. domain='mechanical' (duct) or 'piping'. Pass the " +
            "element ids to include. systemType is the system classification (e.g. 'SupplyAir' " +
            "for mechanical, 'SupplyHydronic' for piping); defaults are applied if omitted. " +
            "This is an advanced operation — if the elements lack compatible free connectors it " +
            "will fail with guidance to use execute_revit_code.",
            ReadOnly = false, Category = "MEP", Summary = "Creates a mechanical or piping system from element connectors.")]
        public static Task<object> CreateMepSystem(
            [PilotParam("Element ids to include in the system.", Required = true)]
            long[] elementIds,
            [PilotParam("Domain: 'mechanical' (default) or 'piping'.")] string? domain = "mechanical",
            [PilotParam("System classification (e.g. 'SupplyAir', 'SupplyHydronic'). Default applied if omitted.")]
            string? systemType = null)
        {
            return RevitApiBridge.InvokeAsync(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null) return ToolError.NoActiveDocument();

                // A null or empty id array fails before any element lookup.
                if (elementIds == null || elementIds.Length == 0)
                    return ToolError.Fail("No element ids provided.", "Pass the ids of MEP elements with free connectors.");

                // Only "piping", trimmed and compared case-insensitively, selects piping. Null
                // defaults to "mechanical", and any other value also falls through to HVAC. For
                // example, " Piping " gives piping, while "electrical" gives mechanical.
                var isPiping = string.Equals((domain ?? "mechanical").Trim(), "piping", StringComparison.OrdinalIgnoreCase);
                var requiredDomain = isPiping ? Domain.DomainPiping : Domain.DomainHvac;

                // collected gathers qualifying connectors across all elements. skipped records the
                // ids that contributed none. total counts the inserted connectors.
                var collected = new ConnectorSet();
                var skipped = new List<long>();
                int total = 0;

                // Distinct processes a repeated id only once. For example, [5, 5, 7] visits 5 and
                // 7, so element 5's connectors are not inserted twice.
                foreach (var id in elementIds.Distinct())
                {
                    var el = ElementResolver.ById(doc, id);
                    // GetConnectorManager returns null for a null element, so ids that do not
                    // resolve end up in skipped along with non-MEP elements.
                    var cm = GetConnectorManager(el);
                    if (cm == null) { skipped.Add(id); continue; }

                    bool any = false;
                    foreach (Connector c in cm.Connectors)
                    {
                        // A connector whose Domain or IsConnected read throws is silently passed
                        // over instead of aborting the whole collection.
                        try
                        {
                            if (c.Domain != requiredDomain) continue;
                            if (c.IsConnected) continue;
                            collected.Insert(c);
                            any = true;
                            total++;
                        }
                        catch { }
                    }
                    // An element with a connector manager is still listed as skipped when none of
                    // its connectors matched the domain or all were already connected.
                    if (!any) skipped.Add(id);
                }

                // The failure lists each skipped id as "id N", so the caller can see which inputs
                // contributed nothing.
                if (total < 1)
                {
                    return ToolError.Fail(
                        "No free " + (isPiping ? "piping" : "mechanical") + " connectors found on the given elements.",
                        "Ensure the elements are MEP components with unconnected connectors of the right domain, " +
                        "or build the system with execute_revit_code.",
                        skipped.Select(s => $"id {s}"));
                }

                Element system;
                try
                {
                    using var t = new Transaction(doc, "Create MEP system");
                    t.Start();
                    if (isPiping)
                    {
                        // An unparseable or blank systemType falls back to SupplyHydronic. The
                        // null first argument means no base equipment connector is given.
                        var pType = ParseEnum(systemType, PipeSystemType.SupplyHydronic);
                        system = doc.Create.NewPipingSystem(null, collected, pType);
                    }
                    else
                    {
                        // The mechanical path falls back to SupplyAir when systemType is blank or
                        // does not parse.
                        var dType = ParseEnum(systemType, DuctSystemType.SupplyAir);
                        system = doc.Create.NewMechanicalSystem(null, collected, dType);
                    }
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Creation or commit errors are reported with a hint toward execute_revit_code
                    // instead of being rethrown.
                    return ToolError.Fail("MEP system creation failed: " + ex.Message,
                        "The connectors may be incompatible or already in a system. Try execute_revit_code for full control.");
                }

                // connectorsConnected reports the count of connectors collected before creation.
                return new
                {
                    created = true,
                    systemId = (long)IdUtil.ToLong(system.Id),
                    domain = isPiping ? "piping" : "mechanical",
                    connectorsConnected = total,
                    message = $"Created {(isPiping ? "piping" : "mechanical")} system from {total} connector(s)."
                };
            }, "create_mep_system");
        }

        /// <summary>
        /// Collects every element of class T, and reports an error only when the project holds
        /// none, or when a non-blank name matches nothing. A blank name yields the first element in
        /// collector order. Otherwise the trimmed name is compared case-insensitively with each
        /// type name. For example, " Round Duct " matches "round duct". On a miss, the not-found
        /// error lists all available names. The out error is always assigned, and callers check it
        /// before using the result.
        /// </summary>
        private static T? ResolveType<T>(Document doc, string? name, string label, out object? error)
            where T : Element
        {
            error = null;
            var types = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();
            if (types.Count == 0)
            {
                error = ToolError.Fail($"No {label} available in this project.", $"Load or define a {label} first.");
                return null;
            }

            if (string.IsNullOrWhiteSpace(name))
                return types.First();

            var match = types.FirstOrDefault(t => string.Equals(t.Name, name!.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                error = ToolError.NotFound(label, name!, types.Select(t => t.Name));
                return null;
            }
            return match;
        }

        /// <summary>
        /// Family instances expose connectors through their MEPModel, while ducts, pipes and other
        /// MEPCurve elements expose them directly. Null elements, other element kinds and any
        /// exception thrown while reading yield null.
        /// </summary>
        private static ConnectorManager? GetConnectorManager(Element? el)
        {
            if (el == null) return null;
            try
            {
                if (el is FamilyInstance fi && fi.MEPModel != null)
                    return fi.MEPModel.ConnectorManager;
                if (el is MEPCurve mc)
                    return mc.ConnectorManager;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Parsing is case-insensitive on the trimmed value, and blank or unrecognised input
        /// returns fallback. For example, "supplyair" parses to SupplyAir. Enum.TryParse also
        /// accepts numeric strings such as "1".
        /// </summary>
        private static TEnum ParseEnum<TEnum>(string? value, TEnum fallback) where TEnum : struct
        {
            return !string.IsNullOrWhiteSpace(value) && Enum.TryParse<TEnum>(value!.Trim(), true, out var parsed)
                ? parsed
                : fallback;
        }
    }
}
