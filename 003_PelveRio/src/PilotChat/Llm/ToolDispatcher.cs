/*
 * Turns the tools a shared registry reports into tool definitions for the model, and runs the
 * model's function calls against that registry, shaping each result for both the model and a
 * display. The registry is built lazily, once per process, behind a lock. The static BuildTools
 * and every dispatcher instance share it. DispatchAsync checks the tool name, then the activation
 * gate, then invokes the tool and coerces whatever comes back into a JObject. An image found in
 * that object is moved into separate result fields, and the payload sent onward becomes a small
 * stub.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelveRio.AcadConnector.Core;
using PelveRio.AcadConnector.Licensing;
using PelveRio.AcadConnector.Protocol;

namespace PelveRio.PilotChat.Llm
{
    internal sealed class ToolDispatcher
    {
        private static readonly object _regLock = new object();
        /// <summary>
        /// Stays null until Registry is first read.
        /// </summary>
        private static ToolRegistry _registry;

        public static ToolRegistry Registry
        {
            get
            {
                // The lock stops several threads from running discovery at the same time on first
                // access. If DiscoverTools throws, the error is logged but the registry object is
                // still kept and returned, so discovery is not retried.
                lock (_regLock)
                {
                    if (_registry == null)
                    {
                        _registry = new ToolRegistry();
                        try { _registry.DiscoverTools(); }
                        catch (Exception ex) { PocLog.Error("Chat tool discovery failed.", ex); }
                    }
                    return _registry;
                }
            }
        }

        /// <summary>
        /// Entries that are not objects or have no name are skipped. If anything throws, it is
        /// logged and the tools collected so far are returned, possibly none.
        /// </summary>
        public static System.Collections.Generic.List<LlmTool> BuildTools()
        {
            var list = new System.Collections.Generic.List<LlmTool>();
            try
            {
                JArray arr = Registry.GetToolsJson();
                if (arr == null) return list;
                foreach (var tok in arr)
                {
                    var o = tok as JObject;
                    if (o == null) continue;
                    string name = (string)o["name"];
                    if (string.IsNullOrEmpty(name)) continue;

                    string desc = (string)o["description"] ?? "";

                    // Names that start with "execute_" and end with "_code" keep their whole
                    // trimmed description; every other name goes through CompressDescription.
                    bool isEscapeHatch =
                        name.StartsWith("execute_",  StringComparison.OrdinalIgnoreCase) &&
                        name.EndsWith(  "_code",     StringComparison.OrdinalIgnoreCase);

                    // A missing or non-object inputSchema falls back to the minimal schema
                    // {"type":"object"}.
                    list.Add(new LlmTool
                    {
                        Name        = name,
                        Description = isEscapeHatch
                            ? desc.Trim()
                            : CompressDescription(desc),
                        Parameters  = (o["inputSchema"] as JObject) ?? new JObject { ["type"] = "object" }
                    });
                }
            }
            catch (Exception ex) { PocLog.Error("BuildTools failed.", ex); }
            return list;
        }

        private static string CompressDescription(string description)
        {
            if (string.IsNullOrEmpty(description)) return "";
            string trimmed = description.Trim();
            if (trimmed.Length <= 400) return trimmed;
            // LastIndexOf searches backwards from index 399. For a 600-char text whose last period
            // before that index is at 250, the first 251 chars are returned. If that period sits
            // at index 40 or earlier, or there is none (-1), the text is cut hard at 400 chars and
            // "…" is appended.
            int cut = trimmed.LastIndexOf('.', Math.Min(399, trimmed.Length - 1));
            if (cut > 40) return trimmed.Substring(0, cut + 1).Trim();
            return trimmed.Substring(0, 400).Trim() + "…";
        }

        public async Task<DispatchResult> DispatchAsync(LlmFunctionCall call)
        {
            string name = call?.Name ?? "";
            try
            {
                // The name is checked before activation, so an unknown tool reports UNKNOWN_TOOL
                // even when the gate is closed.
                if (string.IsNullOrEmpty(name) || !Registry.HasTool(name))
                    return Fail(name, "UNKNOWN_TOOL", "No tool named '" + name + "' is available in this host.");
                if (!LicenseGate.IsActivated)
                    return Fail(name, "NOT_ACTIVATED", "VELMETIX CAD Pilot is not activated. Open About to sign in.");

                // Null arguments are sent to the tool as an empty object.
                JObject args = call.Args ?? new JObject();
                object callResult = await Registry.InvokeAsync(name, args).ConfigureAwait(false);

                // Normalise to a JObject payload we can forward verbatim to the LLM.
                JObject payload = callResult as JObject;
                // A result that serializes to a JSON object is used as is. Anything else, such as
                // the number 5 or a string, is wrapped as {"result": 5}, and a null result becomes
                // {}.
                if (payload == null)
                    payload = callResult != null ? (JToken.FromObject(callResult) as JObject
                                                    ?? new JObject { ["result"] = JToken.FromObject(callResult) })
                                                  : new JObject();

                // Image round-trip: if the tool handed us a base64 PNG, lift it out and attach
                // it so the renderer can show it AND the LLM can "see" it on the next round.
                string imgB64, imgMime, imgCaption;
                if (TryTakeImage(payload, out imgB64, out imgMime, out imgCaption))
                {
                    // Replace the (potentially multi-MB) blob with a small marker so we
                    // don't double-pay the token cost when we send the next round.
                    var stub = new JObject
                    {
                        ["image"]    = true,
                        ["mimeType"] = imgMime,
                        ["note"]     = "The image is attached to this tool result - look at it directly."
                    };
                    if (!string.IsNullOrEmpty(imgCaption)) stub["caption"] = imgCaption;

                    // With no caption, the summary gives the base64 text length divided by 1024
                    // using integer division. For example, 300000 chars shows "Image returned (292
                    // KB)"; that figure counts encoded characters, not decoded bytes.
                    return new DispatchResult {
                        ToolName        = name,
                        IsError         = false,
                        ResponsePayload = stub,
                        DisplaySummary  = string.IsNullOrEmpty(imgCaption) ? "Image returned (" + (imgB64.Length / 1024) + " KB)" : imgCaption,
                        DisplayJson     = JsonConvert.SerializeObject(stub, Formatting.Indented),
                        ImageBase64     = imgB64,
                        ImageMimeType   = imgMime,
                        ImageCaption    = imgCaption
                    };
                }

                // Without an image, the whole payload goes to the model and the summary is just
                // the tool name.
                string json = JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.Indented);
                return new DispatchResult {
                    ToolName        = name,
                    IsError         = false,
                    ResponsePayload = payload,
                    DisplaySummary  = name,
                    DisplayJson     = json
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation is rethrown above so it reaches the caller. Every other exception
                // is logged and returned as a TOOL_FAILED result carrying the exception message.
                PocLog.Error("Tool '" + name + "' threw.", ex);
                return Fail(name, "TOOL_FAILED", ex.Message);
            }
        }

        // A tool signals "I'm returning a captured image" by including Base64 + MimeType at
        // the top level (or under 'result'). Example shape:
        //   { success: true, Base64: "iVBORw0KGgo…", Width: 1280, Height: 800, MimeType: "image/png", Caption? }
        private static bool TryTakeImage(JObject payload, out string base64, out string mimeType, out string caption)
        {
            base64 = null; mimeType = null; caption = null;
            if (payload == null) return false;

            var node = payload;
            // Only the exact casings "Base64" and "base64" are recognised. The nested "result"
            // object is consulted only when neither key is present at the top level.
            if (node["Base64"] == null && node["base64"] == null)
            {
                node = payload["result"] as JObject;
                if (node == null) return false;
            }

            var b64Tok = node["Base64"] ?? node["base64"];
            // A non-string or empty base64 value means no image, so the payload is forwarded with
            // its contents untouched.
            if (b64Tok == null || b64Tok.Type != JTokenType.String) return false;
            string b64 = b64Tok.Value<string>();
            if (string.IsNullOrEmpty(b64)) return false;

            var mimeTok = node["MimeType"] ?? node["mimeType"];
            string mime = mimeTok != null && mimeTok.Type == JTokenType.String ? mimeTok.Value<string>() : null;
            // The MIME type must start with "image/", in any case; otherwise the blob stays in the
            // payload that goes to the model.
            if (string.IsNullOrEmpty(mime) || !mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return false;

            var capTok = node["Caption"] ?? node["caption"];
            caption = capTok != null && capTok.Type == JTokenType.String ? capTok.Value<string>() : null;

            // The out values are assigned only here; every earlier return leaves them null.
            base64 = b64; mimeType = mime; return true;
        }

        /// <summary>
        /// The error type code doubles as the display summary, and the payload shape is {"error":
        /// message, "errorType": type}.
        /// </summary>
        private static DispatchResult Fail(string name, string type, string message)
        {
            var obj = new JObject { ["error"] = message, ["errorType"] = type };
            string disp = JsonConvert.SerializeObject(obj, Formatting.Indented);
            return new DispatchResult { ToolName = name, IsError = true, ResponsePayload = obj, DisplaySummary = type, DisplayJson = disp };
        }

        public sealed class DispatchResult
        {
            public string   ToolName        { get; set; }
            public bool     IsError         { get; set; }
            public JObject  ResponsePayload { get; set; }
            public string   DisplaySummary  { get; set; }
            public string   DisplayJson     { get; set; }
            public string   ImageBase64     { get; set; }
            public string   ImageMimeType   { get; set; }
            public string   ImageCaption    { get; set; }
            /// <summary>
            /// True only for results built on the image branch of DispatchAsync.
            /// </summary>
            public bool     HasImage        { get { return !string.IsNullOrEmpty(ImageBase64); } }
        }
    }
}
