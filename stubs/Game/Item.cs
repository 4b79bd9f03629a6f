// Stand-in for the host game (Assembly-CSharp.dll): Item with its per-item data entries, and Backpack. Not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Item : MonoBehaviour
{
    [Flags]
    public enum ItemTags
    {
        NoThrowSpin = 1
    }

    public Collider[] colliders;
    public Rigidbody rig;
    public float mass = 0.5f;
    public float throwForceMultiplier = 1f;
    public ItemTags itemTags;
    public bool canUseOnFriend;

    // HOST: whether the item has a secondary use (read through CanUseSecondary).
    [SerializeField] internal bool hasSecondaryUse;

    // Runtime item data; entries appear when first asked for with GetData.
    [NonSerialized] private Dictionary<DataEntryKey, ItemDataEntry> _data;

    public bool CanUseSecondary()
    {
        return hasSecondaryUse;
    }

    public bool HasData(DataEntryKey key)
    {
        return _data != null && _data.ContainsKey(key);
    }

    public T GetData<T>(DataEntryKey key) where T : ItemDataEntry, new()
    {
        if (_data == null) _data = new Dictionary<DataEntryKey, ItemDataEntry>();
        ItemDataEntry entry;
        if (_data.TryGetValue(key, out entry) && entry is T typed) return typed;
        T created = new T();
        _data[key] = created;
        return created;
    }

    public static bool TryGetItemFromCollider(Collider collider, out Item item)
    {
        item = collider != null ? collider.GetComponentInParent<Item>() : null;
        return item != null;
    }
}

public enum DataEntryKey
{
    FuseTime,
    Lit
}

public abstract class ItemDataEntry
{
}

public class BoolItemData : ItemDataEntry
{
    public bool Value;
}

public class FloatItemData : ItemDataEntry
{
    public float Value;
}

public class Backpack : Item
{
    public BackpackSlot.BackpackType backpackType;
}

public class BackpackSlot
{
    public enum BackpackType
    {
        Small,
        Large,
        Fanny
    }
}
