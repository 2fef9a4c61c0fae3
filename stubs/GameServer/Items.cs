// Stand-in for the game server: items. A small item table registered in memory (ItemClass and its
// subclasses), item values with quality, durability, mods and metadata, stacks, tags and actions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace XMLData.Item
{
    /// <summary>The data part of an item definition.</summary>
    public class ItemData
    {
        public string Name;
    }
}

public enum EnumCreativeMode { None, All, Player, Dev, Console }

public enum EquipmentSlots { Head, Chest, Hands, Legs, Feet, Count }

/// <summary>A configured value of an item class (null when the item does not define it).</summary>
public class DataItem<T>
{
    public T Value { get; set; }
    public DataItem(T _value) { Value = _value; }
}

public static class TagGroup
{
    public abstract class TagsGroupAbs { }
    public class Global : TagsGroupAbs { }
}

public struct FastTags<T> where T : TagGroup.TagsGroupAbs
{
    private readonly string[] tags;
    private FastTags(IEnumerable<string> _tags) { tags = _tags.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); }

    public static readonly FastTags<T> none = new FastTags<T>(new string[0]);

    public static FastTags<T> Parse(string _tags)
    {
        return new FastTags<T>((_tags ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0));
    }

    public bool IsEmpty => tags == null || tags.Length == 0;

    public bool Test_AnySet(FastTags<T> _other)
    {
        if (IsEmpty || _other.IsEmpty) return false;
        var mine = tags;
        return _other.tags.Any(t => mine.Contains(t, StringComparer.OrdinalIgnoreCase));
    }

    public bool Test_AllSet(FastTags<T> _other)
    {
        if (_other.IsEmpty) return true;
        var mine = tags ?? new string[0];
        return _other.tags.All(t => mine.Contains(t, StringComparer.OrdinalIgnoreCase));
    }

    public static FastTags<T> operator |(FastTags<T> _a, FastTags<T> _b)
    {
        return new FastTags<T>((_a.tags ?? new string[0]).Concat(_b.tags ?? new string[0]));
    }

    public override string ToString() { return string.Join(",", tags ?? new string[0]); }
}

public class ItemAction
{
    public ItemClass item;
    /// <summary>The meta value a freshly made item starts with (loaded rounds for guns).</summary>
    public virtual int GetInitialMeta(ItemValue _itemValue) { return 0; }
}

public class ItemActionRanged : ItemAction
{
    public string[] MagazineItemNames = new string[0];
    public int MagazineSize;
    public override int GetInitialMeta(ItemValue _itemValue) { return MagazineSize; }
}

public class ItemClass : XMLData.Item.ItemData
{
    public static ItemClass[] list = new ItemClass[0];
    public static Dictionary<string, ItemClass> nameToItem = new Dictionary<string, ItemClass>(StringComparer.Ordinal);

    public int Id;
    public DataItem<int> Stacknumber = new DataItem<int>(1);
    public DataItem<int> MaxUseTimes;
    public float EconomicValue;
    public EnumCreativeMode CreativeMode = EnumCreativeMode.Player;
    public ItemAction[] Actions = new ItemAction[0];
    public FastTags<TagGroup.Global> ItemTags = FastTags<TagGroup.Global>.none;
    public bool HasQuality;
    public int QualityMin = 1;
    public int CosmeticSlots;
    public string CustomIcon;
    public UnityEngine.Color CustomIconTint = new UnityEngine.Color(1f, 1f, 1f, 1f);

    static ItemClass() { RegisterDefaults(); }

    public string GetItemName() { return Name; }
    /// <summary>
    /// In this stub the localized name is the raw Name with no lookup, whereas the real class goes
    /// through the localization table, so text built from this method shows internal item names.
    /// </summary>
    public string GetLocalizedItemName() { return Name; }
    public string GetIconName() { return string.IsNullOrEmpty(CustomIcon) ? Name : CustomIcon; }
    public UnityEngine.Color GetIconTint(ItemValue _instance = null) { return CustomIconTint; }
    public bool IsBlock() { return Id < Block.ItemsStartHere; }

