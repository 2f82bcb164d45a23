using DrareRa.Json;

namespace DrareRa.Mcp
{
    /// How an identity came back — three states, because "no" and "could not ask" are different truths.
    public sealed class ProbeResult
    {
        public bool Ok { get; internal set; }
        public bool Refused { get; internal set; }
        /// <summary>
        /// Null means unknown (could not ask), which is distinct from false (answered "no
        /// document").
        /// </summary>
        public bool? HasDocument { get; internal set; }
        public string DocumentTitle { get; internal set; }
        public int StatusCode { get; internal set; }

        public static ProbeResult Dead(bool refused)
        {
            // A dead probe never claims to know the document state.
            return new ProbeResult { Ok = false, Refused = refused, HasDocument = null };
        }
    }
}
