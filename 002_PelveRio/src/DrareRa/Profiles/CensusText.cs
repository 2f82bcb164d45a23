namespace DrareRa.Profiles
{
    /// <summary>
    /// The wording of the census of running sessions: one line per port, marking
    /// the one this session's calls go to.
    /// </summary>
    public sealed class CensusText
    {
        public const string HereMarker = "  <-- your calls go here";

        public string NothingRunning { get; set; }
        public string Heading { get; set; }
        public bool IncludeVersionInLine { get; set; }
        public string NoDocumentOpen { get; set; }
        public string CannotReport { get; set; }
        public string TailAmbiguous { get; set; }
        public string TailFollows { get; set; }

        public string Line(int port, string version, string document, bool isCurrent)
        {
            // A missing version shows as "?".
            string head = IncludeVersionInLine
                ? "  • Revit " + (string.IsNullOrEmpty(version) ? "?" : version) + " on port " + port
                : "  • port " + port;
            // With the version off, Line(5, v, "A.rvt", true) gives "  • port 5: A.rvt  <-- your
            // calls go here"; a null document leaves nothing after the colon.
            return head + ": " + document + (isCurrent ? HereMarker : "");
        }
    }
}
