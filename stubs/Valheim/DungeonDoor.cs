// Stand-in for the game's dungeon doorways (the way in at a dungeon's entrance and the way out inside): a plain stand-in; use takes the player to the other side.
using UnityEngine;

public class DungeonDoor : MonoBehaviour, Hoverable, Interactable
{
    // Dungeon interiors lie this high above their entrance; a body that far up is indoors.
    public const float InteriorHeight = 5000f;

    public string m_name = "$location_dungeon";
    public string m_action = "$location_enter";
    public Transform m_target;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + m_action);
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_target == null || !(user is Player player)) return false;
        return player.TeleportTo(m_target.position, m_target.rotation, false);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
