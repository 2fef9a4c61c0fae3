/*
 * Newtonsoft.Json shapes for syncing a safety policy with a revision number: high-ping and AFK
 * rules share SafetyRuleWire, each with its own thresholds, alongside a list of exempt platform
 * ids. A separate request carries event-message settings as a JSON string.
 */
using System;
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
    /// <summary>
    /// Defaults: mode "off", one sample every 10 seconds, a 6-sample window (60 seconds at that
    /// rate), 3 strike samples and a 300 second cooldown; the messages start empty.
    /// </summary>
    public sealed class SafetyRuleWire
    {
        [JsonProperty("mode")]
        public string Mode { get; set; } = "off";

        [JsonProperty("sampleSeconds")]
        public int SampleSeconds { get; set; } = 10;

        [JsonProperty("windowSamples")]
        public int WindowSamples { get; set; } = 6;

        [JsonProperty("strikeSamples")]
        public int StrikeSamples { get; set; } = 3;

        [JsonProperty("cooldownSeconds")]
        public int CooldownSeconds { get; set; } = 300;

        [JsonProperty("warningTemplate")]
        public string WarningTemplate { get; set; } = "";

        [JsonProperty("kickReason")]
        public string KickReason { get; set; } = "";
    }

    public sealed class SyncSafetyPolicyRequest
    {
        [JsonProperty("revision")]
        public long Revision { get; set; }

        [JsonProperty("highPing")]
        public SafetyRuleWire HighPing { get; set; } = new SafetyRuleWire();

        /// <summary>
        /// By default the recovery value of 250 ms sits 100 ms below the 350 ms threshold.
        /// </summary>
        [JsonProperty("highPingThresholdMs")]
        public int HighPingThresholdMs { get; set; } = 350;

        [JsonProperty("highPingRecoveryMs")]
        public int HighPingRecoveryMs { get; set; } = 250;

        [JsonProperty("afk")]
        public SafetyRuleWire Afk { get; set; } = new SafetyRuleWire();

        [JsonProperty("afkMinutes")]
        public int AfkMinutes { get; set; } = 30;

        [JsonProperty("craftMenuGraceMinutes")]
        public int CraftMenuGraceMinutes { get; set; } = 10;

        /// <summary>
        /// Starts as an empty array, not null, when the request is constructed.
        /// </summary>
        [JsonProperty("exemptPlatformIds")]
        public string[] ExemptPlatformIds { get; set; } = Array.Empty<string>();
    }

    public sealed class SyncEventMessagesRequest
    {
        /// <summary>
        /// The settings are a JSON document carried as a string, defaulting to "{}".
        /// </summary>
        [JsonProperty("configJson")]
        public string ConfigJson { get; set; } = "{}";
    }

}
