/*
 * Turns message keys into display strings for the agent's chat and panel text. Set installs a
 * copied catalog and a normalised locale name together under one lock. T and TPos read both under
 * that same lock, fall back to the built-in English table for missing or empty entries, and return
 * the key itself when neither table has it. The chosen template then goes through Format, which
 * walks the top-level brace tokens and hands each one to ResolveToken for plural branching, named
 * substitution or positional substitution. Plural branches pick a category from PluralCategory and
 * recurse into Format, so placeholders inside a branch are filled too.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CylaLix.Agent
{
    /// <summary>
    /// Agent-side localisation utility. Holds a per-locale dictionary of message templates
    /// supplied via <see cref="Set" />.
    ///
    /// Thread-safety contract:
    ///   The *writer* (<see cref="Set" />) acquires <see cref="_lock" />, swaps in the new
    ///   dictionary reference, then releases it.  The *readers* (<see cref="T" /> and
    ///   <see cref="TPos" />) look up the key and read the locale under the same lock.
    ///   English (<see cref="_fallback" />) is the ultimate fallback if a key is missing from
    ///   the current locale.
    /// </summary>
    public static class AgentMessages
    {
        // --------------------------------------------------------------------------
        // Hard-coded English fallback — used when a key isn't in the active locale.
        // Uses the {name} / {name, plural, one{#} other{#}} template syntax.
        // --------------------------------------------------------------------------
        private static readonly Dictionary<string, string> _fallback =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["agent.teleport_cooldown"] =
                "[ff8800]Teleport cooldown active.[-] Try again in [4fc3f7]{wait}[-] seconds.",

            ["agent.teleport_limit"] =
                "[ff4444]Teleport limit reached.[-] A use becomes available in [4fc3f7]{wait}[-] seconds.",

            ["agent.panel_close"] =
                "CLOSE",

            ["agent.panel_feed_empty"] =
                "No links loaded yet. Ask the server owner to check the saved XML feed and client logs.",

            ["agent.panel_feed_open"] =
                "Open link",

            ["agent.panel_feed_previous"] =
                "Previous",

            ["agent.panel_feed_next"] =
                "Next",

            ["agent.panel_coin_shop_header"] =
                "[ffdd00]{coin} Shop[-]  -  Use [00e5ff]/buy <id>[-] to purchase",

            ["agent.panel_coin_shop_header_paged"] =
                "[ffdd00]{coin} Shop[-] - Page {page}/{pages}  -  [00e5ff]/buy <id>[-]",

            ["agent.panel_gold_shop_header"] =
                "[ffd700]{gold} Shop[-]  -  Use [00e5ff]/gbuy <id>[-] to purchase",

            ["agent.panel_gold_shop_header_paged"] =
                "[ffd700]{gold} Shop[-] - Page {page}/{pages}  -  [00e5ff]/gbuy <id>[-]",

            ["agent.panel_empty_shop"] =
                "[aaaaaa]No items in this shop yet.[-]",

            ["agent.panel_link_hint"] =
                "Click the link · Press ESC to close",

            ["agent.panel_server_info"] =
                "Server Info",

            ["agent.panel_info_region"] =
                "Region",

            ["agent.panel_info_difficulty"] =
                "Difficulty",

            ["agent.panel_info_day_length"] =
                "Day length",

            ["agent.panel_info_xp_rate"] =
                "XP rate",

            ["agent.panel_info_loot"] =
                "Loot",

            ["agent.panel_info_loot_respawn"] =
                "Loot respawn",

            ["agent.panel_info_claim_size"] =
                "Land claim size",

            ["agent.panel_info_claim_expiry"] =
                "Claim expiry",

            ["agent.panel_info_claim_dead_zone"] =
                "Claim dead-zone",

            ["agent.panel_info_drop_on_death"] =
                "Drop on death",

            ["agent.panel_info_pvp"] =
                "PvP",

            ["agent.panel_info_blood_moon"] =
                "Blood moon",

            ["agent.panel_info_max_players"] =
                "Max players",

            ["agent.panel_info_world"] =
                "World",

            ["agent.panel_value_unknown"] =
                "Unknown",

            ["agent.panel_value_difficulty_scavenger"] =
                "Scavenger",

            ["agent.panel_value_difficulty_adventurer"] =
                "Adventurer",

            ["agent.panel_value_difficulty_nomad"] =
                "Nomad",

            ["agent.panel_value_difficulty_warrior"] =
                "Warrior",

            ["agent.panel_value_difficulty_survivalist"] =
                "Survivalist",

            ["agent.panel_value_difficulty_insane"] =
                "Insane",

            ["agent.panel_value_minutes"] =
                "{count, plural, one{# minute} other{# minutes}}",

            ["agent.panel_value_days"] =
                "{count, plural, one{# day} other{# days}}",

            ["agent.panel_value_blocks"] =
                "{count, plural, one{# block} other{# blocks}}",

            ["agent.panel_value_drop_nothing"] =
                "Nothing",

            ["agent.panel_value_drop_everything"] =
                "Everything",

            ["agent.panel_value_drop_toolbelt"] =
                "Toolbelt only",

            ["agent.panel_value_drop_backpack"] =
                "Backpack only",

            ["agent.panel_value_drop_delete_all"] =
                "Delete all",

            ["agent.panel_value_pvp_off"] =
                "Off (PvE)",

            ["agent.panel_value_pvp_allies"] =
                "Allies only",

            ["agent.panel_value_pvp_strangers"] =
                "Strangers only",

            ["agent.panel_value_pvp_everyone"] =
                "Everyone (PvP)",

            ["agent.panel_value_off"] =
                "Off",

            ["agent.panel_value_every_days"] =
                "Every {count, plural, one{# day} other{# days}}",

            ["agent.inventory_reset_kick"] =
                "Inventory reset by an administrator",

            ["agent.admin_give_received"] =
                "[00ff88]{item} ×{quantity} received.[-] If your inventory is full, check the ground at your feet.",

            ["agent.bag_missing"] =
                "No dropped backpack found — you haven't died recently. Stay sharp out there.",

            ["agent.bag_success"] =
                "Off to your last stand. Grab your gear.  [00CCFF]{x} {y} {z}[-]",

            ["agent.bazaar_crate_not_found"] =
                "No Bazaar Deposit Crate found within 2 blocks. Stand next to your crate and try again.",

            ["agent.bazaar_crate_placed"] =
                "Bazaar Box placed, protected with the server's configured access, and registered. Put items in the box — the next scan uploads them into the Bazaar and removes them from the box. Set prices on the website.",

            ["agent.bazaar_crate_registered"] =
                "Crate registered and protected with the server's configured access. Put items in the box — the next scan uploads them into the Bazaar and removes them from the box. Set prices on the website.",

            ["agent.bazaar_crate_unlisted"] =
                "Crate unlisted. Uploaded stock is being returned to your inventory; listings will close shortly.",

            ["agent.bazaar_no_position"] =
                "Could not read your position — try again.",

            ["agent.bazaar_item_name"] =
                "Bazaar Box",

            ["agent.bazaar_item_description"] =
                "Place this box, put items inside, and set prices on the Refuge Bazaar website. Putting items in the box uploads them: after the next scan, CylaLix removes them from the box and holds them securely for the listing. Use Remove listing / Return to inventory to get unsold stock back. Buyers are charged only after the uploaded stock is reserved, then receive delivery in-game. Reuse the same locked box for future stock.",

            ["agent.sorter_item_name"] =
                "Refuge Sorting Station",

            ["agent.sorter_item_description"] =
                "Place matching items inside and close the station. CylaLix moves them into nearby compatible storage that already contains that item. Claim ownership, allies, locks, busy containers, and locked slots are respected.",

            ["agent.sorter_legacy_broken_lock"] =
                "Broken Lock",

            ["agent.sorter_legacy_item_description"] =
                "Place items inside and close the container. AutoSorter moves them into nearby player storage that already contains the same item type.",

            ["agent.bazaar_claim_required"] =
                "[FFAA66]This server only allows Bazaar Boxes inside an eligible land claim. The box was returned.[-]",

            ["agent.bed_missing"] =
                "No bedroll set yet — place or sleep in one first.",

            ["agent.bed_success"] =
                "Tucked into bed. Sleep tight, survivor.  [00CCFF]{x} {y} {z}[-]",

            ["agent.poi_lcb_rejected"] =
                "[FFAA66]You cannot place a land claim inside this protected POI. The LCB was returned.[-]",

            ["agent.poi_bed_rejected"] =
                "[FFAA66]You cannot place a bedroll inside this protected POI. The bedroll was returned.[-]",

            ["agent.reset_region_rejected"] =
                "[FFAA66]{name} is reserved for recurring world resets. Land claims and bedrolls are not allowed here. The item was returned.[-]",

            ["agent.item_dropped_at_feet"] =
                "[C0C0C0]The item was dropped at your feet.[-]",

            ["agent.claim_no_lcb"] =
                "[FFAA66]Land claim blocks are not allowed in this zone.[-]",

            ["agent.claim_no_build"] =
                "[FFAA66]Building is not allowed in this zone.[-]",

            ["agent.chat_profanity_blocked"] =
                "[FFD166]Let's keep it friendly. Message held.[-]",

            ["agent.chat_too_long"] =
                "[FFD166]Easy there, wordsmith — keep it under {max}.[-]",

            ["agent.command_no_access"] =
                "You don't have access to that command, survivor.",

            ["agent.command_received"] =
                "/{cmd} command received",

            ["agent.command_switched_off"] =
                "That command is switched off right now.",

            ["agent.nearby_empty"] =
                "Nobody within {distance}m — just you and the dead out here.",

            ["agent.nearby_error"] =
                "Couldn't read nearby players.",

            ["agent.nearby_list"] =
                "Within {distance}m: {players}",

            ["agent.nearby_no_position"] =
                "Couldn't read your position.",

            ["agent.players_empty"] =
                "Nobody else online — just you and the dead, survivor.",

            ["agent.players_error"] =
                "Couldn't read the player list.",

            ["agent.players_list"] =
                "[00CCFF]Online ({count})[-]  {players}",

            ["agent.return_missing"] =
                "Nowhere to return to — you haven't wandered yet.",

            ["agent.return_success"] =
                "Back where you started.  [00CCFF]{x} {y} {z}[-]",

            ["agent.seen_error"] =
                "Couldn't look that survivor up.",

            ["agent.seen_last"] =
                "{name} was last seen {ago} ago.",

            ["agent.seen_not_found"] =
                "Never seen a survivor by '{name}' — at least not since I last woke up.",

            ["agent.seen_online"] =
                "{name} is online now.",

            ["agent.seen_usage"] =
                "Who are you looking for? Try [00CCFF]/seen <name>[-].",

            ["agent.stats_blood_days"] =
                "{count, plural, one{# day} other{# days}} (day {day})",

            ["agent.stats_blood_disabled"] =
                "disabled",

            ["agent.stats_blood_real"] =
                "~{time} real",

            ["agent.stats_blood_tonight"] =
                "TONIGHT",

            ["agent.stats_error"] =
                "Couldn't read server stats.",

            ["agent.stats_line"] =
                "[00CCFF]Server[-]  Day {day} {clock} · Players {players} · {fps} FPS · Blood Moon {bloodMoon}",

            ["agent.time_day"] =
                "day",

            ["agent.time_error"] =
                "Couldn't read the time.",

            ["agent.time_line"] =
                "[00CCFF]Day {day}[-], {clock}  ({period})",

            ["agent.time_night"] =
                "night",

            ["agent.settp_usage"] =
                "Usage: /settp <name> — saves your current position as a teleport slot.",

            ["agent.settp_no_position"] =
                "Couldn't read your position — try again.",

            ["agent.settp_slots_full"] =
                "All {slots} teleport slots are used. Delete one with /deletetp <name> first.",

            ["agent.settp_exists"] =
                "You already have a slot named '{name}' at [00CCFF]{x} {y} {z}[-].",

            ["agent.settp_overwrite_hint"] =
                "Type [00e5ff]/settp {name} confirm[-] to overwrite it with your current position.",

            ["agent.settp_pick_other"] =
                "Or pick another name ({used}/{slots} slots used).",

            ["agent.settp_saved"] =
                "Teleport slot '{name}' saved.  [00CCFF]{x} {y} {z}[-]",

            ["agent.settp_overwritten"] =
                "Teleport slot '{name}' moved here.  [00CCFF]{x} {y} {z}[-]",

            ["agent.tplist_empty"] =
                "No teleport slots saved yet — you have {slots}. Use /settp <name>.",

            ["agent.tplist_header"] =
                "[00CCFF]Teleport slots ({count}/{slots})[-]",

            ["agent.tplist_row"] =
                "{name}  [00CCFF]{x} {y} {z}[-]",

            ["agent.tplist_hint"] =
                "Use [00e5ff]/tp <name>[-] to go there, [00e5ff]/deletetp <name>[-] to remove one.",

            ["agent.deletetp_usage"] =
                "Usage: /deletetp <name>",

            ["agent.deletetp_deleted"] =
                "Teleport slot '{name}' deleted.",

            ["agent.deletetp_not_found"] =
                "No teleport slot named '{name}'.",

            ["agent.tp_usage"] =
                "Usage: /tp <name> — see your slots with /tplist.",

            ["agent.tp_not_found"] =
                "No teleport slot named '{name}'. See your slots with /tplist.",

            ["agent.tp_teleporting"] =
                "Teleporting to '{name}' in {delay} seconds…",

            ["agent.adventure_warning"] =
                "[ff8800]/adventure drops you at a random spot in the wild. There is no way back except on foot.[-]",

            ["agent.adventure_confirm_hint"] =
                "Type [00e5ff]/adventure confirm[-] to go.",

            ["agent.adventure_launching"] =
                "Off on an adventure in {delay} seconds…",

            ["agent.adventure_landed"] =
                "You landed at [00CCFF]{x} {z}[-]. Good luck out there.",

            ["agent.heal_no_access"] =
                "Your role doesn't include /heal.",

            ["agent.heal_cooldown"] =
                "/heal is cooling down. Try again in [4fc3f7]{wait}[-] seconds.",

            ["agent.heal_done"] =
                "[00ff88]{label}: healed {amount}.[-] Next /heal in {cooldown} seconds.",

            ["agent.repair_no_access"] =
                "Your role doesn't include /repair.",

            ["agent.repair_cooldown"] =
                "/repair is cooling down. Try again in [4fc3f7]{wait}[-] seconds.",

            ["agent.repair_done"] =
                "[00ff88]{label}: repaired {percent}% of your held item.[-] Next /repair in {cooldown} seconds.",

            ["agent.repair_need_item"] =
                "Hold a damaged item that can be repaired, then try again.",

            ["agent.claim_protected"] =
                "[FFAA66]This land is protected. You cannot change blocks here.[-]",

        };

        // --------------------------------------------------------------------------
        // Current locale dictionary + locale name.
        // The writer (Set) holds _lock while swapping both references.
        // --------------------------------------------------------------------------
        private static volatile Dictionary<string, string> _strings = new Dictionary<string, string>();

        /// <summary>
        /// Holds the name Set produced: trimmed and lower-cased, or "en" when Set got null or
        /// blank. It starts as "en", so plural rules follow English until Set runs.
        /// </summary>
        private static volatile string _locale = "en";

        /// <summary>
        /// Guards the pairing of _strings and _locale. A reader that takes both inside one lock
        /// block gets a template and a locale from the same Set call, never a mix of two calls.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>The active locale name.</summary>
        public static string Locale
        {
            // Reads the volatile field without the lock. It sees the latest completed write, but a
            // caller that also reads Count or T can see a newer Set in between.
            get { return _locale; }
        }

        // ==========================================================================
        // Set — replaces the active catalog and locale.
        // ==========================================================================
        /// <summary>Replace the active message catalog (e.g. on locale.set / locale.update).</summary>
        public static void Set(string locale, IDictionary<string, string> strings)
        {
            // Build a fresh Dictionary as a defensive copy, so that callers of Set
            // can't accidentally mutate the catalog.
            var copy = new Dictionary<string, string>(StringComparer.Ordinal);
            // A null catalog is allowed and installs an empty copy. Every lookup then goes to the
            // English table, but the locale name still changes and so still drives plural
            // selection.
            if (strings != null)
            {
                foreach (var kv in strings)
                {
                    // Null or empty values are dropped. T and TPos skip an empty template anyway,
                    // so a blank translation falls through to English instead of printing nothing.
                    if (!string.IsNullOrEmpty(kv.Value))
                        copy[kv.Key] = kv.Value;
                }
            }

            // The copy is built outside the lock, so readers wait only for two reference
            // assignments and not for the loop over the incoming catalog.
            lock (_lock)
            {
                _strings = copy;
                // Example: " PT-BR " becomes "pt-br", which PluralCategory later cuts down to
                // "pt". Both null and "   " become "en".
                var normalized = string.IsNullOrWhiteSpace(locale) ? "en" : locale.Trim().ToLowerInvariant();
                _locale = normalized;
            }
        }

        // ==========================================================================
        // Count — how many entries are in the dictionary. Proof of life for the
        //          consumer wiring + handy for logging.
        // ==========================================================================
        /// <summary>Number of entries in the dictionary. Proof of life for the consumer wiring.</summary>
        public static int Count
        {
            // Takes the lock so the count comes from the dictionary reference that is current at
            // the moment of the call. The copy stored by Set is never changed afterwards.
            get
            {
                lock (_lock)
                    return _strings.Count;
            }
        }

        // ==========================================================================
        // T — translate a string with optional ICU-lite substitution
        //     Supports both named args ({warned}, {reason}) and positional args.
        // ==========================================================================
        /// <summary>
        /// Translate a chat string: look up the current locale first, then English.
        /// Values are template strings with optional ICU-lite substitution
        /// ({name} replacement; {name, plural, one{#} other{#}} branching on an integer value).
        /// </summary>
        public static string T(string key, IDictionary<string, object> vars = null)
        {
            // Look up the template and read the locale under the lock.
            string template;
            string locale;
            // The template and the locale are read in one critical section. Plural categories
            // therefore always match the language of the template that came from the active
            // catalog.
            lock (_lock) { _strings.TryGetValue(key, out template); locale = _locale; }

            // The English table is used both when the key is absent and when the locale dictionary
            // holds an empty value. In the English case the template is then formatted with the
            // active locale's plural rules.
            if (string.IsNullOrEmpty(template) && _fallback.TryGetValue(key, out var fb))
                template = fb;

            // Returning the key makes a missing message visible in the output, for example
            // "agent.unknown", instead of throwing or returning an empty string.
            if (string.IsNullOrEmpty(template))
                return key;         // unknown key → neutral fallback

            // T passes no positional array, so a "{0}" in a template stays literal text here; only
            // names found in vars are substituted.
            return Format(locale, template, vars, null);
        }

        // ==========================================================================
        // TPos — positional-arg substitution.
        //         For convenience: AgentMessages.TPos(key, arg0, arg1, ...) where
        //         {0}, {1}, etc. refer to positional args in order.
        // ==========================================================================
        /// <summary>
        /// Convenience wrapper for positional-arg messages. {0}, {1}, ... are replaced
        /// with the corresponding <paramref name="args"/>.
        /// </summary>
        public static string TPos(string key, params object[] args)
        {
            string template;
            string locale;
            // This is the same locked read as in T, so a concurrent Set can never pair this
            // template with another call's locale.
            lock (_lock) { _strings.TryGetValue(key, out template); locale = _locale; }

            // TPos uses the same fallback order as T: active locale first, then English, then the
            // bare key.
            if (string.IsNullOrEmpty(template) && _fallback.TryGetValue(key, out var fb))
                template = fb;

            if (string.IsNullOrEmpty(template))
                return key;

            // No named dictionary is passed. Tokens such as "{wait}" in a template stay literal
            // unless the token text parses as an index into args.
            return Format(locale, template, null, args);
        }

        // ==========================================================================
        // Format — ICU-lite substitution engine (pure, no external deps).
        //   1. {name, plural, one{...} other{...}} — count-based branching first
        //   2. {name} — named arg from dictionary
        //   3. {0}, {1}, ... — positional args
        // Braces with no match (e.g. "{{ }}") are left untouched for safety.
        // ==========================================================================
        private static string Format(string locale, string template,
            IDictionary<string, object> named, object[] positional)
        {
            // A template with no '{' needs no work and is returned as the same instance. This also
            // ends the recursion for plural branches that contain plain text only.
            if (string.IsNullOrEmpty(template) || template.IndexOf('{') < 0)
                return template;

            // The extra 16 characters are only a capacity hint; the builder grows if the
            // substituted values make the result longer.
            var sb = new StringBuilder(template.Length + 16);
            int i = 0;

            while (i < template.Length)
            {
                char c = template[i];

                if (c == '{')
                {
                    // Depth counting finds the brace that closes this token, not the first '}', so
                    // a whole plural expression such as "{count, plural, one{# day} other{#
                    // days}}" becomes a single token.
                    int depth = 1;
                    int end = i + 1;
                    while (end < template.Length && depth > 0)
                    {
                        // Each inner '{' raises the depth and each '}' lowers it; the loop breaks
                        // with end on the matching close brace, which keeps end below the length.
                        if (template[end] == '{') depth++;
                        else if (template[end] == '}') { depth--; if (depth == 0) break; }
                        end++;
                    }

                    // Reaching the end means no matching close brace exists. Example: "Hi {name"
                    // emits "Hi " and then "{name" unchanged, and nothing after it is scanned.
                    if (end >= template.Length)
                    {
                        // Unterminated brace — emit literally and stop.
                        sb.Append(template.Substring(i));
                        break;
                    }

                    // The token excludes the outer braces. For "{x}" at index i it is the single
                    // character at i + 1.
                    string token = template.Substring(i + 1, end - i - 1);
                    // Whatever ResolveToken returns is appended without rescanning. A substituted
                    // value that itself contains braces, such as a player name, is never expanded
                    // again.
                    sb.Append(ResolveToken(locale, token, named, positional));
                    // Scanning resumes just after the matching close brace, so nested braces
                    // inside the token are never seen by this outer loop.
                    i = end + 1;
                    continue;
                }

                // Characters outside braces are copied one by one. A stray '}' with no opening
                // brace is treated as ordinary text.
                sb.Append(c);
                i++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Resolve a single token (the text inside the outer braces).
        /// Handles three forms:
        ///   plural  → {name, plural, zero{...} one{...} other{...}}
        ///   named   → {name}
        ///   positional → {0}, {1}, ...
        /// Returns the raw token (braces included) if unresolvable.
        /// </summary>
        private static string ResolveToken(string locale, string token,
            IDictionary<string, object> named, object[] positional)
        {
            // ── Plural form: "count, plural, one{...} other{...}" (sub-keywords can be any CLDR category) ──
            int pluralIdx = token.IndexOf(", plural,", StringComparison.Ordinal);
            // The check is > 0, so the argument name must have at least one character before ",
            // plural,". A token that starts with ", plural," is treated as a named lookup instead.
            // The match is exact, so "count,plural," without spaces is not taken as plural.
            if (pluralIdx > 0)
            {
                // The argument name is trimmed, so "{ count , plural, ...}" still looks up
                // "count".
                string argName = token.Substring(0, pluralIdx).Trim();
                // body is everything after the marker, for example " one{# minute} other{#
                // minutes}", which ExtractPlural then splits into keyword and branch pairs.
                string body    = token.Substring(pluralIdx + ", plural,".Length);

                // A missing argument gives n = 0, so the template still renders, with the category
                // chosen for zero (for example "other" in English, "one" in French).
                long n = ToLong(Lookup(argName, named, positional));
                // Worked example in English: with count = 5 the category is "other", ExtractPlural
                // returns "# minutes", and the result is "5 minutes"; with count = 1 it is "1
                // minute".
                string category = PluralCategory(locale, n);
                // When the locale's category has no branch, "other" is tried next. An English
                // template read under "ru" with n = 3 wants "few", finds none, and uses "other".
                // If neither branch exists the result is the empty string.
                string text = ExtractPlural(body, category)
                           ?? ExtractPlural(body, "other")
                           ?? "";
                // # = the count, itself possibly inside {id, plural,...} (uniqueness suffixes).
                text = text.Replace("#", n.ToString());
                // Recursing formats any named or positional placeholders left inside the chosen
                // branch, using the same arguments and locale as the outer template.
                return Format(locale, text, named, positional);
            }

            // ── Named: exactly "{name}" ──
            var val = Lookup(token.Trim(), named, positional);
            // An unresolved name puts the original braces and token back, so "{wait}" shows up
            // unchanged when the caller did not supply wait.
            if (val == null) return "{" + token + "}";
            // The ?? guards against a ToString override that returns null, so null is never
            // appended.
            return val.ToString() ?? string.Empty;
        }

        /// <summary>Extract a named (string) or positional (int) arg, or <c>null</c>.</summary>
        private static object Lookup(string name,
            IDictionary<string, object> named, object[] positional)
        {
            // Named arguments win. A named dictionary holding the key "0" is used before any
            // positional array would be consulted.
            if (named != null && named.TryGetValue(name, out var v))
                return v;
            // The name must parse as an int and fall within the array. "{2}" with only two args
            // resolves to null and is emitted literally by ResolveToken.
            if (positional != null && int.TryParse(name, out int idx)
                && idx >= 0 && idx < positional.Length)
                return positional[idx];
            return null;
        }

        /// <summary>Coerce a value to long for plural branching (0 if null/unparseable).</summary>
        private static long ToLong(object o)
        {
            // A missing argument counts as zero for plural selection.
            if (o == null) return 0;
            if (o is long l) return l;
            if (o is int i) return i;
            // A double is cast, which truncates toward zero: 2.9 becomes 2 and -1.5 becomes -1.
            if (o is double d) return (long)d;
            // Any other type goes through its string form. "7" parses to 7, while text such as
            // "7.5" or "seven" fails the parse and yields 0.
            return long.TryParse(o.ToString(), out var v) ? v : 0;
        }

        /// <summary>
        /// CLDR cardinal category for <paramref name="n"/> in the given locale.
        /// Unknown languages fall back to the English rule.
        /// </summary>
        private static string PluralCategory(string locale, long n)
        {
            // Only the part before the first '-' is used, so "ru-ru" uses the Russian rule. An
            // unrecognised code such as "pt" or "de" reaches the default English rule.
            string lang = (locale ?? "en").Split('-')[0].ToLowerInvariant();
            // The absolute value is taken so that negative counts pick the same category as the
            // matching positive count, for example -1 giving "one" in English.
            n = Math.Abs(n);
            switch (lang)
            {
                // Here 0 and 1 both give "one", so "{count, plural, one{# jour} other{# jours}}"
                // with 0 renders "0 jour".
                case "fr": // one: 0-1, other: everything else (0 is "one" in French)
                    return (n == 0 || n == 1) ? "one" : "other";
                case "ru": // one: n%10=1, not n%100=11; few: n%10 2-4, not %100 12-14; many: rest
                {
                    // Worked numbers: 21 gives mod10 1 and mod100 21, which is "one"; 22 is "few";
                    // 12 has mod100 12 and 11 has mod100 11, so both are "many", as is 5.
                    long mod10 = n % 10, mod100 = n % 100;
                    if (mod10 == 1 && mod100 != 11) return "one";
                    // The mod100 test excludes 12 to 14 only; 112 therefore also becomes "many",
                    // while 102 becomes "few".
                    if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)) return "few";
                    return "many";
                }
                case "pl": // one: n=1; few: n%10 2-4, not %100 12-14; many: rest
                {
                    long mod10 = n % 10, mod100 = n % 100;
                    // Unlike Russian, only exactly 1 is "one": 21 goes on to the next test, where
                    // mod10 1 is not in 2 to 4, so it ends as "many".
                    if (n == 1) return "one";
                    if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)) return "few";
                    return "many";
                }
                // These languages always get "other", so a template written for them needs only an
                // other branch.
                case "zh": case "ja": case "ko": // CLDR "other" only
                    return "other";
                // Any language not listed, and the "en" default, uses n == 1 for "one" and "other"
                // for every other count, including 0.
                default: // en/de/it/pt/uk/...: one: n=1, other: everything else
                    return n == 1 ? "one" : "other";
            }
        }

        /// <summary>
        /// Extract the branch for a given keyword from a plural body like
        /// ` one{1 block} other{# blocks}`. Returns <c>null</c> if absent.
        /// Handles nested braces inside a branch (e.g. `#{id}` uniqueness suffixes).
        /// </summary>
        private static string ExtractPlural(string body, string keyword)
        {
            int i = 0;
            while (i < body.Length)
            {
                // Skip whitespace
                while (i < body.Length && char.IsWhiteSpace(body[i])) i++;
                // The keyword runs until whitespace or '{', so "one{" yields "one" and "one {"
                // yields the same after the next skip.
                int kwStart = i;
                while (i < body.Length && body[i] != '{' && !char.IsWhiteSpace(body[i]))
                    i++;

                // A keyword written as an exact match such as "=0" is read here but never equals a
                // category name, so that branch is never picked.
                string found = body.Substring(kwStart, i - kwStart);

                // Skip whitespace before '{'
                while (i < body.Length && char.IsWhiteSpace(body[i])) i++;

                // Text that is not a keyword followed by '{' ends the search, so any branches
                // after it are ignored and null is returned.
                if (i >= body.Length || body[i] != '{') break;

                // Find matching closing brace (nesting-aware)
                int depth = 1;
                // The branch end is found with the same depth counting as Format, so a branch such
                // as "#{id}" keeps its inner braces. If no close brace exists, end stops at
                // body.Length and the branch runs to the end.
                int end = i + 1;
                while (end < body.Length && depth > 0)
                {
                    if (body[end] == '{') depth++;
                    else if (body[end] == '}') { depth--; if (depth == 0) break; }
                    end++;
                }

                // inner is the branch text without its own braces; this is what ResolveToken
                // substitutes '#' into and formats again.
                string inner = body.Substring(i + 1, end - i - 1);

                // Matching ignores case, and the first branch with that keyword wins if it appears
                // twice.
                if (string.Equals(found, keyword, StringComparison.OrdinalIgnoreCase))
                    return inner;

                // Moving past the closing brace puts the scan on the next keyword. When the branch
                // had no close brace, this lands beyond the body and the loop ends.
                i = end + 1;
            }

            // Null tells ResolveToken to try the "other" branch and then the empty string, so a
            // missing branch never throws.
            return null;
        }
    }
}
