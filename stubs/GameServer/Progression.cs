// Stand-in for the game server: player progression (level, skill points, perks, books), entity
// stats, quests, challenges and crafting (recipes and the craft queue). Plain in-memory tables
// with the binary codecs the player save uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

public class ProgressionClass
{
    public enum ProgressionType { None, Attribute, Skill, Perk, Book, Crafting }

    public string Name;
    public string NameKey;
    public string DescKey;
    public string ParentName;
    public string Icon;
    public int MinLevel;
    public int MaxLevel;
    public int BaseCostToLevel = 1;
    public ProgressionType Type;

    public bool IsAttribute => Type == ProgressionType.Attribute;
    public bool IsSkill => Type == ProgressionType.Skill;
    public bool IsPerk => Type == ProgressionType.Perk;
    public bool IsBook => Type == ProgressionType.Book;
    public bool IsCrafting => Type == ProgressionType.Crafting;

    /// <summary>Skill points it costs to reach a level (books and crafting cost none).</summary>
    public int CalculatedCostForLevel(int _level)
    {
        if (IsBook || IsCrafting || IsSkill || _level <= MinLevel) return 0;
        return IsAttribute ? BaseCostToLevel * Math.Max(1, _level - 1) : BaseCostToLevel;
    }
}

public class ProgressionValue
{
    public string Name;
    public int Level;
    public int CostForNextLevel;
    public ProgressionClass ProgressionClass => Progression.ProgressionClasses.TryGetValue(Name, out var c) ? c : null;
}

public class Progression
{
    public const byte cVersion = 3;
    public static Dictionary<string, ProgressionClass> ProgressionClasses = new Dictionary<string, ProgressionClass>(StringComparer.Ordinal);

    public int Level = 1;
    public int ExpToNextLevel = 1000;
    public int ExpDeficit;
    public int SkillPoints;
    public bool bProgressionStatsChanged;
    public EntityAlive parent;
    private readonly Dictionary<string, ProgressionValue> values = new Dictionary<string, ProgressionValue>(StringComparer.Ordinal);

    static Progression()
    {
        Add("attStrength", ProgressionClass.ProgressionType.Attribute, null, 1, 10, 1);
        Add("attPerception", ProgressionClass.ProgressionType.Attribute, null, 1, 10, 1);
        Add("perkMiner", ProgressionClass.ProgressionType.Perk, "attStrength", 0, 5, 1);
        Add("perkDeadEye", ProgressionClass.ProgressionType.Perk, "attPerception", 0, 5, 1);
        Add("skillMining", ProgressionClass.ProgressionType.Skill, "attStrength", 0, 100, 0);
        Add("bookMiner", ProgressionClass.ProgressionType.Book, "attBooks", 0, 1, 0);
        Add("craftingTools", ProgressionClass.ProgressionType.Crafting, null, 1, 50, 0);
    }

    private static void Add(string _name, ProgressionClass.ProgressionType _type, string _parent, int _min, int _max, int _cost)
    {
        ProgressionClasses[_name] = new ProgressionClass
        {
            Name = _name, NameKey = _name, DescKey = _name + "Desc", ParentName = _parent, Icon = "ui_game_symbol_" + _name,
            Type = _type, MinLevel = _min, MaxLevel = _max, BaseCostToLevel = _cost
        };
    }

    public Progression() { ResetProgression(true, true, true); }
    public Progression(EntityAlive _parent) : this() { parent = _parent; }

    public ProgressionValue GetProgressionValue(string _name)
    {
        ProgressionValue v;
        if (_name == null) return null;
        if (values.TryGetValue(_name, out v)) return v;
        ProgressionClass c;
        if (!ProgressionClasses.TryGetValue(_name, out c)) return null;
        return values[_name] = new ProgressionValue { Name = _name, Level = c.MinLevel };
    }

