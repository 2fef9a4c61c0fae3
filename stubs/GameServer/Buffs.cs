// Stand-in for the game server: buffs and custom variables (cvars) of an entity. A small buff
// table registered in memory, active buffs with durations, cvars with a binary codec that is
// stored in the player save (buffData).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

/// <summary>
/// Keeps an entity's buffs and cvars in memory, over a table of five buffs registered when
/// BuffManager is first used, two of them without an end. Buff time counts up in ElapsedSeconds, so
/// a requested duration is stored as DurationMax minus that duration, and Update drops buffs that
/// expired or are flagged for removal. Write and Read carry the buffs and cvars as one binary
/// record, and Read leaves out any buff whose name is not in the table.
/// </summary>
public enum CVarOperation { set, add, subtract, multiply, divide }

public class BuffClass
{
    public string Name;
    public string LocalizedName;
    public string Description;
    public string DisplayValueCVar;
    /// <summary>Seconds the buff lasts; 0 or less lasts until removed.</summary>
    public float DurationMax;

    public BuffClass(string _name) { Name = _name; LocalizedName = _name; Description = ""; }
}

public static class BuffManager
{
    public static Dictionary<string, BuffClass> Buffs = new Dictionary<string, BuffClass>(StringComparer.OrdinalIgnoreCase);

    static BuffManager()
    {
        Register(new BuffClass("buffWellFed") { LocalizedName = "Well Fed", Description = "Stamina regenerates faster.", DisplayValueCVar = ".foodStaminaDisplay", DurationMax = 300f });
        Register(new BuffClass("buffHealing") { LocalizedName = "Healing", Description = "Health regenerates over time.", DurationMax = 60f });
        Register(new BuffClass("buffSunscreen") { LocalizedName = "Sunscreen", Description = "Protects from heat.", DurationMax = 600f });
        Register(new BuffClass("buffClaimVisitor") { LocalizedName = "Visitor", Description = "Inside someone else's land claim." });
        Register(new BuffClass("buffGodMode") { LocalizedName = "God Mode", Description = "Takes no damage." });
    }

    public static void Register(BuffClass _buff) { Buffs[_buff.Name] = _buff; }

    public static BuffClass GetBuff(string _name)
    {
        BuffClass b;
        return _name != null && Buffs.TryGetValue(_name, out b) ? b : null;
    }
}

public class BuffValue
{
    private BuffClass cachedBuff;
    public string BuffName;
    public int InstigatorId;
    public float ElapsedSeconds;
    public bool Remove;

    public BuffValue(string _name, int _instigatorId) { BuffName = _name; InstigatorId = _instigatorId; }

    public BuffClass BuffClass => cachedBuff ?? (cachedBuff = BuffManager.GetBuff(BuffName));

    /// <summary>Seconds left (0 for buffs without an end).</summary>
    public float DurationInSeconds
    {
        get { var c = BuffClass; return c == null || c.DurationMax <= 0f ? 0f : c.DurationMax - ElapsedSeconds; }
    }

    public bool Expired { get { var c = BuffClass; return c != null && c.DurationMax > 0f && ElapsedSeconds >= c.DurationMax; } }
}

public class EntityBuffs
{
    public enum BuffStatus { Added, FailedInvalidName, FailedImmune, FailedEntityDead }

    public EntityAlive parent;
    public List<BuffValue> ActiveBuffs = new List<BuffValue>();
    public Dictionary<string, float> CVars = new Dictionary<string, float>();
    public Dictionary<string, float> CVarsLastNetSync = new Dictionary<string, float>();
    public HashSet<string> TrackedCVars = new HashSet<string>();
    public List<string> CVarsToSend = new List<string>();

    public EntityBuffs(EntityAlive _parent) { parent = _parent; }

    public BuffStatus AddBuff(string _name, int _instigatorId = -1, bool _netSync = true, bool _fromElectrical = false, float _buffDuration = -1f)
    {
        var cls = BuffManager.GetBuff(_name);
        if (cls == null) return BuffStatus.FailedInvalidName;
        var existing = GetBuff(_name);
        if (existing != null) { existing.ElapsedSeconds = 0f; return BuffStatus.Added; }
        var value = new BuffValue(cls.Name, _instigatorId);
        if (_buffDuration > 0f) value.ElapsedSeconds = Math.Max(0f, cls.DurationMax - _buffDuration);
        ActiveBuffs.Add(value);
        return BuffStatus.Added;
    }

