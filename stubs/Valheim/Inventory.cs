// Stand-in for the game's Inventory: a plain replacement written for the Birdheim example and tests.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public string m_name = "";
    public Sprite m_bkg;
    public int m_width = 4;
    public int m_height = 4;
    public float m_totalWeight;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItems(string name, List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) items.Add(item);
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { slot = new Vector2i(x, y); return true; }
        slot = new Vector2i(-1, -1);
        return false;
    }

    private ItemDrop.ItemData FindFreeStack(string name, int quality)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize) return item;
        return null;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = 0;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality)
                room += other.m_shared.m_maxStackSize - other.m_stack;
        room += (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        return room >= stack;
    }

    // Adds the whole stack, merging into free stacks first; false (and nothing added) when it does not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        while (left > 0)
        {
            ItemDrop.ItemData free = FindFreeStack(item.m_shared.m_name, item.m_quality);
            if (free != null)
            {
                int moved = Mathf.Min(left, free.m_shared.m_maxStackSize - free.m_stack);
                free.m_stack += moved;
                left -= moved;
                continue;
            }
            FindEmptySlot(out Vector2i slot);
            ItemDrop.ItemData added = item.Clone();
            added.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            added.m_gridPos = slot;
            m_inventory.Add(added);
            left -= added.m_stack;
        }
        Changed();
        return true;
    }

    // Adds amount of the item at (x, y): onto the same item there, or into the empty slot.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool silent = false)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality
                || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData added = item.Clone();
            added.m_stack = amount;
            added.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(added);
        }
        if (!silent) Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int quality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (quality >= 0 && item.m_quality != quality)) continue;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Changed(bool updateWeight = true, bool callOnChanged = true)
    {
        if (updateWeight)
        {
            m_totalWeight = 0f;
            foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
        }
        if (callOnChanged) m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        // The version number written by Save is read and ignored here. The game uses it to read
        // older saves.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            var custom = new Dictionary<string, string>();
            int pairs = pkg.ReadInt();
            for (int j = 0; j < pairs; j++) custom[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
            item.m_durability = durability;
            item.m_gridPos = new Vector2i(x, y);
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed();
    }
}
