// Stand-in for the game server: item containers of a player (belt inventory, backpack bag,
// equipment slots) and the item grid they and storage crates share. Each has a binary codec so
// it can be stored in a player save and read back.
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// ItemStackGrid holds a slot array with one lock flag per slot. AddItem first tops up stacks of
/// the same item type, then fills empty slots, capping each stack at the item class's stack size (1
/// when unknown), and sets Touched when anything moved. A grid serializes as its item array, a
/// ushort lock count and one bool per lock. Reading sizes the locks to the larger of that count and
/// the slot count. Inventory wraps the grid between a version byte, which reading skips, and a
/// selected-slot byte, which is clamped to the slots. Bag writes the grid alone. Equipment writes a
/// slot-count byte and then each value; empty slots are written as empty values and read back as
/// null.
/// </summary>
public interface IItemStackGridHolder { }

public class XUiC_ItemStack
{
    public enum StackLocationTypes { Backpack, ToolBelt, LootContainer, Equipment, Creative, Vehicle, Workstation, Merge }
}

public class ItemStackGrid
{
    public ItemStack[] items;
    public PackedBoolArray SlotLocks;
    public bool Touched;
    public bool PlayerOwned;
    public IItemStackGridHolder Holder;

    public ItemStackGrid(int _size) { items = ItemStack.CreateArray(_size); SlotLocks = new PackedBoolArray(_size); }
    public ItemStackGrid(ItemStack[] _items) { items = _items ?? new ItemStack[0]; SlotLocks = new PackedBoolArray(items.Length); }

    public ItemStack[] GetSlots() { return items; }
    public void SetSlots(ItemStack[] _items) { items = _items; Touched = true; }
    public void UpdateSlot(int _idx, ItemStack _stack) { if (_idx >= 0 && _idx < items.Length) { items[_idx] = _stack ?? ItemStack.Empty; Touched = true; } }

    /// <summary>Puts a stack into matching stacks first, then into empty slots. Returns the count that did not fit.</summary>
    public int AddItem(ItemStack _stack)
    {
        int left = _stack.count;
        int max = _stack.itemValue.ItemClass?.Stacknumber?.Value ?? 1;
        for (int i = 0; i < items.Length && left > 0; i++)
        {
            var s = items[i];
            if (s == null || s.IsEmpty() || s.itemValue.type != _stack.itemValue.type || s.count >= max) continue;
            int put = Math.Min(left, max - s.count);
            s.count += put; left -= put;
        }
        for (int i = 0; i < items.Length && left > 0; i++)
        {
            if (items[i] != null && !items[i].IsEmpty()) continue;
            int put = Math.Min(left, max);
            items[i] = new ItemStack(_stack.itemValue.Clone(), put);
            left -= put;
        }
        if (left != _stack.count) Touched = true;
        return left;
    }

    public void Write(PooledBinaryWriter _bw, StreamModeWrite _mode) { Write((BinaryWriter)_bw); }

    internal void Write(BinaryWriter _bw)
    {
        ItemStack.WriteArray(_bw, items);
        _bw.Write((ushort)SlotLocks.Length);
        for (int i = 0; i < SlotLocks.Length; i++) _bw.Write(SlotLocks[i]);
    }

    public static ItemStackGrid Read(PooledBinaryReader _br, StreamModeRead _mode) { return Read((BinaryReader)_br); }

    internal static ItemStackGrid Read(BinaryReader _br)
    {
        var grid = new ItemStackGrid(ItemStack.ReadArray(_br));
        int locks = _br.ReadUInt16();
        grid.SlotLocks = new PackedBoolArray(Math.Max(locks, grid.items.Length));
        for (int i = 0; i < locks; i++) grid.SlotLocks[i] = _br.ReadBoolean();
        return grid;
    }
}

/// <summary>The belt (toolbelt) with the slot in hand.</summary>
public class Inventory
{
    public const int cDefaultSize = 10;
    public ItemStack[] items;
    public int holdingItemIdx;

    public Inventory() : this(new ItemStackGrid(cDefaultSize), 0) { }
    public Inventory(ItemStackGrid _grid, int _selectedSlot)
    {
        items = _grid?.items ?? ItemStack.CreateArray(cDefaultSize);
        holdingItemIdx = Math.Max(0, Math.Min(_selectedSlot, Math.Max(0, items.Length - 1)));
    }

    public int SelectedSlot => holdingItemIdx;
    public ItemStack holdingItemStack => GetItem(holdingItemIdx);
    public ItemValue holdingItemItemValue => holdingItemStack.itemValue;
    public ItemClass holdingItem => holdingItemItemValue.ItemClass;