    public static ItemClass GetForId(int _id)
    {
        return _id >= 0 && _id < list.Length ? list[_id] : null;
    }

    public static ItemClass GetItemClass(string _itemName, bool _caseInsensitive = false)
    {
        if (string.IsNullOrEmpty(_itemName)) return null;
        ItemClass ic;
        if (nameToItem.TryGetValue(_itemName, out ic)) return ic;
        if (_caseInsensitive)
            foreach (var kv in nameToItem)
                if (string.Equals(kv.Key, _itemName, StringComparison.OrdinalIgnoreCase)) return kv.Value;
        return null;
    }

    /// <summary>A fresh value of the named item, or an empty value when no such item exists.</summary>
    public static ItemValue GetItem(string _itemName, bool _caseInsensitive = false)
    {
        var ic = GetItemClass(_itemName, _caseInsensitive);
        return ic == null ? new ItemValue() : new ItemValue(ic.Id, false);
    }

    /// <summary>Adds a class under the next free id (ids below Block.ItemsStartHere belong to blocks).</summary>
    public static T Register<T>(T _class) where T : ItemClass
    {
        int id = Math.Max(Block.ItemsStartHere, list.Length);
        if (id >= list.Length) Array.Resize(ref list, id + 1);
        _class.Id = id;
        list[id] = _class;
        nameToItem[_class.Name] = _class;
        return _class;
    }

    /// <summary>
    /// This stub builds its item table from a fixed set of definitions written in code, run once by
    /// the static constructor, while the real class fills its table from the item configuration
    /// loaded at startup. Ids follow registration order from Block.ItemsStartHere, so reordering
    /// these calls changes every id.
    /// </summary>
    private static void RegisterDefaults()
    {
        var global = (Func<string, FastTags<TagGroup.Global>>)FastTags<TagGroup.Global>.Parse;
        Register(new ItemClass { Name = "resourceWood", Stacknumber = new DataItem<int>(500), EconomicValue = 1f, ItemTags = global("resource") });
        Register(new ItemClass { Name = "resourceScrapIron", Stacknumber = new DataItem<int>(500), EconomicValue = 3f, ItemTags = global("resource") });
        Register(new ItemClass { Name = "foodCan", Stacknumber = new DataItem<int>(10), EconomicValue = 20f, ItemTags = global("food") });
        Register(new ItemClass { Name = "medicalBandage", Stacknumber = new DataItem<int>(10), EconomicValue = 15f, ItemTags = global("medical") });
        Register(new ItemClass { Name = "ammo9mm", Stacknumber = new DataItem<int>(300), EconomicValue = 2f, ItemTags = global("ammo") });
        Register(new ItemClass { Name = "landClaimBlock", Stacknumber = new DataItem<int>(1), EconomicValue = 500f, ItemTags = global("block,landclaim") });
        Register(new ItemClass
        {
            Name = "gunPistol", HasQuality = true, MaxUseTimes = new DataItem<int>(300), EconomicValue = 400f, CosmeticSlots = 1,
            ItemTags = global("gun,ranged"),
            Actions = new ItemAction[] { new ItemActionRanged { MagazineItemNames = new[] { "ammo9mm" }, MagazineSize = 15 } }
        });
        Register(new ItemClass { Name = "meleeClub", HasQuality = true, MaxUseTimes = new DataItem<int>(500), EconomicValue = 120f, CosmeticSlots = 1, ItemTags = global("melee"), Actions = new[] { new ItemAction() } });
        Register(new ItemClassArmor { Name = "armorHelmet", HasQuality = true, MaxUseTimes = new DataItem<int>(400), EconomicValue = 200f, EquipSlot = EquipmentSlots.Head, CosmeticSlots = 1, ItemTags = global("armor") });
        Register(new ItemClassArmor { Name = "armorJacket", HasQuality = true, MaxUseTimes = new DataItem<int>(400), EconomicValue = 250f, EquipSlot = EquipmentSlots.Chest, CosmeticSlots = 1, ItemTags = global("armor") });
        Register(new ItemClassArmor { Name = "armorBoots", HasQuality = true, MaxUseTimes = new DataItem<int>(400), EconomicValue = 150f, EquipSlot = EquipmentSlots.Feet, CosmeticSlots = 1, ItemTags = global("armor") });
        Register(new ItemClassModifier { Name = "modGunScope", EconomicValue = 300f, ItemTags = global("mod"), InstallableTags = global("gun"), DisallowedTags = global("melee") });
        Register(new ItemClassModifier { Name = "modArmorPlating", EconomicValue = 300f, ItemTags = global("mod"), InstallableTags = global("armor") });
        Register(new ItemClassModifier { Name = "modDyeRed", EconomicValue = 50f, ItemTags = global("mod,dye"), InstallableTags = global("gun,melee,armor") });
    }
}

