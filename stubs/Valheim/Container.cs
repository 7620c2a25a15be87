// Stand-in for the game's Container: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public Inventory m_inventory;
    public ZNetView m_nview;
    public Piece m_piece;
    public bool m_inUse;
    public bool m_loading;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        // The contents are loaded once here, while the game also reloads them whenever the stored
        // data changes.
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    public void SetInUse(bool inUse)
    {
        if (m_inUse == inUse) return;
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("InUse", inUse ? 1 : 0);
        if (inUse) m_openEffects.Create(transform.position, transform.rotation);
        else m_closeEffects.Create(transform.position, transform.rotation);
    }

    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false, false))
            return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        string contents = m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "";
        return Localization.instance.Localize(m_name + contents + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || player != Player.m_localPlayer) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        // The game sends an open request to the container's owner and shows the window only when
        // the owner answers, but this stub opens the window at once.
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void OnContainerChanged()
    {
        if (m_loading || !IsOwner()) return;
        Save();
    }

    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetArray());
    }

    public void Load()
    {
        byte[] items = m_nview.GetZDO().GetByteArray("items");
        if (items == null || items.Length == 0) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(items));
        m_loading = false;
    }
}
