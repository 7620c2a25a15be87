using System;
using System.Globalization;
using UnityEngine;

namespace Birdheim;

/// <summary>
///     What the birds eat: a mark on the drop, the meal cooldown, and putting food down for one.
/// </summary>
internal static class Feeding
{
    /// <remarks>
    ///     Stored on the drop's ZDO, so every client can see it is food.
    /// </remarks>
    public const string FoodKey = "Birdheim_food";

    /// <remarks>
    ///     Player custom data, stored in world time rather than wall clock time.
    /// </remarks>
    private const string FedAtKey = "Birdheim.fedAt";

    /// <summary>
    ///     Whether the drop carries the food mark.
    /// </summary>
    public static bool IsMarked(ItemDrop drop)
    {
        var nview = drop != null ? drop.m_nview : null;
        return nview != null && nview.IsValid() && nview.GetZDO().GetLong(FoodKey) != 0;
    }

    // Whether the species eats the item, by name, by diet or by the extra list in the settings.
    public static bool IsFood(Species species, ItemDrop.ItemData item)
    {
        var name = item?.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        if (name.Length == 0)
            return false;

        species ??= Species.Crow;
        if (species.EatsName(name))
            return true;

        if ((species.Feeds & Species.Diet.Seeds) != 0 && IsSeed(name))
            return true;
        if ((species.Feeds & Species.Diet.Berries) != 0 && IsBerry(name))
            return true;
        if ((species.Feeds & Species.Diet.Meat) != 0 && IsRawMeat(name))
            return true;

        foreach (var entry in Settings.AlsoFeeds.Value.Split(','))
            if (entry.Trim() == name)
                return true;

        return false;
    }

    // Matching on the name means a crop and a variant that follows the naming are food without being listed.
    private static bool IsSeed(string prefab)
    {
        return prefab.EndsWith("Seeds", StringComparison.Ordinal);
    }

    private static bool IsBerry(string prefab)
    {
        return prefab.IndexOf("berr", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // Cooked meat is left alone.
    private static bool IsRawMeat(string prefab)
    {
        return prefab == "RawMeat" || prefab == "NeckTail" ||
               prefab.EndsWith("Meat", StringComparison.Ordinal) && !prefab.StartsWith("Cooked", StringComparison.Ordinal);
    }

    private static double DayLength => GameTime.DayLength;

    private static double Now => GameTime.Now;

    /// <returns>
    ///     The seconds left before the next meal, or zero when the bird is ready for one.
    /// </returns>
    public static float CooldownLeft(Player player)
    {
        if (player == null || !player.m_customData.TryGetValue(FedAtKey, out var raw) ||
            !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var fedAt))
            return 0;

        var now = Now;
        // A mark later than the world clock is meaningless.
        if (fedAt > now)
            return 0;

        return (float)Math.Max(0, fedAt + Cooldown - now);
    }

    /// <returns>
    ///     One in-game day divided into <see cref="Settings.MealsPerDay" /> portions.
    /// </returns>
    private static double Cooldown => DayLength / Math.Max(0.1, Settings.MealsPerDay.Value);

    public static float CooldownShare(Player player)
    {
        return Mathf.Clamp01((float)(CooldownLeft(player) / Math.Max(1, Cooldown)));
    }

    public static string MealsWords
    {
        get
        {
            var meals = Settings.MealsPerDay.Value;
            return Mathf.Approximately(meals, 1) ? Loc.L("feeding.once_a_day")
                : Mathf.Approximately(meals, 2) ? Loc.L("feeding.twice_a_day")
                : Loc.L("feeding.times_a_day", meals);
        }
    }

    /// <summary>
    ///     Drops the food in front of the player, marks it, and sends the bird over. The drop happens while the item
    ///     is still in the inventory, and the object's own ZDO gets the mark.
    /// </summary>
    /// <returns>
    ///     The reason the food was not put down, or null.
    /// </returns>
    public static string Put(Player player, Inventory inventory, ItemDrop.ItemData item)
    {
        if (player == null || item == null)
            return null;

        var bird = Companion.Local;
        var name = Bond.Name(player);
        if (bird == null || bird.NView == null || !bird.NView.IsValid())
            return Loc.L("feeding.is_not_here", name);

        if (bird.IsControlled)
            return Loc.L("feeding.is_carrying_your_mind_just_now", name);
        if (bird.Eating)
            return Loc.L("feeding.is_already_on_its_way_to", name);
        if (bird.GoingHome)
            return Loc.L("common.is_on_its_way_into_the", name);
        if (Vector3.Distance(bird.transform.position, player.transform.position) > 40f)
            return Loc.L("feeding.is_too_far_away_to_see", name);

        if (CooldownLeft(player) > 0)
            return Loc.L("common.is_not_hungry_yet", name);

        if (!IsFood(bird.Kind ?? Bond.SpeciesOf(player), item))
            return Loc.L("feeding.does_not_eat_that", name);

        if (inventory == null || !inventory.ContainsItem(item) || item.m_dropPrefab == null)
            return null;

        var cargo = Cargo.Is(inventory);
        if (cargo && Cargo.Frozen)
            return Loc.L("common.not_now");

        // A bird that can eat from the hand takes the item right away.
        if (bird.CanEatFromHand(player))
        {
            var held = Localization.instance.Localize(item.m_shared.m_name);
            inventory.RemoveItem(item, 1);
            bird.EatFromHand(player, held);
            return null;
        }

        // In front of the player, or in front of the bird for cargo.
        var spot = cargo ? Cargo.InFront(bird) : player.transform.position + player.transform.forward * 1.2f + Vector3.up * 0.6f;
        var drop = ItemDrop.DropItem(item, 1, spot, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
        drop.OnPlayerDrop();
        inventory.RemoveItem(item, 1);

        if (drop.m_nview != null && drop.m_nview.IsValid())
            drop.m_nview.GetZDO().Set(FoodKey, player.GetPlayerID());

        bird.GoEat(drop);
        Bond.Tell(player, Loc.L("feeding.you_put_down_for", Localization.instance.Localize(drop.m_itemData.m_shared.m_name), name));
        return null;
    }

    public static void Eaten(Player player, string what)
    {
        if (player == null)
            return;

        player.m_customData[FedAtKey] = Now.ToString("F0", CultureInfo.InvariantCulture);

        // Each meal adds a share of the bond's maximum.
        Bond.SetStrength(Bond.Strength + Bond.MaxTime(player) * Settings.MealStrength.Value);

        Bond.Tell(player, Loc.L("feeding.eats_the", Bond.Name(player), what));

        BirdheimPlugin.Log.LogInfo("the bird eats " + what);

        // More levels the higher the skill already is.
        var love = player.GetSkillLevel(Birdsight.Type);
        Birdsight.RaiseLevels(player, Mathf.Lerp(Settings.MealLevelsLow.Value, Settings.MealLevelsHigh.Value, love / 100f) * Birdsight.Pace);
    }
}
