/*
 * Keeps each cluster server's item and block name-to-ID maps on disk beside the player saves, and
 * uses them to rewrite a character's item IDs when it logs in on a server other than the one that
 * last wrote it. Publishing reads the live ItemClass and Block registries on the main thread,
 * hashes the two maps and atomically writes <slug>.json, but only after startup maintenance has
 * set the registries-ready flag. Stamping writes a per-character origin marker holding a slug and
 * a map hash. At login, LoginTranslateRejectReason opens the session's admission state, runs the
 * translation on the main thread and marks the session refused on any kick reason; at logout,
 * StampMarkerForLogout consumes that state and stamps only when it says so. Translation decodes
 * the save with a plan, backs it up, rechecks the bytes, saves, rereads and compares item types,
 * and restores the backup on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Cluster-only character compatibility for items and blocks.
    ///
    /// A character save stores item IDs, not item names, so a character carrying a modded item
    /// would alias onto whatever item holds that ID on the character's next server. Each cluster
    /// server therefore publishes its own item/block name->ID map, stamps every character save with
    /// the cluster slug that wrote it, and translates the save at login from the source server's
    /// mapping to the destination server's mapping.
    ///
    /// A map is FULL or ABSENT, never a delta. If this server cannot load a matching source map,
    /// a login that needs it is rejected with a friendly kick, without touching the save and
    /// without updating that save's marker.
    /// </summary>
    internal static class PlayerClusterItemTranslator
    {
        /// <summary>Subfolder of the players folder that holds one <slug>.json map per cluster server.</summary>
        public const string MapsFolderName = "cluster-item-maps";

        /// <summary>
        /// Appended to a save stem to name that character's origin marker, which sits in the
        /// players folder next to &lt;stem&gt;.ttp.
        /// </summary>
        public const string MarkerSuffix = ".cluster-item-origin.json";

        /// <summary>
        /// Per-connection state, opened by Begin at login, marked by Refuse or Admit, and consumed
        /// by Complete at logout or when the session is forgotten; the decision Complete returns
        /// decides whether logout may stamp.
        /// </summary>
        private static readonly ClusterItemSessionAdmission<ClientInfo> SessionAdmission
            = new ClusterItemSessionAdmission<ClientInfo>();
        /// <summary>
        /// 0 until OnStartupMaintenance sets it to 1, and nothing here sets it back; accessed
        /// through Volatile so calls from other threads see the change.
        /// </summary>
        private static int _runtimeRegistriesReady;

        // Player-facing kick reasons.
        public const string MissingMapMessage =
            "This character last played on another cluster server, but this server cannot read the item "
          + "mapping data needed to translate your items yet. Your save was left untouched - please try "
          + "again in a moment, or contact an admin if this persists.";
        /// <summary>
        /// The first missing item name goes between this prefix and the suffix, e.g. prefix +
        /// "someModItem" + suffix.
        /// </summary>
        public const string UntranslatableMessagePrefix =
            "This character carries items this server has not registered (e.g. \"";
        public const string UntranslatableMessageSuffix =
            "\"). Your save was left untouched - please contact an admin.";
        /// <summary>
        /// Returned when the save cannot be decoded with the source server's mapping.
        /// </summary>
        public const string UnmappableIdMessage =
            "This character's save contains items this server cannot translate. Your save was left untouched - "
          + "please contact an admin.";
        /// <summary>
        /// Returned for backup, verification, save and unexpected failures, and for errors thrown
        /// by the login translation itself.
        /// </summary>
        public const string GenericFailureMessage =
            "This character's items could not be translated for this cluster server. Your save was left "
          + "untouched - please contact an admin.";

        /// <summary>Re-publishes this server's map after a presence sync.</summary>
        internal static void OnPresenceSyncApplied()
        {
            RefreshPublish("presence-sync");
        }

        /// <summary>
        /// Sets the ready flag before publishing, so this is the first call that can get past the
        /// readiness check; earlier presence-sync publishes are only logged and skipped.
        /// </summary>
        internal static void OnStartupMaintenance()
        {
            Volatile.Write(ref _runtimeRegistriesReady, 1);
            RefreshPublish("startup-maintenance");
        }

        /// <summary>Publish (or re-publish) THIS server's map once the game registries are ready.</summary>
        internal static void RefreshPublish(string reason)
        {
            // Any exception raised in this block is logged as a warning and swallowed, so the
            // caller's presence-sync or startup path goes on.
            try
            {
                if (!PlayerClusterAdmission.Enabled) { return; }
                var slug = AgentMod.ServerSlugOrNull ?? "";
                // A cluster-enabled server without a slug has no file name to publish under, so
                // nothing is written.
                if (slug.Length == 0) { return; }
                if (Volatile.Read(ref _runtimeRegistriesReady) == 0)
                {
                    Log.Out("[CylaLix] PlayerClusterItemTranslator: skipped map publish [" + reason
                        + "]: game registries are not ready");
                    return;
                }
                // Registry reads and the file write happen on the main thread, with slug and
                // reason captured by the lambda.
                MainThread.Run(() => PublishOnMainThread(slug, reason));
            }
            catch (Exception ex) { Log.Warning("[CylaLix] PlayerClusterItemTranslator: publish failed: " + ex.Message); }
        }

        private static void PublishOnMainThread(string slug, string reason)
        {
            // The slug becomes a file name; TrySafeSlug accepts only ASCII letters, digits, '-',
            // '_' and '.', and on success returns the slug unchanged.
            if (!TrySafeSlug(slug, out var safeSlug))
            {
                Log.Warning("[CylaLix] PlayerClusterItemTranslator: refusing to publish for unsafe slug \"" + slug + "\"");
                return;
            }
            BuildRuntimeMaps(out var items, out var blocks);
            var previousItemCount = 0;
            var previousBlockCount = 0;
            // The previous counts reach the publication policy only if the existing file's stored
            // hash equals a fresh hash of its own content; a missing, edited or unreadable file
            // counts as zero items and zero blocks.
            var previous = LoadPublished(safeSlug);
            if (previous != null
                && string.Equals(
                    previous.Hash,
                    NimMappingIO.ComputeContentHash(previous.Items, previous.Blocks),
                    StringComparison.Ordinal))
            {
                previousItemCount = previous.Items.Count;
                previousBlockCount = previous.Blocks.Count;
            }
            // The decision rules live in ClusterItemPublicationPolicy; a refusal returns before
            // any write, so the previously published file stays as it was.
            if (!ClusterItemPublicationPolicy.CanPublish(
                Volatile.Read(ref _runtimeRegistriesReady) != 0,
                items.Count, blocks.Count,
                previousItemCount, previousBlockCount,
                out var rejection))
            {
                Log.Warning("[CylaLix] PlayerClusterItemTranslator: skipped map publish for "
                    + slug + " [" + reason + "]: " + rejection);
                return;
            }

            // This hash is stored in the file and later compared with origin markers; readers also
            // recompute it from the file's content to detect an edited map.
            var hash = NimMappingIO.ComputeContentHash(items, blocks);
            var published = new PublishedMap
            {
                Slug = slug,
                Hash = hash,
                Items = items,
                Blocks = blocks,
            };

            // PlayersDirOrThrow throws when the players folder is unknown; the maps folder is
            // created on first publish.
            var dir = Path.Combine(PlayersDirOrThrow(), MapsFolderName);
            Directory.CreateDirectory(dir);
            // Atomic so a concurrent LoadPublished sees either the whole old map or the whole new
            // one.
            AtomicWrite(Path.Combine(dir, safeSlug + ".json"), JsonConvert.SerializeObject(published, Formatting.Indented));
            Log.Out("[CylaLix] PlayerClusterItemTranslator: published " + items.Count + " items / "
                + blocks.Count + " blocks for " + slug + " (hash " + ShortHash(hash) + ") [" + reason + "]");
        }

        // =====================================================================================
        // Origin marker stamping (save/logout path)
        // =====================================================================================

        /// <summary>Stamp the saved character with this server's slug and the content hash of its map.
        /// A marker failure is logged and never undoes the save.</summary>
        internal static void StampMarker(string stem)
        {
            try
            {
                if (!PlayerClusterAdmission.Enabled) { return; }
                var slug = AgentMod.ServerSlugOrNull ?? "";
                // An empty stem, or one containing a path separator or an invalid file-name
                // character, is refused, so stem + MarkerSuffix always names a file directly in
                // the players folder.
                if (slug.Length == 0 || !SafeStem(stem)) { return; }
                MainThread.Run(() =>
                {
                    // The hash comes from the live registries at stamp time, not from the
                    // published file, so a later login finds a matching published map only while
                    // this server still publishes the same name-to-ID content.
                    BuildRuntimeMaps(out var items, out var blocks);
                    StampMarkerCore(stem, slug, NimMappingIO.ComputeContentHash(items, blocks));
                });
            }
            catch (Exception ex) { Log.Error("[CylaLix] PlayerClusterItemTranslator: marker stamp failed for " + stem + ": " + ex.Message); }
        }

        /// <summary>Called by every path that fully admits a game connection.</summary>
        internal static void MarkSessionAdmitted(ClientInfo client)
        {
            // Null clients are ignored; no admission state is created for them.
            if (client != null) { SessionAdmission.Admit(client); }
        }

        /// <summary>Consume the connection's admission state before stamping, so only an admitted
        /// session can overwrite the character's origin marker.</summary>
        internal static void StampMarkerForLogout(ClientInfo client, string stem)
        {
            if (client == null) { return; }
            // Complete runs before the Enabled check so the connection's state is consumed even
            // when the cluster feature is off.
            var decision = SessionAdmission.Complete(client);
            if (!PlayerClusterAdmission.Enabled) { return; }
            // Only a Stamp decision writes the marker; a refused or never-admitted session leaves
            // the old marker, so the next login still translates from the true origin.
            if (decision == ClusterItemLogoutStampDecision.Stamp) { StampMarker(stem); }
            else if (decision == ClusterItemLogoutStampDecision.SkipRefused)
            {
                Log.Out("[CylaLix] PlayerClusterItemTranslator: deliberately skipped origin marker stamp for "
                    + stem + " after a refused item-translation login");
            }
            else
            {
                Log.Out("[CylaLix] PlayerClusterItemTranslator: skipped origin marker stamp for "
                    + stem + " because the connection was never admitted");
            }
        }

        /// <summary>
        /// Consumes the connection's admission state and discards the decision, so nothing is
        /// stamped.
        /// </summary>
        internal static void ForgetSession(ClientInfo client)
        {
            if (client != null) { SessionAdmission.Complete(client); }
        }

        /// <summary>
        /// Does no validation of its own; each caller has already passed the stem through SafeStem.
        /// </summary>
        private static void StampMarkerCore(string stem, string slug, string hash)
        {
            var marker = new OriginMarker { Slug = slug, Hash = hash };
            var path = Path.Combine(PlayersDirOrThrow(), stem + MarkerSuffix);
            AtomicWrite(path, JsonConvert.SerializeObject(marker, Formatting.Indented));
            Log.Out("[CylaLix] PlayerClusterItemTranslator: stamped origin marker for " + stem
                + " -> " + slug + " (hash " + ShortHash(hash) + ")");
        }

        /// <summary>Login admission: translates the character's save from its origin server's mapping
        /// to this server's mapping. A login without an origin marker proceeds untranslated.</summary>
        /// <returns>Null when login may proceed, otherwise the friendly kick reason.</returns>
        internal static string LoginTranslateRejectReason(ClientInfo client)
        {
            if (client == null) { return null; }
            // Begin is recorded before the Enabled check, so each non-null client gets admission
            // state that a later Complete consumes.
            SessionAdmission.Begin(client);
            if (!PlayerClusterAdmission.Enabled) { return null; }
            try
            {
                string reject = null;
                // The lambda's answer comes back through the captured reject variable; a non-null
                // value marks the session refused so its logout will not overwrite the marker.
                MainThread.Run(() => { reject = LoginTranslateOnMainThread(client); });
                if (reject != null) { SessionAdmission.Refuse(client); }
                return reject;
            }
            catch (Exception ex)
            {
                // An exception counts as a refusal too, so a failed login can never later stamp
                // this server as the save's origin.
                SessionAdmission.Refuse(client);
                Log.Warning("[CylaLix] PlayerClusterItemTranslator: login translation errored: "
                    + (ex == null ? null : ex.ToString()));
                // A non-null reject here (rather than falling through to allow) deliberately
                // refuses the login: failing CLOSED with a clean kick is safer than spawning
                // a half-translated character.
                return GenericFailureMessage;
            }
        }

        /// <returns>null to allow; otherwise the player-facing kick reason.</returns>
        private static string LoginTranslateOnMainThread(ClientInfo client)
        {
            // Re-read on the main thread, where the translation itself runs.
            if (!PlayerClusterAdmission.Enabled) { return null; }
            var destSlug = AgentMod.ServerSlugOrNull ?? "";
            if (destSlug.Length == 0)
            {
                Log.Warning("[CylaLix] PlayerClusterItemTranslator: cluster enabled but server slug unknown; allowing login untranslated");
                return null;
            }
            string stem;
            // If the save token cannot be resolved, the login proceeds untranslated, since there
            // is no file name to look at.
            try { stem = PlayerResolve.SaveFileToken(client) ?? ""; }
            catch { return null; }
            if (!SafeStem(stem)) { return null; }

            var dir = PlayersDirOrThrow();
            var ttpPath = Path.Combine(dir, stem + ".ttp");
            // A missing file, unreadable JSON, or a blank slug or hash all yield null and take the
            // untranslated path.
            var marker = LoadMarker(Path.Combine(dir, stem + MarkerSuffix));

            // The slug comparison ignores case, so "Alpha" and "alpha" count as the same server
            // and no translation runs.
            if (marker == null || string.Equals(marker.Slug, destSlug, StringComparison.OrdinalIgnoreCase))
            {
                // Same cluster server (or no marker): nothing to translate. A character without
                // a save yet gets this server's origin stamped here.
                if (marker == null)
                {
                    Log.Warning("[CylaLix] PlayerClusterItemTranslator: no origin marker for " + stem
                        + "; allowing login untranslated (first hop gap, see ITEM-TRANSLATION-NOTES.md)");
                }
                // A marker is stamped here only when no .ttp exists yet; an existing save keeps
                // its marker, or lack of one, until a logout stamp.
                if (!File.Exists(ttpPath))
                {
                    BuildRuntimeMaps(out var dmap, out var dblocks);
                    StampMarkerCore(stem, destSlug, NimMappingIO.ComputeContentHash(dmap, dblocks));
                }
                return null;
            }

            // Null covers an unsafe slug, a missing file, unreadable JSON, or a map without items,
            // blocks or hash.
            var srcMap = LoadPublished(marker.Slug);
            if (srcMap == null)
            {
                return RejectMissingSource(stem, marker, "published map missing or unparseable");
            }
            var srcHash = NimMappingIO.ComputeContentHash(srcMap.Items, srcMap.Blocks);
            // The stored hash must equal the hash recomputed from the file, and that must equal
            // the marker's hash; e.g. if the source server republished after adding an item, the
            // marker's older hash differs and the login is kicked with the save untouched.
            if (!string.Equals(srcMap.Hash, srcHash, StringComparison.Ordinal) || !string.Equals(srcHash, marker.Hash, StringComparison.Ordinal))
            {
                return RejectMissingSource(stem, marker, "published map hash does not match the marker");
            }

            // The destination is the current registry, not the marker.
            BuildRuntimeMaps(out var dstItems, out var dstBlocks);
            // Stamped onto the marker after a successful translation, because the saved IDs then
            // follow this server's current registry.
            var destHash = NimMappingIO.ComputeContentHash(dstItems, dstBlocks);
            // The plan pairs source and destination IDs through shared names; MissingNames lists
            // the source names this server lacks.
            var plan = TranslationPlan.Build(srcMap.Items, dstItems, srcMap.Blocks, dstBlocks);

            if (!plan.IsTranslatable)
            {
                Log.Warning("[CylaLix] PlayerClusterItemTranslator: " + stem + " from " + marker.Slug
                    + " is untranslatable; missing at destination: " + string.Join(", ", plan.MissingNames));
                // Only the first missing name reaches the player; the full list goes to the log.
                var first = plan.MissingNames.Count > 0 ? plan.MissingNames[0] : "unknown item";
                return UntranslatableMessagePrefix + first + UntranslatableMessageSuffix;
            }

            // Even with no save file, the plan must be translatable first, so a character is never
            // stamped for a server that cannot read its origin's items.
            if (!File.Exists(ttpPath))
            {
                // Nothing saved yet; the in-memory defaults need no translation.
                StampMarkerCore(stem, destSlug, destHash);
                return null;
            }

            // The decoded bytes are kept so the backup and the primary file can be checked against
            // them before the commit.
            byte[] original;
            ProfileRead profile;
            try
            {
                original = ReadProfileBytes(ttpPath);
                // Decoding and ID translation happen on an in-memory copy; nothing on disk has
                // changed yet, so a decode failure needs no restore.
                profile = ReadProfile(original, plan);
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] PlayerClusterItemTranslator: " + stem + " from " + marker.Slug
                    + " cannot be decoded with its source mapping: " + ex.GetBaseException().Message);
                return UnmappableIdMessage;
            }

            // The untranslated original must be backed up before anything is written; without a
            // backup the login is refused.
            var backup = ResetUtil.BackupTtp(dir, stem) ?? "";
            // A null or empty path from BackupTtp, or a path with no file behind it, both count as
            // a failed backup.
            if (backup.Length == 0 || !File.Exists(backup))
            {
                Log.Warning("[CylaLix] PlayerClusterItemTranslator: backup failed for " + stem
                    + "; refusing translation");
                return GenericFailureMessage;
            }

            try
            {
                // The backup and the current primary must both still equal the bytes that were
                // decoded; if another writer changed the save in between, saving now would
                // overwrite that change.
                if (!SameBytes(original, ReadProfileBytes(backup)) || !SameBytes(original, ReadProfileBytes(ttpPath)))
                {
                    throw new InvalidDataException("Primary or backup changed before translation commit.");
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] PlayerClusterItemTranslator: " + stem + "; refusing save: " + ex.Message);
                return GenericFailureMessage;
            }

            try
            {
                // From here on the primary file holds translated IDs, so any exception below must
                // restore the backup.
                V3Compat.SavePlayerData(profile.Pdf, dir, stem);
                // Re-read with a null plan, so IDs come back exactly as written; the types seen by
                // the read hook and by the object walk must match the translated read, and any
                // exception here goes to the restore branch.
                var reread = ReadProfile(ReadProfileBytes(ttpPath), null);
                ClusterProfileRead.VerifyTypes(profile.NativeTypes, reread.NativeTypes);
                ClusterProfileRead.VerifyTypes(profile.WalkedTypes, reread.WalkedTypes);
                // The marker moves to this server only after verification; on failure the old
                // marker stays, so the next login retries from the original source map.
                StampMarkerCore(stem, destSlug, destHash);
                Log.Out("[CylaLix] PlayerClusterItemTranslator: translated " + stem + " from " + marker.Slug
                    + " to " + destSlug + ": " + profile.ChangedCount + " item ids remapped (hash " + ShortHash(marker.Hash)
                    + " -> " + ShortHash(destHash) + ")");
                return null;
            }
            catch (Exception ex)
            {
                // The untranslated backup is copied over the primary; a failed restore is only
                // logged, and the player is kicked either way.
                try { File.Copy(backup, ttpPath, true); }
                catch (Exception restoreEx)
                {
                    Log.Warning("[CylaLix] PlayerClusterItemTranslator: backup restore failed for " + stem
                        + ": " + restoreEx.Message);
                }
                Log.Warning("[CylaLix] PlayerClusterItemTranslator: translation failed for " + stem
                    + "; restored backup: " + ex.Message);
                return GenericFailureMessage;
            }
        }

        /// <summary>
        /// Shared by both "source mapping unavailable" cases; the log carries the first 12
        /// characters of the marker hash.
        /// </summary>
        private static string RejectMissingSource(string stem, OriginMarker marker, string why)
        {
            // The signal that this server lacks the source mapping table for the save.
            Log.Warning("[CylaLix] PlayerClusterItemTranslator: " + stem + " from " + marker.Slug
                + " rejected: " + why + " (marker hash " + ShortHash(marker.Hash) + ")");
            return MissingMapMessage;
        }

        /// <summary>
        /// Reads the whole file into memory with a cap of 64 MiB (67,108,864 bytes); a larger file
        /// throws before the buffer is allocated.
        /// </summary>
        private static byte[] ReadProfileBytes(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > 64L * 1024 * 1024)
                {
                    throw new InvalidDataException("Player profile exceeds the safe size limit.");
                }
                var bytes = new byte[(int)stream.Length];
                var offset = 0;
                // Read may return fewer bytes than requested, so it loops; a 0 return before the
                // buffer is full means the file shrank after its length was taken.
                while (offset < bytes.Length)
                {
                    var count = stream.Read(bytes, offset, bytes.Length - offset);
                    if (count == 0)
                    {
                        throw new EndOfStreamException("Player profile changed during read.");
                    }
                    offset += count;
                }
                // Any byte past the recorded length means the file grew during the read, which is
                // also refused.
                if (stream.ReadByte() != -1)
                {
                    throw new InvalidDataException("Player profile changed during read.");
                }
                return bytes;
            }
        }

        /// <summary>
        /// Lengths are compared first, then every byte; e.g. {1,2,3} against {1,2} fails on length
        /// without scanning.
        /// </summary>
        private static bool SameBytes(byte[] left, byte[] right)
        {
            if (left.Length != right.Length) { return false; }
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i]) { return false; }
            }
            return true;
        }

        /// <summary>Reads a private copy of the player profile through the native reader, translating
        /// item IDs by the given plan (null reads without translation).</summary>
        private static ProfileRead ReadProfile(byte[] bytes, TranslationPlan plan)
        {
            // Called before every read, so the read hook the context relies on is installed before
            // the native reader runs.
            ClusterItemReadPatch.EnsureInstalled();
            var pdfType = typeof(PlayerDataFile);
            // The native format version is read from the static cFileVersion field by reflection
            // and passed to Strict as an int.
            var versionField = pdfType.GetField("cFileVersion", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingFieldException("Native player persistence version is unavailable.");
            // Two reader shapes are supported: Read(reader, version) is tried first; Read(reader,
            // version, StreamModeRead) only if that fails and the enum type exists.
            var modeType = pdfType.Assembly.GetType("StreamModeRead", false);
            var read = pdfType.GetMethod("Read", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(PooledBinaryReader), typeof(uint) }, null);
            if (read == null && modeType != null)
            {
                read = pdfType.GetMethod("Read", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(PooledBinaryReader), typeof(uint), modeType }, null);
            }
            if (read == null)
            {
                throw new MissingMethodException("Native player persistence reader is unavailable.");
            }

            // The context is disposed only after the native read, the walks and the crafting-queue
            // pass have all run; a null plan reads without translating.
            using (var context = new ClusterItemReadContext(plan, Block.ItemsStartHere))
            {
                var pdf = ClusterProfileRead.Strict<PlayerDataFile>(bytes, Convert.ToInt32(versionField.GetValue(null)), (stream, version) =>
                {
                    var loaded = new PlayerDataFile();
                    var reader = new PooledBinaryReader();
                    reader.SetBaseStream(stream);
                    try
                    {
                        // The three-argument overload gets the enum value named "Persistency",
                        // chosen by name through Enum.Parse.
                        var args = read.GetParameters().Length == 2
                            ? new object[] { reader, version }
                            : new object[] { reader, version, Enum.Parse(modeType, "Persistency") };
                        read.Invoke(loaded, args);
                        // A read that returns without setting bLoaded is treated as a failure, so
                        // a partly loaded profile never reaches the save step.
                        if (!loaded.bLoaded)
                        {
                            throw new InvalidDataException("Player profile did not load.");
                        }
                        return loaded;
                    }
                    finally { reader.SetBaseStream(null); }
                });

                // This walk's results are discarded; the type list kept for verification comes
                // from the walk after the recipe pass.
                WalkTypes(pdf, _ => { });
                var craftingData = V3Compat.GetMember(pdf, "craftingData") as CraftingData;
                if (craftingData != null && craftingData.RecipeQueueItems != null)
                {
                    foreach (var queued in craftingData.RecipeQueueItems)
                    {
                        if (queued == null || queued.Recipe == null) { continue; }
                        // Recipe output types are plain ints, not ItemValues, so they are passed
                        // through the context explicitly here.
                        queued.Recipe.itemValueType = context.Translate(queued.Recipe.itemValueType);
                    }
                }
                // Surfaces any translation failure recorded during the read or the pass above as
                // an exception, which the login path turns into UnmappableIdMessage.
                context.ThrowIfFailed();

                var result = new ProfileRead
                {
                    Pdf = pdf,
                    NativeTypes = context.Types,
                    ChangedCount = context.ChangedCount,
                };
                // Filled after translation, so with a plan it holds destination IDs, and with a
                // null plan the IDs as stored.
                WalkTypes(pdf, result.WalkedTypes.Add);
                return result;
            }
        }

        /// <summary>Loads a character for offline inspection, translating it from its origin server's
        /// mapping when it last played elsewhere in the cluster.</summary>
        internal static bool LoadForInspection(string dir, string stem, out PlayerDataFile pdf, out string error)
        {
            pdf = null;
            error = "";
            try
            {
                // With the cluster feature off no marker is consulted, and the save loads as
                // stored.
                var marker = PlayerClusterAdmission.Enabled ? LoadMarker(Path.Combine(dir, stem + MarkerSuffix)) : null;
                // A marker's slug is never blank, so a null server slug never matches it and that
                // case goes on to translation.
                if (marker == null || string.Equals(marker.Slug, AgentMod.ServerSlugOrNull, StringComparison.OrdinalIgnoreCase))
                {
                    return ResetUtil.LoadOffline(dir, stem, out pdf, out error);
                }
                var srcMap = LoadPublished(marker.Slug);
                if (srcMap == null)
                {
                    throw new InvalidDataException("Source cluster map is unavailable.");
                }
                var srcHash = NimMappingIO.ComputeContentHash(srcMap.Items, srcMap.Blocks);
                // The same two hash checks as at login; here a mismatch becomes an error string
                // instead of a kick.
                if (!string.Equals(srcMap.Hash, srcHash, StringComparison.Ordinal) || !string.Equals(marker.Hash, srcHash, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Source cluster map does not match the character origin.");
                }
                BuildRuntimeMaps(out var dstItems, out var dstBlocks);
                var plan = TranslationPlan.Build(srcMap.Items, dstItems, srcMap.Blocks, dstBlocks);
                if (!plan.IsTranslatable)
                {
                    throw new InvalidDataException("Source cluster item names are unavailable here.");
                }
                // Translation happens in memory only; nothing is written back to disk for an
                // inspection.
                pdf = ReadProfile(ReadProfileBytes(Path.Combine(dir, stem + ".ttp")), plan).Pdf;
                return true;
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps nested exceptions, such as the
                // TargetInvocationException from the reflective Read call, to the innermost
                // message.
                error = ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Visits item types from belt, bag, equipment slots, the drag-and-drop stack, the crafting
        /// queue and entity creation data in a fixed order, so two walks of equal profiles give
        /// equal lists.
        /// </summary>
        private static void WalkTypes(PlayerDataFile pdf, Action<int> onType)
        {
            foreach (var s in V3Compat.PdfStacks(pdf, "belt")) { VisitValue(V3Compat.StackItem(s), onType); }
            foreach (var s in V3Compat.PdfStacks(pdf, "bag"))  { VisitValue(V3Compat.StackItem(s), onType); }

            var equipment = V3Compat.PdfEquipment(pdf);
            var n = equipment.GetSlotCount();
            for (int i = 0; i < n; i++) { VisitValue(equipment.GetSlotItem(i), onType); }

            VisitValue(V3Compat.StackItem(V3Compat.GetMember(pdf, "dragAndDropItem") as ItemStack), onType);

            var crafting = V3Compat.GetMember(pdf, "craftingData") as CraftingData;
            if (crafting != null && crafting.RecipeQueueItems != null)
            {
                foreach (var q in crafting.RecipeQueueItems)
                {
                    if (q == null) { continue; }
                    VisitValue(q.RepairItem, onType);
                    var recipe = q.Recipe;
                    if (recipe != null)
                    {
                        // The recipe output is an int type, so it is reported directly rather than
                        // through VisitValue.
                        onType(recipe.itemValueType);
                        if (recipe.ingredients != null)
                        {
                            foreach (var ing in recipe.ingredients)
                            {
                                VisitValue(V3Compat.StackItem(ing), onType);
                            }
                        }
                    }
                }
            }

            var ecd = V3Compat.GetMember(pdf, "ecd") as EntityCreationData;
            if (ecd != null)
            {
                VisitValue(ecd.holdingItem, onType);
                VisitValue(V3Compat.StackItem(ecd.itemStack), onType);
            }
        }

        /// <summary>An ItemValue's own type plus, recursively, everything in its Modifications
        /// and CosmeticMods.</summary>
        private static void VisitValue(ItemValue value, Action<int> onType)
        {
            // A null value, empty slot or stack included, reports nothing.
            if (value == null) { return; }
            // Depth first, parent before its parts: a value with one mod and no cosmetics yields
            // [valueType, modType].
            onType(V3Compat.ItemType(value));
            foreach (var mod in V3Compat.ItemMods(value, false))
            {
                VisitValue(mod, onType);
            }
            foreach (var cosmetic in V3Compat.ItemMods(value, true))
            {
                VisitValue(cosmetic, onType);
            }
        }

        /// <summary>Name -> native runtime ID maps for this process. Safe to call repeatedly: never
        /// mutates ItemClass/Block.</summary>
        private static void BuildRuntimeMaps(out Dictionary<string, int> items, out Dictionary<string, int> blocks)
        {
            // Ordinal keys; a null registry gives an empty map and null registry entries are
            // skipped.
            items = new Dictionary<string, int>(StringComparer.Ordinal);
            if (ItemClass.nameToItem != null)
            {
                foreach (var kv in ItemClass.nameToItem)
                {
                    // Items use ItemClass.Id and blocks use blockID; the two maps stay separate
                    // because the plan takes them as separate pairs.
                    if (kv.Value != null) { items[kv.Key] = kv.Value.Id; }
                }
            }
            blocks = new Dictionary<string, int>(StringComparer.Ordinal);
            if (Block.nameToBlock != null)
            {
                foreach (var kv in Block.nameToBlock)
                {
                    if (kv.Value != null) { blocks[kv.Key] = kv.Value.blockID; }
                }
            }
        }

        /// <summary>
        /// Throws instead of returning a bad path, so no map or marker file is written relative to
        /// the working directory.
        /// </summary>
        private static string PlayersDirOrThrow()
        {
            var dir = TtpScanner.PlayersDir();
            if (string.IsNullOrEmpty(dir))
            {
                throw new InvalidOperationException("Player folder is not available");
            }
            return dir;
        }

        private static OriginMarker LoadMarker(string path)
        {
            try
            {
                if (!File.Exists(path)) { return null; }
                var marker = JsonConvert.DeserializeObject<OriginMarker>(File.ReadAllText(path));
                // A marker with a blank slug or hash is treated like no marker, which lets the
                // login proceed untranslated.
                if (marker == null || string.IsNullOrWhiteSpace(marker.Slug) || string.IsNullOrWhiteSpace(marker.Hash))
                {
                    return null;
                }
                return marker;
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] PlayerClusterItemTranslator: unreadable marker " + Path.GetFileName(path) + ": " + ex.Message);
                return null;
            }
        }

        private static PublishedMap LoadPublished(string slug)
        {
            if (!TrySafeSlug(slug, out var safeSlug)) { return null; }
            var path = Path.Combine(PlayersDirOrThrow(), MapsFolderName, safeSlug + ".json");
            try
            {
                if (!File.Exists(path)) { return null; }
                var map = JsonConvert.DeserializeObject<PublishedMap>(File.ReadAllText(path));
                // A map without both dictionaries and a hash counts as absent, matching the
                // full-or-absent rule.
                if (map == null || map.Items == null || map.Blocks == null || string.IsNullOrWhiteSpace(map.Hash))
                {
                    return null;
                }
                return map;
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] PlayerClusterItemTranslator: unreadable published map " + path + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>temp + same-filesystem rename: readers see the old file or the new one, never a
        /// torn one. Up to four retries with a growing 50 ms back-off for the Windows exclusivity edges
        /// where a reader holds the destination.</summary>
        private static void AtomicWrite(string path, string content)
        {
            // The temp file sits next to the target, so the rename stays on one filesystem; the
            // GUID keeps concurrent writers from sharing a temp file.
            var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(tmp, content, Encoding.UTF8);
                // Attempts 0 to 4 make five tries, sleeping 50, 100, 150 and 200 ms between them
                // (500 ms in all); a failure on the fifth try propagates.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        // On Linux the swap goes through SharedCharacterFile.Replace; elsewhere
                        // File.Replace is used only when the target exists, since it requires one,
                        // and File.Move otherwise.
                        if (OwnerFileLock.IsLinux)
                        {
                            SharedCharacterFile.Replace(tmp, path);
                        }
                        else if (File.Exists(path)) { File.Replace(tmp, path, null); }
                        else { File.Move(tmp, path); }
                        return;
                    }
                    catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 4)
                    {
                        Thread.Sleep(50 * (attempt + 1));
                    }
                }
            }
            finally
            {
                // After a successful swap the temp file is gone; after a failure it is deleted
                // here, and a delete error is ignored.
                try { if (File.Exists(tmp)) { File.Delete(tmp); } } catch { }
            }
        }

        private static bool SafeStem(string stem)
        {
            // Comparing with Path.GetFileName rejects any directory part: "../x" becomes "x",
            // which differs, so it fails.
            return stem.Length > 0
                && string.Equals(stem, Path.GetFileName(stem), StringComparison.Ordinal)
                && stem.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>Slugs become file names, so they are validated rather than trusted.</summary>
        private static bool TrySafeSlug(string slug, out string safe)
        {
            safe = "";
            // Null, empty or whitespace-only slugs and slugs over 64 characters are refused.
            if (string.IsNullOrWhiteSpace(slug) || slug.Length > 64) { return false; }
            var sb = new StringBuilder(slug.Length);
            foreach (var c in slug)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '-' || c == '_' || c == '.')
                {
                    sb.Append(c);
                }
                else
                {
                    return false;
                }
            }
            // "." and ".." would turn into odd hidden file names like "..json", so they are
            // refused.
            if (sb.Length == 0 || sb.ToString() == "." || sb.ToString() == "..") { return false; }
            safe = sb.ToString();
            return true;
        }

        private static string ShortHash(string hash)
        {
            // Logs show at most the first 12 characters of a hash, and "?" for null or empty.
            return string.IsNullOrEmpty(hash) ? "?" : hash.Substring(0, Math.Min(12, hash.Length));
        }

        /// <summary>
        /// JSON shape of a published map file: slug, content hash, and full name-to-ID dictionaries
        /// for items and blocks.
        /// </summary>
        internal sealed class PublishedMap
        {
            [JsonProperty("slug")] public string Slug = "";
            [JsonProperty("hash")] public string Hash = "";
            [JsonProperty("items")] public Dictionary<string, int> Items = new Dictionary<string, int>(StringComparer.Ordinal);
            [JsonProperty("blocks")] public Dictionary<string, int> Blocks = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        /// <summary>
        /// JSON shape of a per-character origin marker: the slug and map hash of the server that
        /// last wrote the save.
        /// </summary>
        internal sealed class OriginMarker
        {
            [JsonProperty("slug")] public string Slug = "";
            [JsonProperty("hash")] public string Hash = "";
        }

        /// <summary>
        /// NativeTypes is recorded by the read context during decoding; WalkedTypes by walking the
        /// loaded profile afterwards.
        /// </summary>
        private sealed class ProfileRead
        {
            public PlayerDataFile Pdf;
            public int ChangedCount;
            public List<int> NativeTypes = new List<int>();
            public List<int> WalkedTypes = new List<int>();
        }
    }
}
