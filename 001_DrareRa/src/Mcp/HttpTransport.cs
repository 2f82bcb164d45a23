using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DrareRa.Json;

namespace DrareRa.Mcp
{
    /// <summary>
    /// The only thing that ever talks to a connector: JSON-RPC POSTs and GET probes against its URL.
    ///
    /// One <see cref="HttpClient"/> is shared on purpose, so repeated probes reuse a warm keep-alive
    /// socket instead of paying a full TCP handshake every time.
    ///
    /// Redirects are disabled, the shared client is never disposed, and every call carries its own timeout.
    /// </summary>
    public sealed class HttpTransport
    {
        private readonly BridgeLog _log;

        /// <summary>
        /// Positive connection-refused memory. A loopback refusal is an immediate kernel RST, so once one
        /// refusal has been OBSERVED, further attempts inside this window skip the TCP handshake entirely
        /// and go straight to the offline path.
        ///
        /// Deliberately NOT cached in the other direction: a transport error that is NOT a refusal
        /// (timeout, reset) is never remembered. Only a refusal positively observed by a real attempt counts.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _refused =
            new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// A refusal is remembered for 1200 ms; a check at 1300 ms after it removes the entry and
        /// lets the next call attempt a real connect.
        /// </summary>
        private const int RefusalMemoryMs = 1200;

        public HttpTransport(BridgeLog log)
        {
            _log = log;
        }

        /// <summary>True when <paramref name="target"/> refused a connection within the memory window —
        /// callers must treat it as dead without attempting.</summary>
        public bool IsKnownDead(UpstreamTarget target)
        {
            if (target == null) return false;
            DateTime when;
            if (!_refused.TryGetValue(target.Url, out when)) return false;
            // The window is inclusive: exactly 1200 ms after the refusal still counts as dead.
            if ((DateTime.UtcNow - when).TotalMilliseconds <= RefusalMemoryMs) return true;
            DateTime dummy;
            _refused.TryRemove(target.Url, out dummy);   // aged out
            return false;
        }

        private void RememberDead(UpstreamTarget target, bool refused)
        {
            if (target == null) return;
            // Any outcome other than a refusal clears the entry, so one good response ends the
            // dead window at once.
            if (refused) _refused[target.Url] = DateTime.UtcNow;
            else { DateTime dummy; _refused.TryRemove(target.Url, out dummy); }
        }

        private static HttpClient CreateClient()
        {
            HttpClient c = new HttpClient(new HttpClientHandler
            {
                UseProxy = false,            // no ambient proxy ever — these are loopback calls
                Proxy = null,
                UseCookies = false,
                AllowAutoRedirect = false,
                MaxConnectionsPerServer = 16,
            });
            // The per-call CancellationTokenSource normally fires first; this five-minute client
            // timeout only bounds calls whose own timeout is longer.
            c.Timeout = TimeSpan.FromMinutes(5);   // default; every call passes its own CancellationToken
            // Without this, a POST could wait for a 100-Continue reply before sending its body.
            c.DefaultRequestHeaders.ExpectContinue = false;
            return c;
        }

        /// <summary>
        /// Static and shared by every HttpTransport instance, so the refusal memory is per instance
        /// but the connection pool is process-wide.
        /// </summary>
        private static readonly HttpClient Client = CreateClient();

