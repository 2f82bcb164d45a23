// Stand-in for the VELMETIX licence server: it answers every check with a refusal.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LicenseServerStandIn
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that refuses every licence check: POST /check answers
    /// {"status":"invalid"}. It records how many checks it was asked.
    /// </summary>
    public sealed class RefusingLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private int _checks;

        public string Url { get; }
        public int Checks => Volatile.Read(ref _checks);

        public RefusingLicenseServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                using (var reader = new StreamReader(ctx.Request.InputStream)) reader.ReadToEnd();
                Interlocked.Increment(ref _checks);
                var body = Encoding.UTF8.GetBytes("{\"status\":\"invalid\"}");
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        public static void Main(string[] args)
        {
            using (var server = new RefusingLicenseServer(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine("Refusing licence server on " + server.Url + " (set VELMETIX_LICENSE_SERVER to this address). Enter quits.");
                Console.ReadLine();
            }
        }
    }
}
