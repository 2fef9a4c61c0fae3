/*
 * Newtonsoft.Json wire shapes with camelCase names: a request to write or remove one admin entry,
 * keyed by platform and user id, and a response with the action taken, a path and an error.
 */
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
    public sealed class AdminXmlWriteRequest
    {
        [JsonProperty("platform")]
        public string Platform { get; set; } = "EOS";

        [JsonProperty("userid")]
        public string Userid { get; set; } = "";

        [JsonProperty("permissionLevel")]
        public int PermissionLevel { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Marks the request as a removal; the class does not check whether the level or name also
        /// sent agrees with it.
        /// </summary>
        [JsonProperty("remove")]
        public bool Remove { get; set; }
    }

    public sealed class AdminXmlWriteResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; } = "";

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }
}
