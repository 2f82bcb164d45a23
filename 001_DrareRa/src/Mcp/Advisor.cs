using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DrareRa.Json;
using DrareRa.Profiles;

namespace DrareRa.Mcp
{
    /// No-document advisory and no-connection hints, parameterised by the profile.
    ///
    /// When the user asks "what are you working on?" the answer must come from the connector of the
    /// FOCUSED DOCUMENT, never the first server found. The detections here skip the current port and
    /// swallow transport failures (a down instance is the same as "no" for advice purposes).
    public sealed class Advisor
    {
        const string Separator = "\n\n"; // paragraph break in prose advisories
        public const string NoActiveDocumentMarker = "NO_ACTIVE_DOCUMENT";

        readonly ConnectorProfile _profile;
        readonly InstanceRegistry _instances;

        public Advisor(ConnectorProfile profile, InstanceRegistry instances)
        {
            _profile = profile;
            _instances = instances;
        }

        static readonly string[] DefaultMarkers = new string[] { NoActiveDocumentMarker };

        public static bool IsNoActiveDocumentResult(JsonValue response, ConnectorProfile profile)
        {
            if (response == null || profile == null) return false;
            var markers = profile.NoDocumentMarkers;
            // A profile with no markers of its own falls back to the generic marker, so detection
            // always has something to match.
            if (markers == null || markers.Count == 0) markers = DefaultMarkers;

            JsonValue content = response["result"]["content"];
            if (content.IsArray)
            {
                foreach (JsonValue block in content.Items)
                    if (ContainsMarker(block["text"].AsString, markers)) return true;
            }
            // The same marker may come back as an error message instead.
            return ContainsMarker(response["error"]["message"].AsString, markers);
        }

