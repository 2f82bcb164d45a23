/*
 * Supplies small helpers for option lists. FriendlyOption pairs a key with the label a list shows,
 * and two options count as the same when their keys match. ViewTypeLabels turns ViewType enum
 * names into readable labels and holds a set of view types grouped for exclusion.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DB = Autodesk.Revit.DB;

namespace PelveRio.Deliver.Core.Util
{
    public sealed class FriendlyOption<TKey>
    {
        public TKey Key { get; }
        public string Display { get; }

        public FriendlyOption(TKey key, string display)
        {
            Key = key;
            Display = display;
        }

        /// <summary>
        /// Returns the label so list and combo controls that call ToString show Display rather than
        /// the key.
        /// </summary>
        public override string ToString() => Display;

        /// <summary>
        /// Only Key takes part in equality, so two options with the same key but different labels
        /// are equal. GetHashCode uses the same comparer, which keeps them consistent inside sets
        /// and dictionaries.
        /// </summary>
        public override bool Equals(object obj)
            => obj is FriendlyOption<TKey> o && EqualityComparer<TKey>.Default.Equals(Key, o.Key);

        public override int GetHashCode()
            => EqualityComparer<TKey>.Default.GetHashCode(Key);
    }
}

namespace PelveRio.Deliver.Core.Util
{
    internal static class ViewTypeLabels
    {
        /// <summary>
        /// Keyed by ViewType enum names and matched without regard to case, so "engineeringplan"
        /// and "EngineeringPlan" both give "Structural Plan".
        /// </summary>
        private static readonly Dictionary<string, string> Map =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "FloorPlan",         "Floor Plan"            },
            { "CeilingPlan",       "Ceiling Plan"          },
            { "EngineeringPlan",   "Structural Plan"       },
            { "AreaPlan",          "Area Plan"             },
            { "Section",           "Section"               },
            { "Elevation",         "Elevation"             },
            { "ThreeD",            "3D View"               },
            { "DraftingView",      "Drafting View"         },
            { "Detail",            "Detail View"           },
            { "Legend",            "Legend"                },
            { "Schedule",          "Schedule"              },
            { "Rendering",         "Rendering"             },
            { "Walkthrough",       "Walkthrough"           },
            { "ColumnSchedule",    "Column Schedule"       },
            { "PanelSchedule",     "Panel Schedule"        },
            { "Report",            "Report"                },
            { "CostReport",        "Cost Report"           },
            { "LoadsReport",       "Loads Report"          },
            { "PressureLossReport","Pressure Loss Report"  },
        };

        /// <summary>
        /// Lists five view types to leave out. Nothing in this class reads the set, so the
        /// filtering happens wherever callers check it.
        /// </summary>
        public static readonly HashSet<ViewType> ExcludedTypes = new HashSet<ViewType>
        {
            ViewType.Internal,
            ViewType.Undefined,
            ViewType.ProjectBrowser,
            ViewType.SystemBrowser,
            ViewType.DrawingSheet,
        };

        public static string ToDisplay(ViewType vt) => ToDisplay(vt.ToString());

        /// <summary>
        /// A blank name gives the generic "View". A name missing from the map comes back unchanged,
        /// so new enum members still show their raw name instead of failing.
        /// </summary>
        public static string ToDisplay(string rawEnumName)
        {
            if (string.IsNullOrWhiteSpace(rawEnumName)) return "View";
            return Map.TryGetValue(rawEnumName, out var label) ? label : rawEnumName;
        }
    }
}
