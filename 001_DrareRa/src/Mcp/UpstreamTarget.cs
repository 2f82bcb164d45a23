using System;

namespace DrareRa.Mcp
{
    /// <summary>
    /// Where frames go: Url is what is POSTed to and probed (and the refusal-memory key); Host and
    /// Port are what a raw TCP connect uses.
    /// </summary>
    public sealed class UpstreamTarget
    {
        public string Url { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }

        public static UpstreamTarget Parse(string url)
        {
            Uri uri = new Uri(url);
            return new UpstreamTarget { Url = uri.AbsoluteUri, Host = uri.Host, Port = uri.Port };
        }

        /// <summary>A connector on this machine, addressed by loopback.</summary>
        public static UpstreamTarget Local(int port)
        {
            return new UpstreamTarget { Url = "http://127.0.0.1:" + port + "/", Host = "127.0.0.1", Port = port };
        }
    }
}
