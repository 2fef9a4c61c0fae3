/*
 * Tests the agent's quest_remove and recipe_lookup RPCs. WriteSave writes a player save with
 * chosen quests into the game's player data folder on the main thread, and QuestIds loads it back
 * to check which quests survived. quest_remove takes one quest only when id, quest code and phase
 * all match, with the id compared regardless of case. It writes a backup holding the old contents
 * and refuses when there is no save, no questId or the player is online. recipe_lookup returns
 * output count, crafting time and ingredient counts for a trimmed item name.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    public class QuestRecipeTests
    {
        /// <summary>Writes an offline save under <paramref name="stem"/> holding the given quests.</summary>
        private static string WriteSave(string stem, params Quest[] quests)
        {
            return AgentServer.OnMain(() =>
            {
                string dir = GameIO.GetPlayerDataDir();
                var pdf = new PlayerDataFile();
                pdf.questJournal.quests.AddRange(quests);
                pdf.Save(dir, stem);
                return dir;
            });
        }

        private static string[] QuestIds(string dir, string stem) => AgentServer.OnMain(() =>
        {
            var pdf = new PlayerDataFile();
            pdf.Load(dir, stem);
            return pdf.questJournal.quests.Select(q => q.ID).ToArray();
        });

        [Fact]
        public void QuestRemoveTakesOneQuestFromTheSaveWithABackup()
        {
            // The stem is "EOS_quest" plus 12 hex digits, unique per run. It serves both as the
            // platformId in the RPC and as the save file's name.
            string stem = "EOS_quest" + Guid.NewGuid().ToString("N").Substring(0, 12);
            string dir = WriteSave(stem,
                new Quest("quest_intro") { QuestCode = 11, CurrentPhase = 2 },
                new Quest("quest_fetch") { QuestCode = 22, CurrentPhase = 1 });

            // Code or phase that moved on: not touched.
            var stale = AgentServer.Rpc("quest_remove", new { platformId = stem, questId = "quest_fetch", questCode = 22, phase = 3 });
            // The save holds quest_fetch at phase 1, so a request for phase 3 is refused as not
            // found.
            Assert.Equal("quest_not_found", (string)stale["error"]);
            Assert.Equal("quest_not_found", (string)AgentServer.Rpc("quest_remove", new { platformId = stem, questId = "quest_nope", questCode = 22, phase = 1 })["error"]);
            // Neither refusal changed the save: both quests remain in their original order.
            Assert.Equal(new[] { "quest_intro", "quest_fetch" }, QuestIds(dir, stem));

            // The upper-case id still matches quest_fetch, because code 22 and phase 1 match.
            var res = AgentServer.Rpc("quest_remove", new { platformId = stem, questId = "QUEST_FETCH", questCode = 22, phase = 1 });
            Assert.True((bool)res["ok"], (string)res["error"]);
            Assert.Equal(1, (int)res["removedCount"]);
            Assert.Equal(stem, (string)res["stem"]);
            Assert.Equal(new[] { "quest_intro" }, QuestIds(dir, stem));
            // Single requires exactly one file under the data folder with the reported backup
            // name.
            string backup = Directory.GetFiles(AgentServer.DataFolder, (string)res["backupFileName"], SearchOption.AllDirectories).Single();
            var old = new PlayerDataFile();
            old.Load(Path.GetDirectoryName(backup), Path.GetFileNameWithoutExtension(backup));
            // The backup keeps both quests, as the save held them before removal.
            Assert.Equal(2, old.questJournal.quests.Count);

            Assert.StartsWith("no save file for", (string)AgentServer.Rpc("quest_remove", new { platformId = "EOS_nobody", questId = "quest_intro", questCode = 11, phase = 2 })["error"]);
            Assert.Equal("questId required", (string)AgentServer.Rpc("quest_remove", new { platformId = stem })["error"]);
        }

        [Fact]
        public void QuestRemoveIsRefusedForAnOnlinePlayer()
        {
            // The stem is the connected client's combined cross-platform id. The player is joined
            // first if not already online, so the save belongs to an online player.
            string stem = AgentServer.OnMain(() => (AgentServer.Host.Client("QuestOnlineOla") ?? AgentServer.Host.Join("QuestOnlineOla")).CrossplatformId.CombinedString);
            string dir = WriteSave(stem, new Quest("quest_clear") { QuestCode = 5, CurrentPhase = 1 });
            var res = AgentServer.Rpc("quest_remove", new { platformId = stem, questId = "quest_clear", questCode = 5, phase = 1 });
            Assert.Equal("player_must_be_offline", (string)res["error"]);
            // The refusal leaves the save unchanged.
            Assert.Equal(new[] { "quest_clear" }, QuestIds(dir, stem));
        }

        [Fact]
        public void RecipeLookupKnownAndUnknown()
        {
            var gun = AgentServer.Rpc("recipe_lookup", new { name = "gunPistol" });
            Assert.True((bool)gun["ok"]);
            Assert.True((bool)gun["found"]);
            Assert.Equal(1, (int)gun["outputCount"]);
            // The crafting time comes back as 30, and the ingredients are read into a
            // name-to-count map.
            Assert.Equal(30f, (float)gun["craftingTime"]);
            var ingredients = ((JArray)gun["ingredients"]).ToDictionary(i => (string)i["itemName"], i => (int)i["count"]);
            Assert.Equal(40, ingredients["resourceScrapIron"]);
            Assert.Equal(5, ingredients["resourceWood"]);
            // The padded name " ammo9mm " still resolves, and its recipe yields 10 per craft.
            Assert.Equal(10, (int)AgentServer.Rpc("recipe_lookup", new { name = " ammo9mm " })["outputCount"]);

            var none = AgentServer.Rpc("recipe_lookup", new { name = "noSuchThing" });
            Assert.False((bool)none["found"]);
            Assert.Equal("recipe_not_found", (string)none["error"]);
            // An empty name is refused before any lookup.
            Assert.Equal("name required", (string)AgentServer.Rpc("recipe_lookup", new { name = "" })["error"]);
        }
    }
}
