/*
 * Builds the fixed set of diagnostic checks and derives id/title pairs from those same instances,
 * so each title comes from the check object itself. AllInfos calls CreateAll on every call and
 * keeps only the Id and Title of each fresh instance. IsHeavy is a separate lookup over a
 * hard-coded id set.
 */
using System.Collections.Generic;
using System.Linq;
using PelveRio.ModelDoctor.Checks;

namespace PelveRio.ModelDoctor.Core
{
    public sealed class CheckInfo
    {
        public string Id;
        public string Title;

        public CheckInfo(string id, string title)
        {
            Id = id;
            Title = title;
        }
    }

    public static class CheckCatalog
    {
        /// <summary>
        /// Ids listed here are matched ordinally, so case must match exactly: "Unused" would not
        /// count as heavy.
        /// </summary>
        private static readonly HashSet<string> HeavyIds = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "unused", "duplicate_types", "parameter_health", "in_place_families"
        };

        /// <summary>
        /// The array order is the order AllInfos reports the checks in.
        /// </summary>
        public static IDiagnosticCheck[] CreateAll()
        {
            return new IDiagnosticCheck[]
            {
                new WarningsCheck(),
                new UnusedElementsCheck(),
                new DuplicateTypesCheck(),
                new UntaggedCheck(),
                new ParameterHealthCheck(),
                new CadImportsCheck(),
                new InPlaceFamiliesCheck(),
                new UnplacedRoomsCheck(),
                new NamingCheck(),
                new UnplacedViewsCheck(),
                new ViewsWithoutTemplateCheck(),
                new UnusedViewTemplatesCheck(),
                new EmptySheetsCheck()
            };
        }

        public static List<CheckInfo> AllInfos()
        {
            return CreateAll().Select(c => new CheckInfo(c.Id, c.Title)).ToList();
        }

        public static bool IsHeavy(string id)
        {
            // A null or empty id returns false before the set is consulted.
            return !string.IsNullOrEmpty(id) && HeavyIds.Contains(id);
        }
    }
}