public class ItemClassArmor : ItemClass
{
    public EquipmentSlots EquipSlot;
}

public class ItemClassModifier : ItemClass
{
    public static FastTags<TagGroup.Global> CosmeticModTypes = FastTags<TagGroup.Global>.Parse("dye");
    public FastTags<TagGroup.Global> InstallableTags = FastTags<TagGroup.Global>.none;
    public FastTags<TagGroup.Global> DisallowedTags = FastTags<TagGroup.Global>.none;
    public bool HasAnyTags(FastTags<TagGroup.Global> _tags) { return ItemTags.Test_AnySet(_tags); }
}

/// <summary>One rolled stat of an item.</summary>
public struct ItemStat
{
    public int type;
    public bool isBoosted;
    public short value;
}

/// <summary>A typed metadata entry stored on an item.</summary>
public class TypedMetadataValue
{
    public enum TypeTag { None, Integer, Float, String }
    public object value;
    public TypeTag typeTag;
    public TypedMetadataValue(object _value, TypeTag _tag) { value = _value; typeTag = _tag; }
}

public class ItemValue
{
    public int type;
    public ushort Quality;
    public float UseTimes;
    public int Meta;
    public byte SelectedAmmoTypeIndex;
    public byte Activated;
    public ushort Seed;
    public ItemStat[] Stats;
    public TextureFullArray TextureFullArray;
    public ItemValue[] Modifications = new ItemValue[0];
    public ItemValue[] CosmeticMods = new ItemValue[0];
    public Dictionary<string, TypedMetadataValue> Metadata;

    private static readonly Random rnd = new Random();

    public ItemValue() { }

    public ItemValue(int _type, bool _bCreateDefaultParts = false)
    {
        type = _type;
        var ic = ItemClass;
        if (ic == null) return;
        if (ic.HasQuality) Quality = (ushort)Math.Max(1, ic.QualityMin);
        Setup(ic);
    }

    /// <summary>
    /// This stub ignores _bCreateDefaultModItems and modInstallDescendingChance. Each named mod
    /// that resolves to a modifier class goes into the next free slot until the slots run out, with
    /// no chance roll. Quality is drawn uniformly from the clamped range.
    /// </summary>
    public ItemValue(int _type, int minQuality, int maxQuality, bool _bCreateDefaultModItems = false, string[] modsToInstall = null, float modInstallDescendingChance = 1f)
    {
        type = _type;
        var ic = ItemClass;
        if (ic == null) return;
        if (ic.HasQuality)
        {
            int lo = Math.Max(1, Math.Min(minQuality, maxQuality)), hi = Math.Max(lo, Math.Max(minQuality, maxQuality));
            lock (rnd) Quality = (ushort)rnd.Next(lo, hi + 1);
        }
        Setup(ic);
        if (modsToInstall != null)
        {
            int slot = 0;
            foreach (var name in modsToInstall)
            {
                var mod = ItemClass.GetItemClass(name) as ItemClassModifier;
                if (mod == null || slot >= Modifications.Length) continue;
                Modifications[slot++] = new ItemValue(mod.Id, false);
            }
        }
    }