    public ItemStack GetItem(int _idx) { return _idx >= 0 && _idx < items.Length && items[_idx] != null ? items[_idx] : ItemStack.Empty; }
    public int GetItemCount() { return items.Length; }
    public ItemStack[] GetSlots() { return items; }
    public void SetSlots(ItemStack[] _items) { items = _items; }
    public void SetHoldingItemIdx(int _idx) { if (_idx >= 0 && _idx < items.Length) holdingItemIdx = _idx; }

    public void SetItem(int _idx, ItemValue _itemValue, int _count, bool _notifyListeners = true)
    {
        if (_idx < 0 || _idx >= items.Length) return;
        items[_idx] = _itemValue == null || _itemValue.IsEmpty() || _count <= 0 ? ItemStack.Empty : new ItemStack(_itemValue, _count);
    }

    public void Clear() { for (int i = 0; i < items.Length; i++) items[i] = ItemStack.Empty; }

    /// <summary>Layout: version byte, item grid, selected slot byte.</summary>
    public void Write(PooledBinaryWriter _bw, StreamModeWrite _mode) { Write((BinaryWriter)_bw); }

    internal void Write(BinaryWriter _bw)
    {
        _bw.Write((byte)1);
        new ItemStackGrid(items).Write(_bw);
        _bw.Write((byte)holdingItemIdx);
    }

    internal static Inventory Read(BinaryReader _br)
    {
        _br.ReadByte();
        var grid = ItemStackGrid.Read(_br);
        return new Inventory(grid, _br.ReadByte());
    }
}

/// <summary>The backpack.</summary>
public class Bag
{
    public const int cDefaultSize = 45;
    public ItemStackGrid ItemGrid;

    public Bag() : this(new ItemStackGrid(cDefaultSize)) { }
    public Bag(ItemStackGrid _grid) { ItemGrid = _grid ?? new ItemStackGrid(cDefaultSize); }

    public ItemStack[] GetSlots() { return ItemGrid.items; }
    public void SetSlots(ItemStack[] _items) { ItemGrid.SetSlots(_items); }
    public int AddItem(ItemStack _stack) { return ItemGrid.AddItem(_stack); }
    public void Clear() { ItemGrid.SetSlots(ItemStack.CreateArray(ItemGrid.items.Length)); }

    public void Write(PooledBinaryWriter _bw, StreamModeWrite _mode) { ItemGrid.Write(_bw); }

    public static Bag Read(PooledBinaryReader _br, XUiC_ItemStack.StackLocationTypes _location, StreamModeRead _mode, IItemStackGridHolder _holder)
    {
        var grid = ItemStackGrid.Read(_br);
        grid.Holder = _holder;
        return new Bag(grid);
    }
}

/// <summary>Worn items, one per slot; a slot holds null when empty.</summary>
public class Equipment
{
    public ItemValue[] m_slots = new ItemValue[(int)EquipmentSlots.Count];

    public int GetSlotCount() { return m_slots.Length; }
    public ItemValue GetSlotItem(int _idx) { return _idx >= 0 && _idx < m_slots.Length ? m_slots[_idx] : null; }
    public ItemValue GetSlotItemOrNone(int _idx) { return GetSlotItem(_idx) ?? new ItemValue(); }

    public void SetSlotItem(int _idx, ItemValue _value, bool _isLocal = true)
    {
        if (_idx < 0 || _idx >= m_slots.Length) return;
        m_slots[_idx] = _value == null || _value.IsEmpty() ? null : _value;
    }

    public void Clear() { for (int i = 0; i < m_slots.Length; i++) m_slots[i] = null; }

    public void Write(PooledBinaryWriter _bw, StreamModeWrite _mode) { Write((BinaryWriter)_bw); }

    internal void Write(BinaryWriter _bw)
    {
        _bw.Write((byte)m_slots.Length);
        foreach (var v in m_slots) (v ?? new ItemValue()).Write(_bw);
    }

    public static Equipment Read(PooledBinaryReader _br, StreamModeRead _mode) { return Read((BinaryReader)_br); }

    internal static Equipment Read(BinaryReader _br)
    {
        var e = new Equipment();
        int n = _br.ReadByte();
        e.m_slots = new ItemValue[Math.Max(n, (int)EquipmentSlots.Count)];
        for (int i = 0; i < n; i++)
        {
            var v = new ItemValue();
            v.Read(_br);
            e.m_slots[i] = v.IsEmpty() ? null : v;
        }
        return e;
    }
}
