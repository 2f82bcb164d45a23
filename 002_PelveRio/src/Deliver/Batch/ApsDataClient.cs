/*
 * Lists Autodesk Platform Services hubs, projects, top folders and folder contents so a picker can
 * browse down to cloud models, turning JSON:API responses into small DTO classes. Each public Get
 * method builds a URL and hands it to ForEachPageAsync, which follows links.next page by page. A
 * callback collects each page's data array, and the results are then sorted by name, ignoring
 * case. GetJsonAsync sends every request with the bearer token fixed in the constructor and turns
 * HTTP or parse failures into ApsException. Ids returned at one level are passed down as arguments
 * to the next level's call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PelveRio.Deliver.Batch
{
    public class ApsHub { public string Id, Name, Region; }
    public class ApsProject { public string Id, Name; }
    public class ApsFolder { public string Id, Name; }

    /// <summary>
    /// Built only by GetFolderContentsAsync, for items whose tip version has a C4R extension type
    /// and both GUIDs present.
    /// </summary>
    public class ApsCloudModel
    {
        public string Name;         // display name of the item
        public string ProjectGuid;  // project/model GUIDs from the tip version's extension data
        public string ModelGuid;
        public string Region;
        public string AccPath;      // browser path (informational)
        public int Version;
        public long StorageSize;
        public string Modified;
    }

    /// <summary>Error surfaced to the UI: message is user-facing.</summary>
    public class ApsException : Exception { public ApsException(string m) : base(m) { } }

    /// <summary>
    /// Thin APS Data Management client (hubs → projects → folders → cloud models) used by the
    /// cloud model picker. Every request uses the access token passed to the constructor.
    /// </summary>
    internal sealed class ApsDataClient : IDisposable
    {
        private const string Base = "https://developer.api.autodesk.com";
        private readonly HttpClient _http;

        public ApsDataClient(string token)
        {
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // The token is set once here and never changed, so a refreshed token needs a new
            // client instance.
            _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // Requests the JSON:API media type, whose data, included and links members the parsers
            // below read.
            _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/vnd.api+json"));
        }

        public async Task<List<ApsHub>> GetHubsAsync()
        {
            var hubs = new List<ApsHub>();
            await ForEachPageAsync($"{Base}/project/v1/hubs", root =>
            {
                foreach (var h in Arr(root["data"]))
                    hubs.Add(new ApsHub { Id = Str(h["id"]), Name = Str(h["attributes"]?["name"]), Region = Str(h["attributes"]?["region"]) });
            });
            // Str turns a missing or null id into "", so such hubs are dropped here rather than
            // returned with a null Id.
            return hubs.Where(h => !string.IsNullOrEmpty(h.Id)).OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public async Task<List<ApsProject>> GetProjectsAsync(string hubId)
        {
            var projects = new List<ApsProject>();
            await ForEachPageAsync($"{Base}/project/v1/hubs/{Enc(hubId)}/projects", root =>
            {
                foreach (var p in Arr(root["data"]))
                    projects.Add(new ApsProject { Id = Str(p["id"]), Name = Str(p["attributes"]?["name"]) });
            });
            return projects.Where(p => !string.IsNullOrEmpty(p.Id)).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public async Task<List<ApsFolder>> GetTopFoldersAsync(string hubId, string projectId)
        {
            var folders = new List<ApsFolder>();
            await ForEachPageAsync($"{Base}/project/v1/hubs/{Enc(hubId)}/projects/{Enc(projectId)}/topFolders", root =>
            {
                foreach (var f in Arr(root["data"]))
                    folders.Add(new ApsFolder { Id = Str(f["id"]), Name = FolderName(f) });
            });
            return folders.Where(f => !string.IsNullOrEmpty(f.Id)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Contents of a folder: subfolders and CLOUD MODELS (items whose tip version's
        /// extension.type contains "C4R"). The model GUIDs come from the tip version's extension.data.
        /// </summary>
        public async Task<(List<ApsFolder> Folders, List<ApsCloudModel> Models)> GetFolderContentsAsync(string projectId, string folderId, string hubRegion)
        {
            var folders = new List<ApsFolder>();
            var models = new List<ApsCloudModel>();
            // The included map is rebuilt for each page, so a tip id only resolves against
            // resources returned on the same page.
            await ForEachPageAsync($"{Base}/data/v1/projects/{Enc(projectId)}/folders/{Enc(folderId)}/contents", root =>
            {
                // Tip versions are read from "included" (resource objects), keyed by id.
                var included = new Dictionary<string, JToken>(StringComparer.Ordinal);
                foreach (var inc in Arr(root["included"]))
                {
                    var id = Str(inc["id"]);
                    // If two included resources share an id, the later one overwrites the earlier.
                    if (!string.IsNullOrEmpty(id)) included[id] = inc;
                }
                foreach (var it in Arr(root["data"]))
                {
                    var type = Str(it["type"]);
                    // Folders are added whatever their contents; entries with an empty id are
                    // removed after paging.
                    if (type == "folders") { folders.Add(new ApsFolder { Id = Str(it["id"]), Name = FolderName(it) }); continue; }
                    if (type != "items") continue;
                    var tipId = Str(it["relationships"]?["tip"]?["data"]?["id"]);
                    // Items whose tip version is absent from this page's included array are
                    // skipped without a warning.
                    if (string.IsNullOrEmpty(tipId) || !included.TryGetValue(tipId, out var tip)) continue;
                    var ext = tip["attributes"]?["extension"];
                    // A missing extension type gives "", and IndexOf then returns -1, so the item
                    // is skipped.
                    if (Str(ext?["type"]).IndexOf("C4R", StringComparison.OrdinalIgnoreCase) < 0) continue; // cloud-model versions only
                    var d = ext?["data"];
                    var pg = Str(d?["projectGuid"]);
                    var mg = Str(d?["modelGuid"]);
                    if (string.IsNullOrEmpty(pg) || string.IsNullOrEmpty(mg)) continue;
                    models.Add(new ApsCloudModel
                    {
                        Name = Str(it["attributes"]?["displayName"]),
                        ProjectGuid = pg,
                        ModelGuid = mg,
                        Region = FirstNonEmpty(Str(d?["region"]), hubRegion),
                        Version = (int?)tip["attributes"]?["versionNumber"] ?? 0,
                        StorageSize = (long?)tip["attributes"]?["storageSize"] ?? 0,
                        Modified = Str(tip["attributes"]?["lastModifiedTime"])
                    });
                }
            });
            folders = folders.Where(f => !string.IsNullOrEmpty(f.Id)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Models get no id filter because lines above already skipped any without both GUIDs.
            models = models.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
            return (folders, models);
        }

        // Follows links.next until exhausted (bounded so a malformed cursor can't loop forever).
        private async Task ForEachPageAsync(string url, Action<JObject> onPage)
        {
            var guard = 0;
            // At most 200 pages are fetched; if a 201st next link exists, it is ignored and the
            // results stay truncated without an error.
            while (!string.IsNullOrEmpty(url) && guard++ < 200)
            {
                var root = await GetJsonAsync(url);
                onPage(root);
                // A last page without links.next yields "", which ends the loop.
                url = Str(root["links"]?["next"]?["href"]);
            }
        }

        private async Task<JObject> GetJsonAsync(string url)
        {
            using (var resp = await _http.GetAsync(url).ConfigureAwait(false))
            {
                // The body is read before the status check so the error message can quote it.
                var body = resp.Content == null ? "" : await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // A 401 gets a fixed sign-in message; other failures report the numeric status
                    // and at most 200 characters of the body.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                        throw new ApsException("Autodesk sign-in expired. Re-open Revit's cloud sign-in and try again.");
                    throw new ApsException($"Autodesk API {(int)resp.StatusCode}: {Trim(body, 200)}");
                }
                // JObject.Parse also throws when the root is a JSON array, and that case surfaces
                // as the same ApsException.
                try { return JObject.Parse(body); } catch (Exception e) { throw new ApsException("Unexpected response: " + e.Message); }
            }
        }

        private static string FolderName(JToken f) => FirstNonEmpty(Str(f["attributes"]?["name"]), Str(f["attributes"]?["displayName"]));
        private static JArray Arr(JToken t) => t as JArray ?? new JArray();
        /// <summary>
        /// Null tokens and JSON nulls both become "", so callers test with IsNullOrEmpty rather
        /// than for null.
        /// </summary>
        private static string Str(JToken t) => t == null || t.Type == JTokenType.Null ? "" : t.ToString();
        private static string FirstNonEmpty(string a, string b) => !string.IsNullOrEmpty(a) ? a : (b ?? "");
        /// <summary>
        /// Ids are escaped as URL path segments; a null id becomes an empty segment.
        /// </summary>
        private static string Enc(string s) => Uri.EscapeDataString(s ?? "");
        private static string Trim(string s, int n) => s == null ? "" : (s.Length <= n ? s : s.Substring(0, n));
        /// <summary>
        /// Exceptions from disposing the HttpClient are swallowed.
        /// </summary>
        public void Dispose() { try { _http?.Dispose(); } catch { } }
    }
}
