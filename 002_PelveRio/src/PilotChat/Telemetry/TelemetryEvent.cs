using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PelveRio.PilotChat.Telemetry
{
    // F22: Anonymous-usage telemetry event shape. Serialized as a single JSON
    // object per line in the daily events-YYYY-MM-DD.jsonl file. Field names
    // are camelCase via JsonProperty attributes.
    internal sealed class TelemetryEvent
    {
        // Stable per-install anonymous ID taken from the telemetry settings.
        [JsonProperty("anonId")]
        public string? AnonId { get; set; }

        // ISO-8601 UTC.
        [JsonProperty("ts")]
        public string Timestamp { get; set; } = DateTime.UtcNow.ToString("o");

        // Plugin assembly version.
        [JsonProperty("appVersion")]
        public string? AppVersion { get; set; }

        // Revit version number, probed once when the reporter is initialized.
        [JsonProperty("revitVersion")]
        public string? RevitVersion { get; set; }

        // Canonical event name (e.g. "tool.started", "chat.failed").
        [JsonProperty("name")]
        public string? Name { get; set; }

        // Optional per-event properties dict. Kept null when there are no
        // properties; NullValueHandling.Ignore leaves it out of the record.
        [JsonProperty("props", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object>? Props { get; set; }

        // Fluent factory used at every call site. Returns a fresh event with
        // the canonical name already populated; caller chains .With("k", v)
        // to attach properties.
        public static TelemetryEvent New(string name)
        {
            // Timestamp is taken here at construction, not at Report time, so a deferred report
            // carries the creation time.
            return new TelemetryEvent { Name = name };
        }

        // Attach a per-event property.
        public TelemetryEvent With(string key, object? value)
        {
            // Ordinal comparison keeps keys that differ only in case as separate properties.
            if (Props is null) Props = new Dictionary<string, object>(StringComparer.Ordinal);
            // A null value is stored as a null entry, so the key is still written to the record
            // with a JSON null.
            Props[key] = value!;
            return this;
        }
    }
}
