/*
 * Computes per-item quantity changes between two snapshots of a container, keyed by item name and
 * quality, and returns only the keys whose net change is nonzero, sorted. Whenever the input or
 * the result falls outside fixed bounds, it returns an empty array instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public static class ContainerAuditDiff
    {
        public sealed class Count
        {
            public string Name = "";
            public int Quality;
            public int Quantity;
        }

        public static ContainerDeltaItem[] Compare(Count[] before, Count[] after)
        {
            // Refuse to enumerate a malicious or corrupt container into a
            // large dictionary.
            if (before.Length > 4096 || after.Length > 4096)
                return Array.Empty<ContainerDeltaItem>();
            // Totals are kept as long so sums cannot overflow before the range check.
            var map = new Dictionary<(string, int), long>();
            Count[][] sides = { before, after };
            for (int s = 0; s < sides.Length; s++)
            {
                // Before subtracts and after adds: 10 of (stone, 1) before and 7 after gives -3.
                // Duplicate keys on one side accumulate.
                int sign = s == 0 ? -1 : 1;
                foreach (Count c in sides[s])
                {
                    // One invalid entry on either side discards the whole comparison.
                    if (string.IsNullOrEmpty(c.Name) || c.Name.Length > 128 ||
                        c.Quantity < 0 || c.Quality < 0 || c.Quality > 255)
                        return Array.Empty<ContainerDeltaItem>();
                    var key = (c.Name, c.Quality);
                    map.TryGetValue(key, out long v);
                    map[key] = v + sign * (long)c.Quantity;
                }
            }
            var changed = map.Where(p => p.Value != 0).ToArray();
            // More than 128 changed keys, or any net change beyond plus or minus 1,000,000, yields
            // an empty result; this bound also keeps the later int cast in range.
            if (changed.Length > 128 ||
                changed.Any(p => p.Value < -1000000 || p.Value > 1000000))
                return Array.Empty<ContainerDeltaItem>();
            // Ordinal name order and then quality order give the same output order for the same
            // input.
            return changed
                .OrderBy(p => p.Key.Item1, StringComparer.Ordinal)
                .ThenBy(p => p.Key.Item2)
                .Select(p => new ContainerDeltaItem
                {
                    ItemName = p.Key.Item1,
                    Quality = p.Key.Item2,
                    Change = (int)p.Value
                })
                .ToArray();
        }
    }
}
