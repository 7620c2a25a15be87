// Stand-in for the game's Pickable: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    public ZNetView m_nview;
    public bool m_picked;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        SetPicked(m_nview.GetZDO().GetBool("picked", false));
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        bool picked = m_nview.GetZDO().GetBool("picked", false);
        if (picked != m_picked) SetPicked(picked);
        if (m_picked && m_respawnTimeMinutes > 0f && m_nview.IsOwner()
            && ZNet.instance.GetTimeSeconds() - m_nview.GetZDO().GetFloat("picked_time", 0f) > m_respawnTimeMinutes * 60f)
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
    }

    public bool CanBePicked() => !m_picked;

    public string GetHoverText()
    {
        if (m_picked) return "";
        return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid() || m_picked) return false;
        m_nview.InvokeRPC("RPC_Pick");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // The owner drops what grows here, with the extra drops, and marks it picked for everybody.
    private void RPC_Pick(long sender)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        Vector3 at = transform.position + Vector3.up * m_spawnOffset;
        m_pickEffector.Create(at, Quaternion.identity);
        int amount = m_dontScale || Game.instance == null ? m_amount : Mathf.Max(m_minAmountScaled, Game.instance.ScaleDrops(m_itemPrefab, m_amount));
        Drop(m_itemPrefab, amount, at);
        foreach (GameObject extra in m_extraDrops.GetDropList()) Drop(extra, 1, at);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    private void Drop(GameObject prefab, int amount, Vector3 at)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        while (amount > 0)
        {
            int stack = Mathf.Min(amount, item.m_shared.m_maxStackSize);
            ItemDrop.DropItem(item, stack, at + Random.insideUnitSphere * 0.2f, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            amount -= stack;
        }
    }

    private void RPC_SetPicked(long sender, bool picked)
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set("picked", picked);
            if (picked) m_nview.GetZDO().Set("picked_time", (float)ZNet.instance.GetTimeSeconds());
        }
        SetPicked(picked);
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }
}