    /// <summary>Puts perks/attributes (and optionally books and crafting) back to their minimum level.</summary>
    public void ResetProgression(bool _resetSkills = true, bool _resetBooks = false, bool _resetCrafting = false)
    {
        foreach (var c in ProgressionClasses.Values)
        {
            bool reset = c.IsBook ? _resetBooks : c.IsCrafting ? _resetCrafting : _resetSkills;
            if (!reset && values.ContainsKey(c.Name)) continue;
            values[c.Name] = new ProgressionValue { Name = c.Name, Level = c.MinLevel, CostForNextLevel = c.CalculatedCostForLevel(c.MinLevel + 1) };
        }
        bProgressionStatsChanged = true;
    }

    /// <summary>Adds experience; each filled level grants a skill point.</summary>
    public void AddLevelExp(int _exp)
    {
        int exp = _exp - ExpDeficit;
        ExpDeficit = Math.Max(0, -exp);
        while (exp > 0)
        {
            int step = Math.Min(exp, ExpToNextLevel);
            ExpToNextLevel -= step; exp -= step;
            if (ExpToNextLevel > 0) break;
            Level++; SkillPoints++;
            ExpToNextLevel = 1000 + Level * 100;
        }
        bProgressionStatsChanged = true;
    }

    /// <summary>Layout: version byte, UInt16 level, Int32 xp to next, UInt16 skill points, Int32 count,
    /// entries (sort byte, name, level byte, Int32 cost), then Int32 xp deficit.</summary>
    public void Write(BinaryWriter _bw)
    {
        _bw.Write(cVersion);
        _bw.Write((ushort)Level);
        _bw.Write(ExpToNextLevel);
        _bw.Write((ushort)SkillPoints);
        var list = values.Values.OrderBy(v => v.Name, StringComparer.Ordinal).ToList();
        _bw.Write(list.Count);
        byte order = 0;
        foreach (var v in list)
        {
            _bw.Write(order++);
            _bw.Write(v.Name);
            _bw.Write((byte)v.Level);
            _bw.Write(v.CostForNextLevel);
        }
        _bw.Write(ExpDeficit);
    }

    public static Progression Read(BinaryReader _br, EntityAlive _parent)
    {
        var p = new Progression(_parent);
        byte version = _br.ReadByte();
        p.Level = _br.ReadUInt16();
        p.ExpToNextLevel = _br.ReadInt32();
        p.SkillPoints = _br.ReadUInt16();
        int n = _br.ReadInt32();
        if (n < 0 || n > 10000) throw new InvalidDataException("invalid progression entry count " + n);
        for (int i = 0; i < n; i++)
        {
            _br.ReadByte();
            var v = new ProgressionValue { Name = _br.ReadString(), Level = _br.ReadByte(), CostForNextLevel = _br.ReadInt32() };
            p.values[v.Name] = v;
        }
        if (version > 2) p.ExpDeficit = _br.ReadInt32();
        return p;
    }

    public MemoryStream ToBlob() { return StreamUtils.ToBlob(w => Write(w)); }

    public static Progression FromBlob(MemoryStream _blob, EntityAlive _parent)
    {
        if (_blob == null || _blob.Length == 0) return new Progression(_parent);
        Progression p = null;
        StreamUtils.FromBlob(_blob, r => p = Read(r, _parent));
        return p;
    }
}

/// <summary>One bounded stat (health, stamina, ...).</summary>
public class Stat
{
    private float m_value;
    private float m_baseMax;
    public float MaxModifier;

    public Stat() : this(100f, 100f) { }
    public Stat(float _value, float _max) { m_baseMax = _max; m_value = _value; }

    public float Value { get => m_value; set => m_value = Math.Max(0f, Math.Min(value, Max)); }
    public float BaseMax { get => m_baseMax; set => m_baseMax = value; }
    public float Max => m_baseMax + MaxModifier;
    public float ModifiedMax => Max;

    internal void Write(BinaryWriter _bw) { _bw.Write(m_value); _bw.Write(m_baseMax); _bw.Write(MaxModifier); }
    internal static Stat Read(BinaryReader _br)
    {
        var s = new Stat { m_value = _br.ReadSingle(), m_baseMax = _br.ReadSingle() };
        s.MaxModifier = _br.ReadSingle();
        return s;
    }
}

