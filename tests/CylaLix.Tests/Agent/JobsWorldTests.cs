/*
 * Runs the offline profile, prefab, base-save, workshop and blood-moon jobs against the live
 * world. Each test uses its own far-apart block area and a Guid-based name, and removes the blocks
 * and files it made in finally. Run joins the lines of one console command with newlines, so a
 * single Contains can search the whole output. BlockAt and SetBlocks read and write blocks through
 * AgentServer.OnMain. Passing a null name to SetBlocks writes air.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>
    /// The offline profile jobs (ttp_*), the prefab jobs, base saving, the world workshop and the blood-moon spawner
    /// aliases, each through the panel stand-in and the agent's router or the stand-in console.
    /// </summary>
    public class JobsWorldTests
    {
        /// <summary>
        /// Console output comes back as separate lines. Joining them lets the assertions match text
        /// without knowing which line holds it.
        /// </summary>
        private static string Run(string line) => string.Join("\n", AgentServer.Console(line));

        private static BlockValue BlockAt(int x, int y, int z) => AgentServer.OnMain(() => GameManager.Instance.World.GetBlock(new Vector3i(x, y, z)));

        /// <summary>
        /// A null name writes BlockValue.Air, which is how the finally blocks clear areas.
        /// </summary>
        private static void SetBlocks(string name, params Vector3i[] at)
            => AgentServer.OnMain(() => { foreach (var p in at) GameManager.Instance.World.SetBlock(p, name == null ? BlockValue.Air : Block.GetBlockValue(name)); });

        [Fact]
        public void OfflineProfileScanInspectEditAndResetFamily()
        {
            // The EOS_ prefix is reported back as platform EOS. The random 12 hex characters keep
            // the file apart from any real profile.
            string stem = "EOS_jobsttp" + Guid.NewGuid().ToString("N").Substring(0, 12);
            AgentServer.OnMain(() =>
            {
                // Four deaths, a name and two quests give scan, inspect, edit and reset known
                // values. The file is saved under the stem as its name.
                var pdf = new PlayerDataFile { deaths = 4 };
                pdf.ecd.entityName = "JobsTtpAl";
                pdf.questJournal.quests.Add(new Quest("quest_intro") { QuestCode = 1, CurrentPhase = 1 });
                pdf.questJournal.quests.Add(new Quest("quest_fetch") { QuestCode = 2, CurrentPhase = 1 });
                pdf.Save(GameIO.GetPlayerDataDir(), stem);
            });

            try
            {
                var scanned = AgentServer.Rpc("ttp_scan");
                Assert.True((bool)scanned["found"]);
                var stat = scanned["stats"].Single(s => (string)s["platformId"] == stem);
                Assert.Equal(("JobsTtpAl", 4, "EOS"), ((string)stat["name"], (int)stat["deaths"], (string)stat["platform"]));

                var inspected = AgentServer.Rpc("ttp_inspect", new { platformId = stem });
                Assert.True((bool)inspected["found"], (string)inspected["error"]);
                Assert.Equal(("JobsTtpAl", 4), ((string)inspected["playerName"], (int)inspected["deaths"]));
                // A platformId of only whitespace counts as missing.
                Assert.Equal("platformId required", (string)AgentServer.Rpc("ttp_inspect", new { platformId = " " })["error"]);

                // Edits need the exact confirmation phrase, and its absence is reported as an
                // error.
                Assert.Equal("confirmation phrase missing", (string)AgentServer.Rpc("ttp_edit", new { platformId = stem, field = "deaths", values = new[] { "9" } })["error"]);
                // The field name is matched ignoring case. The reply names a backup file that
                // begins with the stem and a hyphen.
                var edited = AgentServer.Rpc("ttp_edit", new { confirmation = "EDIT OFFLINE TTP", platformId = stem, field = "Deaths", values = new[] { "9" } });
                Assert.True((bool)edited["ok"], (string)edited["error"]);
                Assert.Equal("9", (string)edited["value"]);
                Assert.StartsWith(stem + "-", (string)edited["backupFileName"]);
                Assert.Equal(9, (int)AgentServer.Rpc("ttp_inspect", new { platformId = stem })["deaths"]);

                // The kind is trimmed and matched ignoring case. affectedCount 2 is the two quests
                // written above.
                var preview = AgentServer.Rpc("ttp_reset_preview", new { platformId = stem, kind = " Quests " });
                Assert.True((bool)preview["ok"], (string)preview["error"]);
                Assert.Equal(2, (int)preview["affectedCount"]);
                Assert.Equal("unsupported_reset_kind", (string)AgentServer.Rpc("ttp_reset_preview", new { platformId = stem, kind = "bags" })["error"]);

                // The fingerprint from the preview ties the reset to the file as it was when
                // previewed.
                var reset = new { confirmation = "RESET OFFLINE TTP", platformId = stem, kind = "quests", expectedFingerprint = (string)preview["fingerprint"] };
                Assert.Equal("confirmation phrase missing", (string)AgentServer.Rpc("ttp_reset_execute", new { platformId = stem, kind = "quests" })["error"]);
                var executed = AgentServer.Rpc("ttp_reset_execute", reset);
                Assert.True((bool)executed["ok"], (string)executed["error"]);
                Assert.Equal((2, 0), ((int)executed["beforeCount"], (int)executed["afterCount"]));
                // The file changed, so the same preview no longer authorises a reset.
                Assert.Equal("stale_preview", (string)AgentServer.Rpc("ttp_reset_execute", reset)["error"]);

                var restore = new { confirmation = "RESTORE OFFLINE TTP", platformId = stem, backupFileName = (string)executed["backupFileName"] };
                // A backup name that climbs out of the folder is refused as
                // invalid_backup_reference.
                Assert.Equal("invalid_backup_reference", (string)AgentServer.Rpc("ttp_reset_restore", new { restore.confirmation, platformId = stem, backupFileName = "../x.ttp" })["error"]);
                var restored = AgentServer.Rpc("ttp_reset_restore", restore);
                Assert.True((bool)restored["ok"], (string)restored["error"]);
                // After the restore, a new preview counts both quests again.
                Assert.Equal(2, (int)AgentServer.Rpc("ttp_reset_preview", new { platformId = stem, kind = "quests" })["affectedCount"]);
            }
            finally
            {
                // Backups are looked for three levels above the player data folder, in
                // CylaLixData/resets-backup. The profile (stem.*) and its backups (stem-*) are
                // deleted.
                string dir = GameIO.GetPlayerDataDir(), backups = Path.Combine(dir, "..", "..", "..", "CylaLixData", "resets-backup");
                foreach (var f in Directory.GetFiles(dir, stem + ".*").Concat(Directory.Exists(backups) ? Directory.GetFiles(backups, stem + "-*") : new string[0])) File.Delete(f);
            }
        }

        [Fact]
        public void PrefabExportListPreviewSpawnPlaceHistoryAndUndo()
        {
            string name = "jobs_shed_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string file = Path.Combine(GameIO.GetUserGameDataDir(), "LocalPrefabs", name + ".tts");
            // Blocks at x -900 and -899, y 80 and 81, z -880 give a box 2 wide, 2 high and 1 deep.
            var source = new[] { new Vector3i(-900, 80, -880), new Vector3i(-900, 81, -880), new Vector3i(-899, 80, -880) };
            SetBlocks("wood", source);
            try
            {
                // The corners are given in reverse and the name has a .tts suffix. Export still
                // writes name.tts, as File.Exists checks.
                var exported = AgentServer.Rpc("prefab_export", new { name = name + ".tts", x1 = -899, y1 = 81, z1 = -880, x2 = -900, y2 = 80, z2 = -880 });
                Assert.True((bool)exported["ok"], (string)exported["message"]);
                Assert.True(File.Exists(file));
                // Exporting the same name without the suffix is refused as already existing, so
                // the suffix is not part of the prefab's name.
                Assert.StartsWith("Error: Prefab '" + name + "' already exists", (string)AgentServer.Rpc("prefab_export", new { name, x1 = -900, y1 = 80, z1 = -880, x2 = -899, y2 = 81, z2 = -880 })["message"]);

                // An upper-case keyword still finds the prefab, so matching ignores case.
                var listed = AgentServer.Rpc("prefab_list", new { keyword = name.ToUpperInvariant() })["prefabs"].Single();
                Assert.Equal((name, "local", "LocalPrefabs" + Path.DirectorySeparatorChar + name + ".tts"), ((string)listed["name"], (string)listed["source"], (string)listed["displayPath"]));

                var preview = AgentServer.Rpc("prefab_preview", new { name, x = -860, y = 80, z = -880 });
                Assert.True((bool)preview["available"], (string)preview["error"]);
                // Sizes 2, 2, 1 follow from the exported box. placementY 80 equals the requested
                // y.
                Assert.Equal((2, 2, 1, 80), ((int)preview["sizeX"], (int)preview["sizeY"], (int)preview["sizeZ"], (int)preview["placementY"]));
                Assert.True((bool)preview["collisionFree"]);
                Assert.Equal("prefab name required", (string)AgentServer.Rpc("prefab_preview", new { name = "" })["error"]);

                // Spawning at x -840 moves the block at x -899 to -899 + 60 = -839, the position
                // checked next.
                var spawned = AgentServer.Rpc("spawn_prefab", new { prefab = name, x = -840, y = 80, z = -880 });
                Assert.True((bool)spawned["ok"], (string)spawned["error"]);
                Assert.Equal("wood", BlockAt(-839, 80, -880).Block.GetBlockName());
                // A name with spaces and a semicolon is refused before any console line is built.
                Assert.Equal("invalid prefab name", (string)AgentServer.Rpc("spawn_prefab", new { prefab = name + " 0 0 0;quit" })["error"]);

                // Placing at x -860 copies the block at (-900, 81) to (-860, 81).
                var placed = AgentServer.Rpc("prefab_place", new { name, x = -860, y = 80, z = -880 });
                Assert.True((bool)placed["ok"], (string)placed["message"]);
                Assert.Equal("wood", BlockAt(-860, 81, -880).Block.GetBlockName());
                var last = AgentServer.Rpc("prefab_history")["history"].First();
                // The placement is recorded with id 0, its name and origin. Undo below uses that
                // id.
                Assert.Equal((0, name, -860, 80), ((int)last["id"], (string)last["name"], (int)last["x"], (int)last["y"]));

                var undone = AgentServer.Rpc("prefab_undo", new { id = 0 });
                Assert.True((bool)undone["ok"], (string)undone["message"]);
                Assert.True(BlockAt(-860, 81, -880).isair);
                // An id with no history entry returns this exact message.
                Assert.Equal("Error: Nothing to undo at that index.", (string)AgentServer.Rpc("prefab_undo", new { id = 99 })["message"]);
            }
            finally
            {
                // The source blocks and their copies shifted 60 along x, from spawn_prefab, are
                // cleared. The placed copy at -860 was already removed by the undo.
                SetBlocks(null, source.Concat(source.Select(p => new Vector3i(p.x + 60, p.y, p.z))).ToArray());
                File.Delete(file);
            }
        }

        [Fact]
        public void BaseSaveCaptureThenRestoreElsewhereAndUndo()
        {
            var ci = AgentServer.OnMain(() => AgentServer.Host.Join("JobsBaseAl"));
            string id = ci.PlatformId.CombinedString;
            // Two keystones 100 apart along x. The capture and restore run next to each in turn.
            Vector3i claimA = new Vector3i(-950, 61, 700), claimB = new Vector3i(-850, 61, 700);
            var walls = new[] { new Vector3i(-948, 61, 700), new Vector3i(-948, 62, 700), new Vector3i(-947, 61, 700) };
            try
            {
                AgentServer.OnMain(() =>
                {
                    // The keystones are placed with Al's InternalId as owner, which ties them to
                    // Al's claims.
                    foreach (var c in new[] { claimA, claimB }) GameManager.Instance.World.SetBlock(c, Block.GetBlockValue("keystoneBlock"), ci.InternalId);
                    AgentServer.Host.Move("JobsBaseAl", -945, 61, 702);
                });
                SetBlocks("wood", walls[0], walls[1]);
                SetBlocks("concrete", walls[2]);

                // An id that is not online is refused with this message instead of a capture.
                Assert.Equal("You must be online in the world to use base saving.", (string)AgentServer.Rpc("base_save_capture", new { platformId = "EOS_nobody" })["message"]);
                var captured = AgentServer.Rpc("base_save_capture", new { platformId = id, name = "Shed" });
                Assert.True((bool)captured["ok"], (string)captured["message"]);
                // savedBlocks 3 counts the three wall blocks. claimCount is 1 even though two
                // keystones exist.
                Assert.Equal((3, 1), ((int)captured["savedBlocks"], (int)captured["claimCount"]));
                // Counts are grouped by block name, with wood first and concrete second.
                Assert.Equal(new[] { "wood:2", "concrete:1" }, captured["blocks"].Select(b => (string)b["name"] + ":" + (int)b["count"]));

                // Undo before any restore reports that there is nothing to undo.
                Assert.StartsWith("There is no recent base restore", (string)AgentServer.Rpc("base_save_undo", new { platformId = id })["message"]);
                AgentServer.OnMain(() => AgentServer.Host.Move("JobsBaseAl", -845, 61, 702));
                // A requiredBlocks list naming an unknown block is refused, and the message ends
                // with that name.
                var unknown = AgentServer.Rpc("base_save_restore", new { platformId = id, bundleBase64 = (string)captured["bundleBase64"], requiredBlocks = new[] { "wood", "noSuchBlock" } });
                Assert.EndsWith("required by the saved base: noSuchBlock", (string)unknown["message"]);
                var restored = AgentServer.Rpc("base_save_restore", new { platformId = id, bundleBase64 = (string)captured["bundleBase64"] });
                Assert.True((bool)restored["ok"], (string)restored["message"]);
                // The wall at (-948, 62) lands 100 east, at (-848, 62), matching the move from
                // claim A to claim B.
                Assert.Equal("wood", BlockAt(-848, 62, 700).Block.GetBlockName());

                var undone = AgentServer.Rpc("base_save_undo", new { platformId = id });
                Assert.True((bool)undone["ok"], (string)undone["message"]);
                // The undo reports three blocks put back and no claims removed, and leaves the
                // restored spots as air.
                Assert.Equal((3, 0), ((int)undone["restoredBlocks"], (int)undone["removedClaims"]));
                Assert.True(BlockAt(-848, 62, 700).isair && BlockAt(-847, 61, 700).isair);
            }
            finally
            {
                SetBlocks(null, walls.Concat(new[] { claimA, claimB }).ToArray());
                AgentServer.OnMain(() => AgentServer.Host.Leave("JobsBaseAl"));
            }
        }

        [Fact]
        public void WorkshopPreviewApplyAndUndo()
        {
            // The fill covers x -700 to -698 (3) by z -900 to -899 (2) at y 90, so 3 × 2 = 6
            // blocks.
            var job = new JObject { ["operationId"] = "jobs-" + Guid.NewGuid().ToString("N").Substring(0, 8), ["kind"] = "fill", ["targetBlock"] = "concrete",
                ["x1"] = -700, ["y1"] = 90, ["z1"] = -900, ["x2"] = -698, ["y2"] = 90, ["z2"] = -899 };
            try
            {
                var preview = AgentServer.Rpc("workshop_preview", job);
                Assert.True((bool)preview["ok"], (string)preview["error"]);
                Assert.Equal(6, (int)preview["estimatedBlocks"]);
                // DeepClone keeps the original job intact for the apply call below.
                var wrong = (JObject)job.DeepClone();
                wrong["kind"] = "dig";
                Assert.Equal("Unsupported operation kind.", (string)AgentServer.Rpc("workshop_preview", wrong)["error"]);

                var applied = AgentServer.Rpc("workshop_apply", job);
                Assert.True((bool)applied["ok"], (string)applied["error"]);
                Assert.Equal(6, (int)applied["changedBlocks"]);
                Assert.Equal("concrete", BlockAt(-699, 90, -899).Block.GetBlockName());

                // A snapshot reference with a path segment is refused.
                Assert.Equal("Invalid snapshot reference.", (string)AgentServer.Rpc("workshop_undo", new { snapshotRef = "rbws_../x" })["error"]);
                var undone = AgentServer.Rpc("workshop_undo", new { snapshotRef = (string)applied["snapshotRef"], x = -700, y = 90, z = -900 });
                Assert.True((bool)undone["ok"], (string)undone["error"]);
                Assert.True(BlockAt(-699, 90, -899).isair && BlockAt(-700, 90, -900).isair);
            }
            finally
            {
                AgentServer.OnMain(() => { for (int x = -700; x <= -698; x++) for (int z = -900; z <= -899; z++) GameManager.Instance.World.SetBlock(new Vector3i(x, 90, z), BlockValue.Air); });
                // The snapshot prefab is removed by the name the apply is expected to have used:
                // rbws_ plus the operationId without hyphens.
                File.Delete(Path.Combine(GameIO.GetUserGameDataDir(), "LocalPrefabs", "rbws_" + ((string)job["operationId"]).Replace("-", "") + ".tts"));
            }
        }

        [Fact]
        public void BloodMoonSpawnerAliasesSetTheHordeCapScaleAndDespawn()
        {
            AgentServer.OnMain(() => { AgentServer.Host.Join("JobsBmAl"); AgentServer.Host.Join("JobsBmBo"); });
            // Builds a party holding only Al and reads enemyActiveMax after InitParty. This shows
            // the cap the spawner settings give one player.
            int Max() => AgentServer.OnMain(() =>
            {
                var party = new AIDirectorBloodMoonParty();
                party.players.Add(AgentServer.Host.Player("JobsBmAl"));
                party.InitParty();
                return party.enemyActiveMax;
            });
            try
            {
                Assert.Contains("scaling ACTIVE", Run("bmsOverrideVanillaSpawner true"));
                Assert.Contains("override = True", Run("rb-bm-override"));
                Run("bmsEnemyCount 20");
                // The bonus is held to 0-200; over the vanilla 30 it lets a horde of 20 per player grow to 35.
                Assert.Contains("party cap now up to 230", Run("bmsAddMaxAlive 500"));
                Assert.Contains("party cap now up to 35", Run("bmsAddMaxAlive 5"));
                // A value that is not true or false is rejected with this hint.
                Assert.Contains("expected true/false", Run("bmsAdjustForOnlinePlayers maybe"));
                Run("bmsAdjustForOnlinePlayers false");
                // With scaling off, the cap stays at the enemy count of 20 even though a bonus of
                // 5 is set.
                Assert.Equal(20, Max());
                Assert.Contains("scale (to online players) = True", Run("bmsAdjustForOnlinePlayers true"));
                Assert.Equal(35, Max());
                // on is accepted as true for this switch.
                Assert.Contains("despawn-on-start = True", Run("bmsDespawnAllOnStart on"));
                Assert.Contains("despawnStart=True", Run("rb-bmspawn"));
            }
            finally
            {
                // Each setting is turned back, ending with the override off, which the check after
                // finally confirms.
                foreach (var line in new[] { "bmsDespawnAllOnStart off", "bmsAdjustForOnlinePlayers false", "bmsAddMaxAlive 0", "bmsEnemyCount 0", "bmsOverrideVanillaSpawner false" }) Run(line);
                AgentServer.OnMain(() => { AgentServer.Host.Leave("JobsBmAl"); AgentServer.Host.Leave("JobsBmBo"); });
            }
            Assert.Contains("override OFF", Run("rb-bmspawn"));
        }
    }
}
