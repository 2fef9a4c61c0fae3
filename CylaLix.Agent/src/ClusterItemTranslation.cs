/*
 * Tracks the admission state of each client's item session and turns it into a logout-stamp
 * decision, decides whether a new item/block mapping may replace the one already published, and
 * builds name-based id translation plans between two catalogs. Callers are expected to call Begin,
 * then Admit or Refuse, then Complete for a session; Complete forgets the client, so a second
 * Complete reports never-admitted. A TranslationPlan is built once by Build, which fills its maps
 * and missing-name list. After that the plan only answers lookups, and every lookup fails while
 * any source name is unmatched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using CylaLix.Protocol;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CylaLix.Agent
{
    /// <summary>
    /// Tracks the item session admission state of each client so that only admitted sessions get a logout stamp.
    /// </summary>
    internal sealed class ClusterItemSessionAdmission<TClient> where TClient : class
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by reference identity, so two client objects that compare equal through their own
        /// Equals still get separate entries. Every access is made under _lock.
        /// </summary>
        private readonly Dictionary<TClient, State> _states = new Dictionary<TClient, State>(ReferenceIdentityComparer<TClient>.Instance);

        public void Begin(TClient client)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            // Overwrites any earlier state, so calling Begin again on a refused or admitted client
            // resets it to Pending.
            lock (_lock) _states[client] = State.Pending;
        }

        public void Refuse(TClient client)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            // Sets Refused even if Begin was never called, so Complete will still report
            // SkipRefused.
            lock (_lock) _states[client] = State.Refused;
        }

        public void Admit(TClient client)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            lock (_lock)
            {
                // Only a Pending client is promoted. A Refused client stays refused, and Admit
                // without a prior Begin does nothing.
                if (_states.TryGetValue(client, out var state) && state == State.Pending)
                    _states[client] = State.Admitted;
            }
        }

        public ClusterItemLogoutStampDecision Complete(TClient client)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            lock (_lock)
            {
                if (!_states.TryGetValue(client, out var state))
                    return ClusterItemLogoutStampDecision.SkipNeverAdmitted;
                // The entry is removed before the decision is returned, so each session yields at
                // most one Stamp.
                _states.Remove(client);
                if (state == State.Admitted) return ClusterItemLogoutStampDecision.Stamp;
                if (state == State.Refused) return ClusterItemLogoutStampDecision.SkipRefused;
                // A session that is still Pending at completion falls through to here and is
                // reported like one that was never begun.
                return ClusterItemLogoutStampDecision.SkipNeverAdmitted;
            }
        }

        private enum State { Pending, Refused, Admitted }
        private sealed class ReferenceIdentityComparer<T> : IEqualityComparer<T> where T : class
        {
            public static readonly ReferenceIdentityComparer<T> Instance = new ReferenceIdentityComparer<T>();
            public bool Equals(T x, T y) { return ReferenceEquals(x, y); }
            /// <summary>
            /// Uses the identity hash, which matches the ReferenceEquals test above and ignores any
            /// GetHashCode override on the client type.
            /// </summary>
            public int GetHashCode(T obj) { return RuntimeHelpers.GetHashCode(obj); }
        }
    }

    internal static class ClusterItemPublicationPolicy
    {
        public static bool CanPublish(bool registriesReady, int itemCount, int blockCount,
            int existingItemCount, int existingBlockCount, out string reason)
        {
            // First publish replaces an empty dictionary; only reject a *smaller* publish over an existing one.
            if (!registriesReady)
            {
                reason = "game registries are not ready";
                return false;
            }
            // A count of zero or less in either space is rejected, even when nothing has been
            // published yet.
            if (itemCount <= 0 || blockCount <= 0)
            {
                reason = "runtime mapping is empty";
                return false;
            }
            // Both counts must be at least the published ones. For example, published 500/200 and
            // new 480/210 is rejected because the item count shrank, while new 500/200 passes.
            if (existingItemCount > itemCount || existingBlockCount > blockCount)
            {
                reason = "runtime mapping is partial (new " + itemCount + "/" + blockCount
                    + ", published " + existingItemCount + "/" + existingBlockCount + ")";
                return false;
            }
            // On success, reason is set to an empty string rather than null.
            reason = "";
            return true;
        }
    }

    /// <summary>
    /// Maps item and block ids between a source and a destination catalog by matching names.
    /// The plan is translatable only when every source name exists in the destination.
    /// </summary>
    internal sealed class TranslationPlan
    {
        private readonly Dictionary<int, int> _items = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _blocks = new Dictionary<int, int>();
        private readonly List<string> _missing = new List<string>();

        public bool IsTranslatable { get; private set; }
        public IReadOnlyList<string> MissingNames { get { return _missing; } }
        public IReadOnlyDictionary<int, int> ItemMap { get { return _items; } }
        public IReadOnlyDictionary<int, int> BlockMap { get { return _blocks; } }

        public bool TryMapItem(int sourceId, out int destinationId)
        {
            // A plan with any missing name refuses every lookup, including ids that did get a
            // mapping.
            if (!IsTranslatable) { destinationId = 0; return false; }
            return _items.TryGetValue(sourceId, out destinationId);
        }

        public bool TryMapBlock(int sourceId, out int destinationId)
        {
            if (!IsTranslatable) { destinationId = 0; return false; }
            return _blocks.TryGetValue(sourceId, out destinationId);
        }

        /// <summary>
        /// Translate a whole runtime type where every id >= itemsStartHere is an item and every
        /// smaller id is a block. Types of 0 or less are passed through unchanged.
        /// </summary>
        public bool TryTranslateFullType(int sourceType, int itemsStartHere,
            out int destinationType, out string error)
        {
            // Defaults to the input so that non-positive types come back unchanged. On a failed
            // lookup, TryMapItem or TryMapBlock overwrites this with 0.
            destinationType = sourceType;
            error = "";
            if (sourceType <= 0) return true;
            // Checked only after the pass-through case, so a bad itemsStartHere throws only for
            // positive types.
            if (itemsStartHere <= 0) throw new ArgumentOutOfRangeException(nameof(itemsStartHere));
            if (sourceType >= itemsStartHere)
            {
                // The lookup uses the full type value, while the error reports the offset. With
                // itemsStartHere 1000, type 1005 is looked up as 1005 and an unmapped result
                // reports "item id 5".
                if (TryMapItem(sourceType, out destinationType)) return true;
                error = "item id " + (sourceType - itemsStartHere) + " has no name in the source mapping";
                return false;
            }
            if (TryMapBlock(sourceType, out destinationType)) return true;
            error = "block id " + sourceType + " has no name in the source mapping";
            return false;
        }

        public static TranslationPlan Build(
            IReadOnlyDictionary<string, int> sourceItems,
            IReadOnlyDictionary<string, int> destinationItems,
            IReadOnlyDictionary<string, int> sourceBlocks,
            IReadOnlyDictionary<string, int> destinationBlocks)
        {
            if (sourceItems == null) throw new ArgumentNullException(nameof(sourceItems));
            if (destinationItems == null) throw new ArgumentNullException(nameof(destinationItems));
            if (sourceBlocks == null) throw new ArgumentNullException(nameof(sourceBlocks));
            if (destinationBlocks == null) throw new ArgumentNullException(nameof(destinationBlocks));
            var plan = new TranslationPlan();
            // Shared by both spaces, so a name missing among items and among blocks is listed only
            // once.
            var seenMissing = new HashSet<string>(StringComparer.Ordinal);
            BuildSpace(sourceItems, destinationItems, plan._items, plan._missing, seenMissing);
            BuildSpace(sourceBlocks, destinationBlocks, plan._blocks, plan._missing, seenMissing);
            // Translatable only when no source name was unmatched in either space.
            plan.IsTranslatable = plan._missing.Count == 0;
            return plan;
        }

        private static void BuildSpace(
            IReadOnlyDictionary<string, int> source,
            IReadOnlyDictionary<string, int> destination,
            Dictionary<int, int> map,
            List<string> missing,
            HashSet<string> seenMissing)
        {
            foreach (var entry in source)
            {
                if (destination.TryGetValue(entry.Key, out var destinationId))
                    map[entry.Value] = destinationId;
                else if (seenMissing.Add(entry.Key))
                    missing.Add(entry.Key);
            }
        }
    }
}
