using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DrareRa.Mcp
{
    /// <summary>
    /// Newline-delimited frames over stdin/stdout, UTF-8 without BOM. stdout carries frames and
    /// nothing else; lines are handled one at a time, in the order they arrive.
    /// </summary>
    public sealed class StdioTransport : IFrameSink, IDisposable
    {
        private readonly BridgeLog _log;
        private readonly Stream _stdout = Console.OpenStandardOutput();
        private readonly object _writeGate = new object();

        public StdioTransport(BridgeLog log)
        {
            _log = log;
        }

        public void Send(string frame)
        {
            if (string.IsNullOrEmpty(frame)) return;
            // A frame is one line: any line break inside it would split it for the reader.
            byte[] bytes = new UTF8Encoding(false).GetBytes(frame.Replace("\r", "").Replace("\n", "") + "\n");
            lock (_writeGate)
            {
                try
                {
                    _stdout.Write(bytes, 0, bytes.Length);
                    _stdout.Flush();
                }
                catch (Exception ex)
                {
                    _log.Warn("stdout write failed: " + ex.Message);
                }
            }
        }

        /// <summary>Returns when stdin closes (or on cancellation before the next line).</summary>
        public async Task RunAsync(Func<string, Task> onLine, CancellationToken cancel)
        {
            using (StreamReader reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)))
            {
                while (!cancel.IsCancellationRequested)
                {
                    string line = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (line == null) return;
                    try
                    {
                        await onLine(line).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("frame handling failed", ex);
                    }
                }
            }
        }

        public void Dispose()
        {
            try { _stdout.Flush(); } catch { }
        }
    }
}