/// <summary>The stats of a living entity.</summary>
public class EntityStats
{
    public Stat Health = new Stat(100f, 100f);
    public Stat Stamina = new Stat(100f, 100f);
    public Stat Food = new Stat(100f, 100f);
    public Stat Water = new Stat(100f, 100f);
    public float CoreTemp = 70f;

    public void Write(BinaryWriter _bw) { Health.Write(_bw); Stamina.Write(_bw); Food.Write(_bw); Water.Write(_bw); _bw.Write(CoreTemp); }
    public static EntityStats Read(BinaryReader _br)
    {
        return new EntityStats { Health = Stat.Read(_br), Stamina = Stat.Read(_br), Food = Stat.Read(_br), Water = Stat.Read(_br), CoreTemp = _br.ReadSingle() };
    }
}

public class Quest
{
    public enum QuestState { NotStarted, InProgress, ReadyForTurnIn, Completed, Failed }

    /// <summary>Quest ids this server knows.</summary>
    public static readonly HashSet<string> KnownQuests = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "quest_intro", "quest_fetch", "quest_clear" };

    public string ID;
    public QuestState CurrentState;
    public byte CurrentPhase;
    public int QuestCode;
    public int SharedOwnerID = -1;
    public UnityEngine.Vector3 Position;
    public List<string> Objectives = new List<string>();

    public Quest() { }
    public Quest(string _id) { ID = _id; }

    public void Write(BinaryWriter _bw)
    {
        _bw.Write(ID ?? ""); _bw.Write((byte)CurrentState); _bw.Write(CurrentPhase); _bw.Write(QuestCode); _bw.Write(SharedOwnerID);
        _bw.Write(Position.x); _bw.Write(Position.y); _bw.Write(Position.z);
        _bw.Write((byte)Objectives.Count);
        foreach (var o in Objectives) _bw.Write(o ?? "");
    }

    /// <summary>Reads one quest; objectives of a quest this server does not know are dropped with an error.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Read(BinaryReader _br)
    {
        ID = _br.ReadString(); CurrentState = (QuestState)_br.ReadByte(); CurrentPhase = _br.ReadByte();
        QuestCode = _br.ReadInt32(); SharedOwnerID = _br.ReadInt32();
        Position = new UnityEngine.Vector3(_br.ReadSingle(), _br.ReadSingle(), _br.ReadSingle());
        Objectives.Clear();
        int n = _br.ReadByte();
        for (int i = 0; i < n; i++) Objectives.Add(_br.ReadString());
        if (n > 0 && !KnownQuests.Contains(ID))
        {
            Objectives.Clear();
            Log.Error("Loading player quests: Quest with ID " + ID + ": Failed loading objectives");
        }
        // A quest under way in a POI restores its state there, which refreshes that POI's switches.
        if (CurrentState == QuestState.InProgress) GameManager.Instance?.World?.GetPOIAtPosition(Position, false)?.RefreshSwitchesInContainingPoi(this);
    }
}

public class QuestJournal
{
    public List<Quest> quests = new List<Quest>();

    public void Write(BinaryWriter _bw) { _bw.Write(quests.Count); foreach (var q in quests) q.Write(_bw); }
    public static QuestJournal Read(BinaryReader _br)
    {
        var j = new QuestJournal();
        int n = _br.ReadInt32();
        for (int i = 0; i < n; i++) { var q = new Quest(); q.Read(_br); j.quests.Add(q); }
        return j;
    }
}

namespace Challenges
{
    public enum ChallengeState { Active, Completed, Redeemed }

    public class ChallengeCategory
    {
        public static Dictionary<string, ChallengeCategory> s_ChallengeCategories = new Dictionary<string, ChallengeCategory>(StringComparer.Ordinal)
        {
            { "basics", new ChallengeCategory { Name = "basics", Title = "Basics" } },
            { "combat", new ChallengeCategory { Name = "combat", Title = "Combat" } }
        };
        public string Name;
        public string Title;
    }

