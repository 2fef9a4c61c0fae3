/*
 * Payloads for the session handshake plus a fixed set of config location names. HelloPayload
 * describes the agent, host, settings and capabilities. WelcomePayload carries session identity
 * and feature flags. AgentConfigLocations validates location strings and marks the legacy ones.
 */
namespace CylaLix.Protocol;

using Newtonsoft.Json;

public sealed class HelloPayload
{
  [JsonProperty("agentKey")] public string AgentKey { get; set; } = "";
  [JsonProperty("agentVersion")] public string AgentVersion { get; set; } = "";
  [JsonProperty("gameVersion")] public string GameVersion { get; set; } = "";
  [JsonProperty("hostname")] public string Hostname { get; set; } = "";
  [JsonProperty("bootId")] public string BootId { get; set; } = "";
  [JsonProperty("configLocation")] public string ConfigLocation { get; set; } = "";
  [JsonProperty("capabilities")] public string[] Capabilities { get; set; } = System.Array.Empty<string>();
  [JsonProperty("hostTimeZone")] public string HostTimeZone { get; set; } = "";
  /// <summary>
  /// NullValueHandling.Ignore leaves these two keys out of the JSON when they are null; every other
  /// member is always written.
  /// </summary>
  [JsonProperty("hostUtcOffsetMinutes", NullValueHandling = NullValueHandling.Ignore)] public int? HostUtcOffsetMinutes { get; set; }
  [JsonProperty("eventContinuity", NullValueHandling = NullValueHandling.Ignore)] public EventContinuitySnapshot? EventContinuity { get; set; }
  [JsonProperty("externalAutoSorterDetected")] public bool ExternalAutoSorterDetected { get; set; }
}

public static class AgentConfigLocations
{
  public const string Saves = "saves";
  public const string ServerRoot = "server-root";
  public const string LegacyCylaLixData = "legacy-cylalixdata";
  public const string LegacyModFolder = "legacy-mod-folder";
  public const string LegacyBackup = "legacy-backup";

  /// <summary>
  /// Matching is exact and case-sensitive, so null, unknown text or "Saves" all become "".
  /// </summary>
  public static string Normalize(string? value) => value switch
  {
    Saves => Saves,
    ServerRoot => ServerRoot,
    LegacyCylaLixData => LegacyCylaLixData,
    LegacyModFolder => LegacyModFolder,
    LegacyBackup => LegacyBackup,
    _ => ""
  };

  /// <summary>
  /// True only for the three legacy values; null and unrecognised values give false.
  /// </summary>
  public static bool NeedsMigration(string? value)
  {
    var normalized = Normalize(value);
    return normalized is LegacyCylaLixData or LegacyModFolder or LegacyBackup;
  }
}

public sealed class WelcomePayload
{
  [JsonProperty("sessionId")] public string SessionId { get; set; } = "";
  [JsonProperty("tenantSlug")] public string TenantSlug { get; set; } = "";
  [JsonProperty("serverSlug")] public string ServerSlug { get; set; } = "";
  [JsonProperty("featureFlags")] public string[] FeatureFlags { get; set; } = System.Array.Empty<string>();
}