    private void Setup(ItemClass _ic)
    {
        lock (rnd) Seed = (ushort)rnd.Next(1, ushort.MaxValue);
        Modifications = EmptyArray(CalcModSlotCount());
        CosmeticMods = EmptyArray(_ic.CosmeticSlots);
        Meta = 0;
    }

    private static ItemValue[] EmptyArray(int _n)
    {
        var r = new ItemValue[Math.Max(0, _n)];
        for (int i = 0; i < r.Length; i++) r[i] = new ItemValue();
        return r;
    }

    public ItemClass ItemClass => ItemClass.GetForId(type);
    public bool HasQuality => ItemClass != null && ItemClass.HasQuality;
    public int MaxUseTimes => ItemClass?.MaxUseTimes?.Value ?? 0;
    public bool IsEmpty() { return type <= 0; }

    /// <summary>Mod slots grow with quality: 1 at q1-2, 2 at q3-4, 3 at q5-6.</summary>
    public int CalcModSlotCount()
    {
        if (!HasQuality) return 0;
        return Math.Max(1, Math.Min(3, (Quality + 1) / 2));
    }

    public bool HasAnyBoostedStats() { return Stats != null && Stats.Any(s => s.isBoosted); }

    public ItemValue Clone()
    {
        var c = (ItemValue)MemberwiseClone();
        c.Stats = Stats == null ? null : (ItemStat[])Stats.Clone();
        c.Modifications = Modifications?.Select(m => m?.Clone()).ToArray();
        c.CosmeticMods = CosmeticMods?.Select(m => m?.Clone()).ToArray();
        c.Metadata = Metadata == null ? null : new Dictionary<string, TypedMetadataValue>(Metadata);
        c.TextureFullArray = new TextureFullArray { values = TextureFullArray.values == null ? null : (long[])TextureFullArray.values.Clone() };
        return c;
    }

    public bool Equals(ItemValue _other)
    {
        return _other != null && _other.type == type && _other.Quality == Quality;
    }

    public override string ToString()
    {
        return (ItemClass?.GetItemName() ?? ("item#" + type)) + (HasQuality ? " q" + Quality : "");
    }

    public void Write(BinaryWriter _bw)
    {
        _bw.Write(type);
        if (type <= 0) return;
        _bw.Write(Quality);
        _bw.Write(UseTimes);
        _bw.Write(Meta);
        _bw.Write(SelectedAmmoTypeIndex);
        _bw.Write(Activated);
        _bw.Write(Seed);
        _bw.Write(Stats == null ? -1 : Stats.Length);
        if (Stats != null) foreach (var s in Stats) { _bw.Write(s.type); _bw.Write(s.isBoosted); _bw.Write(s.value); }
        long[] tex = TextureFullArray.values ?? new long[0];
        _bw.Write((byte)tex.Length);
        foreach (long t in tex) _bw.Write(t);
        WriteMods(_bw, Modifications);
        WriteMods(_bw, CosmeticMods);
        _bw.Write(Metadata == null ? 0 : Metadata.Count);
        if (Metadata != null)
            foreach (var kv in Metadata)
            {
                _bw.Write(kv.Key);
                _bw.Write((byte)kv.Value.typeTag);
                _bw.Write(Convert.ToString(kv.Value.value, System.Globalization.CultureInfo.InvariantCulture) ?? "");
            }
    }

    private static void WriteMods(BinaryWriter _bw, ItemValue[] _mods)
    {
        _bw.Write((byte)(_mods == null ? 0 : _mods.Length));
        if (_mods != null) foreach (var m in _mods) (m ?? new ItemValue()).Write(_bw);
    }

