using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Birdheim;

/// <summary>
/// Upgrading the worn gear at a crafting bench.
///
/// The game only upgrades items in the player's inventory, and the gear is
/// held by the bond, so the recipe list, the tooltip and the craft itself are
/// opened up here for the one piece the bond keeps.
/// </summary>
internal static class GearUpgrade
{
    /// <summary>
    /// The lines the tooltip adds: what each level does, one line per level,
    /// the current one highlighted.
    /// </summary>
    private static string Levels(GearKind kind, int most, int at)
    {
        var text = new StringBuilder();
        for (var level = 1; level <= most; level++)
        {
            var what = What(kind, level);
            if (what == null) continue;
            var color = level == at ? "orange" : "#A0A0A0";
            text.Append('\n').Append($"<color={color}>$item_quality {level}: {what}</color>");
        }
        return text.ToString();
    }

    /// <summary>
    /// What a crafted level does to this shape, for the tooltip; Null where
    /// the level adds nothing. The figures come from the settings.
    /// </summary>
    private static string What(GearKind kind, int level)
    {
        switch (kind)
        {
            case GearKind.Talon:
                return $"{Settings.TalonDamage.Value + Settings.TalonDamagePerLevel.Value * (level - 1):0} $inventory_pierce";
            case GearKind.Shield:
                var less = Mathf.Min(1f, Settings.GuardCostLessPerLevel.Value * (level - 1));
                return level > 1 && less > 0f ? Loc.L("gearupgrade.catches_cost_less", Mathf.RoundToInt(less * 100f)) : null;
            case GearKind.Leaf:
                var more = Settings.HerbPotencyPerLevel.Value * (level - 1);
                return level > 1 && more > 0f ? Loc.L("gearupgrade.heals_more", Mathf.RoundToInt(more * 100f)) : null;
            default:
                return null;
        }
    }

    /// <summary>The gear itself, while the gear is enabled and the piece is
    /// not yet at its highest level.</summary>
    private static ItemDrop.ItemData Worn
    {
        get
        {
            var piece = Settings.GearEnabled.Value ? Gear.Piece : null;
            return piece != null && piece.m_quality < piece.m_shared.m_maxQuality ? piece : null;
        }
    }

    /// <summary>
    /// The gear's tooltip lists what each level does, after the game's own
    /// text.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    private static class ItemData_GetTooltip
    {
        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, bool appending, ref string __result)
        {
            if (appending || __result == null || item == null) return;
            var kind = Gear.KindOf(item);
            if (kind == GearKind.None) return;
            var added = Levels(kind, item.m_shared.m_maxQuality, qualityLevel);
            if (added.Length > 0) __result = __result + "\n" + added;
        }
    }

    /// <summary>Set while the recipe list is built outside the crafting tab,
    /// that is for the upgrade tab; cleared when the listing ends.</summary>
    private static bool s_listing;

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
    private static class InventoryGui_UpdateRecipeList
    {
        private static void Prefix(InventoryGui __instance) => s_listing = !__instance.InCraftTab();

        private static void Finalizer() => s_listing = false;
    }

    /// <summary>
    /// The worn piece joins the local player's matching items while the
    /// upgrade tab is listed, so its upgrade recipe is offered.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAllItems), typeof(string), typeof(List<ItemDrop.ItemData>))]
    private static class Inventory_GetAllItems
    {
        private static void Postfix(Inventory __instance, string name, List<ItemDrop.ItemData> items)
        {
            if (!s_listing) return;
            var player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory()) return;
            var piece = Worn;
            if (piece != null && piece.m_shared.m_name == name && !items.Contains(piece))
                items.Add(piece);
        }
    }

    /// <summary>
    /// The row of a recipe over the worn piece names who wears it.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.AddRecipeToList))]
    private static class InventoryGui_AddRecipeToList
    {
        /// <summary>The last list entry is the row just built.</summary>
        private static void Postfix(InventoryGui __instance, Player player, ItemDrop.ItemData item)
        {
            if (item == null || item != Gear.Piece || __instance.m_availableRecipes.Count == 0) return;
            var element = __instance.m_availableRecipes[__instance.m_availableRecipes.Count - 1].InterfaceElement;
            var name = element != null ? element.transform.Find("name")?.GetComponent<TMP_Text>() : null;
            if (name != null) name.text += " <color=#A0A0A0>(" + Loc.L("gearupgrade.worn_by", Bond.Name(player)) + ")</color>";
        }
    }

    /// <summary>
    /// The worn gear is not in the inventory, so the game's own upgrade is
    /// repeated here: the level guard, the requirements, the materials, the
    /// level, the skill, the effect and the stats. The game's craft is skipped
    /// while the gear is selected.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    private static class InventoryGui_DoCrafting
    {
        private static bool Prefix(InventoryGui __instance, Player player)
        {
            var target = __instance.m_craftUpgradeItem;
            var recipe = __instance.m_craftRecipe;
            if (target == null || recipe == null || target != Gear.Piece) return true;

            var level = target.m_quality + 1;
            var station = player.GetCurrentCraftingStation();
            if (level > target.m_shared.m_maxQuality || (station != null && station.m_upgrader)) return false;
            var free = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
            if (!free && !player.HaveRequirements(recipe, false, level, 1)) return false;

            if (!free) player.ConsumeResources(recipe.m_resources, level);
            target.m_quality = level;
            Gear.Inventory?.Changed(false, false);
            BirdheimPlugin.Log.LogInfo($"gear: the worn {target.m_shared.m_name} upgraded to level {level}");
            __instance.UpdateCraftingPanel(false);
            if (recipe.m_craftingStation != null && recipe.m_craftingStation.m_craftingSkill != Skills.SkillType.None)
                player.RaiseSkill(recipe.m_craftingStation.m_craftingSkill);

            var at = player.transform.position;
            if (station != null) station.m_craftItemDoneEffects.Create(at, Quaternion.identity);
            else __instance.m_craftItemDoneEffects.Create(at, Quaternion.identity);
            var profile = Game.instance.GetPlayerProfile();
            profile.IncrementStat(PlayerStatType.CraftsOrUpgrades);
            profile.IncrementStat(PlayerStatType.Upgrades);
            return false;
        }
    }
}
