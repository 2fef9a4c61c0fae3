/*
 * Sets out the shared message vocabulary: numbered envelope kinds, a protocol version number, and
 * snake_case event name strings.
 */
using Newtonsoft.Json.Linq;
namespace CylaLix.Protocol {
  /// <summary>
  /// Numbering starts at 1, so an unset or default EnvelopeKind (0) matches no named kind.
  /// </summary>
  public enum EnvelopeKind { Hello = 1, Welcome = 2, Rpc = 3, RpcResult = 4, Event = 5, Ping = 6, Pong = 7, Error = 8 }
  public static class ProtocolConstants { public const int Version = 1; }
  /// <summary>
  /// Each event name is a lowercase snake_case string constant, so the two sides must use exactly
  /// the same strings to match.
  /// </summary>
  public static class Events {
    public const string PlayerJoined = "player_joined";
    public const string PlayerLeft = "player_left";
    public const string ChatMessage = "chat_message";
    public const string ConsoleLine = "console_line";
    public const string EntityKilled = "entity_killed";
    public const string ClaimEnter = "claim_enter";
    public const string ClaimLeave = "claim_leave";
    public const string GameStartDone = "game_start_done";
    public const string AntiCheatDetected = "anticheat_detected";
    public const string LocationBatch = "location_batch";
    public const string WaypointAdmin = "waypoint_admin";
    public const string PendingTeleportConsumed = "pending_teleport_consumed";
    public const string MarketCrateRegister = "market_crate_register";
    public const string SafetyIncident = "safety_incident";
    public const string ContainerDelta = "container_delta";
    public const string ItemProvenance = "item_provenance";
  }
}
