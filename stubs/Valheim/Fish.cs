// Stand-in for the game's Fish: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Fish : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fish";
    public float m_speed = 1f;
    public float m_swimRange = 10f;
    public ItemDrop m_pickupItem;
    public int m_pickupItemStackSize = 1;
    public ZNetView m_nview;
    public Vector3 m_spawnPoint;

    /// <summary>
    /// The stub never moves the fish and never reads m_speed or m_swimRange, while the game's fish
    /// swim about.
    /// </summary>
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_pickupItem == null || m_nview == null || !m_nview.IsValid()) return false;
        ItemDrop.ItemData item = m_pickupItem.m_itemData.Clone();
        item.m_dropPrefab = m_pickupItem.gameObject;
        item.m_stack = m_pickupItemStackSize;
        if (!character.GetInventory().AddItem(item)) return false;
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