    /// <summary>Adds (or refreshes) a buff with a given duration, as sent to the clients.</summary>
    public void AddBuffNetwork(string _buffName, float _duration, Vector3i _instigatorPos, int _instigatorId)
    {
        var value = GetBuff(_buffName);
        if (value == null)
        {
            if (AddBuff(_buffName, _instigatorId, true, false, _duration) != BuffStatus.Added) return;
            value = GetBuff(_buffName);
        }
        var cls = value.BuffClass;
        value.ElapsedSeconds = cls != null && cls.DurationMax > 0f ? Math.Max(0f, cls.DurationMax - _duration) : 0f;
    }

    public BuffValue GetBuff(string _name)
    {
        return ActiveBuffs.FirstOrDefault(b => string.Equals(b.BuffName, _name, StringComparison.OrdinalIgnoreCase) && !b.Remove);
    }

    public bool HasBuff(string _name) { return GetBuff(_name) != null; }

    public void RemoveBuff(string _name, bool _netSync = true)
    {
        ActiveBuffs.RemoveAll(b => string.Equals(b.BuffName, _name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Advances buff time and drops the buffs that ran out.</summary>
    public void Update(float _deltaTime)
    {
        foreach (var b in ActiveBuffs) b.ElapsedSeconds += _deltaTime;
        ActiveBuffs.RemoveAll(b => b.Expired || b.Remove);
    }

    public float GetCustomVar(string _name)
    {
        float v;
        return _name != null && CVars.TryGetValue(_name, out v) ? v : 0f;
    }

    public bool HasCustomVar(string _name) { return _name != null && CVars.ContainsKey(_name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCustomVar(string _name, float _value, bool _netSync = true, CVarOperation _operation = CVarOperation.set)
    {
        if (string.IsNullOrEmpty(_name)) return;
        float old = GetCustomVar(_name);
        float v = _value;
        switch (_operation)
        {
            case CVarOperation.add: v = old + _value; break;
            case CVarOperation.subtract: v = old - _value; break;
            case CVarOperation.multiply: v = old * _value; break;
            case CVarOperation.divide: v = _value == 0f ? 0f : old / _value; break;
        }
        CVars[_name] = v;
        if (_netSync && !CVarsToSend.Contains(_name)) CVarsToSend.Add(_name);
    }

    public void SetCustomVarNetwork(string _name, float _value)
    {
        SetCustomVar(_name, _value, true, CVarOperation.set);
        CVarsLastNetSync[_name] = _value;
    }

    public IEnumerable<KeyValuePair<string, float>> EnumerateCustomVars()
    {
        return CVars.ToList();
    }

    /// <summary>Layout: version byte, buff count, buffs (name, elapsed, instigator), then the cvars
    /// as a UInt16 count and (name, value) pairs, last in the record.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(BinaryWriter _bw, bool _netSync)
    {
        _bw.Write((byte)1);
        var buffs = ActiveBuffs.Where(b => !b.Remove).ToList();
        _bw.Write(buffs.Count);
        foreach (var b in buffs) { _bw.Write(b.BuffName ?? ""); _bw.Write(b.ElapsedSeconds); _bw.Write(b.InstigatorId); }
        var vars = CVars.ToList();
        _bw.Write((ushort)vars.Count);
        foreach (var kv in vars) { _bw.Write(kv.Key); _bw.Write(kv.Value); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Read(BinaryReader _br)
    {
        _br.ReadByte();
        ActiveBuffs.Clear();
        int n = _br.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            var b = new BuffValue(_br.ReadString(), 0) { ElapsedSeconds = _br.ReadSingle() };
            b.InstigatorId = _br.ReadInt32();
            if (b.BuffClass != null) ActiveBuffs.Add(b);
        }
        CVars.Clear();
        int vars = _br.ReadUInt16();
        for (int i = 0; i < vars; i++)
        {
            string name = _br.ReadString();
            SetCustomVar(name, _br.ReadSingle(), false, CVarOperation.set);
        }
    }
}
