// Stand-in for the game's Humanoid: a plain replacement written for the Birdheim example and tests.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Attack m_currentAttack;
    public VisEquipment m_visEquipment;
    public EffectList m_pickupEffects = new EffectList();
    public EffectList m_dropEffects = new EffectList();
    public EffectList m_consumeItemEffects = new EffectList();

    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop m_unarmedWeapon;
    public ItemDrop.ItemData m_rightItem;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        foreach (GameObject prefab in m_defaultItems)
            if (m_rightItem == null && prefab != null && prefab.GetComponent<ItemDrop>() != null) m_rightItem = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
    }

    // The weapon in hand: the one held, else an equipped weapon from the bag, else the bare hands.
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_equipped && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)) return item;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public bool InAttack() => m_currentAttack != null;

    // Starts the weapon's attack on the target (or on what stands before it); false while one is under way.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (m_currentAttack != null || IsDead() || weapon == null || weapon.m_shared.m_attack == null) return false;
        Attack attack = weapon.m_shared.m_attack.Clone();
        attack.Start(this, weapon, target);
        m_currentAttack = attack;
        return true;
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_currentAttack != null && m_currentAttack.Update(Time.fixedDeltaTime)) m_currentAttack = null;
    }

    public Inventory GetInventory() => m_inventory;

    public virtual GameObject GetHoverObject() => null;

    /// <summary>
    /// Equipping only sets the item's mark and clears the mark on other equipped items of the same
    /// type. The game also puts the item into its hand or armour slot, which this stub never does,
    /// so m_rightItem is untouched.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable()) return false;
        foreach (ItemDrop.ItemData other in m_inventory.GetAllItems())
            if (other != item && other.m_equipped && other.m_shared.m_itemType == item.m_shared.m_itemType) other.m_equipped = false;
        item.m_equipped = true;
        m_inventory.Changed();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || !item.m_equipped) return;
        item.m_equipped = false;
        m_inventory.Changed();
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        m_consumeItemEffects.Create(transform.position, Quaternion.identity);
        // Eating heals at once by the food value here, unlike the game, where food raises maximum
        // health and regeneration for a while.
        if (item.m_shared.m_food > 0f) Heal(item.m_shared.m_food);
        inventory.RemoveOneItem(item);
        return true;
    }

    // Used on what is hovered when that takes it, otherwise eaten, put on or taken off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        GameObject hover = GetHoverObject();
        if (!fromInventoryGui && hover != null)
        {
            for (Transform at = hover.transform; at != null; at = at.parent)
                foreach (MonoBehaviour part in at.GetComponents<MonoBehaviour>())
                    if (part is Interactable target && target.UseItem(this, item)) return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item);
        else if (item.IsEquipable())
        {
            if (item.m_equipped) UnequipItem(item);
            else EquipItem(item);
        }
    }
}
