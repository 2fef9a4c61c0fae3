/*
 * Pins how ban identities and agent config locations are normalized, so that different spellings
 * of one player id become one key and only recognized location names survive.
 */
using CylaLix.Protocol;
using Xunit;

namespace CylaLix.Tests
{
    public class ProtocolIdentityTests
    {
        [Fact]
        public void BanIdentityNormalizesKnownProvidersAndBareSteamIds()
        {
            // Known prefixes are trimmed, lowercased and rewritten with a colon, and a bare long
            // number gains steam:. An unknown prefix, a prefix with no id, and 12345 are only
            // lowercased or kept as they are.
            Assert.Equal("steam:76561198000000001", NetworkBanIdentity.Normalize(" Steam_76561198000000001 "));
            Assert.Equal("eos:abc", NetworkBanIdentity.Normalize("EOS_ABC"));
            Assert.Equal("steam:76561198000000001", NetworkBanIdentity.Normalize("76561198000000001"));
            Assert.Equal("abc_1", NetworkBanIdentity.Normalize("Abc_1"));
            Assert.Equal("steam_", NetworkBanIdentity.Normalize("Steam_"));
            Assert.Equal("12345", NetworkBanIdentity.Normalize("12345"));
            Assert.Equal("", NetworkBanIdentity.Normalize(null));
        }

        [Fact]
        public void CandidateKeysDropBlanksAndMergeSpellingsOfOneId()
        {
            // Blanks and null are dropped, and the two spellings of the Steam id merge, which
            // leaves two keys.
            var keys = NetworkBanIdentity.CandidateKeys("Steam_76561198000000001", "76561198000000001", " ", null, "EOS_X");
            Assert.Equal(2, keys.Count);
            Assert.Contains("steam:76561198000000001", keys);
            Assert.Contains("EOS:X", keys);
        }

        [Fact]
        public void ConfigLocationsAcceptExactNamesAndMigrateOnlyLegacyOnes()
        {
            Assert.Equal("server-root", AgentConfigLocations.Normalize("server-root"));
            // An unrecognized name such as Saves yields an empty string, and only legacy names
            // report that they need migration.
            Assert.Equal("", AgentConfigLocations.Normalize("Saves"));
            Assert.True(AgentConfigLocations.NeedsMigration("legacy-backup"));
            Assert.False(AgentConfigLocations.NeedsMigration("saves"));
            Assert.False(AgentConfigLocations.NeedsMigration(null));
        }
    }
}
