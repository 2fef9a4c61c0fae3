/*
 * Reaches game internals that differ between game builds through reflection, trying several member
 * names, signatures or constructors and falling back to neutral results such as null, 0, false or
 * empty arrays when none match. Item, stack, container and equipment accessors share GetMember,
 * which reads public instance fields before properties, and SetMember, which also reaches
 * non-public members. Offline player files go through three steps: PdfContainer decodes inventory,
 * bag and equipment blobs into objects cached per file; CommitPdfContainers re-encodes those
 * cached objects into the file's blobs; SavePlayerData commits, saves, checks the written body
 * byte for byte and restores the side metadata file if it changed. Localization, prefab lists,
 * block changes and map rendering are resolved the same way.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CylaLix.Agent {
internal static class V3Compat {
    /// <summary>
    /// Localization type cache. _locTypeResolved is set even when nothing is found, so the assembly
    /// scan runs only once.
    /// </summary>
    private static Type _locType;
    private static bool _locTypeResolved;

    internal static Chunk CachedChunk(WorldBase world, int x, int z)
    {
        // Returns null when the native lookup yields something other than a Chunk.
        return NativeWorldLookup.CachedChunk(world, x, z) as Chunk;
    }

    internal static bool IsStorageBusy(object target)
    {
        return NativeStorageLock.IsBusy(target);
    }

    internal static PathAbstractions.AbstractedLocation WorldLocation(string name)
    {
        return (PathAbstractions.AbstractedLocation)
            NativeWorldLookup.Location(PathAbstractions.WorldsSearchPaths, name);
    }

    /// <summary>
    /// Chooses the public, non-void GetAvailablePathsList overload whose parameters are all
    /// optional, preferring the fewest parameters. For example, overloads () and (bool = false)
    /// resolve to (). Missing defaults become default(T) for value types and null otherwise.
    /// </summary>
    internal static System.Collections.IEnumerable GetAvailablePaths(object searchDefinition)
    {
        if (searchDefinition == null) return Array.Empty<object>();
        try {
            Type t = searchDefinition.GetType();
            MethodInfo method = null;
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
                if (m.Name != "GetAvailablePathsList") continue;
                if (m.ReturnType == typeof(void)) continue;
                ParameterInfo[] ps = m.GetParameters();
                bool allOptional = true;
                foreach (ParameterInfo p in ps)
                    if (!p.IsOptional) { allOptional = false; break; }
                if (!allOptional) continue;
                if (method == null || ps.Length < method.GetParameters().Length)
                    method = m;
            }
            // No usable overload, or a result that is not enumerable, gives an empty sequence
            // rather than null.
            if (method == null) return Array.Empty<object>();
            ParameterInfo[] mps = method.GetParameters();
            object[] args = new object[mps.Length];
            for (int i = 0; i < mps.Length; i++) {
                object dv = mps[i].DefaultValue;
                if (dv == null || dv == DBNull.Value)
                    args[i] = mps[i].ParameterType.IsValueType
                        ? Activator.CreateInstance(mps[i].ParameterType) : null;
                else args[i] = dv;
            }
            object result = method.Invoke(searchDefinition, args);
            if (result is System.Collections.IEnumerable e) return e;
        } catch (Exception ex) {
            Log.Warning("[CylaLix] V3Compat.GetAvailablePaths: " + ex.Message);
        }
        return Array.Empty<object>();
    }

    /// <summary>
    /// Tri-state cache: -1 means not probed, 0 means no, 1 means yes. It is set to 0 before
    /// probing, so a failed probe is cached as "not v3".
    /// </summary>
    private static int _isV3 = -1;
    internal static bool IsV3() {
        if (_isV3 >= 0) return _isV3 == 1;
        _isV3 = 0;
        try {
            // Tries the assembly-qualified name first, then scans every loaded assembly.
            Type c = Type.GetType("Constants, Assembly-CSharp") ?? FindType("Constants");
            if (c != null) {
                FieldInfo fi = c.GetField("cVersionMajor", BindingFlags.Public | BindingFlags.Static | BindingFlags.GetField);
                // Only an int cVersionMajor of 3 or more counts. For example, 2 gives false, and a
                // missing field keeps false.
                if (fi != null && fi.GetValue(null) is int v) _isV3 = v >= 3 ? 1 : 0;
            }
        } catch (Exception e) {
            Log.Warning("[CylaLix] V3Compat.IsV3: " + e.Message);
        }
        return _isV3 == 1;
    }

    internal static string GetGameVersion() {
        try {
            Type c = Type.GetType("Constants, Assembly-CSharp") ?? FindType("Constants");
            if (c == null) return "7dtd";
            // cVersionInformation is looked up as a static field first and then as a property.
            // Formatting is left to NativeGameVersionDisplay, with GetMember as its member reader.
            MemberInfo mi = (MemberInfo)c.GetField("cVersionInformation", BindingFlags.Public | BindingFlags.Static)
                ?? c.GetProperty("cVersionInformation", BindingFlags.Public | BindingFlags.Static);
            object info = mi is FieldInfo fi ? fi.GetValue(null) : ((PropertyInfo)mi)?.GetValue(null, null);
            if (info == null) return "7dtd";
            return NativeGameVersionDisplay.Read(info, GetMember);
        } catch (Exception e) {
            Log.Warning("[CylaLix] V3Compat.GetGameVersion: " + e.Message);
        }
        return "7dtd";
    }

    private static Type FindType(string name) {
        // Returns the first loaded assembly's type with this exact name. Assemblies that throw
        // during lookup are skipped.
        foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
            try {
                Type t = a.GetType(name);
                if (t != null) return t;
            } catch {}
        }
        return null;
    }

    /// <summary>
    /// Follows lastDamageResponse and then its Source to the damage type. Any missing link or
    /// exception gives an empty string.
    /// </summary>
    internal static string DeathDamageType(object deadPlayer) {
        if (deadPlayer == null) return "";
        try {
            object resp = GetMember(deadPlayer, "lastDamageResponse");
            if (resp == null) return "";
            return DamageTypeOfSource(GetMember(resp, "Source"));
        } catch { return ""; }
    }

    internal static string DamageTypeOfSource(object damageSource) {
        if (damageSource == null) return "";
        try {
            object dt = GetMember(damageSource, "damageType");
            if (dt == null) return "";
            string s = dt.ToString();
            // The enum name "None" is reported as an empty string, so callers only see real damage
            // types.
            return s == "None" ? "" : (s ?? "");
        } catch { return ""; }
    }

    /// <summary>
    /// Public instance field first, then public property, else null. Unlike SetMember, exceptions
    /// thrown by a property getter reach the caller.
    /// </summary>
    internal static object GetMember(object obj, string name) {
        if (obj == null) return null;
        Type t = obj.GetType();
        FieldInfo fi = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
        if (fi != null) return fi.GetValue(obj);
        PropertyInfo pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        if (pi != null) return pi.GetValue(obj);
        return null;
    }

    /// <summary>
    /// Also writes non-public members, but skips readonly fields and properties without a setter.
    /// Returns false when nothing was written or the write threw.
    /// </summary>
    internal static bool SetMember(object obj, string name, object value) {
        if (obj == null) return false;
        try {
            Type t = obj.GetType();
            FieldInfo field = t.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null && !field.IsInitOnly) {
                field.SetValue(obj, value);
                return true;
            }
            PropertyInfo prop = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (prop != null && prop.CanWrite) {
                prop.SetValue(obj, value, null);
                return true;
            }
        } catch {}
        return false;
    }

    /// <summary>
    /// Decoded containers for one player file, each paired with the exact blob bytes it was decoded
    /// from.
    /// </summary>
    private sealed class PdfContainers {
        internal object Inventory, Bag, Equipment;
        internal byte[] InventorySource, BagSource, EquipmentSource;
    }
    /// <summary>
    /// Keyed weakly on the PlayerDataFile, so cached containers disappear together with the file
    /// object.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PlayerDataFile, PdfContainers> PdfCache =
        new System.Runtime.CompilerServices.ConditionalWeakTable<PlayerDataFile, PdfContainers>();

    /// <summary>
    /// Kind is "belt", "bag" or "equipment", and "belt" maps to the inventory members. A live
    /// member such as "bag" wins. Otherwise the "...Data" blob is decoded.
    /// </summary>
    internal static object PdfContainer(PlayerDataFile pdf, string kind)
    {
        if (pdf == null) return null;
        string key = kind == "belt" ? "inventory" : kind;
        object value = GetMember(pdf, key);
        if (value != null) return value;
        System.IO.MemoryStream blob = GetMember(pdf, kind == "belt" ? "inventoryData" : kind + "Data")
            as System.IO.MemoryStream;
        if (blob == null) return null;
        // A cached decode is reused only when the current blob bytes equal those it came from.
        // Otherwise the blob is decoded again, replacing the cache entry, which also discards any
        // edits made to the old object.
        PdfContainers cache = PdfCache.GetOrCreateValue(pdf);
        byte[] source = blob.ToArray();
        byte[] cachedSource = kind == "belt" ? cache.InventorySource
            : kind == "bag" ? cache.BagSource : cache.EquipmentSource;
        object cached = kind == "belt" ? cache.Inventory
            : kind == "bag" ? cache.Bag : cache.Equipment;
        if (cached != null && cachedSource != null
            && System.Linq.Enumerable.SequenceEqual(cachedSource, source)) return cached;
        // Decoding may return null when the native codec is unavailable, and that null is cached
        // together with its source bytes.
        object decoded = DecodePdfBlob(blob, kind);
        if (kind == "belt") { cache.Inventory = decoded; cache.InventorySource = source; }
        else if (kind == "bag") { cache.Bag = decoded; cache.BagSource = source; }
        else if (kind == "equipment") { cache.Equipment = decoded; cache.EquipmentSource = source; }
        return decoded;
    }

    /// <summary>
    /// Throws rather than returning an empty array, so an unreadable container is never mistaken
    /// for an empty one.
    /// </summary>
    internal static ItemStack[] PdfStacks(PlayerDataFile pdf, string kind)
    {
        bool found;
        ItemStack[] stacks = ContainerItems(PdfContainer(pdf, kind), out found);
        if (!found || stacks == null)
            throw new InvalidOperationException("Player " + kind + " container could not be read.");
        return stacks;
    }

    internal static Equipment PdfEquipment(PlayerDataFile pdf)
    {
        return PdfContainer(pdf, "equipment") as Equipment
            ?? throw new InvalidOperationException("Player equipment container could not be read.");
    }

    internal static void SavePlayerData(PlayerDataFile pdf, string directory, string stem)
    {
        // The side metadata file sits next to the save as "<stem>.ttp.meta". All preservation work
        // below happens only when that file already exists.
        string meta = System.IO.Path.Combine(directory, stem + ".ttp.meta");
        byte[] originalMeta = null;
        string preserve = null;
        if (System.IO.File.Exists(meta)) {
            using (System.IO.FileStream stream = new System.IO.FileStream(meta, System.IO.FileMode.Open,
                System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read)) {
                // Metadata larger than 1 MiB is refused before it is read into memory.
                if (stream.Length > 1048576)
                    throw new System.IO.InvalidDataException("Player metadata exceeds the safe size limit.");
                originalMeta = new byte[(int)stream.Length];
                int offset = 0;
                // Reads until the buffer is full. A zero-length read before then means the file
                // shrank and aborts.
                while (offset < originalMeta.Length) {
                    int count = stream.Read(originalMeta, offset, originalMeta.Length - offset);
                    if (count == 0) throw new System.IO.EndOfStreamException(
                        "Player metadata could not be read completely.");
                    offset += count;
                }
            }
            // Parses the metadata with the game's PlayerMetaInfo.TryRead(string, out
            // PlayerMetaInfo) and stores the result on the file object, so the native save writes
            // that metadata back.
            Type structType = typeof(PlayerDataFile).Assembly.GetType("PlayerMetaInfo", true);
            MethodInfo reader = structType.GetMethod("TryRead", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(string), structType.MakeByRefType() }, null);
            if (reader == null || reader.ReturnType != typeof(bool))
                throw new System.IO.InvalidDataException("Native player metadata reader is unavailable.");
            object[] arguments = new object[] { meta, Activator.CreateInstance(structType) };
            if (!(reader.Invoke(null, arguments) is bool read) || !read || !SetMember(pdf, "metadata", arguments[1]))
                throw new System.IO.InvalidDataException("Existing player metadata could not be preserved safely.");
            // Aborts if the file changed between the raw read and the parse, because the backup
            // would then not match what was parsed.
            if (!System.Linq.Enumerable.SequenceEqual(originalMeta, System.IO.File.ReadAllBytes(meta)))
                throw new System.IO.InvalidDataException("Player metadata changed while preparing the saved edit.");
            // The backup gets a unique random name and is opened with CreateNew, so it never
            // overwrites an existing file. Flush(true) pushes it to disk before the save begins.
            preserve = meta + ".cylalix-preserve-" + Guid.NewGuid().ToString("N") + ".tmp";
            using (System.IO.FileStream stream = new System.IO.FileStream(preserve,
                System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
                stream.Write(originalMeta, 0, originalMeta.Length);
                stream.Flush(true);
            }
        }
        try {
            // Order matters: cached container edits are committed first, so both the expected body
            // and the native save include them.
            CommitPdfContainers(pdf);
            byte[] expectedBody = SerializePlayerDataBody(pdf);
            pdf.Save(directory, stem);
            VerifyPlayerDataBody(System.IO.Path.Combine(directory, stem + ".ttp"), expectedBody);
        } finally {
            if (originalMeta != null)
                if (!System.IO.File.Exists(meta) || !System.Linq.Enumerable.SequenceEqual(
                        originalMeta, System.IO.File.ReadAllBytes(meta))) {
                    if (System.IO.File.Exists(meta))
                        System.IO.File.Replace(preserve, meta, null);
                    else System.IO.File.Move(preserve, meta);
                } else {
                    System.IO.File.Delete(preserve);
                }
        }
    }

    /// <summary>
    /// Looks for a Write overload on PlayerDataFile in this order: (PooledBinaryWriter),
    /// (BinaryWriter), then (PooledBinaryWriter, StreamModeWrite) in Persistency mode. It produces
    /// the body bytes the saved file is expected to contain after its header.
    /// </summary>
    private static byte[] SerializePlayerDataBody(PlayerDataFile pdf)
    {
        Type type = typeof(PlayerDataFile);
        MethodInfo write = type.GetMethod("Write", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
            null, new[] { typeof(PooledBinaryWriter) }, null)
            ?? type.GetMethod("Write", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(System.IO.BinaryWriter) }, null);
        Type mode = type.Assembly.GetType("StreamModeWrite", false)
            ?? type.Assembly.GetType("TileEntity+StreamModeWrite", false);
        if (write == null && mode != null)
            write = type.GetMethod("Write", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(PooledBinaryWriter), mode }, null);
        if (write == null) throw new System.IO.InvalidDataException("Native player persistence writer is unavailable.");
        using (System.IO.MemoryStream body = new System.IO.MemoryStream()) {
            PooledBinaryWriter writer = new PooledBinaryWriter();
            writer.SetBaseStream(body);
            try {
                // A one-parameter Write gets just the writer. The two-parameter form also gets the
                // Persistency write mode.
                object[] arguments = write.GetParameters().Length == 1
                    ? new object[] { writer }
                    : new object[] { writer, Enum.Parse(mode, "Persistency") };
                write.Invoke(pdf, arguments);
                writer.Flush();
                return body.ToArray();
            } finally { writer.SetBaseStream(null); }
        }
    }

    private static void VerifyPlayerDataBody(string path, byte[] expected)
    {
        // The file version is read from cFileVersion and must fit in one byte, because the header
        // stores it as a single byte.
        FieldInfo versionField = typeof(PlayerDataFile).GetField("cFileVersion",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            ?? throw new System.IO.InvalidDataException("Native player persistence version is unavailable.");
        int version = Convert.ToInt32(versionField.GetValue(null));
        if (version <= 0 || version > byte.MaxValue)
            throw new System.IO.InvalidDataException("Native player persistence version is unsupported.");
        using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open,
            System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
            // The header must be 't', 't', 'p', 0 and then the version byte. The remaining length
            // must equal the expected body length before any content is compared.
            if (stream.ReadByte() != 't' || stream.ReadByte() != 't' || stream.ReadByte() != 'p'
                || stream.ReadByte() != 0 || stream.ReadByte() != version
                || (stream.Length - stream.Position) != expected.Length)
                throw new System.IO.InvalidDataException("Saved player data did not match the native persistence record.");
            // Compares the rest of the file in chunks of up to 64 KiB. The first differing byte,
            // or an early end of file, throws.
            byte[] buffer = new byte[64 * 1024];
            int offset = 0;
            while (offset < expected.Length) {
                int count = stream.Read(buffer, 0,
                    Math.Min(buffer.Length, expected.Length - offset));
                if (count == 0) throw new System.IO.EndOfStreamException(
                    "Saved player data could not be verified completely.");
                for (int i = 0; i < count; i++)
                    if (buffer[i] != expected[offset + i])
                        throw new System.IO.InvalidDataException("Native player save did not persist the requested data.");
                offset += count;
            }
        }
    }

    /// <summary>
    /// Only files that went through PdfContainer have a cache. Each cached, non-null container is
    /// re-encoded into its inventoryData, bagData or equipmentData blob.
    /// </summary>
    internal static void CommitPdfContainers(PlayerDataFile pdf)
    {
        PdfContainers cache;
        if (pdf == null || !PdfCache.TryGetValue(pdf, out cache)) return;
        CommitPdfContainer(pdf, "inventoryData", cache.Inventory);
        CommitPdfContainer(pdf, "bagData", cache.Bag);
        CommitPdfContainer(pdf, "equipmentData", cache.Equipment);
    }

    private static void CommitPdfContainer(PlayerDataFile pdf, string member, object container)
    {
        // Containers that were never decoded are left untouched. A container that cannot be
        // encoded or stored throws, so the save stops before writing partial data.
        if (container == null) return;
        System.IO.MemoryStream blob = EncodePdfBlob(container);
        if (blob == null || !SetMember(pdf, member, blob))
            throw new InvalidOperationException("Could not serialize 7DTD 3.3 player container " + member + ".");
    }

    /// <summary>
    /// StreamUtils.FromBlob hands a reader to the callback, which picks the codec by kind and
    /// captures the decoded object in the local variable. A missing FromBlob gives null.
    /// </summary>
    private static object DecodePdfBlob(System.IO.MemoryStream blob, string kind)
    {
        object decoded = null;
        Type utils = typeof(PlayerDataFile).Assembly.GetType("StreamUtils", false);
        MethodInfo fromBlob = utils?.GetMethod("FromBlob",
            BindingFlags.Public | BindingFlags.Static, null,
            new[] { typeof(System.IO.MemoryStream), typeof(Action<PooledBinaryReader>) }, null);
        if (fromBlob == null) return null;
        Action<PooledBinaryReader> decode = reader => {
            Assembly assembly = typeof(PlayerDataFile).Assembly;
            Type mode = assembly.GetType("StreamModeRead", false) ?? assembly.GetType("TileEntity+StreamModeRead", false);
            object readMode = Enum.Parse(mode, "Persistency");
            // Bags are read with Bag.Read using the Backpack stack location and a null grid
            // holder.
            if (kind == "bag") {
                Type bagType = assembly.GetType("Bag", false);
                Type location = assembly.GetType("XUiC_ItemStack+StackLocationTypes", false);
                object backpack = Enum.Parse(location, "Backpack");
                Type holder = assembly.GetType("IItemStackGridHolder", true);
                MethodInfo bagRead = bagType.GetMethod("Read", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(PooledBinaryReader), location, mode, holder }, null)
                    ?? throw new System.MissingMethodException("Native Bag.Read codec is unavailable.");
                decoded = bagRead.Invoke(null, new object[] { reader, backpack, readMode, null });
            } else if (kind == "equipment") {
                Type equipmentType = assembly.GetType("Equipment", false);
                MethodInfo equipmentRead = equipmentType.GetMethod("Read", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(PooledBinaryReader), mode }, null)
                    ?? throw new System.MissingMethodException("Native Equipment.Read codec is unavailable.");
                decoded = equipmentRead.Invoke(null, new object[] { reader, readMode });
            } else {
                // The belt layout is one leading byte, then an ItemStackGrid, then the
                // selected-slot byte. The reads must stay in this order for the stream to line up,
                // and the result is rebuilt as Inventory(grid, selected).
                reader.ReadByte();
                Type gridType = assembly.GetType("ItemStackGrid", false);
                MethodInfo gridRead = gridType.GetMethod("Read", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(PooledBinaryReader), mode }, null)
                    ?? throw new System.MissingMethodException("Native ItemStackGrid.Read codec is unavailable.");
                object backingGrid = gridRead.Invoke(null, new object[] { reader, readMode });
                int selected = reader.ReadByte();
                Type inventoryType = assembly.GetType("Inventory", false);
                decoded = Activator.CreateInstance(inventoryType, new object[] { backingGrid, selected });
            }
        };
        fromBlob.Invoke(null, new object[] { blob, decode });
        return decoded;
    }

    /// <summary>
    /// Counterpart of DecodePdfBlob: StreamUtils.ToBlob supplies a writer and the container's own
    /// Write(writer, Persistency) fills it. A missing ToBlob gives null, which CommitPdfContainer
    /// turns into an exception.
    /// </summary>
    private static System.IO.MemoryStream EncodePdfBlob(object container)
    {
        Type utils = typeof(PlayerDataFile).Assembly.GetType("StreamUtils", false);
        MethodInfo toBlob = utils?.GetMethod("ToBlob", BindingFlags.Public | BindingFlags.Static, null,
            new[] { typeof(Action<PooledBinaryWriter>) }, null);
        if (toBlob == null) return null;
        Action<PooledBinaryWriter> encode = writer => {
            Assembly assembly = typeof(PlayerDataFile).Assembly;
            Type mode = assembly.GetType("StreamModeWrite", false) ?? assembly.GetType("TileEntity+StreamModeWrite", false);
            object writeMode = Enum.Parse(mode, "Persistency");
            MethodInfo write = container.GetType().GetMethod("Write", BindingFlags.Public | BindingFlags.Instance, null,
                new[] { typeof(PooledBinaryWriter), mode }, null)
                ?? throw new System.MissingMethodException("Native player container Write codec is unavailable.");
            write.Invoke(container, new object[] { writer, writeMode });
        };
        return toBlob.Invoke(null, new object[] { encode }) as System.IO.MemoryStream;
    }

    internal static bool TryGetStorageContainer(TileEntity entity, out object container)
    {
        container = null;
        if (entity == null) return false;
        try {
            // A composite tile entity's storage feature is preferred. Otherwise the entity itself
            // qualifies if ContainerItems returns an item array for it.
            TileEntityComposite composite = entity as TileEntityComposite;
            if (composite != null) {
                TEFeatureStorage storage = composite.GetFeature<TEFeatureStorage>();
                if (storage != null) {
                    container = storage;
                    return true;
                }
            }
            bool found;
            if (ContainerItems(entity, out found) != null) {
                container = entity;
                return true;
            }
        } catch {}
        return false;
    }

    /// <summary>
    /// Tries the object itself as an array, then up to two levels: an "items" property, an "items"
    /// field, or GetSlots(), then steps into ItemGrid or itemGrid. found becomes true as soon as an
    /// "items" member exists, even if its value is not an ItemStack[].
    /// </summary>
    internal static ItemStack[] ContainerItems(object container, out bool found)
    {
        found = false;
        if (container == null) return null;
        ItemStack[] direct = container as ItemStack[];
        if (direct != null) { found = true; return direct; }
        try {
            object current = container;
            for (int depth = 0; depth < 2 && current != null; depth++) {
                Type t = current.GetType();
                PropertyInfo property = t.GetProperty("items", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (property != null) {
                    found = true;
                    return property.GetValue(current, null) as ItemStack[];
                }
                FieldInfo field = t.GetField("items", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) {
                    found = true;
                    return field.GetValue(current) as ItemStack[];
                }
                MethodInfo method = t.GetMethod("GetSlots", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (method != null) {
                    object value = method.Invoke(current, null);
                    if (value is ItemStack[] slots) { found = true; return slots; }
                }
                current = GetMember(current, "ItemGrid") ?? GetMember(current, "itemGrid");
            }
        } catch {}
        return null;
    }

    /// <summary>
    /// On each of up to two levels it tries SetItems(items, true), SetSlots(items), a writable
    /// "items" property, then a non-readonly "items" field, before stepping into ItemGrid. As a
    /// last resort it calls UpdateSlot(i, item) on the original container for each index.
    /// </summary>
    internal static bool SetContainerItems(object container, ItemStack[] items)
    {
        if (container == null || items == null) return false;
        try {
            object current = container;
            for (int depth = 0; depth < 2 && current != null; depth++) {
                Type t = current.GetType();
                MethodInfo setItems = t.GetMethod("SetItems", BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(ItemStack[]), typeof(bool) }, null);
                if (setItems != null) { setItems.Invoke(current, new object[] { items, true }); return true; }
                MethodInfo setSlots = t.GetMethod("SetSlots", BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(ItemStack[]) }, null);
                if (setSlots != null) { setSlots.Invoke(current, new object[] { items }); return true; }
                PropertyInfo property = t.GetProperty("items", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (property != null && property.CanWrite) { property.SetValue(current, items, null); return true; }
                FieldInfo field = t.GetField("items", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null && !field.IsInitOnly) { field.SetValue(current, items); return true; }
                current = GetMember(current, "ItemGrid") ?? GetMember(current, "itemGrid");
            }
            MethodInfo safe = container.GetType() .GetMethod("UpdateSlot", BindingFlags.Public | BindingFlags.Instance, null,
                new[] { typeof(int), typeof(ItemStack) }, null);
            if (safe != null) {
                for (int i = 0; i < items.Length; i++) safe.Invoke(container, new object[] { i, items[i] });
                return true;
            }
        } catch {}
        return false;
    }

    internal static PackedBoolArray ContainerSlotLocks(object container)
    {
        if (container == null) return null;
        try {
            object current = container;
            for (int depth = 0; depth < 2 && current != null; depth++) {
                // Walks the same two levels as ContainerItems, looking for a PackedBoolArray in
                // SlotLocks or slotLocks.
                object value = GetMember(current, "SlotLocks") ?? GetMember(current, "slotLocks");
                PackedBoolArray locks = value as PackedBoolArray;
                if (locks != null) return locks;
                current = GetMember(current, "ItemGrid") ?? GetMember(current, "itemGrid");
            }
        } catch {}
        return null;
    }

    /// <summary>
    /// Reads a bool property or field by name. found stays false when the member is missing or has
    /// another type. For "bPlayerStorage" on a storage feature, the result is Parent.PlayerPlaced
    /// OR grid.PlayerOwned, reported only when both are readable; for example, false and true give
    /// true.
    /// </summary>
    internal static bool ContainerBool(object container, string name, out bool found)
    {
        found = false;
        if (container == null) return false;
        try {
            Type t = container.GetType();
            PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (p != null && p.PropertyType == typeof(bool)) {
                bool value = (bool)(p.GetValue(container, null) ?? false);
                found = true;
                return value;
            }
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null && f.FieldType == typeof(bool)) {
                bool value = (bool)(f.GetValue(container) ?? false);
                found = true;
                return value;
            }
            if (name == "bPlayerStorage" && container is TEFeatureStorage) {
                object parent = GetMember(container, "Parent");
                object grid = GetMember(container, "ItemGrid") ?? GetMember(container, "itemGrid");
                bool parentKnown, gridKnown;
                bool parentValue = ContainerBool(parent, "PlayerPlaced", out parentKnown);
                bool gridValue = ContainerBool(grid, "PlayerOwned", out gridKnown);
                if (parentKnown && gridKnown) {
                    found = true;
                    return parentValue || gridValue;
                }
            }
        } catch {}
        return false;
    }

    internal static ItemValue[] ItemMods(ItemValue item, bool cosmetic)
    {
        if (item == null) return Array.Empty<ItemValue>();
        string name = cosmetic ? "CosmeticMods" : "Modifications";
        string alias = cosmetic ? "cosmeticMods" : "modifications";
        // Tries the PascalCase member first, then camelCase. Any value that is not an ItemValue[]
        // yields an empty array.
        return (GetMember(item, name) ?? GetMember(item, alias))
            as ItemValue[] ?? Array.Empty<ItemValue>();
    }

    internal static bool SetItemMods(ItemValue item, bool cosmetic, ItemValue[] values)
    {
        if (item == null) return false;
        string name = cosmetic ? "CosmeticMods" : "Modifications";
        string alias = cosmetic ? "cosmeticMods" : "modifications";
        // Stops at the first name that SetMember manages to write.
        return SetMember(item, name, values) || SetMember(item, alias, values);
    }

    internal static int ItemType(ItemValue item)
    {
        if (item == null) return 0;
        // Reads "type" or "typeField". A missing member converts from null to 0, and a failed
        // conversion also gives 0.
        try { object value = GetMember(item, "type") ?? GetMember(item, "typeField");
              return value is int i ? i : Convert.ToInt32(value); } catch { return 0; }
    }

    internal static bool IsEmptyItem(ItemValue item)
    {
        // Type ids of 0 or less count as empty, which also covers a null or unreadable item.
        return ItemType(item) <= 0;
    }

    internal static bool SetItemType(ItemValue item, int value)
    {
        return SetMember(item, "type", value) || SetMember(item, "typeField", value);
    }

    internal static ushort ItemQuality(ItemValue item)
    {
        // Quality, use times, meta and ammo index all follow the same pattern: a missing member
        // defaults to 0, and a failed conversion returns 0.
        try { return Convert.ToUInt16(GetMember(item, "Quality") ?? (object)(ushort)0); }
        catch { return 0; }
    }

    internal static bool SetItemQuality(ItemValue item, ushort value)
    {
        return SetMember(item, "Quality", value);
    }

    internal static float ItemUseTimes(ItemValue item)
    {
        try { return Convert.ToSingle(GetMember(item, "UseTimes") ?? (object)0f); }
        catch { return 0.0f; }
    }

    internal static bool SetItemUseTimes(ItemValue item, float value)
    {
        return SetMember(item, "UseTimes", value);
    }

    internal static int ItemMeta(ItemValue item)
    {
        try { return Convert.ToInt32(GetMember(item, "Meta") ?? (object)0); }
        catch { return 0; }
    }

    internal static bool SetItemMeta(ItemValue item, int value)
    {
        return SetMember(item, "Meta", value);
    }

    internal static byte ItemSelectedAmmoTypeIndex(ItemValue item)
    {
        try { return Convert.ToByte(GetMember(item, "SelectedAmmoTypeIndex") ?? (object)(byte)0); }
        catch { return 0; }
    }

    internal static bool SetItemSelectedAmmoTypeIndex(ItemValue item, byte value)
    {
        return SetMember(item, "SelectedAmmoTypeIndex", value);
    }

    /// <summary>
    /// Build-neutral copy of one native stat slot, so stats can be captured from one item and
    /// written to another.
    /// </summary>
    internal sealed class ItemStatValue {
        internal int Type;
        internal bool IsBoosted;
        internal short Value;
    }

    internal static ItemStatValue[] ItemStats(ItemValue item)
    {
        // Returns null, not an empty array, when the item has no Stats array. Each slot's type is
        // converted to an int, including when it is an enum.
        Array sourceSlots = GetMember(item, "Stats") as Array;
        if (sourceSlots == null) return null;
        ItemStatValue[] result = new ItemStatValue[sourceSlots.Length];
        for (int i = 0; i < sourceSlots.Length; i++) {
            object slot = sourceSlots.GetValue(i);
            result[i] = new ItemStatValue {
                Type = Convert.ToInt32(GetMember(slot, "type")),
                IsBoosted = Convert.ToBoolean(GetMember(slot, "isBoosted")),
                Value = Convert.ToInt16(GetMember(slot, "value"))
            };
        }
        return result;
    }

    internal static bool SetItemStats(ItemValue item, ItemStatValue[] values)
    {
        // The Stats member is looked up as both a field and a property, and its declared array
        // type decides the native element type.
        FieldInfo field = item.GetType().GetField("Stats", BindingFlags.Public | BindingFlags.Instance);
        PropertyInfo property = item.GetType().GetProperty("Stats", BindingFlags.Public | BindingFlags.Instance);
        Type arrayType = field != null ? field.FieldType : property != null ? property.PropertyType : null;
        if (arrayType == null) {
            // If the member is missing, clearing to null or empty counts as success, and any real
            // values throw.
            if (values == null || values.Length == 0) return true;
            throw new System.IO.InvalidDataException("Stored vehicle item stats are unavailable on this game version.");
        }
        if (!arrayType.IsArray) throw new System.IO.InvalidDataException("Unsupported native item stat storage.");
        Array converted = null;
        if (values != null) {
            Type elementType = arrayType.GetElementType();
            converted = Array.CreateInstance(elementType, values.Length);
            for (int i = 0; i < values.Length; i++) {
                // Fields are set on the boxed slot before it is stored, so this works whether the
                // slot type is a struct or a class. Passing null values sets Stats to null.
                object slot = Activator.CreateInstance(elementType);
                FieldInfo typeField = elementType.GetField("type");
                FieldInfo boostField = elementType.GetField("isBoosted");
                FieldInfo valueField = elementType.GetField("value");
                if (typeField == null || boostField == null || valueField == null)
                    throw new System.IO.InvalidDataException("Unsupported native item stat fields.");
                typeField.SetValue(slot, Enum.ToObject(typeField.FieldType, values[i].Type));
                boostField.SetValue(slot, values[i].IsBoosted);
                valueField.SetValue(slot, values[i].Value);
                converted.SetValue(slot, i);
            }
        }
        if (!SetMember(item, "Stats", converted))
            throw new System.IO.InvalidDataException("Native item stats cannot be restored.");
        return true;
    }

    internal static ItemValue EmptyItem()
    {
        // Type id 0 is what IsEmptyItem treats as empty.
        return new ItemValue(0, false);
    }

    internal static ItemStack EmptyStack()
    {
        return new ItemStack(EmptyItem(), 0);
    }

    internal static Bag EntityBag(object entity)
    {
        // Returns null when the entity has no "bag" member or it is not a Bag.
        return GetMember(entity, "bag") as Bag;
    }

    internal static bool SetEntityBag(object entity, Bag bag)
    {
        return SetMember(entity, "bag", bag);
    }

    internal static ushort ItemSeed(ItemValue item)
    {
        try {
            // Accepts the seed stored as ushort or any convertible value. Missing or failed reads
            // give 0.
            object v = GetMember(item, "Seed");
            if (v is ushort u) return u;
            return Convert.ToUInt16(v ?? (object)0);
        } catch { return 0; }
    }

    internal static bool SetItemSeed(ItemValue item, ushort value)
    {
        return SetMember(item, "Seed", value);
    }

    internal static TextureFullArray ItemTextureFullArray(ItemValue item)
    {
        try {
            object v = GetMember(item, "TextureFullArray");
            if (v is TextureFullArray t) return t;
        } catch {}
        // A missing or mistyped member gives the default TextureFullArray.
        return default(TextureFullArray);
    }

    internal static bool SetItemTextureFullArray(ItemValue item, TextureFullArray value)
    {
        return SetMember(item, "TextureFullArray", value);
    }

    internal static ItemValue StackItem(ItemStack stack)
    {
        // Reads "itemValue" first, then "itemValueField".
        return (GetMember(stack, "itemValue") ?? GetMember(stack, "itemValueField")) as ItemValue;
    }

    internal static int StackCount(ItemStack stack)
    {
        // A missing count member converts to 0, so such a stack is treated as empty by callers
        // that require a positive count.
        try { return Convert.ToInt32(GetMember(stack, "count") ?? GetMember(stack, "countField") ?? (object)0); }
        catch { return 0; }
    }

    internal static bool SetStackCount(ItemStack stack, int value)
    {
        return SetMember(stack, "count", value) || SetMember(stack, "countField", value);
    }

    /// <summary>
    /// Writes into the saved equipment arrays in place. When an item-stack array exists, the slot
    /// gets an empty stack or a single-item stack. Otherwise the "m_slots" item array gets the
    /// item, or null for empty. An out-of-range slot returns false.
    /// </summary>
    internal static bool SetSavedEquipmentItem(Equipment equipment, int slot, ItemValue value)
    {
        if (equipment == null) return false;
        bool found;
        ItemStack[] stacks = ContainerItems(equipment, out found);
        if (found) {
            if (stacks == null || slot < 0 || slot >= stacks.Length) return false;
            stacks[slot] = value == null || value.IsEmpty() ? EmptyStack() : new ItemStack(value, 1);
            return true;
        }
        ItemValue[] items = GetMember(equipment, "m_slots") as ItemValue[];
        if (items == null || slot < 0 || slot >= items.Length) return false;
        items[slot] = value != null && !value.IsEmpty() ? value : null;
        return true;
    }

    internal static bool SetEquipmentItem(Equipment equipment, int slot, ItemValue value)
    {
        if (equipment == null) return false;
        try {
            // Uses the first public SetSlotItem overload with 2 or 3 parameters in reflection
            // order. The three-parameter form gets true as its last argument.
            foreach (MethodInfo method in equipment.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
                if (method.Name != "SetSlotItem") continue;
                ParameterInfo[] p = method.GetParameters();
                if (p.Length == 2) { method.Invoke(equipment, new object[] { slot, value }); return true; }
                if (p.Length == 3) { method.Invoke(equipment, new object[] { slot, value, true }); return true; }
            }
        } catch {}
        return false;
    }

    internal static bool SetInventoryItem(object inventory, int slot, ItemValue value, int count, bool notify)
    {
        if (inventory == null) return false;
        try {
            // Uses the first SetItem overload with 4 or 3 parameters in reflection order. notify
            // only reaches the four-parameter form.
            foreach (MethodInfo method in inventory.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
                if (method.Name != "SetItem") continue;
                ParameterInfo[] p = method.GetParameters();
                if (p.Length == 4) { method.Invoke(inventory, new object[] { slot, value, count, notify }); return true; }
                if (p.Length == 3) { method.Invoke(inventory, new object[] { slot, value, count }); return true; }
            }
        } catch {}
        return false;
    }

    internal static int GetOwnedEntityId(object owned)
    {
        // Entity ids and class ids use the capitalised name first and the lower-case alias second.
        // Both return -1 when missing or not convertible.
        return GetIntMember(owned, "Id", "entityId");
    }

    internal static int GetOwnedEntityClassId(object owned)
    {
        return GetIntMember(owned, "ClassId", "classId");
    }

    private static int GetIntMember(object obj, string preferredName, string fallbackName)
    {
        if (obj == null) return -1;
        try {
            object v = GetMember(obj, preferredName) ?? GetMember(obj, fallbackName);
            if (v == null) return -1;
            return Convert.ToInt32(v);
        } catch {}
        return -1;
    }

    internal static string LocalizationGet(string key)
    {
        // Without a locale the game's current language is used, with its default language as
        // fallback.
        return LocalizationGet(key, null);
    }

    internal static string LocalizationProgressionName(string name, string nameKey, bool isBook, string locale)
    {
        // Name resolution is delegated to ProgressionLocalization, with a lookup callback bound to
        // the requested locale.
        return ProgressionLocalization.Resolve(name, nameKey, isBook,
            key => LocalizationGet(key, locale));
    }

    /// <summary>
    /// First calls a Localization.Get overload, then reads the localization dictionary directly. It
    /// returns the key itself when both find nothing, and returns a null or empty key unchanged.
    /// </summary>
    internal static string LocalizationGet(string key, string locale)
    {
        if (string.IsNullOrEmpty(key)) return key;
        string lang = LocalizationLanguageName(locale);

        if (!_locTypeResolved) {
            try { _locType = FindType("Localization"); } catch {}
            _locTypeResolved = true;
        }
        Type locType = _locType;
        // Reads a static int index from Localization. -1 means missing or unreadable.
        int ReadIndex(string name) {
            try {
                object v = locType?.GetField(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                return v == null ? -1 : Convert.ToInt32(v);
            } catch { return -1; }
        }
        // Position of a language name in allLanguages, compared case-insensitively. -1 when
        // absent.
        int ReadLanguageIndex(string language) {
            try {
                var all = locType?.GetField("allLanguages",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null)
                    as System.Collections.IEnumerable;
                if (all == null) return -1;
                int i = 0;
                foreach (object o in all) {
                    if (string.Equals(o as string, language, StringComparison.OrdinalIgnoreCase)) return i;
                    i++;
                }
            } catch {}
            return -1;
        }

        try {
            if (locType != null) {
                // Overloads are tried in this order of preference: (string, bool, string),
                // (string, string, bool), (string, bool), then (string).
                MethodInfo best = null;
                foreach (MethodInfo m in locType.GetMethods(BindingFlags.Public | BindingFlags.Static)) {
                    if (m.Name != "Get") continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 3 && ps[0].ParameterType == typeof(string)
                        && ps[1].ParameterType == typeof(bool) && ps[2].ParameterType == typeof(string)) { best = m; break; }
                }
                if (best == null) {
                    foreach (MethodInfo m in locType.GetMethods(BindingFlags.Public | BindingFlags.Static)) {
                        if (m.Name != "Get") continue;
                        var ps = m.GetParameters();
                        if (ps.Length == 3 && ps[0].ParameterType == typeof(string)
                            && ps[1].ParameterType == typeof(string) && ps[2].ParameterType == typeof(bool)) { best = m; break; }
                    }
                }
                if (best == null) {
                    foreach (MethodInfo m in locType.GetMethods(BindingFlags.Public | BindingFlags.Static)) {
                        if (m.Name != "Get") continue;
                        var ps = m.GetParameters();
                        if (ps.Length == 2 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(bool)) { best = m; break; }
                    }
                }
                if (best == null) {
                    foreach (MethodInfo m in locType.GetMethods(BindingFlags.Public | BindingFlags.Static)) {
                        if (m.Name != "Get") continue;
                        var ps = m.GetParameters();
                        if (ps.Length == 1 && ps[0].ParameterType == typeof(string)) { best = m; break; }
                    }
                }
                if (best != null) {
                    var ps = best.GetParameters();
                    // With a specific language requested, only a three-parameter overload can take
                    // it. Otherwise this step is skipped and the dictionary fallback decides.
                    var countOk = string.IsNullOrEmpty(lang) || ps.Length == 3;
                    if (countOk) {
                        string[] attempts;
                        // Without a language there is one attempt with a null language. English
                        // gets one attempt. Any other language is tried first and english second.
                        if (string.IsNullOrEmpty(lang)) attempts = new[] { (string)null };
                        else attempts = string.Equals(lang, "english", StringComparison.OrdinalIgnoreCase)
                            ? new[] { lang } : new[] { lang, "english" };
                        foreach (var attemptLang in attempts) {
                            object[] vals = new object[ps.Length];
                            vals[0] = key;
                            // Bool parameters are passed false and string parameters get the
                            // attempt language, whichever position they hold.
                            if (ps.Length > 1 && ps[1].ParameterType == typeof(bool)) vals[1] = false;
                            if (ps.Length > 1 && ps[1].ParameterType == typeof(string)) vals[1] = attemptLang;
                            if (ps.Length > 2 && ps[2].ParameterType == typeof(string)) vals[2] = attemptLang;
                            if (ps.Length > 2 && ps[2].ParameterType == typeof(bool)) vals[2] = false;
                            try {
                                var result = best.Invoke(null, vals) as string;
                                // An empty result, or the key echoed back, counts as a miss and
                                // moves on to the next attempt.
                                if (!string.IsNullOrEmpty(result) && result != key) return result;
                            } catch {}
                        }
                    }
                }
            }
        } catch (Exception e) {
            Log.Warning("[CylaLix] V3Compat.LocalizationGet: " + e.Message);
        }

        try {
            // Fallback that reads the static mDictionary, which maps each key to an array of
            // strings indexed by language position.
            FieldInfo mdField = locType?.GetField("mDictionary",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (mdField != null) {
                Dictionary<string, string[]> md = mdField.GetValue(null)
                    as Dictionary<string, string[]>;
                string[] entry;
                if (md != null && md.TryGetValue(key, out entry) && entry != null) {
                    // Without a language it uses the current index, then the default index. With
                    // one it uses the requested language's index, then english's.
                    int[] mdIndexes = string.IsNullOrEmpty(lang)
                        ? new[] { ReadIndex("currentLanguageIndex"), ReadIndex("defaultLanguageIndex") }
                        : new[] { ReadLanguageIndex(lang), ReadLanguageIndex("english") };
                    int lastMd = int.MinValue;
                    foreach (int mdIdx in mdIndexes) {
                        // The same index is not tried twice in a row, for example when the current
                        // and default languages are the same.
                        if (mdIdx == lastMd) continue; lastMd = mdIdx;
                        if (mdIdx < 0 || mdIdx >= entry.Length
                            || string.IsNullOrEmpty(entry[mdIdx])) continue;
                        string s = entry[mdIdx];
                        // Entries that are exactly "Item", "Block" or "Buff" are skipped and never
                        // returned.
                        if (s != "Item" && s != "Block" && s != "Buff") return s; }
                }
            }
        } catch {}
        return key;
    }

    internal static string LocalizationLanguageName(string locale)
    {
        // Normalises a locale to its language part. For example, "pt_BR" becomes "pt-BR", then
        // "pt", then "brazilian". Unknown codes give null, so lookups use the game's current
        // language.
        if (string.IsNullOrWhiteSpace(locale)) return null;
        string l = locale.Trim().Replace('_', '-');
        int dash = l.IndexOf('-');
        if (dash > 0) l = l.Substring(0, dash);
        switch (l.ToLowerInvariant()) {
            case "en": return "english";
            case "de": return "german";
            case "es": return "spanish";
            case "fr": return "french";
            case "ja": return "japanese";
            case "ko": return "koreana";
            case "pl": return "polish";
            case "pt": return "brazilian";
            case "ru": return "russian";
            case "zh": return "schinese";
            default: return null;
        }
    }

    internal static ItemStack[] BagStacks(object bag)
    {
        bool found;
        // Never returns null, so callers can iterate directly.
        return ContainerItems(bag, out found) ?? Array.Empty<ItemStack>();
    }

    internal static object SetBagStacks(object bag, ItemStack[] stacks)
    {
        // A bag that is a raw array cannot be mutated here, so the new array is returned and the
        // caller must store it. Otherwise SetSlots(stacks), SetSlots(stacks, true) or a public
        // "items" field is used, and the bag itself is returned even if no setter was found.
        if (bag is ItemStack[]) return stacks;
        if (bag == null) return null;
        Type type = bag.GetType();
        MethodInfo setter = type.GetMethod("SetSlots", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(ItemStack[]) }, null);
        if (setter != null) { setter.Invoke(bag, new object[] { stacks }); return bag; }
        setter = type.GetMethod("SetSlots", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(ItemStack[]), typeof(bool) }, null);
        if (setter != null) { setter.Invoke(bag, new object[] { stacks, true }); return bag; }
        FieldInfo field = type.GetField("items", BindingFlags.Public | BindingFlags.Instance);
        if (field != null) { field.SetValue(bag, stacks); return bag; }
        return bag;
    }

    internal static void SavePersistentPlayerData()
    {
        // Non-throwing wrapper: failures are only logged. Callers that must know whether the save
        // happened use the Checked variant.
        try { SavePersistentPlayerDataChecked(); }
        catch (Exception e) {
            Log.Warning("[CylaLix] V3Compat.SavePersistentPlayerData: " + e.Message);
        }
    }

    internal static void SavePersistentPlayerDataChecked()
    {
        GameManager gm = GameManager.Instance;
        if (gm == null) throw new InvalidOperationException("GameManager unavailable");
        Type t = gm.GetType();
        // Prefers GameManager.SavePersistentPlayerData(). Otherwise it calls the first
        // parameterless method found among the listed names on persistentPlayers. If neither
        // exists it throws MissingMethodException.
        MethodInfo m = t.GetMethod("SavePersistentPlayerData", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (m != null) { m.Invoke(gm, null); return; }
        object field = t.GetField("persistentPlayers", BindingFlags.Public | BindingFlags.Instance)?.GetValue(gm);
        if (field != null) {
            foreach (string name in new[] { "SavePersistentPlayerData", "Save", "SaveAll", "Write" }) {
                MethodInfo save = field.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (save != null) { save.Invoke(field, null); return; }
            }
        }
        throw new System.MissingMethodException("Persistent-player save method unavailable");
    }

    /// <summary>
    /// Only applies on v3 builds with a positive game stage and an item class that has Stats. It
    /// seeds a game random from the item's Seed (ushort or int, else Environment.TickCount) and
    /// runs AddGSStats. It returns whether the item now has any boosted stats.
    /// </summary>
    internal static bool ApplyMagnitude(object itemValue, int gameStage)
    {
        if (itemValue == null || gameStage <= 0) return false;
        if (!IsV3()) return false;
        try {
            Type ivt = itemValue.GetType();
            object cls = GetMember(itemValue, "ItemClass");
            if (cls == null) return false;
            FieldInfo statsField = cls.GetType().GetField("Stats", BindingFlags.Public | BindingFlags.Instance);
            if (statsField == null || statsField.GetValue(cls) == null) return false;

            Type rmType = Type.GetType("GameRandomManager, Assembly-CSharp") ?? FindType("GameRandomManager");
            if (rmType == null) return false;
            object rm = rmType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (rm == null) return false;

            int seed;
            object seedVal = GetMember(itemValue, "Seed");
            if (seedVal is ushort u) seed = u; else if (seedVal is int i) seed = i; else seed = Environment.TickCount;
            MethodInfo createSeeded = rmType.GetMethod("CreateGameRandom", BindingFlags.Public | BindingFlags.Instance, null,
                new Type[] { typeof(int) }, null);
            MethodInfo freeRandom = rmType.GetMethod("FreeGameRandom", BindingFlags.Public | BindingFlags.Instance);
            object random = createSeeded == null ? null : createSeeded.Invoke(rm, new object[] { seed });
            if (random == null) return false;
            // The random is returned to the manager in finally, even when AddGSStats is missing or
            // throws.
            try {
                MethodInfo gsStats = cls.GetType().GetMethod("AddGSStats", BindingFlags.Public | BindingFlags.Instance);
                if (gsStats == null) return false;
                gsStats.Invoke(cls, new object[] { itemValue, gameStage, random });
            } finally {
                freeRandom?.Invoke(rm, new object[] { random });
            }
            object hb = ivt.GetMethod("HasAnyBoostedStats", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)?.Invoke(itemValue, null);
            return hb is bool b && b;
        } catch (Exception e) {
            Log.Warning("[CylaLix] V3Compat.ApplyMagnitude: " + e.Message);
        }
        return false;
    }

    internal static object KillerFromEntity(object victimEntityAlive)
    {
        if (victimEntityAlive == null) return null;
        // Returns whatever entityThatKilledMe holds, or null.
        try { return GetMember(victimEntityAlive, "entityThatKilledMe"); } catch { return null; }
    }

    /// <summary>
    /// Prefers the localized name of the held item, then its plain item name. Every failure path
    /// returns "unknown".
    /// </summary>
    internal static string HoldingItemName(object playerEntity)
    {
        if (playerEntity == null) return "unknown";
        try {
            object inv = GetMember(playerEntity, "inventory");
            if (inv == null) return "unknown";
            object it = GetMember(inv, "holdingItem");
            if (it == null) return "unknown";
            Type ct = it.GetType();
            foreach (string name in new[] { "GetLocalizedItemName", "GetItemName" }) {
                try {
                    MethodInfo mi = ct.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    string res = mi != null ? mi.Invoke(it, null) as string : null;
                    if (!string.IsNullOrEmpty(res)) return res;
                } catch {}
            }
        } catch {}
        return "unknown";
    }

    /// <summary>
    /// Tries constructors in order: (Vector3i, BlockValue, bool, bool), then (int, Vector3i,
    /// BlockValue), which is the only form that uses clrIdx, then BlockValueRef-based forms with
    /// and without the two flags. It returns null with a warning when none fit.
    /// </summary>
    internal static BlockChangeInfo MakeBlockChange(int clrIdx, Vector3i pos, BlockValue bv, bool updateLight, bool onlyDamage)
    {
        Type t = typeof(BlockChangeInfo);
        ConstructorInfo ctor = t.GetConstructor(new Type[] { typeof(Vector3i), typeof(BlockValue), typeof(bool), typeof(bool) });
        if (ctor != null) return (BlockChangeInfo)ctor.Invoke(new object[] { pos, bv, updateLight, onlyDamage });

        ConstructorInfo oldCtor = t.GetConstructor(new Type[] { typeof(int), typeof(Vector3i), typeof(BlockValue) });
        if (oldCtor != null) return (BlockChangeInfo)oldCtor.Invoke(new object[] { clrIdx, pos, bv });

        Type brType = Type.GetType("BlockValueRef, Assembly-CSharp") ?? FindType("BlockValueRef");
        if (brType != null) {
            ConstructorInfo brCtor = brType.GetConstructor(new Type[] { typeof(Vector3i) });
            if (brCtor != null) {
                object br = brCtor.Invoke(new object[] { pos });
                ConstructorInfo c = t.GetConstructor(new Type[] { brType, typeof(BlockValue), typeof(bool), typeof(bool) });
                if (c != null) return (BlockChangeInfo)c.Invoke(new object[] { br, bv, updateLight, onlyDamage });
                ConstructorInfo c2 = t.GetConstructor(new Type[] { brType, typeof(BlockValue) });
                if (c2 != null) return (BlockChangeInfo)c2.Invoke(new object[] { br, bv });
            }
        }
        Log.Warning("[CylaLix] V3Compat.MakeBlockChange: no compatible BlockChangeInfo constructor found.");
        return null;
    }

    internal static Vector3i GetChangePos(BlockChangeInfo bci, out bool ok)
    {
        ok = false;
        if (bci == null) return Vector3i.zero;
        Type t = bci.GetType();

        // Reads the Vector3i "pos" field, else blockValueRef.BlockPosition, else TryGetBlockPos.
        // ok stays false, and Vector3i.zero is returned, when none yields a position.
        FieldInfo posF = t.GetField("pos");
        if (posF != null && posF.FieldType == typeof(Vector3i)) { ok = true; return (Vector3i)posF.GetValue(bci); }

        FieldInfo brF = t.GetField("blockValueRef");
        if (brF != null) {
            object br = brF.GetValue(bci);
            if (br != null) {
                FieldInfo bp = br.GetType().GetField("BlockPosition");
                if (bp != null && bp.FieldType == typeof(Vector3i)) { ok = true; return (Vector3i)bp.GetValue(br); }
                MethodInfo tryPos = br.GetType().GetMethod("TryGetBlockPos");
                if (tryPos != null) {
                    // The out parameter comes back through the arguments array after Invoke, so
                    // the position is read from p[0].
                    object[] p = new object[] { Vector3i.zero };
                    object r = tryPos.Invoke(br, p);
                    if (r is bool b && b) { ok = true; return (Vector3i)p[0]; }
                }
            }
        }
        return Vector3i.zero;
    }

    internal static int GetChangeClrIdx(BlockChangeInfo bci)
    {
        if (bci == null) return 0;
        FieldInfo f = bci.GetType().GetField("clrIdx");
        // Builds without an int clrIdx field give 0.
        if (f != null && f.FieldType == typeof(int)) return (int)f.GetValue(bci);
        return 0;
    }

    /// <summary>
    /// Picks the GetPOIAtPosition overload with the fewest parameters whose first parameter is a
    /// Vector3 and whose return type is PrefabInstance-compatible. Extra parameters take their
    /// defaults (Type.Missing when no usable default), true for bool, and null for reference or
    /// nullable types. Any other required value type throws.
    /// </summary>
    internal static PrefabInstance GetPoiAtPosition(World world, UnityEngine.Vector3 position)
    {
        if (world == null) return null;
        MethodInfo best = null;
        foreach (MethodInfo mi in world.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
            if (mi.Name != "GetPOIAtPosition") continue;
            ParameterInfo[] ps0 = mi.GetParameters();
            if (ps0.Length < 1 || ps0[0].ParameterType != typeof(UnityEngine.Vector3)) continue;
            if (!typeof(PrefabInstance).IsAssignableFrom(mi.ReturnType)) continue;
            if (best == null || ps0.Length < best.GetParameters().Length) best = mi;
        }
        if (best == null) throw new MissingMethodException(world.GetType().FullName, "GetPOIAtPosition");
        ParameterInfo[] ps = best.GetParameters();
        object[] args = new object[ps.Length];
        args[0] = position;
        for (int i = 1; i < ps.Length; i++) {
            var p = ps[i];
            if (p.HasDefaultValue) {
                object value = p.DefaultValue;
                args[i] = value == DBNull.Value || value == Missing.Value ? Type.Missing : value;
            } else if (p.ParameterType == typeof(bool)) {
                args[i] = true;
            } else if (!p.ParameterType.IsValueType || Nullable.GetUnderlyingType(p.ParameterType) != null) {
                args[i] = null;
            } else {
                throw new MissingMethodException("Unsupported required parameter on " +
                    world.GetType().FullName + ".GetPOIAtPosition: " + p.ParameterType.FullName);
            }
        }
        try {
            return best.Invoke(world, args) as PrefabInstance;
        } catch (TargetInvocationException tie) {
            // Unwraps the reflection wrapper so callers see the method's own exception.
            throw tie.InnerException ?? tie;
        }
    }

    internal static System.Collections.IList GetDynamicPrefabList(object decorator)
    {
        return ResolvePrefabList(decorator, "GetDynamicPrefabs", "allPrefabs");
    }

    internal static System.Collections.IList GetPoiPrefabList(object decorator)
    {
        return ResolvePrefabList(decorator, "GetPOIPrefabs", "poiPrefabs");
    }

    /// <summary>
    /// Merges the POI list first, then the dynamic list, keeping one instance per name,
    /// bounding-box origin and size, compared case-insensitively. For example, a prefab present in
    /// both lists appears once, as the POI entry.
    /// </summary>
    internal static System.Collections.Generic.List<PrefabInstance> GetCompletePrefabList(object decorator)
    {
        var result = new System.Collections.Generic.List<PrefabInstance>();
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        System.Action<System.Collections.IList> add = list =>
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i] as PrefabInstance;
                if (p == null) continue;
                try {
                    var min = p.boundingBoxPosition;
                    var size = p.boundingBoxSize;
                    string key = (p.name ?? p.prefab?.PrefabName ?? "POI") + "\n" +
                        min.x + "," + min.y + "," + min.z + "\n" + size.x + "," + size.y + "," + size.z;
                    if (seen.Add(key)) result.Add(p);
                } catch {}
            }
        };
        add(GetPoiPrefabList(decorator));
        add(GetDynamicPrefabList(decorator));
        return result;
    }

    /// <summary>
    /// Tries the parameterless method first, then a public field. Failures or non-list values give
    /// null, which the callers treat as an empty list.
    /// </summary>
    private static System.Collections.IList ResolvePrefabList(object decorator, string methodName, string fieldName)
    {
        if (decorator == null) return null;
        Type t = decorator.GetType();
        try {
            MethodInfo mi = t.GetMethod(methodName, Type.EmptyTypes);
            if (mi != null) return mi.Invoke(decorator, null) as System.Collections.IList;
        } catch {}
        try {
            FieldInfo fi = t.GetField(fieldName);
            if (fi != null) return fi.GetValue(decorator) as System.Collections.IList;
        } catch {}
        return null;
    }

    internal static class Map
    {
        private static Type _constants, _renderer;
        /// <summary>
        /// Types are cached only once found. A null result is searched for again on the next call.
        /// </summary>
        private static Type Constants() { return _constants ?? (_constants = FindType("MapRendering.Constants")); }
        private static Type Renderer() { return _renderer ?? (_renderer = FindType("MapRendering.MapRenderer")); }
        private static object StaticField(Type t, string name)
        {
            if (t == null) return null;
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Static);
            return f == null ? null : f.GetValue(null);
        }

        internal static string MapDirectory() { return StaticField(Constants(), "MapDirectory") as string ?? ""; }
        /// <summary>
        /// Missing constants default to a block size of 0 and 1 zoom level.
        /// </summary>
        internal static int MapBlockSize() { object v = StaticField(Constants(), "MapBlockSize"); return v is int i ? i : 0; }
        internal static int Zoomlevels() { object v = StaticField(Constants(), "Zoomlevels"); return v is int i ? i : 1; }

        internal static bool RendererHasInstance()
        {
            object b = Renderer()?.GetProperty("HasInstance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            return b is bool v && v;
        }

        internal static void RenderSingleChunk(object chunk)
        {
            if (chunk == null) return;
            MethodInfo mi = Renderer()?.GetMethod("RenderSingleChunk", BindingFlags.Public | BindingFlags.Static);
            // Rendering failures and a missing renderer are silently ignored.
            try { mi?.Invoke(null, new object[] { chunk }); } catch { }
        }

        internal static void GetMapColors(object chunk)
        {
            if (chunk == null) return;
            MethodInfo ms = chunk.GetType().GetMethod("GetMapColors",
                BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            try { ms?.Invoke(chunk, null); } catch { }
        }

        /// <summary>
        /// Thunks with concrete parameter types, so Delegate.CreateDelegate can bind them to the
        /// visitor's event delegate types.
        /// </summary>
        private delegate void VisitChunkThunk(
            Chunk chunk, int chunksVisited, int chunksTotal, float elapsedSeconds);
        private delegate void VisitDoneThunk(int chunks, float elapsedSeconds);

        /// <summary>
        /// Creates a MapVisitor over the given bounds, attaches both handlers before calling Start
        /// so no callback is missed, and returns the visitor's start and end positions as text, or
        /// "?" when unreadable.
        /// </summary>
        internal static (string, string) RunMapUncover(
            Vector3i worldMin, Vector3i worldMax,
            Action<object, int, int, float> onChunk, Action<int, float> onDone)
        {
            Type vt = FindType("MapVisitor");
            if (vt == null) throw new InvalidOperationException(
                "MapVisitor type not found (map rendering unavailable on this build)");
            object visitor = Activator.CreateInstance(vt, new object[] { worldMin, worldMax });
            WireEvent(vt, visitor, "OnVisitChunk", args =>
                onChunk.Invoke(args[0], (int)args[1], (int)args[2], (float)args[3]));
            WireEvent(vt, visitor, "OnVisitMapDone", args =>
                onDone.Invoke((int)args[0], (float)args[1]));
            vt.GetMethod("Start", BindingFlags.Public | BindingFlags.Instance)?.Invoke(visitor, null);
            Func<string, string> prop = name => GetMember(visitor, name)?.ToString() ?? "?";
            return (prop("WorldPosStart"), prop("WorldPosEnd"));
        }

        private static void WireEvent(Type vt, object visitor, string evName, Action<object[]> handler)
        {
            // A missing event, or a delegate signature that cannot be bridged, is left unwired
            // without error.
            EventInfo ev = vt.GetEvent(evName, BindingFlags.Public | BindingFlags.Instance);
            if (ev == null) return;
            Delegate forward = BuildForwarder(ev.EventHandlerType, handler);
            if (forward != null) ev.AddEventHandler(visitor, forward);
        }

        private static Delegate BuildForwarder(Type delType, Action<object[]> sink)
        {
            // Four-parameter events get the chunk thunk and two-parameter events get the done
            // thunk. With throwOnBindFailure false, a type mismatch returns null instead of
            // throwing.
            ParameterInfo[] ps = delType.GetMethod("Invoke").GetParameters();
            if (ps.Length == 4) {
                VisitChunkThunk thunk = (chunk, vis, total, sec) =>
                    sink(new object[] { chunk, vis, total, sec });
                return Delegate.CreateDelegate(delType, thunk.Target, thunk.Method, false);
            }
            if (ps.Length == 2) {
                VisitDoneThunk thunk = (chunksVisited, elapsed) =>
                    sink(new object[] { chunksVisited, elapsed });
                return Delegate.CreateDelegate(delType, thunk.Target, thunk.Method, false);
            }
            return null;
        }
    }
}
}