    public class ChallengeGroup
    {
        public string Name;
        public string Title;
        public string Category;
    }

    public class ChallengeClass
    {
        public static Dictionary<string, ChallengeClass> s_Challenges = new Dictionary<string, ChallengeClass>(StringComparer.Ordinal);
        static ChallengeClass()
        {
            var basics = new ChallengeGroup { Name = "groupBasics", Title = "First steps", Category = "basics" };
            var combat = new ChallengeGroup { Name = "groupCombat", Title = "Fighting", Category = "combat" };
            Add(new ChallengeClass { Name = "challengeGatherWood", Title = "Gather wood", Description = "Gather 50 wood.", ChallengeGroup = basics, Icon = "resourceWood", MaxCount = 50 });
            Add(new ChallengeClass { Name = "challengeCraftClub", Title = "Craft a club", Description = "Craft a club.", ChallengeGroup = basics, Icon = "meleeClub", MaxCount = 1 });
            Add(new ChallengeClass { Name = "challengeKillZombies", Title = "Kill zombies", Description = "Kill 10 zombies.", ChallengeGroup = combat, Icon = "gunPistol", MaxCount = 10 });
        }
        private static void Add(ChallengeClass _c) { s_Challenges[_c.Name] = _c; }

        public string Name;
        public string Title;
        public string Description;
        public string Icon;
        public ChallengeGroup ChallengeGroup;
        public int MaxCount = 1;
    }

    public class ChallengeObjective
    {
        public string ObjectiveType = "Gather";
        public string DescriptionText;
        public int Current;
        public int MaxCount;
        public bool Complete => Current >= MaxCount;
        public string StatusText => Current + "/" + MaxCount;
    }

    public class Challenge
    {
        public ChallengeClass ChallengeClass;
        public ChallengeState ChallengeState;
        public bool IsTracked;
        public List<ChallengeObjective> ObjectiveList = new List<ChallengeObjective>();
        public ChallengeGroup ChallengeGroup => ChallengeClass?.ChallengeGroup;
        public float FillAmount => ObjectiveList.Count == 0 ? 0f : ObjectiveList.Average(o => o.MaxCount <= 0 ? 1f : Math.Min(1f, (float)o.Current / o.MaxCount));
    }
}

public class ChallengeJournal
{
    public List<Challenges.Challenge> Challenges = new List<Challenges.Challenge>();

    /// <summary>A fresh journal with every known challenge active and at zero.</summary>
    public ChallengeJournal()
    {
        foreach (var c in global::Challenges.ChallengeClass.s_Challenges.Values)
            Challenges.Add(New(c));
    }

    private static Challenges.Challenge New(Challenges.ChallengeClass _c)
    {
        var ch = new Challenges.Challenge { ChallengeClass = _c };
        ch.ObjectiveList.Add(new Challenges.ChallengeObjective { DescriptionText = _c.Description, MaxCount = _c.MaxCount });
        return ch;
    }

    public void Write(BinaryWriter _bw)
    {
        _bw.Write(Challenges.Count);
        foreach (var c in Challenges)
        {
            _bw.Write(c.ChallengeClass?.Name ?? ""); _bw.Write((byte)c.ChallengeState); _bw.Write(c.IsTracked);
            _bw.Write(c.ObjectiveList.Count > 0 ? c.ObjectiveList[0].Current : 0);
        }
    }

    public static ChallengeJournal Read(BinaryReader _br)
    {
        var j = new ChallengeJournal();
        j.Challenges.Clear();
        int n = _br.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            string name = _br.ReadString();
            var state = (Challenges.ChallengeState)_br.ReadByte();
            bool tracked = _br.ReadBoolean();
            int current = _br.ReadInt32();
            Challenges.ChallengeClass cls;
            if (!global::Challenges.ChallengeClass.s_Challenges.TryGetValue(name, out cls)) continue;
            var ch = New(cls);
            ch.ChallengeState = state; ch.IsTracked = tracked; ch.ObjectiveList[0].Current = current;
            j.Challenges.Add(ch);
        }
        return j;
    }
}

