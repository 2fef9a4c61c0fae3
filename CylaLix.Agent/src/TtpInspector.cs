/*
 * Builds a read-only snapshot of one player's saved data for an inspection response. Inspect
 * checks the token and hands the work to MainThread.Run. InspectOnMainThread then finds the
 * player's save file and records its size, time and header version. It loads the PlayerDataFile
 * and passes it to Project, which copies fields into TtpInspectResponse. Most values are read by
 * reflection through Get, Call and the Text/Int/Float/Bool/Long converters, which return fallbacks
 * instead of throwing. List readers cap their output sizes. Errors go into response.Error, and
 * Found is set only after a full projection succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    internal static class TtpInspector
    {
        /// <summary>
        /// Never throws to the caller. A blank token returns at once with an error. Any exception
        /// that comes out of the main-thread call becomes response.Error. The response object is
        /// filled in place, so fields set before a failure stay on it.
        /// </summary>
        public static TtpInspectResponse Inspect(string token, string locale = null)
        {
            var response = new TtpInspectResponse();
            if (string.IsNullOrWhiteSpace(token)) { response.Error = "platformId required"; return response; }
            // The response is captured by the lambda and filled inside InspectOnMainThread. The
            // same instance is returned below, whether or not that work finished.
            try { MainThread.Run(() => InspectOnMainThread(token, response, locale)); }
            catch (Exception ex) { response.Error = ex.Message; }
            return response;
        }

        private static void InspectOnMainThread(string token, TtpInspectResponse response, string locale)
        {
            string requested = token;
            // Prefers the save-file token of an online player over the raw token. If the lookup
            // fails, throws or gives a blank value, requested stays equal to token.
            try { var online = PlayerResolve.Online(token); var mapped = online == null ? "" : PlayerResolve.SaveFileToken(online); if (!string.IsNullOrWhiteSpace(mapped)) requested = mapped; } catch { }
            string dir, id, full;
            // Resolves the mapped token first. Falls back to the raw token only when the two
            // differ. Example: token "a" maps to "b", "b" fails and "a" resolves, so dir and id
            // come from "a". When resolution fails with no usable fallback, the out value full is
            // used as the error message.
            if (!ResetUtil.ResolveOfflineFile(requested, out dir, out id, out full)
                && (string.Equals(requested, token, StringComparison.OrdinalIgnoreCase)
                    || !ResetUtil.ResolveOfflineFile(token, out dir, out id, out full)))
            { response.Error = full; return; }
            // Accepts id only as a bare file name with no directory separators. This keeps the
            // path built below directly inside dir.
            if (!string.Equals(id, Path.GetFileName(id), StringComparison.Ordinal)
                || id.IndexOfAny(new[] {Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar}) >= 0)
            { response.Error = "invalid player id"; return; }
            response.Stem = id;
            string path = Path.Combine(dir, id + ".ttp");
            // File details are best effort. A missing file gives size 0 and an empty timestamp.
            // The timestamp uses the round-trip "o" format. Any IO exception leaves the earlier
            // values unchanged.
            try { var info = new FileInfo(path); response.FileSizeBytes = info.Exists ? info.Length : 0; response.LastWriteUtc = info.Exists ? info.LastWriteTimeUtc.ToString("o") : ""; response.FileVersion = ReadFileVersion(path); } catch { }
            PlayerDataFile pdf; string connectError;
            // A false result or a null pdf both stop here. An empty connectError is replaced by a
            // fixed message.
            if (!ResetUtil.LoadOffline(dir, id, out pdf, out connectError) || pdf == null)
            { response.Error = string.IsNullOrEmpty(connectError) ? "PlayerDataFile did not load" : connectError; return; }
            // Found is set only after Project returns. An exception part way through leaves a
            // partly filled response with Found false.
            try { Project(pdf, response, locale); response.Found = true; }
            catch (Exception ex) { response.Error = "TTP loaded but inspection failed: " + ex.Message; }
        }

        /// <summary>
        /// Copies each section of the player file into the response. Every read tolerates missing
        /// members, because Get returns null and the converters supply the given fallback. The
        /// order matters near the end: entity trackers are taken from the waypoints before owned
        /// entities are read, since ReadOwnedEntities uses them for names and positions.
        /// </summary>
        private static void Project(PlayerDataFile pdf, TtpInspectResponse response, string locale)
        {
            object ecd = Get(pdf, "ecd");
            response.PlayerName = Text(Get(ecd, "entityName"), "");
            // Takes the id from the file itself first, then from the entity data, then -1.
            response.EntityId = Int(Get(pdf, "id"), Int(Get(ecd, "id"), -1));
            response.EntityClass = Int(Get(ecd, "entityClass"), -1);
            response.IsModdedSave = Bool(Get(pdf, "bModdedSaveGame"), false);
            response.IsDead = Bool(Get(pdf, "bDead"), false);
            response.Position = Vector(Get(ecd, "pos"));
            response.Rotation = Vector(Get(ecd, "rot"));
            response.HomePosition = Vector(Get(ecd, "homePosition"));
            response.MarkerPosition = Vector(Get(pdf, "markerPosition"));
            response.MarkerHidden = Bool(Get(pdf, "markerHidden"), false);
            response.CrouchLocked = Bool(Get(pdf, "bCrouchedLocked"), false);
            // Uses the belt container's SelectedSlot when it exists, otherwise the file's
            // selectedInventorySlot, otherwise 0.
            response.SelectedInventorySlot = Int(Get(V3Compat.PdfContainer(pdf, "belt"), "SelectedSlot"), Int(Get(pdf, "selectedInventorySlot"), 0));
            // The count covers every spawn point, while the list below keeps at most 100. The two
            // can differ.
            response.SpawnPointCount = Count(Get(pdf, "spawnPoints"));
            response.SpawnPoints = Vectors(Get(pdf, "spawnPoints"), 100);
            object last = Get(pdf, "lastSpawnPosition");
            response.LastSpawnPosition = Vector(Get(last, "position"));
            response.LastSpawnHeading = Float(Get(last, "heading"), 0f);
            object stats = Get(ecd, "stats");
            float health, maxHealth, stamina, maxStamina, food, maxFood, water, maxWater;
            ReadStat(Get(stats, "Health"), out health, out maxHealth);
            ReadStat(Get(stats, "Stamina"), out stamina, out maxStamina);
            ReadStat(Get(stats, "Food"), out food, out maxFood);
            ReadStat(Get(stats, "Water"), out water, out maxWater);
            response.Health = health; response.MaxHealth = maxHealth;
            response.Stamina = stamina; response.MaxStamina = maxStamina;
            response.Food = food; response.MaxFood = maxFood;
            response.Water = water; response.MaxWater = maxWater;
            response.CoreTemperature = Float(Get(stats, "CoreTemp"), 0f);
            // The cast drops the fraction, so 12.9 becomes 12.
            response.CurrentLifeMinutes = (long)Float(Get(pdf, "currentLife"), 0f);
            response.LongestLifeMinutes = (long)Float(Get(pdf, "longestLife"), 0f);
            response.TotalTimePlayedMinutes = (long)Float(Get(pdf, "totalTimePlayed"), 0f);
            response.PlayerKills = Int(Get(pdf, "playerKills"), 0);
            response.ZombieKills = Int(Get(pdf, "zombieKills"), 0);
            response.Deaths = Int(Get(pdf, "deaths"), 0);
            response.Score = Int(Get(pdf, "score"), 0);
            response.TotalItemsCrafted = Long(Get(pdf, "totalItemsCrafted"), 0L);
            response.DistanceWalked = Float(Get(pdf, "distanceWalked"), 0f);
            response.DeathUpdateTime = Int(Get(pdf, "deathUpdateTime"), 0);
            response.SelectedSpawnPointKey = Long(Get(pdf, "selectedSpawnPointKey"), 0L);
            response.GameStageBornAtWorldTime = Text(Get(pdf, "gameStageBornAtWorldTime"), "");
            response.RentedVmPosition = Vector(Get(pdf, "rentedVMPosition"));
            response.RentalEndTime = Text(Get(pdf, "rentalEndTime"), "");
            response.RentalEndDay = Int(Get(pdf, "rentalEndDay"), 0);
            // A missing journal gives null, which Count and ReadChallenges turn into 0 and an
            // empty array.
            var challenges = Get(Get(pdf, "challengeJournal"), "Challenges");
            response.ChallengeCount = Count(challenges);
            response.Challenges = ReadChallenges(challenges, locale);
            response.AlreadyCraftedCount = Count(Get(pdf, "alreadyCraftedList"));
            response.UnlockedRecipes = Strings(Get(pdf, "unlockedRecipeList"), 1000);
            response.FavoriteRecipes = Strings(Get(pdf, "favoriteRecipeList"), 1000);
            response.FavoriteCreativeStackCount = Count(Get(pdf, "favoriteCreativeStacks"));
            response.FavoriteShapeCount = Count(Get(pdf, "favoriteShapes"));
            response.FavoriteShapes = Strings(Get(pdf, "favoriteShapes"), 1000);
            response.CraftQueueCount = Count(Get(Get(pdf, "craftingData"), "RecipeQueueItems"));
            response.BeltItems = ReadItemStacks(V3Compat.PdfStacks(pdf, "belt"));
            response.BagItems = ReadItemStacks(V3Compat.PdfStacks(pdf, "bag"));
            response.EquipmentItems = ReadEquipment(V3Compat.PdfEquipment(pdf));
            // Index -1 marks the drag-and-drop item, since it is not in any inventory slot. The
            // value is null when nothing is held.
            response.DragAndDropItem = ReadSingleStack(Get(pdf, "dragAndDropItem"), -1);
            response.CraftQueue = ReadCraftQueue(Get(Get(pdf, "craftingData"), "RecipeQueueItems"));
            object progressionData = Get(pdf, "progressionData");
            object buffData = Get(pdf, "buffData");
            object stealthData = Get(pdf, "stealthData");
            // Byte sizes are recorded before any parsing, so they appear even when ReadProgression
            // fails.
            response.ProgressionBytes = StreamLength(progressionData);
            response.BuffBytes = StreamLength(buffData);
            response.StealthBytes = StreamLength(stealthData);
            response.EntityDataBytes = StreamLength(Get(ecd, "entityData"));
            ReadProgression(progressionData, response, locale);
            // Only the count of malformed cvars is kept. It is set only when TryRewrite returns
            // true. Any exception leaves MalformedCVarCount at its default.
            try
            {
                var buffRaw = buffData as MemoryStream;
                byte[] cleanBuffRaw;
                int cleanedCVars;
                if (buffRaw != null && ConsoleCmdTtpCvarGuard.TryRewrite(buffRaw.ToArray(), out cleanBuffRaw, out cleanedCVars))
                    response.MalformedCVarCount = cleanedCVars;
            }
            catch { }
            var waypoints = ReadWaypoints(Get(Get(pdf, "waypoints"), "Collection"));
            // Trackers are the waypoints tied to an entity id. They stay in Waypoints too.
            response.EntityTrackers = waypoints.Where(x => x.IsEntityTracker).ToArray();
            response.Waypoints = waypoints;
            response.Quests = ReadQuests(Get(Get(pdf, "questJournal"), "quests"));
            response.OwnedEntities = ReadOwnedEntities(Get(pdf, "ownedEntities"), response.EntityTrackers);
        }

        /// <summary>
        /// Parses the progression blob in this order: a version byte, a UInt16 level, an Int32
        /// XP-to-next value, a UInt16 skill-point count and an Int32 entry count. Then come the
        /// entries, and last an optional trailing Int32. A null or empty stream leaves every
        /// progression field untouched.
        /// </summary>
        private static void ReadProgression(object value, TtpInspectResponse response, string locale)
        {
            var raw = value as MemoryStream;
            if (raw == null || raw.Length == 0)
                return;
            try
            {
                // MemoryStream.ToArray copies the whole buffer no matter where the position is, so
                // reading the clone never moves the source stream.
                using (var clone = new MemoryStream(raw.ToArray(), false))
                using (var reader = new BinaryReader(clone))
                {
                    response.ProgressionVersion = reader.ReadByte();
                    response.Level = reader.ReadUInt16();
                    response.XpToNextLevel = reader.ReadInt32();
                    response.SkillPoints = reader.ReadUInt16();
                    var count = reader.ReadInt32();
                    // Counts outside 0..10000 stop parsing before any entries are read.
                    if (count < 0 || count > 10000) throw new InvalidDataException("invalid progression entry count " + count);
                    var entries = new List<TtpProgressionEntry>(Math.Min(count, 2000));
                    for (int i = 0; i < count; i++)
                    {
                        // Skips one leading byte of each entry. ReadString reads a string prefixed
                        // with its 7-bit encoded length.
                        reader.ReadByte();
                        var name = reader.ReadString();
                        var lvl = reader.ReadByte();
                        var cost = reader.ReadInt32();
                        // Every entry is still read so the reader moves past all of them, but only
                        // the first 2000 are stored. Example: with 3000 entries, 2000 are kept.
                        if (entries.Count < 2000) entries.Add(ProgressionEntry(name, lvl, cost, locale));
                    }
                    // The deficit field is read only for versions above 2 and only when at least 4
                    // bytes remain.
                    if (response.ProgressionVersion > 2 && clone.Position + 4 <= clone.Length)
                        response.XpDeficit = reader.ReadInt32();
                    response.Progression = entries.ToArray();
                }
            }
            catch (Exception ex)
            {
                // Level, XP and skill points already read before the failure stay on the response.
                // The entry list is replaced by an empty one.
                response.ProgressionParseError = ex.Message;
                response.Progression = Array.Empty<TtpProgressionEntry>();
            }
        }

        /// <summary>
        /// Starts with the raw name and kind "other". Enriches the entry only when a matching
        /// progression class is found. Any exception from the lookups keeps whatever was filled in
        /// so far.
        /// </summary>
        private static TtpProgressionEntry ProgressionEntry(string name, int level, int cost, string locale)
        {
            var entry = new TtpProgressionEntry { Name = name ?? "", LocalName = name ?? "", Level = level, CostForNextLevel = cost, Kind = "other" };
            try
            {
                ProgressionClass p;
                if (Progression.ProgressionClasses != null && Progression.ProgressionClasses.TryGetValue(name, out p) && p != null)
                {
                    entry.MaxLevel = p.MaxLevel;
                    entry.Parent = p.ParentName ?? "";
                    entry.IconName = p.Icon ?? "";
                    var localizationName = p.NameKey ?? name;
                    var map = V3Compat.LocalizationProgressionName(name, localizationName, p.IsBook, locale);
                    // The localized name is used only when it is non-empty and differs from the
                    // key, so an untranslated key does not replace the name.
                    if (!string.IsNullOrEmpty(map) && map != localizationName) entry.LocalName = map;
                    // Tries a DescKey member, then DescriptionKey, then the name plus "Desc".
                    // Description text is kept only when lookup returns something other than the
                    // key.
                    var descKey = V3Compat.GetMember(p, "DescKey") as string
                        ?? V3Compat.GetMember(p, "DescriptionKey") as string
                        ?? (string.IsNullOrEmpty(name) ? "" : name + "Desc");
                    if (!string.IsNullOrEmpty(descKey))
                    {
                        var desc = V3Compat.LocalizationGet(descKey, locale);
                        if (!string.IsNullOrEmpty(desc) && desc != descKey) entry.Desc = desc;
                    }
                    // The first matching flag wins, in the order attribute, book, crafting, skill,
                    // perk. A class flagged as both book and perk becomes "book".
                    if (p.IsAttribute) entry.Kind = "attribute";
                    else if (p.IsBook) entry.Kind = "book";
                    else if (p.IsCrafting) entry.Kind = "crafting";
                    else if (p.IsSkill) entry.Kind = "skill";
                    else if (p.IsPerk) entry.Kind = "perk";
                }
            }
            catch { }
            return entry;
        }

        /// <summary>
        /// Slot indices come from each stack's position in the sequence, counting empty stacks, so
        /// gaps in the output mark empty slots. At most 1000 stacks are examined.
        /// </summary>
        internal static TtpItemSlot[] ReadItemStacks(object stacks)
        {
            var slots = new List<TtpItemSlot>();
            var enumerable = stacks as IEnumerable;
            if (enumerable == null) return slots.ToArray();
            int index = 0;
            foreach (var stack in enumerable)
            {
                var slot = ReadSingleStack(stack, index++);
                if (slot != null) slots.Add(slot);
                if (index >= 1000) break;
            }
            return slots.ToArray();
        }

        /// <summary>
        /// Returns null when the stack is null, its count is not positive, or its item type is not
        /// positive. Callers skip null results.
        /// </summary>
        private static TtpItemSlot ReadSingleStack(object stack, int index)
        {
            if (stack == null) return null;
            int count = Int(Get(stack, "count"), 0);
            object itemValue = Get(stack, "itemValue");
            int type = Int(Get(itemValue, "type"), 0);
            if (count <= 0 || type <= 0) return null;
            return ItemSlot(itemValue, index, count);
        }

        /// <summary>
        /// Handles a typed Equipment through its slot API, which has no cap. Otherwise it reads the
        /// m_slots member by reflection, with at most 1000 slots. In both cases each kept item has
        /// count 1 and keeps its slot index.
        /// </summary>
        internal static TtpItemSlot[] ReadEquipment(object equipment)
        {
            var slots = new List<TtpItemSlot>();
            if (equipment == null) return slots.ToArray();
            var ruleEquipment = equipment as Equipment;
            if (ruleEquipment != null)
            {
                for (int i = 0; i < ruleEquipment.GetSlotCount(); i++)
                {
                    var item = ruleEquipment.GetSlotItem(i);
                    if (!V3Compat.IsEmptyItem(item)) slots.Add(ItemSlot(item, i, 1));
                }
                return slots.ToArray();
            }
            var enumerable = Get(equipment, "m_slots") as IEnumerable;
            if (enumerable == null) return slots.ToArray();
            int index = 0;
            foreach (var itemValue in enumerable)
            {
                if (itemValue != null && Int(Get(itemValue, "type"), 0) > 0)
                    slots.Add(ItemSlot(itemValue, index, 1));
                // The index moves forward for empty slots too, so the reported indices match the
                // real slot positions.
                index++;
                if (index >= 1000) break;
            }
            return slots.ToArray();
        }

        /// <summary>
        /// Builds the full item description. The display name falls back to the internal name. Ammo
        /// details are filled only for typed items whose first action is ranged. Mods come from
        /// V3Compat for a typed ItemValue, otherwise from the Modifications and CosmeticMods
        /// members by reflection.
        /// </summary>
        internal static TtpItemSlot ItemSlot(object itemValue, int index, int count)
        {
            int maxUse = Int(Get(itemValue, "MaxUseTimes"), 0);
            float useTimes = Float(Get(itemValue, "UseTimes"), 0);
            object itemClass = Get(itemValue, "ItemClass");
            string name = Text(Call(itemClass, "GetItemName"), "");
            // When the item class gives no name, typed items fall back to
            // InventoryReader.ResolveName. Untyped values keep the empty name.
            if (string.IsNullOrEmpty(name))
            {
                var typedItemValue = itemValue as ItemValue;
                if (typedItemValue != null) name = InventoryReader.ResolveName(typedItemValue);
            }
            string displayName = Text(Call(itemClass, "GetLocalizedItemName"), "");
            if (string.IsNullOrEmpty(displayName)) displayName = name;
            string[] ammoTypes = Array.Empty<string>();
            int maxAmmo = 0;
            try
            {
                var typedItemValue = itemValue as ItemValue;
                if (typedItemValue != null
                    && typedItemValue.ItemClass?.Actions != null
                    && typedItemValue.ItemClass.Actions.Length > 0
                    && typedItemValue.ItemClass.Actions[0] is ItemActionRanged ranged)
                {
                    ammoTypes = ranged.MagazineItemNames ?? Array.Empty<string>();
                    // The magazine capacity is taken as the item's initial meta value for the
                    // ranged action.
                    maxAmmo = ((ItemAction)ranged).GetInitialMeta(typedItemValue);
                }
            }
            catch { }
            var typedMods = itemValue as ItemValue;
            var mods = typedMods != null ? V3Compat.ItemMods(typedMods, false) : Get(itemValue, "Modifications") as ItemValue[];
            var typedCosmeticMods = itemValue as ItemValue;
            var cosmeticMods = typedCosmeticMods != null ? V3Compat.ItemMods(typedCosmeticMods, true) : Get(itemValue, "CosmeticMods") as ItemValue[];
            // UsesLeftPercent is 1 - UseTimes/MaxUseTimes, clamped to 0..1. For example, 25 of 100
            // uses gives 0.75, 120 of 100 gives 0, and an item with no max gives 1.
            // CosmeticModSlotCount is the raw array length, including empty entries.
            return new TtpItemSlot
            {
                Index = index,
                Count = count,
                TypeId = Int(Get(itemValue, "type"), 0),
                ItemName = name,
                DisplayName = displayName,
                Description = ItemBrowser.GetDescription(name),
                Quality = Int(Get(itemValue, "Quality"), 0),
                UseTimes = useTimes,
                MaxUseTimes = maxUse,
                UsesLeftPercent = maxUse > 0 ? Math.Max(0f, Math.Min(1f, 1f - useTimes / maxUse)) : 1f,
                Activated = Int(Get(itemValue, "Activated"), 0),
                SelectedAmmoTypeIndex = Int(Get(itemValue, "SelectedAmmoTypeIndex"), 0),
                AmmoTypes = ammoTypes,
                MaxAmmoCount = maxAmmo,
                Meta = Int(Get(itemValue, "Meta"), 0),
                Seed = Int(Get(itemValue, "Seed"), 0),
                Stats = ReadItemStats(Get(itemValue, "Stats")),
                Modifications = ReadItemMods(mods),
                ModSlotCount = ModificationSlotCount(itemValue, mods),
                CosmeticMods = ReadItemMods(cosmeticMods),
                CosmeticModSlotCount = cosmeticMods != null ? cosmeticMods.Length : 0,
                Metadata = ReadItemMetadata(Get(itemValue, "Metadata"))
            };
        }

        /// <summary>
        /// The slot number counts null and empty entries, so each mod keeps its real slot position.
        /// At most 255 entries are scanned.
        /// </summary>
        private static TtpItemMod[] ReadItemMods(object mods)
        {
            var result = new List<TtpItemMod>();
            var enumerable = mods as IEnumerable;
            if (enumerable == null) return result.ToArray();
            int slot = 0;
            foreach (var mod in enumerable)
            {
                if (mod != null && Int(Get(mod, "type"), 0) > 0) result.Add(ItemMod(mod, slot));
                slot++;
                if (slot >= 255) break;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Calls a public parameterless CalcModSlotCount if one exists, and clamps its result to
        /// the number of stored slots. Example: 4 available and 3 stored gives 3; 4 available and
        /// no array gives 4. If the method is missing, throws or does not return an int, the stored
        /// length is used, or 0.
        /// </summary>
        private static int ModificationSlotCount(object itemValue, ItemValue[] serializedSlots)
        {
            try
            {
                var method = itemValue.GetType().GetMethod("CalcModSlotCount", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                var count = method == null ? null : method.Invoke(itemValue, null);
                if (count is int) { var available = (int)count; return Math.Max(0, Math.Min(available, serializedSlots == null ? available : serializedSlots.Length)); }
            }
            catch { }
            return serializedSlots == null ? 0 : serializedSlots.Length;
        }

        /// <summary>
        /// A lightweight summary used for mod slots and for the repair item in craft queues. An
        /// empty localized name falls back to the item name.
        /// </summary>
        private static TtpItemMod ItemMod(object itemValue, int slot)
        {
            object itemClass = Get(itemValue, "ItemClass");
            string itemName = Text(Call(itemClass, "GetItemName"), "");
            string displayName = Text(Call(itemClass, "GetLocalizedItemName"), "");
            return new TtpItemMod
            {
                Slot = slot,
                TypeId = Int(Get(itemValue, "type"), 0),
                ItemName = itemName,
                DisplayName = string.IsNullOrEmpty(displayName) ? itemName : displayName,
                Quality = Int(Get(itemValue, "Quality"), 0)
            };
        }

        /// <summary>
        /// Null entries are skipped. At most 255 stats are returned.
        /// </summary>
        private static TtpItemStat[] ReadItemStats(object stats)
        {
            var result = new List<TtpItemStat>();
            var enumerable = stats as IEnumerable;
            if (enumerable == null) return result.ToArray();
            foreach (var stat in enumerable)
            {
                if (stat == null) continue;
                result.Add(new TtpItemStat
                {
                    Type = Text(Get(stat, "type"), ""),
                    Boosted = Bool(Get(stat, "isBoosted"), false),
                    Value = Int(Get(stat, "value"), 0)
                });
                if (result.Count >= 255) break;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Reads each metadata holder's value and typeTag. Values longer than 2048 characters are
        /// cut and end with an ellipsis. At most 255 entries are returned.
        /// </summary>
        private static TtpItemMetadata[] ReadItemMetadata(object metadata)
        {
            var result = new List<TtpItemMetadata>();
            var dictionary = metadata as IDictionary;
            if (dictionary == null) return result.ToArray();
            foreach (DictionaryEntry entry in dictionary)
            {
                var holder = entry.Value;
                var value = Text(Get(holder, "value"), "");
                if (value.Length > 2048) value = value.Substring(0, 2048) + "…";
                result.Add(new TtpItemMetadata
                {
                    Key = Text(entry.Key, ""),
                    Type = Text(Get(holder, "typeTag"), ""),
                    Value = value
                });
                if (result.Count >= 255) break;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Index keeps each entry's queue position, even past null entries. Entries are capped at
        /// 255. A repair item is included only when it has a positive type.
        /// </summary>
        private static TtpCraftQueueItem[] ReadCraftQueue(object queue)
        {
            var result = new List<TtpCraftQueueItem>();
            var enumerable = queue as IEnumerable;
            if (enumerable == null) return result.ToArray();
            int index = 0;
            foreach (var item in enumerable)
            {
                if (item == null) { index++; continue; }
                object recipe = Get(item, "Recipe");
                object repair = Get(item, "RepairItem");
                result.Add(new TtpCraftQueueItem
                {
                    Index = index,
                    RecipeName = Text(Call(recipe, "GetName"), ""),
                    OutputCount = Int(Get(recipe, "count"), 0),
                    Multiplier = Int(Get(item, "Multiplier"), 0),
                    IsCrafting = Bool(Get(item, "IsCrafting"), false),
                    CraftingTimeLeft = Float(Get(item, "CraftingTimeLeft"), 0f),
                    OneItemCraftTime = Float(Get(item, "OneItemCraftTime"), 0f),
                    Quality = Int(Get(item, "Quality"), 0),
                    StartingEntityId = Int(Get(item, "StartingEntityId"), -1),
                    AmountToRepair = Int(Get(item, "AmountToRepair"), 0),
                    RepairItem = repair != null && Int(Get(repair, "type"), 0) > 0 ? ItemMod(repair, 0) : null
                });
                index++;
                if (result.Count >= 255) break;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Accepts either a wrapper with a list member or a sequence given directly. A waypoint
        /// name may be an object with a Text member or a plain value turned into text. At most 1000
        /// waypoints are returned.
        /// </summary>
        private static TtpWaypoint[] ReadWaypoints(object collection)
        {
            var result = new List<TtpWaypoint>();
            var list = (Get(collection, "list") ?? collection) as IEnumerable;
            if (list == null) return result.ToArray();
            foreach (var wp in list)
            {
                if (wp == null) continue;
                object name = Get(wp, "name");
                int entityId = Int(Get(wp, "lastKnownPositionEntityId"), -1);
                string entityType = Text(Get(wp, "lastKnownPositionEntityType"), "");
                result.Add(new TtpWaypoint
                {
                    Name = Text(Get(name, "Text"), Text(name, "")),
                    Icon = Text(Get(wp, "icon"), ""),
                    Position = Vector(Get(wp, "pos")),
                    Tracked = Bool(Get(wp, "bTracked"), false),
                    HiddenOnCompass = Bool(Get(wp, "hiddenOnCompass"), false),
                    HiddenOnMap = Bool(Get(wp, "hiddenOnMap"), false),
                    EntityId = entityId,
                    EntityType = entityType,
                    IsEntityTracker = entityId >= 0
                });
                if (result.Count >= 1000) break;
            }
            return result.ToArray();
        }

        private static TtpQuest[] ReadQuests(object quests)
        {
            var result = new List<TtpQuest>();
            var enumerable = quests as IEnumerable;
            if (enumerable == null) return result.ToArray();
            foreach (var quest in enumerable)
            {
                if (quest == null) continue;
                result.Add(new TtpQuest
                {
                    Id = Text(Get(quest, "ID"), ""),
                    State = Text(Get(quest, "CurrentState"), ""),
                    Phase = Int(Get(quest, "CurrentPhase"), 0),
                    QuestCode = Int(Get(quest, "QuestCode"), 0),
                    SharedOwnerId = Int(Get(quest, "SharedOwnerID"), -1),
                    Position = Vector(Get(quest, "Position"))
                });
                if (result.Count >= 1000) break;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Matches each owned entity to a tracker by entity id to get a display name and a spare
        /// position. A position stored on the owned record always comes before the tracker's
        /// position. With neither, a zero vector is used and PositionSource is "none".
        /// </summary>
        private static TtpOwnedEntity[] ReadOwnedEntities(object entities, TtpWaypoint[] entityTrackers)
        {
            var result = new List<TtpOwnedEntity>();
            var enumerable = entities as IEnumerable;
            if (enumerable == null) return result.ToArray();
            foreach (var entity in enumerable)
            {
                if (entity == null) continue;
                int id = Int(Get(entity, "Id"), -1);
                int classId = Int(Get(entity, "ClassId"), -1);
                bool hasPosition = Bool(Get(entity, "hasLastKnownPosition"), false);
                string className = "";
                try { if (classId >= 0) className = EntityClass.GetEntityClassName(classId) ?? ""; } catch { }
                var tracker = entityTrackers.FirstOrDefault(x => x.EntityId == id);
                var name = tracker?.Name ?? "";
                // The kind is chosen from the class name, the tracker's entity type and its name,
                // joined together. "drone" is checked before the vehicle words, so text containing
                // both gives "drone".
                var haystack = string.Join(" ", className, tracker?.EntityType ?? "", name);
                string kind = haystack.IndexOf("drone", StringComparison.OrdinalIgnoreCase) >= 0 ? "drone"
                    : IsVehicleText(haystack) ? "vehicle" : "other";
                result.Add(new TtpOwnedEntity
                {
                    EntityId = id,
                    ClassId = classId,
                    HasLastKnownPosition = hasPosition || tracker != null,
                    LastKnownPosition = hasPosition ? Vector(Get(entity, "LastKnownPosition")) : (tracker?.Position ?? new TtpVector3()),
                    ClassName = className,
                    DisplayName = name,
                    Kind = kind,
                    PositionSource = hasPosition ? "owned_record" : (tracker != null ? "entity_tracker" : "none")
                });
                if (result.Count >= 1000) break;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Matches words anywhere in the text, ignoring case, so a class name that only contains
        /// one of them still counts.
        /// </summary>
        private static bool IsVehicleText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var tokens = new[] { "vehicle", "bicycle", "minibike", "motorcycle", "4x4", "gyro", "truck" };
            return tokens.Any(x => value.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Reads each challenge's class, group and category through several fallback member names.
        /// Each title and the description are then passed through localization, and a non-empty
        /// result replaces the original. Descriptions are cut at 2048 characters. At most 1000
        /// challenges are returned.
        /// </summary>
        private static TtpChallenge[] ReadChallenges(object challenges, string locale)
        {
            var result = new List<TtpChallenge>();
            var enumerable = challenges as IEnumerable;
            if (enumerable == null) return result.ToArray();
            foreach (var challenge in enumerable)
            {
                if (challenge == null) continue;
                var cls = Get(challenge, "ChallengeClass");
                var name = Text(Get(cls, "Name"), "");
                var title = Text(Get(cls, "Title"), name);
                var desc = Text(Get(cls, "Description"), "");
                var group = Get(challenge, "ChallengeGroup") ?? Get(cls, "ChallengeGroup") ?? Get(cls, "Group");
                var groupName = Text(Get(group, "Name"), Text(Get(cls, "GroupName"), ""));
                var groupTitle = Text(Get(group, "Title"), Text(Get(cls, "GroupTitle"), groupName));
                var category = Get(group, "Category") ?? Get(cls, "ChallengeCategory") ?? Get(cls, "Category");
                // The category may be a plain name or an object. For a name, its title is looked
                // up in a static category dictionary; when none is found, the title falls back to
                // the name.
                var categoryName = category is string ? Text(category, "") : Text(Get(category, "Name"), "");
                var categoryTitle = Text(Get(category is string ? GetStaticDictionaryValue(cls ?? group ?? challenge, "Challenges.ChallengeCategory", new[] { "s_ChallengeCategories", "ChallengeCategories" }, categoryName) : category, "Title"), categoryName);
                try {
                    var mappedTitle = V3Compat.LocalizationGet(title, locale);
                    var mappedDesc = V3Compat.LocalizationGet(desc, locale);
                    var mappedGroupTitle = V3Compat.LocalizationGet(groupTitle, locale);
                    var mappedCategoryTitle = V3Compat.LocalizationGet(categoryTitle, locale);
                    if (!string.IsNullOrEmpty(mappedTitle)) title = mappedTitle;
                    if (!string.IsNullOrEmpty(mappedDesc)) desc = mappedDesc;
                    if (!string.IsNullOrEmpty(mappedGroupTitle)) groupTitle = mappedGroupTitle;
                    if (!string.IsNullOrEmpty(mappedCategoryTitle)) categoryTitle = mappedCategoryTitle;
                } catch { }
                if (desc.Length > 2048) desc = desc.Substring(0, 2048) + "…";
                result.Add(new TtpChallenge
                {
                    Name = name,
                    Title = title,
                    Description = desc,
                    IconName = Text(Get(cls, "Icon"), ""),
                    GroupName = groupName,
                    GroupTitle = groupTitle,
                    CategoryName = categoryName,
                    CategoryTitle = categoryTitle,
                    State = Text(Get(challenge, "ChallengeState"), ""),
                    Tracked = Bool(Get(challenge, "IsTracked"), false),
                    AutoCompleted = Bool(Get(challenge, "AutoCompleted"), false),
                    FillAmount = Float(Get(challenge, "FillAmount"), 0f),
                    Objectives = ReadChallengeObjectives(Get(challenge, "ObjectiveList"))
                });
                if (result.Count >= 1000) break;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Finds the type in the same assembly as instance, otherwise in Assembly-CSharp. Each name
        /// is tried as a static field, then as a static non-indexed property. Returns the entry
        /// from the first dictionary that contains key, or null if there is none or anything
        /// throws.
        /// </summary>
        private static object GetStaticDictionaryValue(object instance, string typeName, string[] fieldNames, string key)
        {
            if (instance == null || string.IsNullOrEmpty(typeName) || string.IsNullOrEmpty(key)) return null;
            try {
                var type = instance.GetType().Assembly.GetType(typeName, false)
                    ?? Type.GetType(typeName + ", Assembly-CSharp", false);
                if (type == null) return null;
                foreach (var fieldName in fieldNames) {
                    var staticObject = type.GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
                    if (staticObject == null) {
                        var property = type.GetProperty(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        if (property != null && property.GetIndexParameters().Length == 0) staticObject = property.GetValue(null, null);
                    }
                    if (staticObject is IDictionary dictionary && dictionary.Contains(key)) return dictionary[key];
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Descriptions and status texts over 512 characters are cut with an ellipsis. An objective
        /// with no ObjectiveType member falls back to its runtime type name. At most 255 are
        /// returned.
        /// </summary>
        private static TtpChallengeObjective[] ReadChallengeObjectives(object objectives)
        {
            var result = new List<TtpChallengeObjective>();
            var enumerable = objectives as IEnumerable;
            if (enumerable == null) return result.ToArray();
            foreach (var instance in enumerable)
            {
                if (instance == null) continue;
                string description = Text(Get(instance, "DescriptionText"), "");
                string status = Text(Get(instance, "StatusText"), "");
                if (description.Length > 512) description = description.Substring(0, 512) + "…";
                if (status.Length > 512) status = status.Substring(0, 512) + "…";
                result.Add(new TtpChallengeObjective
                {
                    Type = Text(Get(instance, "ObjectiveType"), instance.GetType().Name),
                    Description = description,
                    Status = status,
                    Current = Int(Get(instance, "Current"), 0),
                    Maximum = Int(Get(instance, "MaxCount"), 0),
                    Complete = Bool(Get(instance, "Complete"), false)
                });
                if (result.Count >= 255) break;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Returns the fifth byte when the file starts with the bytes 't', 't', 'p' and 0. Returns
        /// 0 for shorter files, any other header or any IO error. The share mode lets the file open
        /// while other handles still read, write or delete it.
        /// </summary>
        private static int ReadFileVersion(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (fs.Length < 5 || fs.ReadByte() != (int)'t' || fs.ReadByte() != (int)'t' || fs.ReadByte() != (int)'p' || fs.ReadByte() != 0) return 0;
                    return fs.ReadByte();
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Looks up a field first, then a non-indexed property, public or not. When both exist with
        /// the same name, the field wins. A null target, a missing member or an exception gives
        /// null, so nested calls like Get(Get(x, "a"), "b") give null rather than throwing.
        /// </summary>
        private static object Get(object target, string name)
        {
            if (target == null || string.IsNullOrEmpty(name)) return null;
            try
            {
                var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                var t = target.GetType();
                var f = t.GetField(name, flags);
                if (f != null) return f.GetValue(target);
                var p = t.GetProperty(name, flags);
                if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(target, null);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Calls only an instance method with no parameters. A missing method or any exception
        /// gives null.
        /// </summary>
        private static object Call(object target, string name)
        {
            if (target == null || string.IsNullOrEmpty(name)) return null;
            try
            {
                var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                var m = target.GetType().GetMethod(name, flags, null, Type.EmptyTypes, null);
                return m == null ? null : m.Invoke(target, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// A null or unreadable vector becomes (0, 0, 0). Each missing component is 0 on its own.
        /// </summary>
        private static TtpVector3 Vector(object vector)
        {
            return new TtpVector3 { X = Float(Get(vector, "x"), 0f), Y = Float(Get(vector, "y"), 0f), Z = Float(Get(vector, "z"), 0f) };
        }

        /// <summary>
        /// The limit counts only non-null vectors that were added.
        /// </summary>
        private static TtpVector3[] Vectors(object vectors, int limit)
        {
            var result = new List<TtpVector3>();
            var enumerable = vectors as IEnumerable;
            if (enumerable == null) return result.ToArray();
            foreach (var vector in enumerable)
            {
                if (vector != null) result.Add(Vector(vector));
                if (result.Count >= limit) break;
            }
            return result.ToArray();
        }

        /// <summary>
        /// The value prefers the m_value field, then Value. The max prefers m_baseMax, then
        /// ModifiedMax. Both default to 0.
        /// </summary>
        private static void ReadStat(object stat, out float value, out float max)
        {
            value = Float(Get(stat, "m_value"), Float(Get(stat, "Value"), 0f));
            max = Float(Get(stat, "m_baseMax"), Float(Get(stat, "ModifiedMax"), 0f));
        }

        /// <summary>
        /// Empty strings are skipped and do not count toward the limit.
        /// </summary>
        private static string[] Strings(object value, int limit)
        {
            var result = new List<string>();
            var enumerable = value as IEnumerable;
            if (enumerable == null) return result.ToArray();
            foreach (var item in enumerable)
            {
                var text = Text(item, "");
                if (!string.IsNullOrEmpty(text)) result.Add(text);
                if (result.Count >= limit) break;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Tries ICollection.Count, then a Count member, then walks the whole sequence. Any
        /// exception gives 0.
        /// </summary>
        private static int Count(object value)
        {
            if (value == null) return 0;
            try
            {
                var collection = value as ICollection;
                if (collection != null) return collection.Count;
                var count = Get(value, "Count");
                if (count != null) return Int(count, 0);
                var enumerable = value as IEnumerable;
                if (enumerable != null) { int n = 0; foreach (var _ in enumerable) n++; return n; }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Uses Stream.Length for streams, otherwise a Length member by reflection, otherwise 0.
        /// </summary>
        private static long StreamLength(object value)
        {
            try { var stream = value as Stream; if (stream != null) return stream.Length; return Long(Get(value, "Length"), 0L); }
            catch { return 0L; }
        }

        /// <summary>
        /// The converters return the fallback for null or for any value Convert cannot handle.
        /// Convert.ToInt32 and ToInt64 round fractional values to the nearest even integer, so 2.5
        /// becomes 2 and 3.5 becomes 4.
        /// </summary>
        private static string Text(object value, string fallback = "") { try { return value == null ? fallback : value.ToString() ?? fallback; } catch { return fallback; } }
        private static bool Bool(object value, bool fallback = false) { try { return value == null ? fallback : Convert.ToBoolean(value); } catch { return fallback; } }
        private static int Int(object value, int fallback = 0) { try { return value == null ? fallback : Convert.ToInt32(value); } catch { return fallback; } }
        private static long Long(object value, long fallback = 0L) { try { return value == null ? fallback : Convert.ToInt64(value); } catch { return fallback; } }
        private static float Float(object value, float fallback = 0f) { try { return value == null ? fallback : Convert.ToSingle(value); } catch { return fallback; } }
    }
}
