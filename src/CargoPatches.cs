/*
 * Harmony patches send item moves that touch the bird's pack, its gear or the bird chest through
 * the Cargo and Gear rules. Each prefix either returns true so the vanilla method runs, or handles
 * or refuses the action itself and returns false; refusals go through Refuse, which passes any
 * non-empty reason to BirdPanel. The container patches keep the bird chest pane open only for its
 * owner and only while the bird is at the chest, and tell Cargo whenever the inventory or a
 * container opens or closes. Portal teleports take two patches: the TeleportWorld prefix stores
 * the portal, and the Player.TeleportTo postfix reads it to leave the cargo in front of that
 * portal.
 */
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Birdheim
{
    /// <summary>
    /// Harmony patches for the bird's pack, gear and chest; a prefix that
    /// returns false skips the vanilla method.
    /// </summary>
    internal static class CargoPatches
    {
        private static void Refuse(string why)
        {
            // An empty reason refuses silently; DropItem uses that for a chest owned by someone
            // else.
            if (!string.IsNullOrEmpty(why))
            {
                BirdPanel.CargoRefused(Player.m_localPlayer, why);
            }
        }

        /// <summary>The bird chest's inventory, if there is a bird chest.</summary>
        private static Inventory ChestInventory =>
            Cargo.BirdChest != null ? Cargo.BirdChest.GetInventory() : null;

        /// <summary>A move between the player and the bird chest from too far away.</summary>
        private static bool FarChest(Player player, Inventory from, Inventory to)
        {
            Inventory chest = ChestInventory;
            if (chest == null || player == null)
            {
                return false;
            }
            Inventory mine = player.GetInventory();
            // Only moves between this player's inventory and the chest count, and both directions
            // are refused when PlayerAtChest is false.
            return ((from == chest && to == mine) || (from == mine && to == chest))
                && !Cargo.PlayerAtChest(player, Cargo.BirdChest);
        }

        /// <summary>
        /// Vanilla's drop, taught the bird's pack: what the pack may hold and
        /// what the burden allows, checked at the slot it would land on.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        private static class InventoryGrid_DropItem
        {
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory,
                ItemDrop.ItemData item, ref int amount, Vector2i pos, ref bool __result)
            {
                Inventory to = __instance.m_inventory;
                bool toCargo = Cargo.Is(to);
                bool fromCargo = Cargo.Is(fromInventory);
                Player player = Player.m_localPlayer;
                // Without a local player or an item, vanilla handles the drop unchanged.
                if (player == null || item == null)
                {
                    return true;
                }
                // The far-chest check comes first, so it applies before the ownership, gear and
                // pack rules.
                if (FarChest(player, fromInventory, to))
                {
                    return Stop(ref __result, Loc.L("common.too_far_away"));
                }
                // Only the chest's owner may move items in or out of it.
                Inventory chest = ChestInventory;
                if (chest != null && (fromInventory == chest || to == chest) && !Cargo.BirdChest.IsOwner())
                {
                    return Stop(ref __result, "");
                }
                // Drops that touch the gear inventory follow GearDrop alone and do not reach the
                // pack rules below.
                if (Gear.Is(to) || Gear.Is(fromInventory))
                {
                    return GearDrop(player, fromInventory, to, item, pos, ref __result);
                }
                // Moves where neither side is the pack are left to vanilla.
                if (!toCargo && !fromCargo)
                {
                    return true;
                }
                if (Cargo.Frozen)
                {
                    return Stop(ref __result, Loc.L("common.not_now"));
                }
                string totalFull = "$player_weight_totalfull";
                // Quest items may not enter the pack from another inventory; the refusal shows the
                // $player_weight_totalfull message.
                if (item.m_shared.m_questItem && toCargo && !fromCargo)
                {
                    return Stop(ref __result, totalFull);
                }
                // other is the side that is not the pack: the source for a drop into the pack and
                // the target for a drop out of it. Unless it is the pack or the bird chest, the
                // player must be near the bird.
                Inventory other = toCargo ? fromInventory : to;
                if (!Cargo.Is(other) && other != ChestInventory && !Cargo.Near(player))
                {
                    return Stop(ref __result, Cargo.TooFar(player));
                }
                ItemDrop.ItemData itemAt = to.GetItemAt(pos.x, pos.y);
                // Dropping an item onto its own slot is left to vanilla.
                if (itemAt == item)
                {
                    return true;
                }
                // A drop counts as a replacement when a whole stack lands on a different item. For
                // example, all 5 of one item dropped onto a slot holding another item. Quality
                // differences count only for items with more than one quality level, and an
                // unstackable item at the slot always counts.
                bool replaces = itemAt != null
                    && (itemAt.m_shared.m_name != item.m_shared.m_name
                        || (item.m_shared.m_maxQuality > 1 && itemAt.m_quality != item.m_quality)
                        || itemAt.m_shared.m_maxStackSize == 1)
                    && item.m_stack == amount;
                if (toCargo && fromCargo)
                {
                    // Within the pack, only a change of x is checked with CannotAdd; a move that
                    // keeps the same x always passes.
                    if (pos.x != item.m_gridPos.x)
                    {
                        string nope = Cargo.CannotAdd(player, pos.x);
                        return nope == null || Stop(ref __result, nope);
                    }
                    return true;
                }
                if (toCargo)
                {
                    string nope = Cargo.CannotAdd(player, pos.x);
                    if (nope != null)
                    {
                        return Stop(ref __result, nope);
                    }
                    if (replaces)
                    {
                        // The replaced stack leaves the pack's weight as the new amount comes in.
                        // For example, pack 40, slot item 10, incoming 15 and limit 45 give 40 -
                        // 10 + 15 = 45, which is allowed within the 0.0001 margin.
                        return Cargo.Weight - itemAt.GetWeight(-1) + item.GetWeight(amount)
                            <= Cargo.MostWeight(player) + 0.0001f
                            || Stop(ref __result, Cargo.TooHeavy(player));
                    }
                    // A different type at the slot without a full-stack replacement is left to
                    // vanilla, and so is a full stack at the slot.
                    if (itemAt != null && !itemAt.IsSameType(item))
                    {
                        return true;
                    }
                    if (itemAt != null && itemAt.m_stack >= itemAt.m_shared.m_maxStackSize)
                    {
                        return true;
                    }
                    // Fits gives how many of the item the pack takes at x, and zero or less is
                    // refused as too heavy. Lowering amount through ref makes vanilla move only
                    // that many; for example, 20 dragged with 7 fitting moves 7.
                    int fits = Cargo.Fits(player, item, pos.x, 0f);
                    if (fits <= 0)
                    {
                        return Stop(ref __result, Cargo.TooHeavy(player));
                    }
                    amount = Mathf.Min(amount, fits);
                    return true;
                }
                // Out of the pack: a replacement brings the landing slot's item
                // into the pack, so it is checked like an item going in.
                if (replaces)
                {
                    // The incoming item takes the outgoing item's place, so CannotAdd checks the
                    // outgoing item's x.
                    string nope = Cargo.CannotAdd(player, item.m_gridPos.x);
                    if (nope != null)
                    {
                        return Stop(ref __result, nope);
                    }
                    if (itemAt.m_shared.m_questItem)
                    {
                        return Stop(ref __result, totalFull);
                    }
                    // For example, pack 40, outgoing 12, incoming 18 and limit 45 give 40 - 12 +
                    // 18 = 46, which is above 45.0001, so it is refused.
                    if (Cargo.Weight - item.GetWeight(-1) + itemAt.GetWeight(-1)
                        > Cargo.MostWeight(player) + 0.0001f)
                    {
                        return Stop(ref __result, Cargo.TooHeavy(player));
                    }
                }
                return true;
            }

            private static bool GearDrop(Player player, Inventory from, Inventory to,
                ItemDrop.ItemData item, Vector2i pos, ref bool result)
            {
                // Frozen blocks gear moves just as it blocks pack moves.
                if (Cargo.Frozen)
                {
                    return Stop(ref result, Loc.L("common.not_now"));
                }
                // Moves inside the gear inventory pass without checks.
                if (Gear.Is(to) && Gear.Is(from))
                {
                    return true;
                }
                if (Gear.Is(to) && Gear.KindOf(item) == GearKind.None)
                {
                    return Stop(ref result, Loc.L("common.not_for_birds"));
                }
                // The non-gear side must be the pack, or else the player must be near the bird.
                if (!Cargo.Is(Gear.Is(to) ? from : to) && !Cargo.Near(player))
                {
                    return Stop(ref result, Cargo.TooFar(player));
                }
                // The item landing in the gear, or the one it replaces there,
                // must be wearable.
                ItemDrop.ItemData itemAt = to.GetItemAt(pos.x, pos.y);
                if (Gear.Is(to))
                {
                    string nope = Gear.CannotWear(player, item);
                    // A null reason lets vanilla place the item.
                    return nope == null || Stop(ref result, nope);
                }
                // Moving out of gear onto another item would put that item into the gear, so it
                // must be wearable as well.
                if (itemAt != null && itemAt != item)
                {
                    string nope = Gear.CannotWear(player, itemAt);
                    if (nope != null)
                    {
                        return Stop(ref result, nope);
                    }
                }
                return true;
            }

            private static bool Stop(ref bool result, string why)
            {
                // Always returns false, so "check || Stop(...)" returns true when the check holds
                // and refuses otherwise.
                result = false;
                Refuse(why);
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class InventoryGui_OnSelectedItem
        {
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid,
                ItemDrop.ItemData item, InventoryGrid.Modifier mod)
            {
                // A drag in progress, or a click other than Move or Drop, stays with vanilla.
                if (__instance.m_dragGo != null
                    || (mod != InventoryGrid.Modifier.Move && mod != InventoryGrid.Modifier.Drop))
                {
                    return true;
                }
                string nope;
                Player player = Player.m_localPlayer;
                // The Count > 0 check keeps the [0] index below in range.
                if (item == null && ZInput.IsGamepadActive() && player != null && Cargo.Count > 0
                    && (grid == __instance.m_playerGrid
                        || (Cargo.BirdChest != null && grid.GetInventory() == Cargo.BirdChest.GetInventory())))
                {
                    // By gamepad an empty slot moves the pack's first item.
                    ItemDrop.ItemData first = Cargo.Inventory.GetAllItems()[0];
                    nope = mod == InventoryGrid.Modifier.Move ? Cargo.MoveOut(player, first) : Cargo.DropAtBird(player, Cargo.Inventory, first, first.m_stack);
                    Refuse(nope);
                    // Handled cases return false even when refused, so vanilla does not also act
                    // on the click.
                    return false;
                }
                if (item == null)
                {
                    return true;
                }
                Inventory inventory = grid.GetInventory();
                if (player == null || inventory == null)
                {
                    return true;
                }
                // Pack items: Move takes them out through MoveOut, and Drop passes the whole stack
                // to DropAtBird.
                if (Cargo.Is(inventory))
                {
                    nope = mod == InventoryGrid.Modifier.Move ? Cargo.MoveOut(player, item) : Cargo.DropAtBird(player, inventory, item, item.m_stack);
                    Refuse(nope);
                    return false;
                }
                if (Gear.Is(inventory))
                {
                    // Gear items: Move sends them to the player's inventory through GearToBag.
                    nope = mod == InventoryGrid.Modifier.Move ? BirdPanel.GearToBag(player, item)
                        : Cargo.DropAtBird(player, inventory, item, item.m_stack);
                    Refuse(nope);
                    return false;
                }
                Container chest = Cargo.BirdChest;
                // The rules below apply only while the bird chest is the open container.
                if (chest == null || __instance.m_currentContainer != chest)
                {
                    return true;
                }
                if (inventory == chest.GetInventory())
                {
                    // Move from the chest goes through MoveIn, with the chest as the source.
                    nope = mod == InventoryGrid.Modifier.Move ? Cargo.MoveIn(player, inventory, item) : Cargo.DropAtBird(player, inventory, item, item.m_stack);
                    Refuse(nope);
                    return false;
                }
                // Moving a player item while the chest is open needs the player at the chest;
                // every other click in the player grid stays with vanilla.
                if (inventory == player.GetInventory() && mod == InventoryGrid.Modifier.Move
                    && !Cargo.PlayerAtChest(player, chest))
                {
                    Refuse(Loc.L("common.too_far_away"));
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// A pack, gear or far chest item dropped outside every pane is
        /// handed to the bird instead of falling to the ground.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
        private static class InventoryGui_OnDropOutside
        {
            private static bool Prefix(InventoryGui __instance)
            {
                // Only a drag in progress is handled.
                if (__instance.m_dragGo == null)
                {
                    return true;
                }
                Player player = Player.m_localPlayer;
                Inventory inventory = __instance.m_dragInventory;
                // A chest item counts only when the player is away from the chest; near it,
                // vanilla handles the drop.
                bool fromFarChest = inventory != null && inventory == ChestInventory
                    && !Cargo.PlayerAtChest(player, Cargo.BirdChest);
                // By operator precedence this reads: no player, or an inventory that is neither
                // the pack, the gear nor a far chest.
                if (player == null || !Cargo.Is(inventory) && !Gear.Is(inventory) && !fromFarChest)
                {
                    return true;
                }
                ItemDrop.ItemData item = __instance.m_dragItem;
                if (!inventory.ContainsItem(item) || fromFarChest && !Cargo.BirdChest.IsOwner())
                {
                    // The item is gone or the chest is not ours: just let go.
                    __instance.SetupDragItem(null, null, 1);
                    return false;
                }
                // The dragged amount, not the whole stack, goes to DropAtBird; on refusal the drag
                // stays in hand.
                string nope = Cargo.DropAtBird(player, inventory, item, __instance.m_dragAmount);
                if (nope == null)
                {
                    __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                    __instance.SetupDragItem(null, null, 1);
                }
                else
                {
                    Refuse(nope);
                }
                // Reset on both outcomes, since the vanilla handler is skipped.
                __instance.IsSplitDropping = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static class InventoryGui_OnRightClickItem
        {
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
            {
                Inventory inventory = grid != null ? grid.GetInventory() : null;
                // Right clicks on pack or gear items do nothing at all.
                if (Cargo.Is(inventory) || Gear.Is(inventory))
                {
                    return false;
                }
                // A bird gear item in the player's grid is put on the bird with one click.
                Player player = Player.m_localPlayer;
                // This needs both the gear inventory and its grid to exist.
                if (grid == __instance.m_playerGrid && item != null && player != null
                    && Gear.KindOf(item) != GearKind.None
                    && Gear.Inventory != null && BirdPanel.GearGrid != null)
                {
                    BirdPanel.GearFromBag(player, item);
                    return false;
                }
                // Right clicks in the bird chest pass only when the player is at the chest; every
                // other grid stays with vanilla.
                return inventory == null || inventory != ChestInventory
                    || Cargo.PlayerAtChest(Player.m_localPlayer, Cargo.BirdChest);
            }
        }

        /// <summary>
        /// The vanilla UpdateContainer, copied for the bird chest so only its
        /// owner shows and locks it.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static class InventoryGui_UpdateContainer
        {
            private static bool Prefix(InventoryGui __instance)
            {
                // With the inventory hidden, vanilla runs unchanged.
                if (!__instance.m_animator.GetBool("visible"))
                {
                    return true;
                }
                Container container = __instance.m_currentContainer;
                if (container != null && container == Cargo.BirdChest)
                {
                    // The pane closes as soon as the bird is no longer at the chest.
                    if (!Cargo.BirdAtChest())
                    {
                        __instance.CloseContainer();
                        return false;
                    }
                    if (!container.IsOwner())
                    {
                        // Someone else owns the chest: hide the pane and drop a drag of its items.
                        __instance.m_container.gameObject.SetActive(false);
                        if (__instance.m_dragInventory == container.GetInventory())
                        {
                            __instance.SetupDragItem(null, null, 1);
                        }
                        // BirdChestOwned is set once this client has shown the chest as its owner.
                        // Losing ownership after that releases m_inUse and closes the container,
                        // while before that the pane only stays hidden.
                        if (Cargo.BirdChestOwned)
                        {
                            container.m_inUse = false;
                            __instance.CloseContainer();
                        }
                        return false;
                    }
                    Cargo.BirdChestOwned = true;
                    // SetInUse is called on every update in which this client shows the chest as
                    // owner.
                    container.SetInUse(true);
                    __instance.m_container.gameObject.SetActive(true);
                    __instance.m_containerGrid.UpdateInventory(container.GetInventory(), null, __instance.m_dragItem);
                    __instance.m_containerName.text = Localization.instance.Localize(container.GetInventory().GetName());
                    // Runs once per opening to reset the grid view and the hold timer and state.
                    if (__instance.m_firstContainerUpdate)
                    {
                        __instance.m_containerGrid.ResetView();
                        __instance.m_firstContainerUpdate = false;
                        __instance.m_containerHoldTime = 0f;
                        __instance.m_containerHoldState = 0;
                    }
                    return false;
                }
                // For any other container, dragging a pack or gear item hides the pane when there
                // is no container or this client does not own it.
                if ((container == null || !container.IsOwner())
                    && (Cargo.Is(__instance.m_dragInventory) || Gear.Is(__instance.m_dragInventory)))
                {
                    __instance.m_container.gameObject.SetActive(false);
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        private static class InventoryGui_Show
        {
            private static void Postfix(InventoryGui __instance, Container container)
            {
                // Cargo hears of every opening, including those with a null container.
                Cargo.Shown(container);
                if (Cargo.BirdChest != null)
                {
                    // Whenever a bird chest exists, the m_waitForContainerStack flag is cleared
                    // after Show.
                    __instance.m_waitForContainerStack = false;
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static class InventoryGui_Hide
        {
            private static void Postfix()
            {
                Cargo.Closed();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
        private static class InventoryGui_CloseContainer
        {
            private static void Postfix()
            {
                // CloseContainer also calls Cargo.Closed, so closing just the container is noticed
                // as well as hiding the whole inventory.
                Cargo.Closed();
            }
        }

        /// <summary>Take all and stack all on the bird chest only work at the chest.</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
        private static class InventoryGui_OnTakeAll
        {
            private static bool Prefix(InventoryGui __instance)
            {
                return Cargo.BirdChest == null || __instance.m_currentContainer != Cargo.BirdChest
                    || Cargo.PlayerAtChest(Player.m_localPlayer, Cargo.BirdChest);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnStackAll")]
        private static class InventoryGui_OnStackAll
        {
            private static bool Prefix(InventoryGui __instance)
            {
                // Same rule as take all: blocked only for the bird chest while the player is away
                // from it.
                return Cargo.BirdChest == null || __instance.m_currentContainer != Cargo.BirdChest
                    || Cargo.PlayerAtChest(Player.m_localPlayer, Cargo.BirdChest);
            }
        }

        /// <summary>While flying, the crosshair shows the cargo's hover text.</summary>
        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static class Hud_UpdateCrosshair
        {
            private static void Postfix(Hud __instance)
            {
                // Only while the bird is flying; empty hover text leaves the vanilla crosshair as
                // it is.
                if (!BirdFlight.Active)
                {
                    return;
                }
                string text = Cargo.HoverText();
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
                // As a postfix, this overwrites the text and colour that vanilla has just set.
                __instance.m_hoverName.text = text;
                __instance.m_crosshair.color = Color.yellow;
            }
        }

        /// <summary>Remembers which portal is teleporting.</summary>
        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        private static class TeleportWorld_Teleport
        {
            public static TeleportWorld Using;

            /// <summary>
            /// Set for the length of the vanilla Teleport call, so a Player.TeleportTo made during
            /// it can see the portal.
            /// </summary>
            private static void Prefix(TeleportWorld __instance) => Using = __instance;
            /// <summary>
            /// A finalizer runs even when Teleport throws, so Using does not stay set afterwards.
            /// </summary>
            private static void Finalizer() => Using = null;
        }

        /// <summary>
        /// Through a portal that does not allow all items, the cargo is left
        /// in front of the portal.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TeleportTo")]
        private static class Player_TeleportTo
        {
            private static void Postfix(Player __instance, bool __result)
            {
                var teleport = TeleportWorld_Teleport.Using;
                // Nothing happens for a failed teleport, a teleport made outside a portal, a
                // portal that allows all items, or another player.
                if (!__result || teleport == null || teleport.m_allowAllItems || __instance != Player.m_localPlayer)
                {
                    return;
                }
                Transform portal = teleport.transform;
                // The drop point is 1.5 along the portal's forward and 0.5 up; LeaveAtPortal
                // returns how many were left, and the player is told only when that is above zero.
                int left = Cargo.LeaveAtPortal(__instance, portal.position + portal.forward * 1.5f + Vector3.up * 0.5f);
                if (left > 0)
                {
                    Bond.TellCenter(__instance, Loc.L("cargo.left_at_the_portal"));
                }
            }
        }
    }
}
