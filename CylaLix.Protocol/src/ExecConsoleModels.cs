/*
 * Request and reply shapes for running a console command and for sending chat, either to everyone
 * or to one entity chosen by its numeric id, each serialised through Newtonsoft.Json under the key
 * in its JsonProperty attribute.
 */
using Newtonsoft.Json;

namespace CylaLix.Protocol;

public sealed class ExecConsoleRequest
{
    [JsonProperty("command")]
    public string Command { get; set; } = "";
}

public sealed class ExecConsoleResponse
{
    [JsonProperty("ok")]
    public bool Ok { get; set; }

    [JsonProperty("output")]
    public string Output { get; set; } = "";

    [JsonProperty("error")]
    public string? Error { get; set; }
}

public sealed class ChatSayRequest
{
    [JsonProperty("message")]
    public string Message { get; set; } = "";

    /// <summary>
    /// SenderName starts as "Server" in both chat requests when the key is absent, and Color is
    /// nullable and stays null unless it is given.
    /// </summary>
    [JsonProperty("senderName")]
    public string SenderName { get; set; } = "Server";

    [JsonProperty("color")]
    public string? Color { get; set; }
}

public sealed class ChatSayResponse
{
    [JsonProperty("ok")]
    public bool Ok { get; set; }
}

public sealed class ChatToPlayerRequest
{
    [JsonProperty("entityId")]
    public int EntityId { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; } = "";

    [JsonProperty("senderName")]
    public string SenderName { get; set; } = "Server";
}
