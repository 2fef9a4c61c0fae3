/*
 * Edits one field of an offline player's .ttp save in guarded steps, and rolls back on failure.
 * The steps are: resolve the save, refuse if the player seems connected, load it, snapshot the
 * progression, buff and stealth byte streams, and take a backup. Then it applies the change in
 * memory, saves, reloads, and checks the result. Edit passes the work to MainThread.Run and
 * returns the Result that EditOnMainThread fills in. Apply and Verify switch on the same field
 * names; each Verify case reads the reloaded file and compares it with what Apply recorded. Any
 * exception after the backup exists copies the backup over the .ttp file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace CylaLix.Agent
{
    internal static class TtpProfileEditor
    {
        /// <summary>
        /// The field name is trimmed and lowercased before anything else, so " Level " selects the
        /// "level" case. A null values array becomes an empty one. That way every count check in
        /// Apply throws a readable ArgumentException instead of dereferencing null.
        /// </summary>
        public static Result Edit(string token, string field, string[] values)
        {
            var result = new Result { Field = (field ?? "").Trim().ToLowerInvariant() };
            MainThread.Run(() => EditOnMainThread(token, values ?? Array.Empty<string>(), result));
            return result;
        }

        /// <summary>
        /// Every early return before the backup step leaves the save untouched and reports only
        /// Error. From the backup onward, failures are caught and the backup is copied back.
        /// Result.Ok is set only after every check passes.
        /// </summary>
        private static void EditOnMainThread(string token, string[] values, Result result)
        {
            string save, stem, error;
            if (!ResetUtil.ResolveOfflineFile(token, out save, out stem, out error)) { result.Error = error; return; }
            result.Stem = stem;
            // Path.GetFileName returns the stem unchanged only when it has no directory parts. So
            // this rejects a stem with separators, and also a player found online, both with the
            // same message.
            if (!string.Equals(stem, Path.GetFileName(stem), StringComparison.Ordinal) || IsOnline(token, stem))
            { result.Error = "player is online; disconnect them before editing the TTP"; return; }

            PlayerDataFile before; string loadError;
            if (!ResetUtil.LoadOffline(save, stem, out before, out loadError) || before == null)
            { result.Error = "load failed: " + loadError; return; }
            // Snapshots are taken from the first load, before Apply mutates anything. Bytes yields
            // an empty array for a missing or non-stream member, so a member absent both before
            // and after still compares equal.
            var progressionBefore = Bytes(before.progressionData);
            var buffBefore = Bytes(V3Compat.GetMember(before, "buffData"));
            var stealthBefore = Bytes(V3Compat.GetMember(before, "stealthData"));

            // A null backup path becomes "" and stops the edit. A path that does not exist on disk
            // stops it too. No change is attempted without a restorable copy.
            var backup = ResetUtil.BackupTtp(save, stem) ?? "";
            if (backup.Length == 0 || !File.Exists(backup)) { result.Error = "backup failed; refusing edit"; return; }
            result.Backup = backup;
            try
            {
                // Apply changes only the in-memory object. Its argument errors are thrown inside
                // the try, so even a rejected input goes through the restore path and reports
                // "edit failed".
                Apply(before, result.Field, values, result);
                V3Compat.SavePlayerData(before, save, stem);
                PlayerDataFile after; string afterError;
                if (!ResetUtil.LoadOffline(save, stem, out after, out afterError) || after == null)
                    throw new InvalidDataException("saved file did not reload: " + afterError);
                // Verify receives the Value string Apply recorded and the raw values. It checks
                // the saved-and-reloaded object, not the one that was edited in memory.
                Verify(after, result.Field, result.Value, values);
                if (!Same(buffBefore, Bytes(V3Compat.GetMember(after, "buffData"))))
                    throw new InvalidDataException("unrelated buff/CVar data changed");
                if (!Same(stealthBefore, Bytes(V3Compat.GetMember(after, "stealthData"))))
                    throw new InvalidDataException("unrelated stealth data changed");
                // These four fields are written into progressionData by RewriteProgression, so
                // that stream is expected to change for them. For every other field it must come
                // back byte-for-byte identical.
                if (result.Field != "level" && result.Field != "skillpoints" && result.Field != "xptonext" && result.Field != "progressionlevel" &&
                    !Same(progressionBefore, Bytes(after.progressionData)))
                    throw new InvalidDataException("unrelated progression data changed");
                // The version byte is read straight from the rewritten file header. ReadVersion
                // returns 0 for a short file or a wrong magic, which fails the edit.
                result.FileVersion = ReadVersion(Path.Combine(save, stem + ".ttp"));
                if (result.FileVersion <= 0) throw new InvalidDataException("saved file header/version is invalid");
                result.Ok = true;
            }
            catch (Exception e)
            {
                // The copy overwrites the edited save. If the copy itself fails, the backup path
                // is put in the error so the file can still be recovered by hand.
                try { File.Copy(backup, Path.Combine(save, stem + ".ttp"), true); }
                catch (Exception restore) { result.Error = "edit failed and backup restore failed: " + restore.Message + "; backup=" + backup; return; }
                result.Error = "edit failed; original restored: " + e.Message;
            }
        }

        /// <summary>
        /// Parses and range-checks values for the chosen field, writes them into the loaded player
        /// data, and stores a canonical text form in result.Value. Verify later rebuilds the same
        /// text from the reloaded file and compares exactly.
        /// </summary>
        private static void Apply(PlayerDataFile pdf, string field, string[] values, Result result)
        {
            switch (field)
            {
                // Counters use NonNegativeInt; score below uses OneInt and may be negative. Apply
                // and Verify both use the same parameterless ToString, so the two strings agree.
                case "deaths": pdf.deaths = NonNegativeInt(values, field); result.Value = pdf.deaths.ToString(); break;
                case "score": pdf.score = OneInt(values, field); result.Value = pdf.score.ToString(); break;
                case "zombiekills": pdf.zombieKills = NonNegativeInt(values, field); result.Value = pdf.zombieKills.ToString(); break;
                case "playerkills": pdf.playerKills = NonNegativeInt(values, field); result.Value = pdf.playerKills.ToString(); break;
                case "level":
                {
                    // The range 1..65535 matches the ushort level in the progression header, so
                    // the cast cannot wrap.
                    var level = RangeInt(values, field, 1, 65535);
                    pdf.progressionData = RewriteProgression(pdf.progressionData, (ushort)level, null, null, null, null);
                    result.Value = level.ToString(); break;
                }
                case "skillpoints":
                {
                    var points = RangeInt(values, field, 0, 65535);
                    pdf.progressionData = RewriteProgression(pdf.progressionData, null, (ushort)points, null, null, null);
                    result.Value = points.ToString(); break;
                }
                case "xptonext":
                {
                    // Experience to next level is an int in the header. Negative input is refused,
                    // so the stored value is in 0..int.MaxValue.
                    var xp = RangeInt(values, field, 0, int.MaxValue);
                    pdf.progressionData = RewriteProgression(pdf.progressionData, null, null, xp, null, null);
                    result.Value = xp.ToString(CultureInfo.InvariantCulture); break;
                }
                case "progressionlevel":
                {
                    int requested;
                    // This case expects exactly two values: an entry name and a level. For
                    // example, ["SomeEntry", "3"] passes, while a single value or a non-numeric
                    // level throws.
                    if (values.Length != 2 || string.IsNullOrWhiteSpace(values[0]) || !int.TryParse(values[1], out requested))
                        throw new ArgumentException("progressionlevel requires an entry name and integer level");
                    var name = values[0].Trim();
                    if (requested < 0 || requested > 255) throw new ArgumentOutOfRangeException(field, "progression level must be 0..255");
                    ProgressionClass entry;
                    // The name must exist in Progression.ProgressionClasses and have a positive
                    // MaxLevel, and the level must fit both that maximum and a byte. With MaxLevel
                    // 5, a request of 3 is accepted and recorded as "name=3"; 6 is rejected.
                    if (Progression.ProgressionClasses == null || !Progression.ProgressionClasses.TryGetValue(name, out entry) || entry == null)
                        throw new ArgumentException("unknown progression entry " + name);
                    if (entry.MaxLevel <= 0) throw new ArgumentException("progression entry has no editable maximum: " + name);
                    if (requested > entry.MaxLevel) throw new ArgumentOutOfRangeException(field, name + " must be 0.." + entry.MaxLevel);
                    // RewriteProgression also throws unless exactly one entry in the stream
                    // carries this name.
                    pdf.progressionData = RewriteProgression(pdf.progressionData, null, null, null, name, (byte)requested);
                    result.Value = name + "=" + requested.ToString(CultureInfo.InvariantCulture);
                    break;
                }
                case "inventoryslot":
                    ApplyInventory(pdf, values, result); break;
                case "rotation":
                {
                    // The three floats must be finite. VectorText uses round-trip formatting, so
                    // the reread rotation gives the same text only if the float bits survived the
                    // save.
                    var v = ThreeFloats(values, "rotation"); pdf.ecd.rot = v; result.Value = VectorText(v); break;
                }
                case "homeposition":
                {
                    // Home position takes three integers, stored as a Vector3i and recorded as
                    // "x,y,z".
                    if (values.Length != 3) throw new ArgumentException("homeposition requires integer x y z values");
                    int x = ParseInt(values[0], "home x"), y = ParseInt(values[1], "home y"), z = ParseInt(values[2], "home z");
                    pdf.ecd.homePosition = new Vector3i(x, y, z);
                    result.Value = x + "," + y + "," + z;
                    break;
                }
                case "health":
                    // A missing stats object passes null here, and SetStat turns that into an
                    // ArgumentException.
                    SetStat(pdf.ecd.stats?.Health, values, field, result); break;
                case "stamina":
                    SetStat(pdf.ecd.stats?.Stamina, values, field, result); break;
                case "food":
                    SetStat(pdf.ecd.stats?.Food, values, field, result); break;
                case "water":
                    SetStat(pdf.ecd.stats?.Water, values, field, result); break;
                case "recipe":
                    ApplyRecipe(pdf, values, result); break;
                case "position":
                {
                    var v = ThreeFloats(values, "position"); pdf.ecd.pos = v; result.Value = VectorText(v); break;
                }
                default: throw new ArgumentException("unsupported TTP edit field");
            }
        }

        /// <summary>
        /// Cases that set actual fall through to one ordinal string comparison at the end. Cases
        /// that return early perform their own checks and throw InvalidDataException on mismatch.
        /// </summary>
        private static void Verify(PlayerDataFile pdf, string field, string expected, string[] values)
        {
            string actual;
            switch (field)
            {
                case "deaths": actual = pdf.deaths.ToString(); break;
                case "score": actual = pdf.score.ToString(); break;
                case "zombiekills": actual = pdf.zombieKills.ToString(); break;
                case "playerkills": actual = pdf.playerKills.ToString(); break;
                case "level":
                    var levelHeader = ReadProgressionHeader(pdf.progressionData); actual = levelHeader.Item1.ToString(); break;
                case "skillpoints":
                    var pointHeader = ReadProgressionHeader(pdf.progressionData); actual = pointHeader.Item2.ToString(); break;
                case "xptonext":
                    var xpHeader = ReadProgressionHeader(pdf.progressionData); actual = xpHeader.Item3.ToString(CultureInfo.InvariantCulture); break;
                case "progressionlevel":
                {
                    // The expected text is "name=level". The split uses the last '=' so a name
                    // containing '=' still parses. A separator at index 0 means an empty name and
                    // is rejected.
                    int expectedLevel, separator = expected.LastIndexOf('=');
                    if (separator <= 0 || !int.TryParse(expected.Substring(separator + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out expectedLevel))
                        throw new InvalidDataException("invalid progression verification value");
                    var key = expected.Substring(0, separator);
                    actual = key + "=" + ReadProgressionLevel(pdf.progressionData, key).ToString(CultureInfo.InvariantCulture);
                    break;
                }
                case "inventoryslot": VerifyInventory(pdf, values); return;
                case "rotation": actual = VectorText(pdf.ecd.rot); break;
                case "homeposition": actual = pdf.ecd.homePosition.x + "," + pdf.ecd.homePosition.y + "," + pdf.ecd.homePosition.z; break;
                case "health": VerifyStat(pdf.ecd.stats?.Health, expected, field); return;
                case "stamina": VerifyStat(pdf.ecd.stats?.Stamina, expected, field); return;
                case "food": VerifyStat(pdf.ecd.stats?.Food, expected, field); return;
                case "water": VerifyStat(pdf.ecd.stats?.Water, expected, field); return;
                case "recipe": VerifyRecipe(pdf, values); return;
                // The same round-trip formatting as VectorText, written out inline.
                case "position": actual = pdf.ecd.pos.x.ToString("R", CultureInfo.InvariantCulture) + "," + pdf.ecd.pos.y.ToString("R", CultureInfo.InvariantCulture) + "," + pdf.ecd.pos.z.ToString("R", CultureInfo.InvariantCulture); break;
                default: throw new InvalidDataException("cannot verify unsupported field " + field);
            }
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
                throw new InvalidDataException("verification mismatch: expected " + expected + ", got " + actual);
        }

        /// <summary>
        /// Takes "current maximum", for example ["75", "100"], and records "75/100". MaxModifier is
        /// zeroed and BaseMax set before Value. VerifyStat expects stat.Max on the reloaded data to
        /// read back as exactly the given maximum.
        /// </summary>
        private static void SetStat(Stat stat, string[] values, string field, Result result)
        {
            if (stat == null || values.Length != 2) throw new ArgumentException(field + " requires current and maximum values");
            var current = ParseFloat(values[0], field + " current");
            var maximum = ParseFloat(values[1], field + " maximum");
            // The maximum must be above zero and current must lie in 0..maximum. For example, 120
            // with maximum 100 is refused.
            if (maximum <= 0 || current < 0 || current > maximum)
                throw new ArgumentOutOfRangeException(field, "current must be 0..maximum and maximum must be positive");
            stat.BaseMax = maximum;
            stat.MaxModifier = 0;
            stat.Value = current;
            result.Value = current.ToString("R", CultureInfo.InvariantCulture) + "/" + maximum.ToString("R", CultureInfo.InvariantCulture);
        }

        private static void VerifyStat(Stat stat, string expected, string field)
        {
            if (stat == null) throw new InvalidDataException(field + " stat disappeared");
            var actual = stat.Value.ToString("R", CultureInfo.InvariantCulture) + "/" + stat.Max.ToString("R", CultureInfo.InvariantCulture);
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
                throw new InvalidDataException(field + " verification mismatch: expected " + expected + ", got " + actual);
        }

        /// <summary>
        /// Takes ["add"|"remove", name]. The action is matched case-insensitively. The name is
        /// trimmed and must resolve through CraftingManager.GetRecipe, so unknown recipes never
        /// enter the list.
        /// </summary>
        private static void ApplyRecipe(PlayerDataFile pdf, string[] values, Result result)
        {
            if (values.Length != 2) throw new ArgumentException("recipe requires add/remove and a recipe name");
            var action = values[0].Trim().ToLowerInvariant();
            var name = values[1].Trim();
            if (name.Length == 0 || CraftingManager.GetRecipe(name) == null)
                throw new ArgumentException("unknown recipe " + name);
            if (action == "add")
            {
                // Add is idempotent: a recipe already present is not appended again. Remove
                // deletes every ordinal match, so duplicates already in the file are cleared as
                // well.
                if (!pdf.unlockedRecipeList.Contains(name)) pdf.unlockedRecipeList.Add(name);
            }
            else if (action == "remove")
            {
                pdf.unlockedRecipeList.RemoveAll(x => string.Equals(x, name, StringComparison.Ordinal));
            }
            else throw new ArgumentException("recipe action must be add or remove");
            result.Value = action + " " + name;
        }

        /// <summary>
        /// After reload, the recipe must be present exactly when the action was add. The action
        /// text is compared case-insensitively.
        /// </summary>
        private static void VerifyRecipe(PlayerDataFile pdf, string[] values)
        {
            var present = pdf.unlockedRecipeList.Contains(values[1]);
            var add = string.Equals(values[0], "add", StringComparison.OrdinalIgnoreCase);
            if (present != add) throw new InvalidDataException("recipe verification mismatch");
        }

        /// <summary>
        /// Points at one slot: either an element of an ItemStack array or, for equipment stored
        /// without a list, an ItemValue array. When Stacks is set it takes precedence, and Stack is
        /// null for the ItemValue form. Index has already been bounds-checked by ResolveSlot.
        /// </summary>
        private sealed class SlotRef
        {
            public string Container = "";
            public int Index;
            public ItemStack[] Stacks;
            public ItemValue[] Equipment;
            public ItemStack Stack
            {
                get
                {
                    return Stacks != null ? Stacks[Index] : null;
                }
            }
            public ItemValue Item
            {
                get
                {
                    return Stacks != null ? V3Compat.StackItem(Stacks[Index]) : Equipment?[Index];
                }
            }
        }

        /// <summary>
        /// Values start with container, slot index and action, followed by the action's own
        /// arguments. The slot is resolved before the action is examined, so a bad container or
        /// index fails first.
        /// </summary>
        private static void ApplyInventory(PlayerDataFile pdf, string[] values, Result result)
        {
            if (values.Length < 3) throw new ArgumentException("inventoryslot requires container, index and action");
            var container = (values[0] ?? "").Trim().ToLowerInvariant();
            var index = ParseInt(values[1], "slot index");
            var action = (values[2] ?? "").Trim().ToLowerInvariant();
            var slot = ResolveSlot(pdf, container, index);
            switch (action)
            {
                case "count":
                {
                    RequireValueCount(values, 4, action);
                    // Only the stack form has a count; equipment held as bare ItemValues cannot be
                    // resized.
                    if (slot.Stack == null) throw new ArgumentException("equipment slots always have count 1");
                    var item = RequireItem(slot);
                    var count = ParseInt(values[3], "count");
                    // The upper bound is the class's Stacknumber, defaulting to 1 when absent. For
                    // example, with a stack limit of 500, counts 1..500 are allowed.
                    var max = item.ItemClass?.Stacknumber?.Value ?? 1;
                    if (count < 1 || count > max) throw new ArgumentOutOfRangeException("count", "count must be 1.." + max);
                    if (!V3Compat.SetStackCount(slot.Stack, count)) throw new InvalidDataException("could not set inventory count");
                    result.Value = container + "[" + index + "] count=" + count;
                    break;
                }
                case "quality":
                {
                    RequireValueCount(values, 4, action);
                    var item = RequireItem(slot);
                    if (!item.HasQuality) throw new ArgumentException("item does not use quality");
                    var quality = ParseInt(values[3], "quality");
                    // Quality runs from the class's minimum (at least 1) to 6.
                    var minimum = MinimumQuality(item.ItemClass);
                    if (quality < minimum || quality > 6) throw new ArgumentOutOfRangeException("quality", "quality must be " + minimum + "..6");
                    if (!V3Compat.SetItemQuality(item, (ushort)quality)) throw new InvalidDataException("could not set inventory quality");
                    // After the quality change, the normal mod array is trimmed or padded to the
                    // new slot count. Any installed mod in a slot that would disappear aborts the
                    // edit. For example, dropping to 2 slots from 4 works only if slots 2 and 3
                    // are empty; padding slots are filled with empty items.
                    var installed = ModificationSlotCount(item);
                    var mods = V3Compat.ItemMods(item, false);
                    for (var i = installed; i < mods.Length; i++)
                        if (mods[i] != null && !mods[i].IsEmpty())
                            throw new InvalidOperationException("lower quality would remove installed mod slot " + i + "; remove that mod first");
                    Array.Resize(ref mods, installed);
                    for (var i = 0; i < mods.Length; i++) if (mods[i] == null) mods[i] = V3Compat.EmptyItem();
                    V3Compat.SetItemMods(item, false, mods);
                    result.Value = container + "[" + index + "] quality=" + quality; break;
                }
                case "durability":
                {
                    RequireValueCount(values, 4, action);
                    var item = RequireItem(slot);
                    var maximum = item.MaxUseTimes;
                    if (maximum <= 0) throw new ArgumentException("item does not use durability");
                    var percent = ParseFloat(values[3], "durability percent");
                    if (percent < 0 || percent > 100) throw new ArgumentOutOfRangeException("durability", "durability percent must be 0..100");
                    // The percentage is durability left, not wear. With MaxUseTimes 600 and 75
                    // percent, use times becomes 600 * 0.25 = 150.
                    if (!V3Compat.SetItemUseTimes(item, maximum * (1 - percent / 100f))) throw new InvalidDataException("could not set inventory durability");
                    result.Value = container + "[" + index + "] durability=" + percent.ToString("0.###", CultureInfo.InvariantCulture) + "%"; break;
                }
                case "loadedammo":
                {
                    RequireValueCount(values, 4, action);
                    var item = RequireItem(slot);
                    // Both ammo actions require the item's first action to be ranged.
                    var ranged = RangedAction(item);
                    var ammo = ParseInt(values[3], "loaded ammo");
                    // The ranged action's GetInitialMeta for this item caps the loaded count.
                    var maximum = ranged.GetInitialMeta(item);
                    if (ammo < 0 || ammo > maximum) throw new ArgumentOutOfRangeException("loadedammo", "loaded ammo must be 0.." + maximum);
                    if (!V3Compat.SetItemMeta(item, ammo)) throw new InvalidDataException("could not set loaded ammo");
                    result.Value = container + "[" + index + "] loadedammo=" + ammo; break;
                }
                case "selectedammo":
                {
                    RequireValueCount(values, 4, action);
                    var item = RequireItem(slot);
                    var ranged = RangedAction(item);
                    var selected = ParseInt(values[3], "selected ammo index");
                    // The selected index must address an entry in MagazineItemNames. An item with
                    // no names accepts no index, and the message then shows 0..0.
                    var count = ranged.MagazineItemNames?.Length ?? 0;
                    if (selected < 0 || selected >= count) throw new ArgumentOutOfRangeException("selectedammo", "selected ammo index must be 0.." + Math.Max(0, count - 1));
                    if (!V3Compat.SetItemSelectedAmmoTypeIndex(item, (byte)selected)) throw new InvalidDataException("could not set selected ammo index");
                    result.Value = container + "[" + index + "] selectedammo=" + selected; break;
                }
                case "remove":
                {
                    RequireValueCount(values, 3, action);
                    // Removal writes an empty stack for stack slots, or null for bare equipment
                    // entries.
                    SetSlot(slot, null, 0);
                    result.Value = container + "[" + index + "] removed"; break;
                }
                case "replace":
                {
                    // Takes container, index, "replace", item name, count and quality. The item
                    // name is resolved with ItemClass.GetItem, and an empty or class-less result
                    // is refused.
                    RequireValueCount(values, 6, action);
                    var itemName = (values[3] ?? "").Trim();
                    var replacementCount = ParseInt(values[4], "count");
                    var quality = ParseInt(values[5], "quality");
                    var replacement = ItemClass.GetItem(itemName, true);
                    if (V3Compat.IsEmptyItem(replacement) || replacement.ItemClass == null)
                        throw new ArgumentException("unknown item " + itemName);
                    var maxStack = replacement.ItemClass.Stacknumber?.Value ?? 1;
                    // An equipment slot accepts only armor whose EquipSlot, cast to int, equals
                    // the slot index. The count is forced to 1 there, but the count argument must
                    // still parse.
                    if (container == "equipment")
                    {
                        var armor = replacement.ItemClass as ItemClassArmor;
                        if (armor == null || (int)armor.EquipSlot != index)
                            throw new ArgumentException("item is not valid for equipment slot " + index);
                        replacementCount = 1;
                    }
                    if (replacementCount < 1 || replacementCount > maxStack)
                        throw new ArgumentOutOfRangeException("count", "count must be 1.." + maxStack);
                    // Quality items need minimum..6; items without quality must be given 0.
                    if (replacement.HasQuality)
                    {
                        var minimum = MinimumQuality(replacement.ItemClass);
                        if (quality < minimum || quality > 6)
                            throw new ArgumentOutOfRangeException("quality", "quality must be " + minimum + "..6");
                        if (!V3Compat.SetItemQuality(replacement, (ushort)quality))
                            throw new InvalidDataException("could not set replacement item quality");
                    }
                    else if (quality != 0) throw new ArgumentException("quality must be 0 for an item without quality");
                    // The new item gets empty normal mods, as many as its slot count. Its cosmetic
                    // array keeps its current length but is refilled with empties.
                    var modCount = ModificationSlotCount(replacement);
                    V3Compat.SetItemMods(replacement, false, EmptyItems(modCount));
                    V3Compat.SetItemMods(replacement, true, EmptyItems(V3Compat.ItemMods(replacement, true).Length));
                    SetSlot(slot, replacement, replacementCount);
                    result.Value = container + "[" + index + "]=" + replacement.ItemClass.GetItemName() + " x" + replacementCount +
                                   (replacement.HasQuality ? " q" + quality : "");
                    break;
                }
                case "mod":
                {
                    // Takes container, index, "mod", kind ("normal" or "cosmetic"), mod slot and
                    // modifier name. The slot must exist in the array for that kind.
                    RequireValueCount(values, 6, action);
                    var item = RequireItem(slot);
                    var kind = (values[3] ?? "").Trim().ToLowerInvariant();
                    var modSlot = ParseInt(values[4], "mod slot");
                    var modName = (values[5] ?? "").Trim();
                    var cosmetic = kind == "cosmetic";
                    if (!cosmetic && kind != "normal")
                        throw new ArgumentException("mod kind must be normal or cosmetic");
                    var mods = V3Compat.ItemMods(item, cosmetic);
                    if (modSlot < 0 || modSlot >= mods.Length) throw new ArgumentOutOfRangeException("modSlot", "mod slot must be 0.." + Math.Max(0, mods.Length - 1));
                    // "none" or "air", in any case, clears the slot instead of installing a
                    // modifier.
                    if (string.Equals(modName, "none", StringComparison.OrdinalIgnoreCase) || string.Equals(modName, "air", StringComparison.OrdinalIgnoreCase))
                        mods[modSlot] = V3Compat.EmptyItem();
                    else
                    {
                        var mod = ItemClass.GetItem(modName, true);
                        var modifier = mod != null ? mod.ItemClass as ItemClassModifier : null;
                        if (modifier == null) throw new ArgumentException("unknown item modifier " + modName);
                        // A modifier's cosmetic tags decide which array it belongs in, and they
                        // must match the requested kind.
                        var actualCosmetic = modifier.HasAnyTags(ItemClassModifier.CosmeticModTypes);
                        if (actualCosmetic != cosmetic)
                            throw new ArgumentException(actualCosmetic ? "modifier belongs in a cosmetic slot" : "modifier belongs in a normal mod slot");
                        var itemClass = item.ItemClass;
                        // The item's tags must meet at least one installable tag and none of the
                        // disallowed tags.
                        if (itemClass == null || !modifier.InstallableTags.Test_AnySet(itemClass.ItemTags) || modifier.DisallowedTags.Test_AnySet(itemClass.ItemTags))
                            throw new ArgumentException("modifier is not compatible with " + (itemClass?.GetItemName() ?? "this item"));
                        // The same modifier type may not sit in two slots. Replacing it within the
                        // same slot is allowed because that slot is skipped.
                        for (var i = 0; i < mods.Length; i++)
                            if (i != modSlot && mods[i] != null && V3Compat.ItemType(mods[i]) == V3Compat.ItemType(mod))
                                throw new ArgumentException("that modifier is already installed in slot " + i);
                        mods[modSlot] = mod;
                    }
                    V3Compat.SetItemMods(item, cosmetic, mods);
                    result.Value = container + "[" + index + "] " + kind + " mod[" + modSlot + "]=" + modName; break;
                }
                default:
                    throw new ArgumentException("inventory action must be count, quality, durability, loadedammo, selectedammo, remove, replace, or mod");
            }
        }

        /// <summary>
        /// Re-resolves the slot on the reloaded data using the same values. It compares what the
        /// file now holds with what each action should have left.
        /// </summary>
        private static void VerifyInventory(PlayerDataFile pdf, string[] values)
        {
            var container = values[0].Trim().ToLowerInvariant();
            var index = ParseInt(values[1], "slot index");
            var action = values[2].Trim().ToLowerInvariant();
            var slot = ResolveSlot(pdf, container, index);
            var item = slot.Item;
            switch (action)
            {
                case "count":
                    if (slot.Stack == null || V3Compat.StackCount(slot.Stack) != ParseInt(values[3], "count")) throw new InvalidDataException("inventory count verification mismatch"); break;
                case "quality":
                    if (item == null || V3Compat.ItemQuality(item) != ParseInt(values[3], "quality")) throw new InvalidDataException("inventory quality verification mismatch"); break;
                case "durability":
                    if (item == null || item.MaxUseTimes <= 0) throw new InvalidDataException("inventory durability item disappeared");
                    var expectedPercent = ParseFloat(values[3], "durability percent");
                    // Recomputes the remaining percentage from use times, within 0.01. With
                    // MaxUseTimes 600 and 150 use times, 100 * (1 - 0.25) = 75.
                    if (Math.Abs(100f * (1 - V3Compat.ItemUseTimes(item) / item.MaxUseTimes) - expectedPercent) > 0.01f) throw new InvalidDataException("inventory durability verification mismatch"); break;
                case "loadedammo":
                    if (item == null || V3Compat.ItemMeta(item) != ParseInt(values[3], "loaded ammo")) throw new InvalidDataException("loaded ammo verification mismatch"); break;
                case "selectedammo":
                    if (item == null || V3Compat.ItemSelectedAmmoTypeIndex(item) != ParseInt(values[3], "selected ammo index")) throw new InvalidDataException("selected ammo verification mismatch"); break;
                // A removed slot passes if it holds no item or an empty one, and a stack slot must
                // also have count 0.
                case "remove":
                    if (item != null && !item.IsEmpty())
                        throw new InvalidDataException("inventory remove verification mismatch");
                    if (slot.Stack != null && V3Compat.StackCount(slot.Stack) != 0)
                        throw new InvalidDataException("inventory remove count verification mismatch"); break;
                case "replace":
                {
                    var expected = ItemClass.GetItem(values[3], true);
                    if (item == null || expected == null || V3Compat.ItemType(item) != V3Compat.ItemType(expected))
                        throw new InvalidDataException("inventory replacement item verification mismatch");
                    // Equipment replacements always carry count 1, matching the forced count in
                    // ApplyInventory.
                    int expectedCount = container == "equipment" ? 1 : ParseInt(values[4], "count");
                    if (slot.Stack != null && V3Compat.StackCount(slot.Stack) != expectedCount) throw new InvalidDataException("inventory replacement count verification mismatch");
                    if (item.HasQuality && V3Compat.ItemQuality(item) != ParseInt(values[5], "quality")) throw new InvalidDataException("inventory replacement quality verification mismatch");
                    break;
                }
                case "mod":
                {
                    if (item == null) throw new InvalidDataException("inventory mod target disappeared");
                    var cosmetic = string.Equals(values[3], "cosmetic", StringComparison.OrdinalIgnoreCase);
                    var modSlot = ParseInt(values[4], "mod slot");
                    // The mod slot index was bounds-checked in ApplyInventory against the pre-save
                    // array.
                    var actual = V3Compat.ItemMods(item, cosmetic)[modSlot];
                    if (string.Equals(values[5], "none", StringComparison.OrdinalIgnoreCase) || string.Equals(values[5], "air", StringComparison.OrdinalIgnoreCase))
                    { if (actual != null && !actual.IsEmpty()) throw new InvalidDataException("inventory mod removal verification mismatch"); }
                    else
                    {
                        var expected = ItemClass.GetItem(values[5], true);
                        if (actual == null || expected == null || V3Compat.ItemType(actual) != V3Compat.ItemType(expected))
                            throw new InvalidDataException("inventory mod verification mismatch");
                    }
                    break;
                }
                default: throw new InvalidDataException("cannot verify inventory action " + action);
            }
        }

        /// <summary>
        /// Belt and bag come from PdfStacks. Equipment first tries ContainerItems; when that
        /// reports no list it reads the "m_slots" ItemValue array instead. The bound is the length
        /// of whichever array is present, and with neither present every index fails.
        /// </summary>
        private static SlotRef ResolveSlot(PlayerDataFile pdf, string container, int index)
        {
            var slot = new SlotRef { Container = container, Index = index };
            if (container == "belt")
            {
                slot.Stacks = V3Compat.PdfStacks(pdf, "belt");
            }
            else if (container == "bag")
            {
                slot.Stacks = V3Compat.PdfStacks(pdf, "bag");
            }
            else if (container == "equipment")
            {
                var equipment = V3Compat.PdfEquipment(pdf);
                bool usesList;
                slot.Stacks = V3Compat.ContainerItems(equipment, out usesList);
                if (!usesList) slot.Equipment = V3Compat.GetMember(equipment, "m_slots") as ItemValue[];
            }
            else throw new ArgumentException("container must be belt, bag, or equipment");
            var count = slot.Stacks != null ? slot.Stacks.Length : (slot.Equipment?.Length ?? 0);
            if (index < 0 || index >= count) throw new ArgumentOutOfRangeException("index", container + " slot must be 0.." + Math.Max(0, count - 1));
            return slot;
        }

        /// <summary>
        /// A slot counts as empty if it has no item, an empty item, or a stack count of zero or
        /// less.
        /// </summary>
        private static ItemValue RequireItem(SlotRef slot)
        {
            var item = slot.Item;
            if (item == null || item.IsEmpty() || (slot.Stack != null && V3Compat.StackCount(slot.Stack) <= 0))
                throw new ArgumentException(slot.Container + " slot " + slot.Index + " is empty");
            return item;
        }

        /// <summary>
        /// Writes through the SlotRef's array. A null or empty value becomes an empty stack, or a
        /// null equipment entry, rather than a zero-count item.
        /// </summary>
        private static void SetSlot(SlotRef slot, ItemValue value, int count)
        {
            if (slot.Stacks != null)
                slot.Stacks[slot.Index] = value == null || value.IsEmpty() ? V3Compat.EmptyStack() : new ItemStack(value, count);
            else if (slot.Equipment != null)
                slot.Equipment[slot.Index] = value == null || value.IsEmpty() ? null : value;
            else throw new InvalidDataException("slot container is unavailable");
        }

        /// <summary>
        /// A negative count yields an empty array, and every element is a fresh empty item rather
        /// than null.
        /// </summary>
        private static ItemValue[] EmptyItems(int count)
        {
            var result = new ItemValue[Math.Max(0, count)];
            for (var i = 0; i < result.Length; i++) result[i] = V3Compat.EmptyItem();
            return result;
        }

        /// <summary>
        /// Only the first entry of Actions is examined; ranged behaviour on a later action is not
        /// found.
        /// </summary>
        private static ItemActionRanged RangedAction(ItemValue iv)
        {
            var actions = iv.ItemClass?.Actions;
            var ranged = actions != null && actions.Length > 0 ? actions[0] as ItemActionRanged : null;
            if (ranged == null) throw new ArgumentException("item does not use a ranged magazine");
            return ranged;
        }

        /// <summary>
        /// The count must be exact, so extra trailing values are an error, not ignored.
        /// </summary>
        private static void RequireValueCount(string[] values, int count, string action)
        {
            if (values.Length != count) throw new ArgumentException(action + " received the wrong number of values");
        }

        /// <summary>
        /// Parses with invariant culture. A null or non-numeric string makes TryParse fail and
        /// raises an ArgumentException naming the label.
        /// </summary>
        private static int ParseInt(string value, string label)
        {
            int result;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                throw new ArgumentException(label + " must be an integer");
            return result;
        }

        /// <summary>
        /// NaN and infinities are refused, so later range checks such as 0..100 or current &lt;=
        /// maximum compare meaningful numbers.
        /// </summary>
        private static float ParseFloat(string value, string label)
        {
            float result;
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) || float.IsNaN(result) || float.IsInfinity(result))
                throw new ArgumentException(label + " must be a finite number");
            return result;
        }

        /// <summary>
        /// The stream layout is: a version byte, a ushort level, an int xp, a ushort skill points,
        /// and an int entry count. Then come count entries, each a byte sort order, a
        /// length-prefixed string name, a byte level and an int time. Null arguments keep the
        /// original values, field widths are preserved, and the rewrite copies everything else in
        /// place.
        /// </summary>
        private static MemoryStream RewriteProgression(
            MemoryStream source, ushort? level, ushort? skillPoints, int? xpToNext, string entryName, byte? entryLevel)
        {
            var bytes = source.ToArray();
            using (var input = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(input))
            using (var output = new MemoryStream(bytes.Length))
            using (var writer = new BinaryWriter(output))
            {
                var version = reader.ReadByte();
                var originalLevel = reader.ReadUInt16();
                var originalXp = reader.ReadInt32();
                var originalPoints = reader.ReadUInt16();
                var count = reader.ReadInt32();
                // The 0..10000 bound stops a corrupt count from driving a huge read loop.
                if (count < 0 || count > 10000) throw new InvalidDataException("invalid progression entry count " + count);

                writer.Write(version);
                writer.Write(level ?? originalLevel);
                writer.Write(xpToNext ?? originalXp);
                writer.Write(skillPoints ?? originalPoints);
                writer.Write(count);

                var matches = 0;
                for (var i = 0; i < count; i++)
                {
                    var sortOrder = reader.ReadByte();
                    var name = reader.ReadString();
                    var originalEntryLevel = reader.ReadByte();
                    var timeSpent = reader.ReadInt32();
                    var selected = entryName != null && string.Equals(name, entryName, StringComparison.Ordinal);
                    if (selected) matches++;
                    writer.Write(sortOrder);
                    writer.Write(name);
                    writer.Write(selected && entryLevel.HasValue ? entryLevel.Value : originalEntryLevel);
                    writer.Write(timeSpent);
                }
                // When an entry is targeted, exactly one must match; zero or duplicate names abort
                // the rewrite.
                if (entryName != null && matches != 1)
                    throw new InvalidDataException("expected one progression entry named " + entryName + ", found " + matches);
                while (input.Position < input.Length) writer.Write(reader.ReadByte());
                writer.Flush();
                // The result is a new, non-writable stream over the rewritten bytes; the source
                // stream is left unchanged.
                return new MemoryStream(output.ToArray(), false);
            }
        }

        /// <summary>
        /// Skips the header with the same widths RewriteProgression writes, then returns the level
        /// of the single entry with this exact name. It throws when there are zero or several
        /// matches.
        /// </summary>
        private static byte ReadProgressionLevel(MemoryStream source, string entryName)
        {
            using (var input = new MemoryStream(source.ToArray(), false))
            using (var reader = new BinaryReader(input))
            {
                reader.ReadByte();
                reader.ReadUInt16(); reader.ReadInt32(); reader.ReadUInt16();
                var count = reader.ReadInt32();
                if (count < 0 || count > 10000) throw new InvalidDataException("invalid progression entry count " + count);
                var matches = 0;
                byte level = 0;
                for (var i = 0; i < count; i++)
                {
                    reader.ReadByte();
                    var name = reader.ReadString();
                    var entryLevel = reader.ReadByte();
                    reader.ReadInt32();
                    if (string.Equals(name, entryName, StringComparison.Ordinal))
                    {
                        matches++; level = entryLevel;
                    }
                }
                if (matches != 1) throw new InvalidDataException("expected one progression entry named " + entryName + ", found " + matches);
                return level;
            }
        }

        /// <summary>
        /// The tuple is (level, skill points, xp), which is not the on-disk order of level, xp,
        /// points. Verify reads Item2 for skillpoints and Item3 for xptonext.
        /// </summary>
        private static Tuple<ushort, ushort, int> ReadProgressionHeader(MemoryStream source)
        {
            using (var input = new MemoryStream(source.ToArray(), false))
            using (var reader = new BinaryReader(input))
            {
                reader.ReadByte();
                var level = reader.ReadUInt16();
                var xp = reader.ReadInt32();
                var points = reader.ReadUInt16();
                return Tuple.Create(level, points, xp);
            }
        }

        private static Vector3 ThreeFloats(string[] values, string label)
        {
            if (values.Length != 3) throw new ArgumentException(label + " requires finite x y z numbers");
            return new Vector3(ParseFloat(values[0], label + " x"), ParseFloat(values[1], label + " y"), ParseFloat(values[2], label + " z"));
        }

        private static string VectorText(Vector3 value)
        {
            return value.x.ToString("R", CultureInfo.InvariantCulture) + "," + value.y.ToString("R", CultureInfo.InvariantCulture) + "," + value.z.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks up the token and stem as online players, then compares each connected client's
        /// save token with the stem, ignoring case. Any exception during these checks is swallowed
        /// and treated as offline.
        /// </summary>
        private static bool IsOnline(string token, string stem)
        {
            try
            {
                if (PlayerResolve.Online(token) != null || PlayerResolve.Online(stem) != null) return true;
                var clients = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
                if (clients == null) return false;
                foreach (var client in clients) if (client != null && string.Equals(PlayerResolve.SaveFileToken(client), stem, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Exactly one integer is required. Unlike ParseInt, this TryParse uses the current
        /// culture.
        /// </summary>
        private static int OneInt(string[] values, string field)
        {
            int value;
            if (values.Length != 1 || !int.TryParse(values[0], out value)) throw new ArgumentException(field + " requires one integer");
            return value;
        }
        /// <summary>
        /// Reads QualityMin from the class through GetMember, with a floor of 1. A missing member,
        /// a null value or a conversion error all give 1.
        /// </summary>
        private static int MinimumQuality(ItemClass itemClass)
        {
            if (itemClass == null) return 1;
            try
            {
                var configured = V3Compat.GetMember(itemClass, "QualityMin");
                return Math.Max(1, Convert.ToInt32(configured ?? 1, CultureInfo.InvariantCulture));
            }
            catch { return 1; }
        }
        /// <summary>
        /// Prefers a public parameterless CalcModSlotCount returning int, clamped to at least zero.
        /// Otherwise it builds a new ItemValue of the same type with its quality passed twice, and
        /// counts that item's normal mod array.
        /// </summary>
        private static int ModificationSlotCount(ItemValue item)
        {
            try
            {
                var method = item.GetType().GetMethod("CalcModSlotCount", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                var value = method?.Invoke(item, null);
                if (value is int) return Math.Max(0, (int)value);
            }
            catch { }
            var quality = V3Compat.ItemQuality(item);
            return V3Compat.ItemMods(new ItemValue(V3Compat.ItemType(item), quality, quality), false).Length;
        }
        private static int NonNegativeInt(string[] values, string field) { return RangeInt(values, field, 0, int.MaxValue); }
        /// <summary>
        /// Requires one integer and checks it against an inclusive min..max. For example, RangeInt
        /// with 0..65535 rejects 70000.
        /// </summary>
        private static int RangeInt(string[] values, string field, int min, int max) { var value = OneInt(values, field); if (value < min || value > max) throw new ArgumentOutOfRangeException(field, field + " must be " + min + ".." + max); return value; }

        /// <summary>
        /// Copies a MemoryStream's contents; anything else, or an exception, yields an empty array.
        /// </summary>
        private static byte[] Bytes(object value) { try { var stream = value as MemoryStream; return stream != null ? stream.ToArray() : Array.Empty<byte>(); } catch { return Array.Empty<byte>(); } }
        /// <summary>
        /// Byte-by-byte equality. The same reference or two equal-length arrays with equal bytes
        /// are equal, and null never equals a non-null array.
        /// </summary>
        private static bool Same(byte[] a, byte[] b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// The header must start with 't', 't', 'p', 0, and the next byte is returned as the
        /// version. A file shorter than 5 bytes or with any other prefix returns 0. Sharing flags
        /// let the file be read while other handles have it open.
        /// </summary>
        private static int ReadVersion(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length < 5 || stream.ReadByte() != 't' || stream.ReadByte() != 't' || stream.ReadByte() != 'p' || stream.ReadByte() != 0) return 0;
                return stream.ReadByte();
            }
        }

        /// <summary>
        /// Filled in step by step. Stem and Backup are set as soon as they are known, Value by
        /// Apply, and Ok only after all verification passes. Error holds the reason on every
        /// failure path.
        /// </summary>
        internal sealed class Result
        {
            public bool Ok;
            public int FileVersion;
            public string Error = "";
            public string Stem = "";
            public string Field = "";
            public string Value = "";
            public string Backup = "";
        }
    }
}