        static bool ContainsMarker(string text, System.Collections.Generic.IList<string> markers)
        {
            if (text == null) return false;
            foreach (string m in markers) if (text.IndexOf(m, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// When the current product has no document focused but others do, name them — that is the
        /// information the caller is missing. Returns null when there is nothing useful to say.
        /// With several windows whose state cannot be read apart, the advice refuses to
        /// gamble and asks.
        public async Task<string> NoDocumentAdvisoryAsync(int currentPort)
        {
            IList<InstanceRecord> all;
            try { all = await _instances.ListLiveAsync().ConfigureAwait(false); }
            catch { return null; }

            var withDoc = new List<InstanceRecord>();
            foreach (InstanceRecord r in all)
                if (r.HasDocument == true && r.Port != currentPort) withDoc.Add(r);
            if (withDoc.Count == 0)
            {
                // With one window or none, and no document anywhere, extra advice adds nothing, so
                // null is returned.
                if (all.Count <= 1) return null;
                // Several windows, none with a document: name them all so the reply is not a dead end.
                return Separator + "[" + _profile.ProductName + "] Checked every running " + _profile.HostName + " window ("
                     + string.Join("; ", Describe(all, currentPort)) + ") — none has a "
                     + _profile.DocumentWord + " open. Ask the user to open one; no reconnect is needed.";
            }

            // With exactly one other window holding a document, routing is unambiguous; with two
            // or more, the advice asks instead of choosing.
            if (withDoc.Count == 1)
            {
                InstanceRecord other = withDoc[0];
                return Separator + "[" + _profile.ProductName + "] This " + _profile.HostShortName + " window has no " + _profile.DocumentWord + " open, but "
                     + "another one does: " + string.Join("; ", Describe(withDoc, currentPort))
                     + ". The bridge switches to it automatically within a few seconds — just retry. "
                     + "Do NOT tell the user to toggle the Connector.";
            }

            return Separator + "[" + _profile.ProductName + "] This " + _profile.HostShortName + " window has no " + _profile.DocumentWord + " open. "
                 + withDoc.Count + " other windows DO have one: " + string.Join("; ", Describe(withDoc, currentPort))
                 + ". The bridge will not guess which " + _profile.DocumentWord + " you mean — writing to the wrong "
                 + "one is worse than asking. Ask the user which window, then either close "
                 + "the ones they are not using (the bridge then reaches the remaining one automatically) or "
                 + "enable the multi-instance pool in " + _profile.PoolHint + ".";
        }

        /// Shown once, on the first call that was auto-focused: the caller is talking to a document
        /// it did not name and may not have known another window existed.
        public string AutoPickAdvisory(RoutingState routing)
        {
            // Advice is only given when another window actually exists alongside the picked one.
            if (routing == null || routing.Picked == null || routing.Others == null || routing.Others.Count == 0)
                return null;

            var rest = new List<string>();
            foreach (InstanceRecord r in routing.Others)
                rest.Add("port " + r.Port + (string.IsNullOrEmpty(r.BestDocTitle) ? "" : " \"" + r.BestDocTitle + "\""));
            string pickedTitle = string.IsNullOrEmpty(routing.Picked.BestDocTitle) ? "" : " \"" + routing.Picked.BestDocTitle + "\"";

            // The count includes the picked window; for example, two Others means "3 ... windows".
            return Separator + "[" + _profile.ProductName + "] " + (routing.Others.Count + 1) + " " + _profile.HostName + " windows are open; this went to the one "
                 + "opened FIRST — port " + routing.Picked.Port + pickedTitle + ". Others: " + string.Join("; ", rest.ToArray()) + ". "
                 + "If the user meant a different one, say which window you used and call "
                 + _profile.InstancesToolName + "; to address each window separately, enable the multi-instance pool in "
                 + _profile.PoolHint + ".";
        }

        /// Append advice to the first text block of a tools/call result (or its error message).
        public static void Attach(JsonValue response, string advisory)
        {
            if (response == null || string.IsNullOrEmpty(advisory)) return;
            try
            {
                JsonValue content = response["result"]["content"];
                if (content.IsArray)
                {
                    // Only the first text block gets the advice, so it is appended once.
                    foreach (JsonValue block in content.Items)
                    {
                        string t = block["text"].AsString;
                        if (t != null)
                        {
                            block["text"] = JsonValue.Str(t + advisory);
                            return;
                        }
                    }
                    // No text block: synthesise one so the advisory is never dropped.
                    JsonValue add = JsonValue.NewObject();
                    add["type"] = JsonValue.Str("text");
                    // It is trimmed because the leading paragraph break makes no sense in a block
                    // of its own.
                    add["text"] = JsonValue.Str(advisory.Trim());
                    content.Add(add);
                    return;
                }
                string msg = response["error"]["message"].AsString;
                // Without content, the advice goes on the error message if there is one; otherwise
                // it is dropped.
                if (msg != null) response["error"]["message"] = JsonValue.Str(msg + advisory);
            }
            catch { }
        }

        // --- offline / census wording ------------------------------------------

        /// Text for a tools/call while nothing is reachable. Distinguishes "no session"
        /// from "no document" from "several sessions, pick one".
        public string OfflineToolCallText(TargetResolver resolver)
        {
            RoutingState cache = resolver.Routing;
            // The ambiguity wording is used only when no selector pins a window and more than one
            // candidate was seen.
            if (!resolver.HasSelector && cache.Ambiguous != null && cache.Ambiguous.Count > 1)
            {
                var names = new List<string>();
                foreach (InstanceRecord r in cache.Ambiguous)
                    names.Add("port " + r.Port + (string.IsNullOrEmpty(r.BestDocTitle) ? "" : " — \"" + r.BestDocTitle + "\""));
                return "Multiple " + _profile.HostName + " windows are running " + _profile.ProductName + " connectors ("
                     + string.Join("; ", names.ToArray()) + "), but none of them holds the configured port "
                     + resolver.FixedTarget.Port + ", so this single-server setup cannot tell which "
                     + _profile.DocumentWord + " you mean. Ask the user to either (a) enable the multi-instance "
                     + "pool in " + _profile.PoolHint + ", or (b) close the window(s) they "
                     + "are not using — the bridge then reaches the remaining one automatically within "
                     + "a few seconds. Do NOT tell the user to toggle the connector off and on; that is "
                     + "not needed.";
            }
            return _profile.OfflineHint;
        }

        /// Census text for whoami, worded by the profile's census texts.
        public async Task<string> DescribeFleetAsync(int? currentPort)
        {
            IList<InstanceRecord> live;
            try { live = await _instances.ListLiveAsync().ConfigureAwait(false); }
            catch { live = new List<InstanceRecord>(); }

            CensusText census = _profile.Census;
            if (live.Count == 0) return census.NothingRunning;

            var ordered = new List<InstanceRecord>(live);
            // Sorting by port keeps the census order stable between calls.
            ordered.Sort((a, b) => a.Port.CompareTo(b.Port));

            var lines = new List<string>();
            int documentful = 0;
            bool currentUndocumented = false;
            foreach (InstanceRecord r in ordered)
            {
                string doc;
                if (r.HasDocument == false) doc = census.NoDocumentOpen;
                else if (r.HasDocument != true) doc = census.CannotReport;
                else doc = "\"" + (string.IsNullOrEmpty(r.LiveDocTitle) ? "untitled" : r.LiveDocTitle) + "\"";

                bool isCurrent = currentPort.HasValue && r.Port == currentPort.Value;
                lines.Add(census.Line(r.Port, r.Version, doc, isCurrent));
                if (r.HasDocument == true) documentful++;
                if (isCurrent && r.HasDocument == false) currentUndocumented = true;
            }

            // The ambiguous tail is used only when several windows hold documents and the current
            // one has none.
            string tail = documentful > 1 && currentUndocumented
                ? census.TailAmbiguous
                : census.TailFollows;

            return census.Heading + "\n" + string.Join("\n", lines.ToArray()) + Separator + tail;
        }

        string[] Describe(IList<InstanceRecord> list, int currentPort)
        {
            var outList = new List<string>();
            foreach (InstanceRecord r in list)
            {
                string doc = r.HasDocument == false ? "no " + _profile.DocumentWord + " open"
                           : string.IsNullOrEmpty(r.LiveDocTitle) ? _profile.DocumentWord + " open"
                           : "\"" + r.LiveDocTitle + "\"";
                string cur = r.Port == currentPort ? " (the one this connector is using)" : "";
                outList.Add("port " + r.Port + " — " + doc + cur);
            }
            return outList.ToArray();
        }
    }
}
