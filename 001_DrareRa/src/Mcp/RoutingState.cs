using System.Collections.Generic;

namespace DrareRa.Mcp
{
    /// <summary>
    /// What the last routing decision saw. Picked is set only when the bridge chose among several
    /// windows itself (the earliest opened); Ambiguous holds the windows it refused to choose between.
    /// </summary>
    public sealed class RoutingState
    {
        public InstanceRecord Picked { get; internal set; }
        public IList<InstanceRecord> Others { get; internal set; }
        public IList<InstanceRecord> Ambiguous { get; internal set; }
    }
}
