using System.Collections.Generic;

namespace DrareRa.Toml
{
    /// <summary>
    /// One table or array-of-table element in a parsed document, with where its
    /// text sits in the source.
    /// </summary>
    public sealed class TomlSection
    {
        /// <summary>
        /// The key path as written, first part first — task.build is [task, build],
        /// a bare [[machine_defaults]] is just the one part.
        /// </summary>
        public IList<string> Path { get; internal set; }

        /// <summary>True for [[table]], which repeats rather than declares once.</summary>
        public bool IsArrayOfTables { get; internal set; }

        /// <summary>Offset of the header line.</summary>
        public int Start { get; internal set; }

        /// <summary>Offset just past the last body line.</summary>
        public int End { get; internal set; }

        /// <summary>
        /// Key declarations directly under this header, each as its full key path
        /// so <c>cloud.region</c> is a path of two parts.
        /// </summary>
        public IList<IList<string>> Keys { get; internal set; }

        /// <summary>"cloud.deadline_guard" — for errors and log lines.</summary>
        public string PathString { get { return string.Join(".", new System.Collections.Generic.List<string>(Path).ToArray()); } }

        /// <summary>
        /// Compares parts as parsed, ordinally and case-sensitively, so quotes are already gone:
        /// ["x"] and [x] both match PathIs("x").
        /// </summary>
        public bool PathIs(params string[] parts)
        {
            // A deeper path such as [a, b] never equals [a].
            if (Path.Count != parts.Length) return false;
            for (int i = 0; i < parts.Length; i++)
            {
                if (!string.Equals(Path[i], parts[i], System.StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>
        /// An equal path counts as a prefix, and no parts at all matches every section, the root
        /// included.
        /// </summary>
        public bool PathStartsWith(params string[] parts)
        {
            if (Path.Count < parts.Length) return false;
            for (int i = 0; i < parts.Length; i++)
            {
                if (!string.Equals(Path[i], parts[i], System.StringComparison.Ordinal)) return false;
            }
            return true;
        }
    }
}
