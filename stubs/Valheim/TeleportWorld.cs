// Stand-in for the game's TeleportWorld: a plain replacement written for the Birdheim example and tests.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public float m_activationRange = 1f;
    public float m_exitDistance = 1.5f;
    public bool m_allowAllItems;
    public Transform m_proximityRoot;
    public EffectList m_connected = new EffectList();
    public ZNetView m_nview;
    public float m_lastUse;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_proximityRoot == null) m_proximityRoot = transform;
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_nview == null || !m_nview.IsValid() || Time.time - m_lastUse < 2f) return;
        // Teleports fire by distance from m_proximityRoot, checked every frame with a two-second
        // pause after m_lastUse; the game uses a trigger collider on the portal.
        if (Vector3.Distance(player.transform.position, m_proximityRoot.position) < m_activationRange) Teleport(player);
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("tag", "") : "";

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("tag", text ?? "");
    }

    // The other portal of the same tag anywhere in the world, loaded or not: its ZDO.
    public ZDO GetTarget()
    {
        ZDO own = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (own == null || ZDOMan.instance == null) return null;
        string tag = GetText();
        // Scans every ZDO on each call; the game instead keeps a stored target id that links each
        // pair of portals.
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            if (zdo != own && zdo.IsValid() && zdo.GetPrefab() == own.GetPrefab() && zdo.GetString("tag", "") == tag) return zdo;
        return null;
    }

    // Through to the portal of the same tag, when the player may take what it carries.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        m_lastUse = Time.time;
        ZDO target = GetTarget();
        if (target == null) return;
        if (!m_allowAllItems && !player.GetInventory().GetAllItems().TrueForAll(item => item.m_shared.m_teleportable))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        Quaternion exit = target.GetRotation();
        player.TeleportTo(target.GetPosition() + exit * Vector3.forward * m_exitDistance + Vector3.up, exit, true);
    }

    public string GetHoverText() => Localization.instance.Localize("$piece_portal $piece_portal_tag: \"" + GetText() + "\"\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    public string GetHoverName() => "$piece_portal";

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        TextInput.instance?.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
