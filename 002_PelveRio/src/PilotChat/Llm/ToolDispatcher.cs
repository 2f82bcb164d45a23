using System;
using System.Threading.Tasks;
using PelveRio.AIConnector.Core;
using PelveRio.AIConnector.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelveRio.PilotChat.Llm
{
    /// <summary>
    /// Sends a <see cref="LlmFunctionCall"/> through the shared ToolRegistry.
    /// Returns a normalized <see cref="DispatchResult"/> that the chat pane can
    /// render and the LLM provider can translate back into a FunctionResult message.
    /// </summary>
    internal sealed class ToolDispatcher
    {
        /// <summary>
        /// Never throws for bad input or a failing tool; every failure comes back as a
        /// DispatchResult with IsError = true and an errorType code.
        /// </summary>
        public async Task<DispatchResult> DispatchAsync(LlmFunctionCall call)
        {
            // call?.Name keeps a null call from throwing here; the error result then carries a
            // null ToolName.
            if (call == null || string.IsNullOrWhiteSpace(call.Name))
                return BuildError(call?.Name, "BAD_REQUEST", "Function call name is empty.");

            var registry = PilotAppHost.ToolRegistry;
            if (registry == null)
                return BuildError(call.Name, "PILOT_NOT_INITIALIZED",
                    "Pilot AI infrastructure is not initialized. Please restart Revit.");

            // Reject unknown tool names BEFORE invoking and report them as a
            // clean user-visible error card.
            if (!registry.HasEnabledTool(call.Name))
            {
                // Checked before InvokeAsync so the model receives a stable TOOL_NOT_FOUND code
                // for names it invented, instead of whatever exception the registry would raise.
                return BuildError(call.Name, "TOOL_NOT_FOUND",
                    $"Tool '{call.Name}' does not exist or is disabled.");
            }

            // Missing arguments become an empty object, so tools that take no parameters still
            // receive a non-null JObject.
            var args = call.Args ?? new JObject();

            object raw;
            try
            {
                raw = await registry.InvokeAsync(call.Name, args).ConfigureAwait(false);
            }
            catch (ArgumentException argEx)
            {
                // ArgumentException is reported to the model as INVALID_ARGS with its message, so
                // the model can correct the arguments and call again.
                PilotLog.Warn($"Tool '{call.Name}' arg validation failed: {argEx.Message}");
                return BuildError(call.Name, "INVALID_ARGS", argEx.Message);
            }
            catch (TimeoutException timeEx)
            {
                PilotLog.Warn($"Tool '{call.Name}' timed out: {timeEx.Message}");
                return BuildError(call.Name, "TIMEOUT", timeEx.Message);
            }
            catch (Exception ex)
            {
                // Tools invoked through reflection wrap their exceptions; unwrapping means the
                // real type and message reach the model rather than TargetInvocationException.
                var inner = ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null
                    ? tie.InnerException : ex;
                PilotLog.Error($"Tool '{call.Name}' threw.", inner);
                // For any other failure the errorType is the exception's short type name, for
                // example "NullReferenceException".
                return BuildError(call.Name, inner.GetType().Name, inner.Message);
            }

            return BuildSuccess(call.Name, raw);
        }

        private static DispatchResult BuildSuccess(string toolName, object result)
        {
            JToken token;
            string json;
            try
            {
                // Serialization can throw, for example on reference loops, so it sits inside the
                // try and falls back to ToString below.
                token = result == null ? JValue.CreateNull() : JToken.FromObject(result);
                json  = JsonConvert.SerializeObject(token, Formatting.Indented);
            }
            catch (Exception serEx)
            {
                PilotLog.Warn($"Tool '{toolName}' result serialization fell back to ToString: {serEx.Message}");
                // When serialization fails, the result turns into a plain string token and never
                // reaches image detection as an object.
                token = new JValue(result?.ToString() ?? "");
                json  = token.ToString();
            }

            // If the tool returned an image (a JSON object with Base64/MimeType, e.g.
            // render_view_image), expose it as a vision payload so transports that
            // understand multimodal messages can attach it as an image part. The
            // textual JSON (metadata, no raw base64) stays in the function response.
            if (TryTakeImage(token, out var b64, out var mime, out var caption))
            {
                // The image takes the place of the JSON result, so the base64 never goes into the
                // text payload; only this small note does.
                var note = new JObject
                {
                    ["image"]    = true,
                    ["mimeType"] = mime,
                    ["note"]     = "The image is attached to this tool result - look at it directly.",
                };
                if (!string.IsNullOrEmpty(caption)) note["caption"] = caption;

                // b64.Length / 1024 gives the size of the base64 text, not of the decoded bytes;
                // for example, 300000 characters shows as "292 KB".
                return new DispatchResult
                {
                    ToolName          = toolName,
                    IsError           = false,
                    ResponsePayload   = new JObject { ["result"] = note },
                    DisplaySummary    = string.IsNullOrEmpty(caption)
                                            ? $"Image returned ({b64.Length / 1024} KB)"
                                            : caption,
                    DisplayJson       = JsonConvert.SerializeObject(note, Formatting.Indented),
                    ImageBase64       = b64,
                    ImageMimeType     = mime,
                    ImageCaption      = caption,
                };
            }

            // Ordinary results are wrapped under "result" so that ResponsePayload is always a
            // JObject, even when the tool returned an array or a scalar.
            return new DispatchResult
            {
                ToolName        = toolName,
                IsError         = false,
                ResponsePayload = new JObject { ["result"] = token },
                DisplaySummary  = SummarizeForDisplay(toolName, token),
                DisplayJson     = json,
            };
        }

        /// <summary>
        /// Detects an image payload in a tool result: a JSON object carrying
        /// Base64 (or base64) plus a MimeType (or mimeType) starting with "image/".
        /// Extracts the raw base64 string, mime type and optional Caption, and
        /// returns true when found.
        /// </summary>
        private static bool TryTakeImage(JToken result, out string base64, out string mimeType, out string caption)
        {
            base64   = null;
            mimeType = null;
            caption  = null;

            var obj = result as JObject;
            if (obj == null) return false;

            // Both Pascal and camel casing are accepted, because the result might have been
            // serialized under either naming convention.
            var b64Tok = obj["Base64"] ?? obj["base64"];
            if (b64Tok == null || b64Tok.Type != JTokenType.String) return false;
            var b64 = b64Tok.Value<string>();
            if (string.IsNullOrEmpty(b64)) return false;

            var mimeTok = obj["MimeType"] ?? obj["mimeType"];
            var mime    = mimeTok != null && mimeTok.Type == JTokenType.String
                            ? mimeTok.Value<string>() : null;
            // The MIME check ignores case, so "IMAGE/PNG" also counts; a non-image MIME type such
            // as application/pdf makes this return false, leaving the object as ordinary JSON.
            if (string.IsNullOrEmpty(mime) || !mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                return false;

            var capTok = obj["Caption"] ?? obj["caption"];
            // A caption that is missing or not a string comes back as null rather than making the
            // image detection fail.
            var cap    = capTok != null && capTok.Type == JTokenType.String
                            ? capTok.Value<string>() : null;

            base64   = b64;
            mimeType = mime;
            caption  = cap;
            return true;
        }

        /// <summary>
        /// The model-facing payload replaces null values with "(no message)" or "UNKNOWN", while
        /// DisplayJson uses empty strings; JsonConvert.ToString escapes both so the hand-built JSON
        /// is valid.
        /// </summary>
        private static DispatchResult BuildError(string toolName, string errorType, string message)
        {
            var result = new DispatchResult
            {
                ToolName        = toolName,
                IsError         = true,
                ResponsePayload = new JObject { ["error"] = message ?? "(no message)", ["errorType"] = errorType ?? "UNKNOWN" },
                DisplaySummary  = "Error: " + message,
                DisplayJson     = $"{{\n  \"error\": {JsonConvert.ToString(message ?? "")},\n  \"errorType\": {JsonConvert.ToString(errorType ?? "")}\n}}",
            };
            return result;
        }

        // Heuristic: if the payload looks like a list/count result, hoist that
        // count to the display header so users see "N results" without opening
        // the details.
        private static string SummarizeForDisplay(string toolName, JToken result)
        {
            try
            {
                if (result is JObject obj)
                {
                    // The first key found in this order wins, and only integer values count;
                    // "count": 3.0 or "count": "3" is skipped.
                    foreach (var key in new[] { "count", "total", "totalCount" })
                    {
                        if (obj.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var v) && v.Type == JTokenType.Integer)
                        {
                            long n = (long)v;
                            // Produces "1 result" in the singular and "N results" otherwise,
                            // including "0 results".
                            return n == 1 ? "1 result" : $"{n} results";
                        }
                    }

                    // Some tools return { name, ... } — surface likely user-facing fields
                    foreach (var key in new[] { "name", "title", "message", "summary" })
                    {
                        // Shortens to 80 characters plus "…", so a 200-character summary shows as
                        // its first 80 characters.
                        if (obj.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var v) && v.Type == JTokenType.String)
                        {
                            string s = (string)v;
                            if (!string.IsNullOrWhiteSpace(s))
                                return s.Length > 80 ? s.Substring(0, 80) + "…" : s;
                        }
                    }
                }
                else if (result is JArray arr)
                {
                    return arr.Count == 1 ? "1 result" : $"{arr.Count} results";
                }
                else if (result != null && result.Type != JTokenType.Null)
                {
                    string s = result.ToString();
                    return s.Length > 80 ? s.Substring(0, 80) + "…" : s;
                }
            }
            catch { /* fall through */ }
            // Reached for null results, for objects with no matching key, or when summarizing
            // threw.
            return "Executed";
        }

        public sealed class DispatchResult
        {
            public string ToolName { get; set; }
            public bool IsError { get; set; }
            /// <summary>The JSON object that should be sent back to the provider in the tool-result role.</summary>
            public JObject ResponsePayload { get; set; }
            /// <summary>Short headline for the result card's collapsed state.</summary>
            public string DisplaySummary { get; set; }
            /// <summary>Indented JSON for the expanded details panel.</summary>
            public string DisplayJson { get; set; }
            /// <summary>
            /// Raw base64 (no data: prefix) when the tool returned an image — set so the
            /// chat transport can attach a vision part alongside the textual function
            /// response. Null for ordinary JSON tool results.
            /// </summary>
            public string ImageBase64 { get; set; }
            /// <summary>MIME type of the returned image (e.g. "image/png"). Null when no image.</summary>
            public string ImageMimeType { get; set; }
            /// <summary>Optional human caption for the image. Null when none supplied.</summary>
            public string ImageCaption { get; set; }
            /// <summary>True when this result carries an image payload to forward to vision.</summary>
            public bool HasImage => !string.IsNullOrEmpty(ImageBase64);
        }
    }
}
