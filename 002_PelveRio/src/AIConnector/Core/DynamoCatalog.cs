using System;
using System.Collections.Generic;
using System.Linq;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// The node library of the running Dynamo (DynamoModel.SearchModel entries), read by reflection.
    /// </summary>
    internal static class DynamoCatalog
    {
        internal sealed class Entry
        {
            public string? CreationName { get; set; }
            public string? Name { get; set; }
            public string? Category { get; set; }
            public string? Description { get; set; }
            public List<string> Inputs { get; set; } = new List<string>();
            public List<string> Outputs { get; set; } = new List<string>();
        }

        /// <summary>The raw search entries, or null with a reason when the library can't be read.</summary>
        public static List<object>? GetRawEntries(object? model, out string? error)
        {
            error = null;
            var search = DynamoReflect.Get(model, "SearchModel");
            if (search == null) { error = "Dynamo's node library (SearchModel) is not available."; return null; }
            var entries = DynamoReflect.Get(search, "Entries") ?? DynamoReflect.Call(search, "GetAllEntries") ?? DynamoReflect.Get(search, "SearchEntries");
            if (entries == null) { error = "Dynamo's node library has no readable entry list in this build."; return null; }
            return DynamoReflect.Items(entries, 100000);
        }

        private static string? CategoryOf(object raw)
            => DynamoReflect.Str(raw, "FullCategoryName") ?? DynamoReflect.Str(raw, "Category");

        /// <summary>The biggest categories by node count (top-level part of the category path).</summary>
        public static List<KeyValuePair<string, int>> TopCategories(List<object> raw, int max)
            => raw.Select(r => (CategoryOf(r) ?? "(none)").Split('.')[0])
                  .GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
                  .Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))
                  .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key)
                  .Take(max).ToList();

        /// <summary>True when the entry's name/creation name/description contain search and its category starts with category.</summary>
        public static bool MatchesRaw(object raw, string? search, string? category)
        {
            if (!string.IsNullOrEmpty(category))
            {
                var cat = CategoryOf(raw) ?? string.Empty;
                if (!cat.StartsWith(category, StringComparison.OrdinalIgnoreCase)) return false;
            }
            if (string.IsNullOrEmpty(search)) return true;
            foreach (var field in new[] { "Name", "CreationName", "Description" })
            {
                var v = DynamoReflect.Str(raw, field);
                if (v != null && v.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        public static Entry Read(object raw)
        {
            var e = new Entry
            {
                CreationName = DynamoReflect.Str(raw, "CreationName"),
                Name = DynamoReflect.Str(raw, "Name"),
                Category = CategoryOf(raw),
                Description = DynamoReflect.Str(raw, "Description"),
            };
            // InputParameters are (name, type) tuples; OutputParameters are type names.
            foreach (var p in DynamoReflect.Items(DynamoReflect.Get(raw, "InputParameters"), 50))
            {
                var name = DynamoReflect.Str(p, "Item1");
                var type = DynamoReflect.Str(p, "Item2");
                e.Inputs.Add(name == null ? p.ToString() : string.IsNullOrEmpty(type) ? name : name + ": " + type);
            }
            foreach (var p in DynamoReflect.Items(DynamoReflect.Get(raw, "OutputParameters"), 50))
                e.Outputs.Add(p.ToString());
            return e;
        }
    }
}
