using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DrareRa.Profiles;

namespace DrareRa.Mcp
{
    /// <summary>
    /// Decides, per frame, which connector gets it.
    ///
    /// With a selector (pool slot a/b/c) the instance that claimed that slot is used, else the
    /// configured URL. Without one: the configured URL while its window has a document open;
    /// otherwise the single other live window that does; with two or more such windows it never
    /// guesses (Ambiguous is filled). Windows that cannot report their document are a last resort,
    /// and of several the one opened first is used (Picked).
    /// </summary>
    public sealed class TargetResolver
    {
        private readonly ConnectorProfile _profile;
        private readonly InstanceRegistry _instances;
        private readonly HttpTransport _http;
        private readonly BridgeLog _log;
        private string _lastRoute;

        public TargetResolver(ConnectorProfile profile, string baseUrl, string selector,
            InstanceRegistry instances, HttpTransport http, BridgeLog log)
        {
            _profile = profile;
            _instances = instances;
            _http = http;
            _log = log;
            FixedTarget = UpstreamTarget.Parse(baseUrl);
            Selector = string.IsNullOrWhiteSpace(selector) ? null : selector.Trim();
            Routing = new RoutingState();
        }

        public UpstreamTarget FixedTarget { get; private set; }
        public string Selector { get; private set; }
        public bool HasSelector { get { return Selector != null; } }
        public RoutingState Routing { get; private set; }

        /// <summary>Null when several windows have a document and none is the configured one.</summary>
        public async Task<UpstreamTarget> ResolveAsync()
        {
            if (HasSelector)
            {
                // The slot file is read without probing: cheap, and the slot is what the pool
                // entry was configured for.
                foreach (InstanceRecord rec in _instances.ReadRecords())
                {
                    if (string.Equals(rec.Slot, Selector, StringComparison.OrdinalIgnoreCase))
                        return Route(rec.Target, new RoutingState(), "slot " + Selector + " → port " + rec.Port);
                }
                return Route(FixedTarget, new RoutingState(), "slot " + Selector + " not claimed → " + FixedTarget.Url);
            }

            ProbeResult fixedProbe = await _http.ProbeAsync(FixedTarget, 600, true).ConfigureAwait(false);
            if (fixedProbe.Ok && fixedProbe.HasDocument != false)
                return Route(FixedTarget, new RoutingState(), "configured " + FixedTarget.Url);

            List<InstanceRecord> others = new List<InstanceRecord>();
            foreach (InstanceRecord rec in await _instances.ListLiveAsync().ConfigureAwait(false))
                if (rec.Port != FixedTarget.Port) others.Add(rec);
            List<InstanceRecord> withDoc = others.FindAll(r => r.HasDocument == true);

            if (withDoc.Count == 1)
                return Route(withDoc[0].Target, new RoutingState(), "switched to port " + withDoc[0].Port + " (has a " + _profile.DocumentWord + ")");
            if (withDoc.Count > 1)
            {
                RoutingState ambiguous = new RoutingState { Ambiguous = withDoc };
                if (fixedProbe.Ok) return Route(FixedTarget, ambiguous, "configured " + FixedTarget.Url + " (several others have a " + _profile.DocumentWord + ")");
                return Route(null, ambiguous, "ambiguous: " + withDoc.Count + " windows have a " + _profile.DocumentWord);
            }

            // No window reports a document. The configured one, when up, answers for itself.
            IList<InstanceRecord> usable = InstanceRegistry.Usable(others);
            if (fixedProbe.Ok || usable.Count == 0)
                return Route(FixedTarget, new RoutingState(), "configured " + FixedTarget.Url);
            InstanceRecord picked = InstanceRegistry.PickEarliest(usable);
            List<InstanceRecord> rest = new List<InstanceRecord>(usable);
            rest.Remove(picked);
            return Route(picked.Target, new RoutingState { Picked = picked, Others = rest }, "picked port " + picked.Port + " (opened first)");
        }

        private UpstreamTarget Route(UpstreamTarget target, RoutingState state, string why)
        {
            Routing = state;
            _log.Debug("route: " + why);
            _log.Once(ref _lastRoute, why, "route: " + why);
            return target;
        }
    }
}
