// Stand-in for the game's ItemDrop: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Stands in for the game's dropped item, with its item data, tooltip text and save and load of
/// item fields through the network object's ZDO under plain key names. Load copies the ZDO into
/// m_itemData once per ownership, or saves the local data when the ZDO has no stack yet. DropItem
/// clones item data into a new instance of the drop prefab and saves it.
/// </summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
        public int m_value;
        public float m_movementModifier;
        public string m_setName = "";
            public float m_scaleByQuality;
            public float m_scaleWeightByQuality;
            public bool m_questItem;
            public bool m_teleportable = true;
            public float m_food;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public PieceTable m_buildPieces;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public EffectList m_blockEffect = new EffectList();
            public Attack m_attack = new Attack();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() =>
            m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        /// <summary>
        /// Weight is the base weight times the stack only, with m_scaleWeightByQuality ignored,
        /// whereas the game raises the weight of higher-quality items by that factor.
        /// </summary>
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_variant == other.m_variant;

        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public Vector3 GetScale() => GetScale(m_quality);

        public Vector3 GetScale(float quality)
        {
            float scale = 1f + (quality - 1f) * m_shared.m_scaleByQuality;
            return new Vector3(scale, scale, scale);
        }

        public bool IsEquipable() =>
            m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest
                or ItemType.Legs or ItemType.Hands or ItemType.TwoHandedWeapon or ItemType.Torch or ItemType.Shoulder or ItemType.Utility
                or ItemType.Tool or ItemType.TwoHandedWeaponLeft or ItemType.Trinket or ItemType.Ammo;

        public string GetTooltip() => GetTooltip(this, m_quality, false, m_worldLevel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            // The text covers only name, description, stack, weight, quality, durability,
            // teleport, damage and crafter, far fewer lines than the game's item tooltip.
            var text = new StringBuilder();
            text.Append(item.m_shared.m_name).Append('\n');
            if (!string.IsNullOrEmpty(item.m_shared.m_description)) text.Append(item.m_shared.m_description).Append('\n');
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (item.m_shared.m_maxStackSize > 1) text.Append("$item_stack: ").Append(stack).Append('/').Append(item.m_shared.m_maxStackSize).Append('\n');
            text.Append("$item_weight: ").Append((item.m_shared.m_weight * stack).ToString("0.0")).Append('\n');
            if (item.m_shared.m_maxQuality > 1) text.Append("$item_quality: ").Append(qualityLevel).Append('\n');
            if (item.m_shared.m_useDurability)
                text.Append("$item_durability: ").Append(Mathf.CeilToInt(item.m_durability)).Append('/').Append(Mathf.CeilToInt(item.GetMaxDurability())).Append('\n');
            if (!item.m_shared.m_teleportable) text.Append("$item_noteleport\n");
            float damage = item.m_shared.m_damages.GetTotalDamage() + Mathf.Max(0, qualityLevel - 1) * item.m_shared.m_damagesPerLevel.GetTotalDamage();
            if (damage > 0f) text.Append("$inventory_damage: ").Append(damage.ToString("0")).Append('\n');
            if (!string.IsNullOrEmpty(item.m_crafterName)) text.Append("$item_crafter: ").Append(item.m_crafterName).Append('\n');
            return text.ToString().TrimEnd('\n');
        }
    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public float m_spawnTime;
    public ZNetView m_nview;
    public Rigidbody m_body;
    private bool m_haveLoaded;
    private float m_lastOwnerRequest;

    public void Awake()
    {
        // The item drops as the database's prefab of its name (a reference to itself in the prefab became this copy).
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null || m_itemData.m_dropPrefab == gameObject) m_itemData.m_dropPrefab = prefab;
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_spawnTime = Time.time;
        s_instances.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat("spawntime", 0f) == 0f) m_nview.GetZDO().Set("spawntime", (float)ZNet.instance.GetTimeSeconds() + 0.001f);
            m_nview.Register("RequestOwn", RPC_RequestOwn);
            Load();
        }
    }

    public void OnDestroy() => s_instances.Remove(this);

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
        if (m_nview.IsOwner() && m_autoDestroy) TimedDestruction();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TimedDestruction()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float born = m_nview.GetZDO().GetFloat("spawntime", 0f);
        // Besides time and nearby players, there is no check for lying inside a player base, which
        // in the game keeps a drop from being removed.
        if (born > 0f && ZNet.instance.GetTimeSeconds() - born > 3600.0 && Player.GetClosestPlayer(transform.position, 25f) == null)
            ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>
    /// Always false here, unlike the game, which reports whether the drop is stuck in tar.
    /// </summary>
    public bool InTar() => false;

    public bool IsPiece() => GetComponent<Piece>() != null;

    public string GetHoverText()
    {
        string name = GetHoverName();
        if (m_itemData.m_quality > 1) name += "[" + m_itemData.m_quality + "]";
        if (m_itemData.m_stack > 1) name += " x" + m_itemData.m_stack;
        return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        return Pickup(character);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    public bool Pickup(Humanoid character)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        Load();
        if (!character.GetInventory().AddItem(m_itemData.Clone())) return false;
        character.m_pickupEffects.Create(transform.position, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public void RequestOwn()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner() || Time.time - m_lastOwnerRequest < 0.2f) return;
        m_lastOwnerRequest = Time.time;
        m_nview.InvokeRPC("RequestOwn");
    }

    private void RPC_RequestOwn(long uid)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(uid);
    }

    public void SetStack(int stack)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);
        Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        transform.localScale = m_itemData.GetScale();
    }

    public void OnPlayerDrop()
    {
        m_autoPickup = false;
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        SaveToZDO(m_itemData, m_nview.GetZDO(), -1);
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_haveLoaded && !m_nview.IsOwner()) m_haveLoaded = false;
        if (m_haveLoaded) return;
        m_haveLoaded = true;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt("stack", 0) == 0) { Save(); return; }
        LoadFromZDO(m_itemData, zdo, -1);
        SetQuality(m_itemData.m_quality);
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo, int index)
    {
        string pre = index < 0 ? "" : index + "_";
        zdo.Set(pre + "stack", itemData.m_stack);
        zdo.Set(pre + "durability", itemData.m_durability);
        zdo.Set(pre + "quality", itemData.m_quality);
        zdo.Set(pre + "variant", itemData.m_variant);
        zdo.Set(pre + "worldLevel", itemData.m_worldLevel);
        zdo.Set(pre + "crafterID", itemData.m_crafterID);
        zdo.Set(pre + "crafterName", itemData.m_crafterName ?? "");
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index)
    {
        string pre = index < 0 ? "" : index + "_";
        itemData.m_stack = Mathf.Max(1, zdo.GetInt(pre + "stack", itemData.m_stack));
        itemData.m_durability = zdo.GetFloat(pre + "durability", itemData.m_durability);
        itemData.m_quality = Mathf.Max(1, zdo.GetInt(pre + "quality", itemData.m_quality));
        itemData.m_variant = zdo.GetInt(pre + "variant", itemData.m_variant);
        itemData.m_worldLevel = zdo.GetInt(pre + "worldLevel", itemData.m_worldLevel);
        itemData.m_crafterID = zdo.GetLong(pre + "crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(pre + "crafterName", itemData.m_crafterName);
    }

    public static void OnCreateNew(ItemDrop item, bool setSpawnTime = true)
    {
        if (setSpawnTime) item.m_spawnTime = Time.time;
        item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();
        item.Save();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject made = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = made.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.Save();
        drop.SetQuality(drop.m_itemData.m_quality);
        return drop;
    }
}
