using System;

namespace CylaLix.Agent
{
    // Resolves an item's display name:
    //   1. the localized nameKey, when it translates;
    //   2. else, for a book whose name starts with "perk", the localized "book"+rest of the name;
    //   3. else the name itself (empty when null).
    // `lookup` must return the key itself when nothing translates.
    internal static class ProgressionLocalization
    {
        internal static string Resolve(string name, string nameKey, bool isBook, Func<string, string> lookup)
        {
            if (!string.IsNullOrEmpty(nameKey))
            {
                string loc = lookup(nameKey);
                // A result equal to the key, ignoring case, counts as untranslated and falls
                // through.
                if (!string.IsNullOrEmpty(loc) && !string.Equals(loc, nameKey, StringComparison.OrdinalIgnoreCase))
                    return loc;
            }
            if (isBook && !string.IsNullOrEmpty(name) && name.StartsWith("perk", StringComparison.OrdinalIgnoreCase))
            {
                // Swaps the four-letter "perk" prefix: "perkMiner" becomes "bookMiner"; a bare
                // "perk" becomes "book".
                string stripped = "book" + name.Substring(4);
                string loc = lookup(stripped);
                if (!string.IsNullOrEmpty(loc) && !string.Equals(loc, stripped, StringComparison.OrdinalIgnoreCase))
                    return loc;
            }
            return name ?? "";
        }
    }
}