public class Recipe
{
    public string itemName;
    public int itemValueType;
    public int count = 1;
    public float craftingTime = 10f;
    public List<ItemStack> ingredients = new List<ItemStack>();

    public string GetName() { return itemName; }
}

public static class CraftingManager
{
    private static readonly List<Recipe> recipes = new List<Recipe>();

    static CraftingManager()
    {
        Add("meleeClub", 1, 10f, ("resourceWood", 8));
        Add("foodCan", 1, 5f, ("resourceScrapIron", 2));
        Add("ammo9mm", 10, 2f, ("resourceScrapIron", 3));
        Add("gunPistol", 1, 30f, ("resourceScrapIron", 40), ("resourceWood", 5));
        Add("medicalBandage", 1, 3f, ("resourceWood", 1));
    }

    private static void Add(string _item, int _count, float _time, params (string name, int count)[] _ingredients)
    {
        var ic = ItemClass.GetItemClass(_item);
        if (ic == null) return;
        var r = new Recipe { itemName = _item, itemValueType = ic.Id, count = _count, craftingTime = _time };
        foreach (var ing in _ingredients) r.ingredients.Add(new ItemStack(ItemClass.GetItem(ing.name), ing.count));
        recipes.Add(r);
    }

    public static Recipe GetRecipe(string _itemName)
    {
        return recipes.FirstOrDefault(r => string.Equals(r.itemName, _itemName, StringComparison.Ordinal));
    }

    public static List<Recipe> GetAllRecipes() { return recipes; }
}

public class RecipeQueueItem
{
    public Recipe Recipe;
    public short Multiplier = 1;
    public bool IsCrafting;
    public float CraftingTimeLeft;
    public float OneItemCraftTime;
    public ushort Quality;
    public int StartingEntityId = -1;
    public ItemValue RepairItem;
    public ushort AmountToRepair;
}

public class CraftingData
{
    public RecipeQueueItem[] RecipeQueueItems = new RecipeQueueItem[0];

    public void Write(BinaryWriter _bw)
    {
        _bw.Write((byte)RecipeQueueItems.Length);
        foreach (var q in RecipeQueueItems)
        {
            _bw.Write(q != null && q.Recipe != null);
            if (q == null || q.Recipe == null) continue;
            _bw.Write(q.Recipe.itemName ?? ""); _bw.Write(q.Recipe.itemValueType);
            _bw.Write(q.Multiplier); _bw.Write(q.IsCrafting); _bw.Write(q.CraftingTimeLeft); _bw.Write(q.OneItemCraftTime);
            _bw.Write(q.Quality); _bw.Write(q.StartingEntityId); _bw.Write(q.AmountToRepair);
            (q.RepairItem ?? new ItemValue()).Write(_bw);
        }
    }

    public static CraftingData Read(BinaryReader _br)
    {
        var d = new CraftingData { RecipeQueueItems = new RecipeQueueItem[_br.ReadByte()] };
        for (int i = 0; i < d.RecipeQueueItems.Length; i++)
        {
            if (!_br.ReadBoolean()) continue;
            string name = _br.ReadString();
            int type = _br.ReadInt32();
            var known = CraftingManager.GetRecipe(name);
            var recipe = new Recipe { itemName = name, itemValueType = type, count = known?.count ?? 1, craftingTime = known?.craftingTime ?? 1f };
            if (known != null) recipe.ingredients = known.ingredients.Select(s => s.Clone()).ToList();
            var q = new RecipeQueueItem { Recipe = recipe, Multiplier = _br.ReadInt16(), IsCrafting = _br.ReadBoolean(), CraftingTimeLeft = _br.ReadSingle(), OneItemCraftTime = _br.ReadSingle() };
            q.Quality = _br.ReadUInt16(); q.StartingEntityId = _br.ReadInt32(); q.AmountToRepair = _br.ReadUInt16();
            var repair = new ItemValue(); repair.Read(_br);
            q.RepairItem = repair.IsEmpty() ? null : repair;
            d.RecipeQueueItems[i] = q;
        }
        return d;
    }
}
