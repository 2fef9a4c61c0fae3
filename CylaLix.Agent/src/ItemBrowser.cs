/*
 * Serves the item catalog and icon PNG files, including icons that loaded mods provide.
 * EnsureInitialized resolves the vanilla icon folder under the server root and each loaded mod's
 * icon atlas folder. Catalog, ListAllIconPaths and ReadIconBytes call it first and then search
 * those folders, checking the vanilla folder before the mod folders in their listed order. Catalog
 * walks every item id and fills in localized names, descriptions, icon tint and stack size through
 * GetLocalization, GetDescription and ColorToHex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Read-only item catalog and PNG icon serving, including icons added by loaded mods.
    /// </summary>
    public static class ItemBrowser
    {
        private static string _iconDir;   // icon atlas directory (vanilla): <server>/Data/ItemIcons
        private static string[] _modIconDirs;   // per-mod icon atlas directories (loaded at runtime)
        /// <summary>
        /// Set only after setup succeeds. If the server root is empty or setup throws, it stays
        /// false and the next call tries again.
        /// </summary>
        private static volatile bool _initialized;

        /// <summary>Resolves the vanilla and mod icon directories once.</summary>
        public static void EnsureInitialized()
        {
            if (_initialized) return;
            try
            {
                var serverRoot = AgentMod.ResolveServerRoot();
                if (string.IsNullOrEmpty(serverRoot)) return;
                _iconDir = Path.Combine(serverRoot, "Data", "ItemIcons");

                var modAtlases = new List<string>();
                try
                {
                    // A mod without an icon atlas folder is skipped. An error while listing mods
                    // keeps whichever folders were found before it.
                    foreach (var mod in ModManager.GetLoadedMods())
                    {
                        string d = Path.Combine(mod.Path, "UIAtlases", "ItemIconAtlas");
                        if (Directory.Exists(d)) modAtlases.Add(d);
                    }
                }
                catch { }
                _modIconDirs = modAtlases.ToArray();

                _initialized = true;
                Log.Out(string.Format("[CylaLix] ItemBrowser ready: iconDir={0} (exists={1}), {2} mod atlases",
                    _iconDir, Directory.Exists(_iconDir), _modIconDirs.Length));
            }
            catch (Exception ex) { Log.Warning("[CylaLix] ItemBrowser init failed: " + ex.Message); }
        }

        /// <summary>
        /// Ids run from 0 to ItemClass.list.Length - 1, and null classes and unnamed items are
        /// skipped. Each property read is wrapped on its own, so a failing getter leaves its
        /// default (empty icon, stack 1, no quality) instead of dropping the item. An unreadable
        /// ItemClass.list gives an empty list.
        /// </summary>
        public static List<ItemEntry> Catalog(bool includeHidden)
        {
            EnsureInitialized();

            var list = new List<ItemEntry>();
            int start = 0;
            int total = 0;
            try { total = ItemClass.list.Length; }
            catch { return list; }

            // Counts ids lost to exceptions; only the first three are logged, which keeps the log
            // short when many ids fail.
            int skipped = 0;
            for (int id = start; id < total; id++)
            {
                try
                {
                    var itemClass = ItemClass.GetForId(id);
                    if (itemClass == null) continue;

                    if (!includeHidden)
                    {
                        // Without includeHidden, items whose creative mode is Console or None are
                        // left out.
                        if (itemClass.CreativeMode == EnumCreativeMode.Console
                            || itemClass.CreativeMode == EnumCreativeMode.None)
                            continue;
                    }

                    string itemName = null;
                    try { itemName = itemClass.GetItemName(); } catch { }
                    if (string.IsNullOrEmpty(itemName)) continue;

                    // Falls back to the internal item name when no translation exists.
                    string localName = GetLocalization(itemName, null);
                    string description = GetDescription(itemName);
                    string iconName = "";
                    try { iconName = itemClass.GetIconName() ?? ""; } catch { }
                    string tintHex = "";
                    try { tintHex = ColorToHex(itemClass.GetIconTint(null)); } catch { }
                    bool isBlock = false;
                    try { isBlock = itemClass.IsBlock(); } catch { }
                    int stack = 1;
                    try { if (itemClass.Stacknumber != null) stack = itemClass.Stacknumber.Value; } catch { }
                    bool hasQuality = false;
                    // Quality support is read from a fresh ItemValue built for this id.
                    try { hasQuality = new ItemValue(id, false).HasQuality; } catch { }
                    bool hasIcon = false;
                    // Uses the same vanilla-then-mod search as ReadIconBytes, so HasIcon predicts
                    // whether an icon request will succeed.
                    try { hasIcon = FindIconPath(iconName + ".png") != null; } catch { }

                    list.Add(new ItemEntry
                    {
                        Id = id, Name = itemName, LocalName = localName, Description = description,
                        IconName = iconName, TintHex = tintHex, StackSize = stack,
                        IsBlock = isBlock, HasIcon = hasIcon, HasQuality = hasQuality
                    });
                }
                catch { if (++skipped <= 3) Log.Warning(string.Format("[CylaLix] ItemBrowser: skipped id={0}", id)); }
            }
            return list;
        }

        /// <summary>
        /// Collects top-level PNG files from the vanilla folder, then from each mod folder. Names
        /// are compared without extension and ignoring case, so a vanilla icon hides a mod icon of
        /// the same name, which matches FindIconPath's order.
        /// </summary>
        public static List<string> ListAllIconPaths()
        {
            EnsureInitialized();

            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            scan(_iconDir ?? "");
            if (_modIconDirs != null) foreach (var d in _modIconDirs) scan(d);

            void scan(string dir)
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                try
                {
                    foreach (var path in Directory.GetFiles(dir, "*.png", SearchOption.TopDirectoryOnly))
                    {
                        var name = Path.GetFileNameWithoutExtension(path);
                        if (seen.Add(name)) result.Add(path);
                    }
                }
                catch { }
            }

            // Sorted by full path, so entries group by folder before file name.
            result.Sort();
            return result;
        }

        public static byte[] ReadIconBytes(string nameOrFile)
        {
            EnsureInitialized();
            if (string.IsNullOrEmpty(nameOrFile)) return null;

            // Appends .png when missing, so "herbs" and "herbs.png" look for the same file.
            var file = nameOrFile.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? nameOrFile : nameOrFile + ".png";
            var path = FindIconPath(file);
            if (path != null && File.Exists(path))
                return File.ReadAllBytes(path);

            // Fallback: if the .png wasn't found by the direct name, try matching by ItemClass icon name
            // e.g. nameOrFile might be "herbs" but the actual icon file is "Herbs.png"
            try
            {
                // Removes the four-character ".png" suffix to get back the item name.
                var itemName = file.Substring(0, file.Length - 4);
                var itemClass = ItemClass.GetItemClass(itemName, true);
                if (itemClass != null)
                {
                    string iconName = itemClass.GetIconName();
                    // Skips the retry when the icon name equals the item name exactly, since that
                    // file name was already searched.
                    if (!string.IsNullOrEmpty(iconName) && !string.Equals(iconName, itemName, StringComparison.Ordinal))
                    {
                        var altPath = FindIconPath(iconName + ".png");
                        if (altPath != null && File.Exists(altPath))
                            return File.ReadAllBytes(altPath);
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns null while the vanilla folder is unresolved, even if mod folders exist.
        /// Rejecting separators and colons keeps the name from reaching outside the icon folders.
        /// </summary>
        private static string FindIconPath(string iconFileName)
        {
            // Reject anything that has a path separator or colon.
            if (string.IsNullOrEmpty(_iconDir)
                || iconFileName.IndexOf('/') >= 0 || iconFileName.IndexOf('\\') >= 0 || iconFileName.IndexOf(':') >= 0)
                return null;

            string vanilla = Path.Combine(_iconDir, iconFileName);
            if (File.Exists(vanilla)) return vanilla;

            if (_modIconDirs != null)
            {
                foreach (var modDir in _modIconDirs)
                {
                    string candidate = Path.Combine(modDir, iconFileName);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// A lookup that returns the key itself, in any case, counts as missing: key "foo"
        /// returning "FOO" gives the fallback. With a null fallback, the key itself is returned.
        /// </summary>
        internal static string GetLocalization(string key, string fallback = null)
        {
            try
            {
                string val = V3Compat.LocalizationGet(key);
                if (!string.IsNullOrEmpty(val) && !string.Equals(val, key, StringComparison.OrdinalIgnoreCase))
                    return val;
            }
            catch { }
            return fallback ?? key;
        }

        internal static string GetDescription(string itemName)
        {
            if (string.IsNullOrWhiteSpace(itemName)) return "";
            string descKey = itemName + "Desc";
            string desc = GetLocalization(descKey, "");
            // With an empty fallback, a missing description already comes back empty; this check
            // also blanks a result that equals the key.
            if (string.Equals(desc, descKey, StringComparison.OrdinalIgnoreCase)) return "";
            return desc;
        }

        /// <summary>
        /// Channels are truncated to integers from 0 to 255, and alpha is ignored. Near-white
        /// (every channel at least 254) returns an empty string, meaning no tint. For example, (1,
        /// 0.5, 0) gives 255, 127, 0, which becomes "FF7F00".
        /// </summary>
        private static string ColorToHex(UnityEngine.Color c)
        {
            int r = (int)(c.r * 255f), g = (int)(c.g * 255f), b = (int)(c.b * 255f);
            if (r >= 254 && g >= 254 && b >= 254) return "";
            return r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }
    }
}
