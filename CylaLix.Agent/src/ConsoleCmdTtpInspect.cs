/*
 * Provides a read-only console command that prints a summary of one saved player profile from
 * TtpInspector.Inspect. It prints four fixed summary lines, then an optional detail section chosen
 * by a second argument: progression entries or inventory slots. Small helpers count installed mods
 * and format item mods.
 */
using System;
using System.Linq;

namespace CylaLix.Agent
{
    /// <summary>
    /// Read-only operator console command. It never writes the save file.
    /// </summary>
    public sealed class ConsoleCmdTtpInspect : ConsoleCmdAbstract
    {
        public override string[] getCommands() =>
            new[] { "rb-ttp-inspect" };

        public override string getDescription() =>
            "CylaLix: inspect one saved player profile (read only).";

        public override int DefaultPermissionLevel => 0;

        public override string getHelp() =>
            "rb-ttp-inspect <player-id> [progression|inventory]";

        public override void Execute(System.Collections.Generic.List<string> args,
                                     CommandSenderInfo sender)
        {
            // Accepts one or two arguments; the second must be exactly progression or inventory,
            // matched case-sensitively.
            if (args.Count == 0 || args.Count > 2 ||
                (args.Count == 2 && args[1] != "progression" &&
                 args[1] != "inventory"))
            {
                SdtdConsole.Instance.Output(getHelp());
                return;
            }

            var it = TtpInspector.Inspect(args[0], null);
            // An inspection that fails prints the inspector's error and nothing else.
            if (!it.Found)
            {
                SdtdConsole.Instance.Output("[rb-ttp-inspect] failed: " +
                                            it.Error);
                return;
            }

            SdtdConsole.Instance.Output(
                $"[rb-ttp-inspect] {it.Stem} name=\"{it.PlayerName}\" v={it.FileVersion} bytes={it.FileSizeBytes} " +
                $"buff={it.BuffBytes} malformed={it.MalformedCVarCount} progression={it.ProgressionBytes} stealth={it.StealthBytes} " +
                $"recipes={it.UnlockedRecipes.Length} quests={it.Quests.Length} waypoints={it.Waypoints.Length} owned={it.OwnedEntities.Length} " +
                $"hp={it.Health:0.#}/{it.MaxHealth:0.#} food={it.Food:0.#}/{it.MaxFood:0.#} water={it.Water:0.#}/{it.MaxWater:0.#} " +
                $"pos={it.Position.X:0.#},{it.Position.Y:0.#},{it.Position.Z:0.#}");
            SdtdConsole.Instance.Output(
                $"[rb-ttp-inspect] progressionWire=v{it.ProgressionVersion} level={it.Level} xpNext={it.XpToNextLevel} " +
                $"skillPoints={it.SkillPoints} deficit={it.XpDeficit} entries={it.Progression.Length} " +
                $"parseError=\"{it.ProgressionParseError}\"");
            SdtdConsole.Instance.Output(
                $"[rb-ttp-inspect] deepInventory belt={it.BeltItems.Length} bag={it.BagItems.Length} equipment={it.EquipmentItems.Length} " +
                $"installedMods={CountMods(it.BeltItems) + CountMods(it.BagItems) + CountMods(it.EquipmentItems)} " +
                $"craftQueue={it.CraftQueue.Length} score={it.Score} zk={it.ZombieKills} pk={it.PlayerKills} deaths={it.Deaths}");
            SdtdConsole.Instance.Output(
                $"[rb-ttp-inspect] v3Extras challenges={it.Challenges.Length}/{it.ChallengeCount} spawnPoints={it.SpawnPoints.Length} " +
                $"favoriteRecipes={it.FavoriteRecipes.Length} favoriteShapes={it.FavoriteShapes.Length} " +
                $"creativeFavorites={it.FavoriteCreativeStackCount} rentalEndDay={it.RentalEndDay}");
            // The detail sections run only after all four summary lines have been printed.
            if (args.Count == 2 && args[1] == "progression")
            {
                // Lists only entries with a positive MaxLevel, highest level first and then by
                // name, capped at 40 lines; a null progression is treated as empty.
                foreach (var p in (it.Progression ?? Array.Empty<CylaLix.Protocol.TtpProgressionEntry>())
                         .Where(p => p.MaxLevel > 0).OrderByDescending(p => p.Level)
                         .ThenBy(p => p.Name).Take(40))
                    SdtdConsole.Instance.Output(
                        $"[rb-ttp-inspect] progression {p.Name}={p.Level}/{p.MaxLevel} kind={p.Kind}");
            }
            if (args.Count == 2 && args[1] == "inventory")
            {
                WriteItems("belt", it.BeltItems);
                WriteItems("bag", it.BagItems);
                WriteItems("equipment", it.EquipmentItems);
            }
        }

        /// <summary>
        /// Sums regular and cosmetic mods over all slots; null arrays count as zero.
        /// </summary>
        private static int CountMods(CylaLix.Protocol.TtpItemSlot[] items)
        {
            int n = 0;
            if (items == null) return n;
            foreach (var item in items)
                n += (item.Modifications?.Length ?? 0) + (item.CosmeticMods?.Length ?? 0);
            return n;
        }

        private static void WriteItems(string container,
                                       CylaLix.Protocol.TtpItemSlot[] items)
        {
            // At most 100 slots per container are printed, and UsesLeftPercent is scaled by 100,
            // so 0.75 prints as 75%.
            foreach (var it in (items ?? Array.Empty<CylaLix.Protocol.TtpItemSlot>()).Take(100))
                SdtdConsole.Instance.Output(
                    $"[rb-ttp-inspect] inventory {container}[{it.Index}]={it.ItemName} count={it.Count} q={it.Quality} " +
                    $"durability={it.UsesLeftPercent * 100f:0.###}% loaded={it.Meta} ammoIndex={it.SelectedAmmoTypeIndex} " +
                    $"mods={Mods(it.Modifications)} cosmetics={Mods(it.CosmeticMods)}");
        }

        /// <summary>
        /// Joins mods as slot:name pairs separated by commas; null or empty gives an empty string.
        /// </summary>
        private static string Mods(CylaLix.Protocol.TtpItemMod[] mods) =>
            string.Join(",", (mods ?? Array.Empty<CylaLix.Protocol.TtpItemMod>())
                .Select(m => m.Slot + ":" + m.ItemName));
    }
}
