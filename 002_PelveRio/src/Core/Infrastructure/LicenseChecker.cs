using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PelveRio.Core.Infrastructure
{
    /// <summary>
    /// Asks the licence server whether a key is still good for this build. The server's address
    /// comes from the VELMETIX_LICENSE_SERVER setting (environment); without it no request is made
    /// and the answer is Unreachable, which LicenseGate treats as offline.
    /// </summary>
    internal static class LicenseChecker
    {
        public enum Status
        {
            Active,
            Valid,
            Invalid,
            UsernameMismatch,
            Outdated,
            Unreachable
        }

        public const string ServerSetting = "VELMETIX_LICENSE_SERVER";

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// POSTs {key, username, product, version} to &lt;server&gt;/check and maps its "status" answer.
        /// A null username asks only whether the key is active. Any network failure is Unreachable;
        /// an answer that names no known status is Invalid.
        /// </summary>
        public static async Task<Status> CheckAsync(string key, string username)
        {
            var server = Environment.GetEnvironmentVariable(ServerSetting);
            if (string.IsNullOrWhiteSpace(server)) return Status.Unreachable;

            var body = new JObject
            {
                ["key"] = key,
                ["username"] = username,
                ["product"] = "PelveRio",
                ["version"] = typeof(LicenseChecker).Assembly.GetName().Version?.ToString()
            };
            string text;
            try
            {
                using (var resp = await Http.PostAsync(server.TrimEnd('/') + "/check",
                           new StringContent(body.ToString(), Encoding.UTF8, "application/json")).ConfigureAwait(false))
                {
                    text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (HttpRequestException) { return Status.Unreachable; }
            catch (TaskCanceledException) { return Status.Unreachable; }

            Status status;
            try
            {
                var name = (string)JObject.Parse(text)["status"];
                if (!Enum.TryParse(name?.Replace("_", ""), true, out status)) status = Status.Invalid;
            }
            catch { status = Status.Invalid; }

            // check.dat dates the last good answer; LicenseGate's offline grace counts from it.
            if (status == Status.Active || status == Status.Valid) LicenseManager.SaveLastCheckDate();
            return status;
        }
    }
}