    public void Read(BinaryReader _br)
    {
        type = _br.ReadInt32();
        if (type <= 0) { type = 0; return; }
        Quality = _br.ReadUInt16();
        UseTimes = _br.ReadSingle();
        Meta = _br.ReadInt32();
        SelectedAmmoTypeIndex = _br.ReadByte();
        Activated = _br.ReadByte();
        Seed = _br.ReadUInt16();
        int stats = _br.ReadInt32();
        Stats = stats < 0 ? null : new ItemStat[stats];
        for (int i = 0; i < stats; i++) Stats[i] = new ItemStat { type = _br.ReadInt32(), isBoosted = _br.ReadBoolean(), value = _br.ReadInt16() };
        var tex = new long[_br.ReadByte()];
        for (int i = 0; i < tex.Length; i++) tex[i] = _br.ReadInt64();
        TextureFullArray = new TextureFullArray { values = tex.Length == 0 ? null : tex };
        Modifications = ReadMods(_br);
        CosmeticMods = ReadMods(_br);
        int meta = _br.ReadInt32();
        Metadata = meta == 0 ? null : new Dictionary<string, TypedMetadataValue>();
        for (int i = 0; i < meta; i++)
        {
            string key = _br.ReadString();
            var tag = (TypedMetadataValue.TypeTag)_br.ReadByte();
            string text = _br.ReadString();
            object value = text;
            if (tag == TypedMetadataValue.TypeTag.Integer) value = int.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            else if (tag == TypedMetadataValue.TypeTag.Float) value = float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            Metadata[key] = new TypedMetadataValue(value, tag);
        }
    }

    private static ItemValue[] ReadMods(BinaryReader _br)
    {
        var mods = new ItemValue[_br.ReadByte()];
        for (int i = 0; i < mods.Length; i++) { mods[i] = new ItemValue(); mods[i].Read(_br); }
        return mods;
    }
}

public class ItemStack
{
    public ItemValue itemValue;
    public int count;

    public static ItemStack Empty => new ItemStack(new ItemValue(), 0);

    public ItemStack() { itemValue = new ItemValue(); }
    public ItemStack(ItemValue _itemValue, int _count) { itemValue = _itemValue ?? new ItemValue(); count = _count; }

    public bool IsEmpty() { return count <= 0 || itemValue == null || itemValue.IsEmpty(); }
    public void Clear() { itemValue = new ItemValue(); count = 0; }
    public ItemStack Clone() { return new ItemStack(itemValue?.Clone(), count); }

    public static ItemStack[] Clone(ItemStack[] _stacks)
    {
        if (_stacks == null) return null;
        var r = new ItemStack[_stacks.Length];
        for (int i = 0; i < r.Length; i++) r[i] = _stacks[i] == null ? Empty : _stacks[i].Clone();
        return r;
    }

    public static ItemStack[] CreateArray(int _size)
    {
        var r = new ItemStack[_size];
        for (int i = 0; i < _size; i++) r[i] = Empty;
        return r;
    }

    public override string ToString() { return IsEmpty() ? "empty" : itemValue + " x" + count; }

    public void Write(BinaryWriter _bw)
    {
        _bw.Write(IsEmpty() ? 0 : count);
        (IsEmpty() ? new ItemValue() : itemValue).Write(_bw);
    }

    public ItemStack Read(BinaryReader _br)
    {
        count = _br.ReadInt32();
        itemValue = new ItemValue();
        itemValue.Read(_br);
        return this;
    }

    internal static void WriteArray(BinaryWriter _bw, ItemStack[] _stacks)
    {
        _bw.Write((ushort)_stacks.Length);
        foreach (var s in _stacks) (s ?? Empty).Write(_bw);
    }

    internal static ItemStack[] ReadArray(BinaryReader _br)
    {
        var r = new ItemStack[_br.ReadUInt16()];
        for (int i = 0; i < r.Length; i++) r[i] = new ItemStack().Read(_br);
        return r;
    }
}
