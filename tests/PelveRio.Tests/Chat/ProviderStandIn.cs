using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace PelveRio.Tests.Chat
{
    /// <summary>
    /// An LLM provider on 127.0.0.1 for one test: answers each POST with the next scripted reply
    /// (status and body, e.g. an SSE stream) and keeps every request (path + body) it received.
    /// </summary>
    internal sealed class ProviderStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Queue<(int status, string body)> _replies;
        public List<string> Requests { get; } = new List<string>();
        public string BaseUrl { get; }

        public ProviderStandIn(params (int status, string body)[] replies)
        {
            _replies = new Queue<(int, string)>(replies);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>SSE body: one "data:" line per JSON event.</summary>
        public static string Sse(params string[] events)
        {
            var sb = new StringBuilder();
            foreach (var e in events) sb.Append("data: ").Append(e).Append("\n\n");
            return sb.ToString();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                using (var r = new StreamReader(ctx.Request.InputStream))
                    lock (Requests) Requests.Add(ctx.Request.Url.PathAndQuery + "\n" + r.ReadToEnd());
                var (status, body) = _replies.Count > 0 ? _replies.Dequeue() : (500, "{}");
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = body.StartsWith("data:") ? "text/event-stream" : "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}

namespace PelveRio.Tests.Chat
{
    /// The chat tests share the provider catalog, the key vault and the Revit-thread bridge with
    /// each other and with the Pilot tests, so they run on their own.
    [Xunit.CollectionDefinition("Pilot chat", DisableParallelization = true)]
    public sealed class PilotChatCollection { }
}