        /// <summary>One POST. Returns the raw body, or null for a 202 / empty body (notification ack).</summary>
        public async Task<string> PostAsync(UpstreamTarget target, string json, int timeoutMs)
        {
            if (target == null) throw new InvalidOperationException("no upstream target");
            // Within the refusal memory window, skip the connect entirely — the dest has been observed
            // refusing connections, so re-attempting now just re-pays the handshake cost (see field docs).
            if (IsKnownDead(target))
                throw new HttpRequestException("connection refused by " + target.Url + " (known dead)");

            using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMs))
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, target.Url))
            {
                // The body is encoded once so ContentLength below matches the exact byte count
                // sent.
                byte[] body = new UTF8Encoding(false).GetBytes(json);   // raw UTF-8, no BOM
                ByteArrayContent content = new ByteArrayContent(body);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                content.Headers.ContentLength = body.Length;
                req.Content = content;

                try
                {
                    using (HttpResponseMessage res = await Client.SendAsync(
                        req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
                    {
                        // Any HTTP response, even an error status, proves the port accepts
                        // connections and clears the refusal memory.
                        RememberDead(target, false);
                        // 202 means a notification was acknowledged; the body is not read and
                        // callers receive null.
                        if (res.StatusCode == HttpStatusCode.Accepted) return null;
                        byte[] bytes = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        if (bytes == null || bytes.Length == 0) return null;
                        string text = new UTF8Encoding(false).GetString(bytes).Trim();
                        // A body of only whitespace is also reported as null, the same as an empty
                        // one.
                        return text.Length == 0 ? null : text;
                    }
                }
                catch (Exception ex)
                {
                    // Only a SocketException with ConnectionRefused somewhere in the inner chain
                    // is remembered; timeouts and cancellations are rethrown without touching the
                    // memory.
                    if (IsConnectionRefused(ex)) RememberDead(target, true);
                    throw;
                }
            }
        }

        /// <summary>
        /// GET — one round trip. Lenient mode accepts any status from 200 to 499 as "it answered"; strict
        /// mode requires 200. The caller chooses how strict to be.
        ///
        /// When the failure is not recognisably a refusal, a raw TCP connect is tried to confirm it.
        /// </summary>
        public async Task<ProbeResult> ProbeAsync(UpstreamTarget target, int timeoutMs, bool lenient)
        {
            if (target == null) return ProbeResult.Dead(false);
            // A refusal was just observed here inside the memory window — answer refused without
            // re-attempting rather than paying another failed connect (see IsKnownDead).
            if (IsKnownDead(target)) return ProbeResult.Dead(true);
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMs))
                using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, target.Url))
                using (HttpResponseMessage res = await Client.SendAsync(
                    req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
                {
                    int status = (int)res.StatusCode;
                    // Lenient: 404 or 401 still count as up because something answered; a 500 does
                    // not. Strict: only 200.
                    bool ok = lenient ? (status >= 200 && status < 500) : (status == 200);
                    ProbeResult result = new ProbeResult { Ok = ok, Refused = false, StatusCode = status };
                    // Best effort only — the body is informational (document state / title).
                    try
                    {
                        byte[] bytes = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        if (bytes != null && bytes.Length > 0)
                        {
                            // At most the first 4096 bytes are parsed; a longer body cut
                            // mid-object fails to parse and leaves HasDocument and DocumentTitle
                            // unset.
                            int take = Math.Min(bytes.Length, 4096);
                            JsonValue v;
                            if (JsonValue.TryParse(new UTF8Encoding(false).GetString(bytes, 0, take), out v) && v.IsObject)
                            {
                                JsonValue hasDoc = v["hasActiveDocument"];
                                if (hasDoc.IsBool) result.HasDocument = hasDoc.AsBool;
                                string title = v["documentTitle"].AsString;
                                result.DocumentTitle = string.IsNullOrEmpty(title) ? null : title;
                            }
                        }
                    }
                    catch { /* informational only */ }
                    RememberDead(target, false);   // an actual response came back — definitively not refused
                    return result;
                }
            }
            catch (Exception ex)
            {
                // The raw TCP check runs only when the HTTP failure is not already recognisable as
                // a refusal, and can add up to 3000 ms to the probe.
                bool refused = IsConnectionRefused(ex) ||
                    await TcpRefusedAsync(target, 3000).ConfigureAwait(false);
                RememberDead(target, refused);
                return ProbeResult.Dead(refused);
            }
        }

        private static async Task<bool> TcpRefusedAsync(UpstreamTarget target, int timeoutMs)
        {
            try
            {
                using (System.Net.Sockets.TcpClient socket = new System.Net.Sockets.TcpClient())
                {
                    Task connect = socket.ConnectAsync(target.Host, target.Port);
                    Task winner = await Task.WhenAny(connect, Task.Delay(timeoutMs)).ConfigureAwait(false);
                    // A timeout is reported as not refused, so the refusal memory is cleared
                    // rather than set.
                    if (winner != connect) return false;   // timed out — unresolved, not confirmed refused
                    await connect.ConfigureAwait(false);
                    return false;                          // connected — it's there, just didn't speak
                }
            }
            catch (System.Net.Sockets.SocketException se)
            {
                return se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused;
            }
            catch (Exception ex)
            {
                return IsConnectionRefused(ex);
            }
        }

        internal static bool IsConnectionRefused(Exception ex)
        {
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                System.Net.Sockets.SocketException se = cur as System.Net.Sockets.SocketException;
                // The first SocketException in the chain decides; a deeper one is never examined.
                if (se != null) return se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused;
            }
            return false;
        }
    }

    /// <summary>
    /// One connector instance, from the discovery folder plus a live probe.
    /// </summary>
    public sealed class InstanceRecord
    {
        public int Port { get; internal set; }
        public int Pid { get; internal set; }
        public string Slot { get; internal set; }
        public string Label { get; internal set; }
        public string UpdatedAt { get; internal set; }
        public string StartedAt { get; internal set; }
        public string DocTitleFromFile { get; internal set; }
        public string Version { get; internal set; }
        public bool? HasDocument { get; internal set; }
        public string LiveDocTitle { get; internal set; }

        /// <summary>
        /// A live title wins over the one read from the discovery file, even when the file is
        /// newer.
        /// </summary>
        public string BestDocTitle { get { return string.IsNullOrEmpty(LiveDocTitle) ? DocTitleFromFile : LiveDocTitle; } }
        /// <summary>
        /// The target is always a local address built from Port alone.
        /// </summary>
        public UpstreamTarget Target { get { return UpstreamTarget.Local(Port); } }
    }
}
