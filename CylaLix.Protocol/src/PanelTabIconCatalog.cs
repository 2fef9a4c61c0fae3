/*
 * Maps stable semantic tab-icon keys to sprite names for two install lanes, chosen from a game
 * version string. NormalizeLane reduces the version to "2.6", "3.x" or "" through a regex, and
 * every lookup below goes through it. Resolve picks an entry by key, else infers one from a saved
 * sprite, then returns that lane's sprite, and falls back to the saved sprite when nothing
 * matches. OptionsFor builds the selectable list for a version, and the membership checks compare
 * ordinally against the same fixed table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CylaLix.Protocol
{
    public sealed class PanelTabIconOption
    {
        public string Key { get; set; } = "";
        public string Sprite { get; set; } = "";
    }

    public static class PanelTabIconCatalog
    {
        public const string LegacyLane = "2.6";
        public const string ModernLane = "3.x";

        static readonly Regex VersionPattern = new Regex(
            @"(?<![\d.])(2\.6|3\.[0-3])(?:\.\d+)?(?![\d.])",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Immutable row pairing a semantic key with its legacy-lane and modern-lane sprite names.
        /// </summary>
        sealed class Entry
        {
            public Entry(string key, string legacySprite, string modernSprite)
            {
                Key = key;
                LegacySprite = legacySprite;
                ModernSprite = modernSprite;
            }

            public string Key { get; }
            public string LegacySprite { get; }
            public string ModernSprite { get; }
        }

        // Semantic keys are the durable API. Sprite names are install-lane data.
        static readonly Entry[] Entries =
        {
            new Entry("book", "ui_game_symbol_book", "ui_game_symbol_book"),
            new Entry("quest", "ui_game_symbol_quest", "ui_game_symbol_quest"),
            new Entry("bookRead", "ui_game_symbol_book_read", "ui_game_symbol_book"),
            new Entry("pen", "ui_game_symbol_pen", "ui_game_symbol_pen"),
            new Entry("info", "ui_game_symbol_info_notice", "ui_game_symbol_info_notice"),
            new Entry("skull", "ui_game_symbol_skull", "ui_game_symbol_skull"),
            new Entry("cart", "ui_game_symbol_shopping_cart", "ui_game_symbol_shopping_cart"),
            new Entry("trader", "ui_game_symbol_map_trader", "ui_game_symbol_map_trader"),
            new Entry("coins", "ui_game_symbol_coins", "ui_game_symbol_coin"),
            new Entry("twitch", "ui_game_symbol_twitch_history", "ui_game_symbol_twitch_history"),
            new Entry("character", "ui_game_symbol_character", "ui_game_symbol_character"),
            new Entry("settings", "ui_game_symbol_settings", "ui_game_symbol_tool"),
            new Entry("world", "ui_game_symbol_world", "ui_game_symbol_map"),
            new Entry("other", "ui_game_symbol_other", "ui_game_symbol_other"),
            new Entry("clock", "ui_game_symbol_clock", "ui_game_symbol_clock"),
            new Entry("search", "ui_game_symbol_search", "ui_game_symbol_search")
        };

        /// <summary>
        /// Only the first match counts; "2.6" keeps the legacy lane, any of 3.0 to 3.3 collapses to
        /// "3.x", and null or unmatched input gives "".
        /// </summary>
        public static string NormalizeLane(string gameVersion)
        {
            var match = VersionPattern.Match(gameVersion ?? "");
            if (!match.Success) return "";
            return match.Groups[1].Value == LegacyLane ? LegacyLane : ModernLane;
        }

        public static bool IsSupportedVersion(string gameVersion)
        {
            return NormalizeLane(gameVersion).Length > 0;
        }

        /// <summary>
        /// Ordinal, so matching is case-sensitive; null never matches, because every table key is
        /// non-null.
        /// </summary>
        public static bool IsKnownSemanticKey(string key)
        {
            return Entries.Any(x => string.Equals(
                x.Key, key, StringComparison.Ordinal));
        }

        /// <summary>
        /// A sprite counts as known if it appears in either lane's column.
        /// </summary>
        public static bool IsKnownSprite(string sprite)
        {
            return Entries.Any(x =>
                string.Equals(x.LegacySprite, sprite, StringComparison.Ordinal) ||
                string.Equals(x.ModernSprite, sprite, StringComparison.Ordinal));
        }

        /// <summary>
        /// The first entry in table order wins when a sprite is shared: "ui_game_symbol_book" is
        /// book's legacy and bookRead's modern sprite, so it maps to "book".
        /// </summary>
        public static bool TryGetSemanticKey(string sprite, out string key)
        {
            var hit = Entries.FirstOrDefault(x =>
                string.Equals(x.LegacySprite, sprite, StringComparison.Ordinal) ||
                string.Equals(x.ModernSprite, sprite, StringComparison.Ordinal));
            key = hit?.Key ?? "";
            return hit != null;
        }

        /// <summary>
        /// Example: key null, saved "ui_game_symbol_coin", version "2.6" infers "coins" and returns
        /// "ui_game_symbol_coins"; under an unsupported version the saved sprite comes back
        /// unchanged even though the entry is known.
        /// </summary>
        public static string Resolve(string semanticKey, string savedSprite,
            string gameVersion)
        {
            var entry = Entries.FirstOrDefault(x => string.Equals(
                x.Key, semanticKey, StringComparison.Ordinal));
            // First finds a row here because the inferred key was read from an existing table
            // entry.
            if (entry == null && TryGetSemanticKey(savedSprite, out var inferred))
                entry = Entries.First(x => x.Key == inferred);
            if (entry == null) return savedSprite ?? "";
            switch (NormalizeLane(gameVersion))
            {
                case LegacyLane: return entry.LegacySprite;
                case ModernLane: return entry.ModernSprite;
                default: return savedSprite ?? "";
            }
        }

        /// <summary>
        /// With no supported lane, only the 12 entries whose two sprites are equal are listed, so
        /// the modern name chosen is also the legacy one; a supported lane lists all 16.
        /// </summary>
        public static IReadOnlyList<PanelTabIconOption> OptionsFor(string gameVersion)
        {
            var lane = NormalizeLane(gameVersion);
            return Entries
                .Where(x => lane.Length > 0 || x.LegacySprite == x.ModernSprite)
                .Select(x => new PanelTabIconOption
                {
                    Key = x.Key,
                    Sprite = lane == LegacyLane ? x.LegacySprite : x.ModernSprite
                })
                .ToArray();
        }
    }
}
