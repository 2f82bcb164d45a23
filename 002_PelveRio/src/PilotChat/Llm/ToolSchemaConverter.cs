using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelveRio.AIConnector.Protocol;

namespace PelveRio.PilotChat.Llm
{
    /// <summary>
    /// Converts Pilot's already-JSON-Schema-like tool descriptors into the
    /// LLM tool shape. The conversion is a thin pass-through with description
    /// compression and a default `type: "object"` schema when none is given.
    /// </summary>
    internal static class ToolSchemaConverter
    {
        /// <summary>
        /// Returns null, not an empty list, when nothing can be used, so the optional "tools" field
        /// gets left out of the request.
        /// </summary>
        public static List<LlmTool> BuildTools(IReadOnlyList<ToolDescriptor> descriptors)
        {
            if (descriptors == null || descriptors.Count == 0) return null;

            var tools = new List<LlmTool>();
            foreach (var d in descriptors)
            {
                // Descriptors without a name are skipped, because a tool with no name cannot be
                // called.
                if (d == null || string.IsNullOrWhiteSpace(d.Name)) continue;
                var desc = d.Description ?? "";
                // `execute_revit_code`'s description carries its API reference,
                // so it is sent whole. Every other tool keeps the 600-char cap.
                var isCodeTool = string.Equals(
                    d.Name, "execute_revit_code", StringComparison.OrdinalIgnoreCase);
                tools.Add(new LlmTool
                {
                    Name        = d.Name,
                    Description = isCodeTool ? desc.Trim() : CompressDescription(desc),
                    Parameters  = SanitizeSchema(d.InputSchema, compressDescriptions: !isCodeTool),
                });
            }
            // If every descriptor was skipped, this still returns null instead of an empty list.
            return tools.Count == 0 ? null : tools;
        }

        /// <summary>
        /// Compress a tool DESCRIPTION for per-turn prompt size (600-char soft cap).
        /// Cuts at the last sentence end before the cap when it comes after a minimum
        /// meaningful length; else hard-caps at 600 with ellipsis.
        /// </summary>
        private static string CompressDescription(string description)
        {
            if (string.IsNullOrEmpty(description)) return "";
            string t = description.Trim();
            const int hardCap = 600, minMeaningful = 40;

            if (t.Length <= hardCap) return t;

            // The search starts at index 599, so any period kept lies within the 600-character
            // cap.
            int last = t.LastIndexOf('.', System.Math.Min(hardCap - 1, t.Length - 1));
            // The period must come after index 40; otherwise the cut would leave a fragment too
            // short to be useful, so the hard cap applies instead.
            if (last > minMeaningful)
                return t.Substring(0, last + 1).Trim();

            // Cuts to 600 characters, trims, and appends "…", so the result can run to 601
            // characters.
            return t.Substring(0, hardCap).Trim() + "…";
        }

        private static JObject SanitizeSchema(JObject schema, bool compressDescriptions = true)
        {
            if (schema == null)
                return new JObject { ["type"] = "object" };

            // Works on a deep clone, so compressing descriptions never changes the descriptor's
            // own schema.
            var clone = (JObject)schema.DeepClone();
            // Compress verbose parameter/property descriptions. Skipped for
            // `execute_revit_code`, whose descriptions must be sent verbatim.
            if (compressDescriptions)
                CompressSchemaDescriptions(clone);
            return clone;
        }

        /// <summary>
        /// Recursively shorten every "description" string found in a JSON Schema
        /// OBJECT node — but never add or remove keys on the node. Only a node's own
        /// "description" map VALUE is shortened.
        ///
        /// Hard guards (do not weaken):
        ///   - Only shorten when the object HAS a "description" key (it stays, just
        ///     shortened at the same path).
        ///   - Never REMOVE the "description" key.
        ///   - Never INSERT a "description" into an object that didn't have one.
        ///   - Apply recursively through "properties", "items", and any nested objects,
        ///     so descriptions at every path get bounded.
        /// </summary>
        private static void CompressSchemaDescriptions(JToken token)
        {
            if (token == null) return;

            if (token is JObject obj)
            {
                if (obj.TryGetValue("description", out var descTok)
                    && descTok != null
                    && descTok.Type == JTokenType.String)
                {
                    var original = (string)descTok;
                    var compressed = CompressShortText(original, 140);
                    // Only writes back when the text actually changed; CompressShortText hands
                    // back the same instance when nothing needs cutting.
                    if (!ReferenceEquals(compressed, original))
                        obj["description"] = compressed;
                }

                // Properties() is read before any write, and changing a value does not add or
                // remove keys, so iterating is unaffected.
                foreach (var prop in obj.Properties())
                    CompressSchemaDescriptions(prop.Value);
                return;
            }

            if (token is JArray arr)
            {
                foreach (var child in arr)
                    CompressSchemaDescriptions(child);
            }
        }

        /// <summary>
        /// Sentence compressor: cuts at the last sentence end before hardCap when
        /// it is far enough in, else hardCap+ellipsis as a last resort. Never returns
        /// null when an input is non-null, so the caller can still re-emit the
        /// description key.
        /// </summary>
        private static string CompressShortText(string text, int hardCap)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string t = text.Trim();
            if (t.Length <= hardCap) return t;

            int lastSentence = t.LastIndexOf('.', System.Math.Min(hardCap - 1, t.Length - 1));
            // Same rule as CompressDescription, but with a 140-character cap and a minimum of 25
            // characters before the period.
            if (lastSentence > 25)
                return t.Substring(0, lastSentence + 1).Trim();

            return t.Substring(0, hardCap).Trim() + "…";
        }
    }
}
