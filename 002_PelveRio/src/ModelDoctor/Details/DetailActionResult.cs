namespace PelveRio.ModelDoctor.Details
{
    // Result of one detail-tab action (rename / delete-unused-filters / assign-template / cluttered-templates).
    // ModelChanged = the document was mutated, so callers should re-check the Details stale state.
    public sealed class DetailActionResult
    {
        public bool   Success;
        public int    Affected;
        public int    Skipped;
        public string Message;
        /// <summary>
        /// Can be true with Success false if a change was made before a failure.
        /// </summary>
        public bool   ModelChanged;
    }
}
