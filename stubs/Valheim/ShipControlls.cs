// Stand-in for the game's ShipControlls (a ship's helm): a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class ShipControlls : MonoBehaviour, Interactable, Hoverable
{
    public Ship m_ship;
    public Transform m_attachPoint;
    public string m_hoverText = "$piece_shipcontrols";
    public Player m_user;

    public string GetHoverText() => Localization.instance.Localize(m_hoverText + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => m_hoverText;

    // Use takes the helm (the player stands at it and goes with the ship), and Use again lets go.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player)) return false;
        if (m_user == player) { Release(); return true; }
        if (m_user != null || player.IsAttached()) return false;
        m_user = player;
        player.m_attached = true;
        player.m_attachPoint = m_attachPoint;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void Release()
    {
        if (m_user != null && m_user.m_attachPoint == m_attachPoint)
        {
            m_user.m_attached = false;
            m_user.m_attachPoint = null;
        }
        m_user = null;
    }

    // The one at the helm sails with the movement keys: Forward and Backward set the sail, Left and Right the rudder, Jump lets go.
    public void Update()
    {
        if (m_user == null) return;
        if (m_user.IsDead() || !m_user.IsAttached() || m_user.m_attachPoint != m_attachPoint) { m_user = null; return; }
        if (m_ship == null || m_user != Player.m_localPlayer || !m_user.TakeInput()) return;
        if (ZInput.GetButtonDown("Forward")) m_ship.Forward();
        if (ZInput.GetButtonDown("Backward")) m_ship.Backward();
        m_ship.SetRudder((ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f));
        if (ZInput.GetButtonDown("Jump")) Release();
    }

    public void OnDestroy() => Release();
}
