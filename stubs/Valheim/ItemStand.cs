// Stand-in for the game's ItemStand: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds one item on a networked stand. UseItem runs only on the owner: it stores the item's prefab
/// hash and data in the ZDO, takes one item from the user, and tells every peer to show it.
/// Interact sends RPC_DropItem, which drops the stored item and clears the hash. Update reads the
/// ZDO again each frame, and SetVisualItem rebuilds the visual only when the hash, variant, quality
/// or orientation changes.
/// </summary>
public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public Transform m_attachOther;
    public Transform m_dropSpawnPoint;
    public bool m_canBeRemoved = true;
    public bool m_autoAttach;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public EffectList m_effects = new EffectList();
    public EffectList m_destroyEffects = new EffectList();
    public ZNetView m_nview;
    public GameObject m_visualItem;
    public string m_currentItemName = "";
    public int m_visualName;
    public int m_visualVariant;
    public int m_visualQuality;
    public int m_visualOrientation;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
        m_nview.Register("RPC_DropItem", RPC_DropItem);
        m_nview.Register<int, int, int, int>("SetVisualItem", RPC_SetVisualItem);
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        SetVisualItem(zdo.GetInt(ZDOVars.s_item, 0), zdo.GetInt("variant", 0), zdo.GetInt("quality", 1), zdo.GetInt("orientation", 0));
    }

    // The hash of the prefab that hangs here, 0 when none.
    public int GetAttachedItem() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_item, 0) : 0;

    public bool HaveAttachment() => GetAttachedItem() != 0;

    public int GetOrientation() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("orientation", 0) : 0;

    public bool CanAttach(ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.GetComponent<ItemDrop>() == null) return false;
        foreach (ItemDrop unsupported in m_unsupportedItems)
            if (unsupported != null && unsupported.m_itemData.m_shared.m_name == item.m_shared.m_name) return false;
        foreach (ItemDrop supported in m_supportedItems)
            if (supported != null && supported.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return m_supportedTypes.Count == 0 || m_supportedTypes.Contains(item.m_shared.m_itemType);
    }

    public string GetHoverText()
    {
        if (!HaveAttachment()) return Localization.instance.Localize(m_name + "\n[<color=yellow><b>1-8</b></color>] $piece_itemstand_attach");
        return Localization.instance.Localize(m_name + " ( " + m_currentItemName + " )" +
            (m_canBeRemoved ? "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_take" : ""));
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment() || !m_canBeRemoved) return false;
        m_nview.InvokeRPC("RPC_DropItem");
        return true;
    }

    // Puts one of the item on the stand and takes it from the user.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || !CanAttach(item) || !m_nview.IsOwner()) return false;
        ZDO zdo = m_nview.GetZDO();
        ItemDrop.ItemData one = item.Clone();
        one.m_stack = 1;
        zdo.Set(ZDOVars.s_item, item.m_dropPrefab.name.GetStableHashCode());
        ItemDrop.SaveToZDO(one, zdo, -1);
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", zdo.GetInt(ZDOVars.s_item, 0), one.m_variant, one.m_quality, GetOrientation());
        m_effects.Create(transform.position, Quaternion.identity);
        return true;
    }

    private void RPC_RequestOwn(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(sender);
    }

    private void RPC_DropItem(long sender)
    {
        if (!m_nview.IsOwner() || !HaveAttachment()) return;
        ZDO zdo = m_nview.GetZDO();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GetAttachedItem()) : null;
        if (prefab != null && prefab.GetComponent<ItemDrop>() is ItemDrop drop)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            ItemDrop.LoadFromZDO(item, zdo, -1);
            item.m_dropPrefab = prefab;
            Vector3 at = m_dropSpawnPoint != null ? m_dropSpawnPoint.position : transform.position + Vector3.up * 0.5f;
            ItemDrop.DropItem(item, 1, at, Quaternion.identity);
        }
        zdo.Set(ZDOVars.s_item, 0);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", 0, 0, 0, 0);
        m_effects.Create(transform.position, Quaternion.identity);
    }

    private void RPC_SetVisualItem(long sender, int itemHash, int variant, int quality, int orientation) =>
        SetVisualItem(itemHash, variant, quality, orientation);

    // Shows a plain copy of the item that hangs here, or nothing.
    public void SetVisualItem(int itemHash, int variant, int quality, int orientation)
    {
        if (m_visualName == itemHash && m_visualVariant == variant && m_visualQuality == quality && m_visualOrientation == orientation) return;
        m_visualName = itemHash;
        m_visualVariant = variant;
        m_visualQuality = quality;
        m_visualOrientation = orientation;
        if (m_visualItem != null) Destroy(m_visualItem);
        m_visualItem = null;
        m_currentItemName = "";
        GameObject prefab = itemHash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop != null) m_currentItemName = drop.m_itemData.m_shared.m_name;
        Transform at = m_attachOther != null ? m_attachOther : transform;
        // The visual is an empty GameObject with no mesh, so this stub draws nothing of the item,
        // while the game's item stands show the item's model.
        m_visualItem = new GameObject(prefab.name + "_visual");
        m_visualItem.transform.SetParent(at, false);
    }
}
