// Stand-in for the game's CraftingStation: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_useDistance = 2f;
    public bool m_craftRequireRoof;
    public bool m_craftRequireFire;
    public bool m_upgrader;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();

    public void Awake() => s_allStations.Add(this);
    public void OnDestroy() => s_allStations.Remove(this);

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        // The stub never checks m_craftRequireRoof or m_craftRequireFire, while the game refuses a
        // station that lacks the roof or fire it needs.
        if (repeat || !(user is Player player)) return false;
        if (Vector3.Distance(user.transform.position, transform.position) > m_useDistance + 3f) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
