/*
 * Keeps the local player's bird gear in a private one-slot Inventory. The Inventory getter loads
 * it lazily for whichever Player is local. It is saved as base64 of a versioned ZPackage in that
 * player's custom data, and the worn kind is published as an int on the companion's ZDO. Every
 * change to the slot runs OnChanged, which saves and publishes unless s_loading marks the change
 * as part of a read or a clear. Houses and resting birds carry the same byte format through
 * Snapshot, Set, KindIn and the byte form of DropAll.
 */
using UnityEngine;

namespace Birdheim
{
    /// <summary>
    /// The piece the local player's bird wears: a one-slot inventory kept in the character's custom data and published on the bird's ZDO.
    /// </summary>
    internal static class Gear
    {
        /// <summary>
        /// Holds (int)GearKind of the worn piece, 0 for none; only Publish writes it.
        /// </summary>
        public const string WornKey = "Birdheim_gear";
        /// <summary>
        /// The base64 payload is stored under this key, and the key is removed when the slot is
        /// empty.
        /// </summary>
        private const string DataKey = "Birdheim.gear";
        private const int DataFormat = 1;

        /// <summary>
        /// The inventory and the player it was loaded for; a different local player makes the
        /// Inventory getter load afresh.
        /// </summary>
        private static Inventory s_inventory;
        private static Player s_for;
        /// <summary>
        /// True while a read or clear fills or empties the slot, so OnChanged does not save or
        /// publish a half-done state.
        /// </summary>
        private static bool s_loading;

        public static GearKind KindOf(ItemDrop.ItemData item)
        {
            if (item == null) return GearKind.None;
            // The prefab name decides the kind; null is passed when there is no drop prefab, so
            // the shared name is matched instead.
            return GearItems.KindOf(item.m_dropPrefab != null ? item.m_dropPrefab.name : null, item.m_shared.m_name);
        }

        public static Inventory Inventory
        {
            get
            {
                Player player = Player.m_localPlayer;
                if (player == null) return null;
                // Loads once per player; a null cache, as after Unload, also forces a reload.
                if (s_for != player || s_inventory == null) Load(player);
                return s_inventory;
            }
        }

        public static bool Is(Inventory inventory) => inventory != null && inventory == s_inventory;

        public static ItemDrop.ItemData Piece => Inventory?.GetItemAt(0, 0);

        public static GearKind Worn => KindOf(Piece);

        /// <summary>
        /// Never below 1: an empty slot or a zero quality both give 1.
        /// </summary>
        public static int Quality => Mathf.Max(1, Piece?.m_quality ?? 1);

        /// <summary>
        /// A worn piece counts only while unlocked; with the setting off or too little skill this
        /// is None.
        /// </summary>
        public static GearKind Active => Unlocked(Player.m_localPlayer) ? Worn : GearKind.None;

        public static bool Unlocked(Player player) =>
            Settings.GearEnabled.Value && player != null && player.GetSkillLevel(Birdsight.Type) >= Settings.GearFrom.Value;

        public static float Level => Player.m_localPlayer != null ? Player.m_localPlayer.GetSkillLevel(Birdsight.Type) : 0f;

        /// <summary>
        /// Mathf.Lerp clamps its fraction to 0..1, so level 50 with 2 and 6 gives 4, and level 150
        /// still gives 6.
        /// </summary>
        public static float ParamAt(float level, float at0, float at100) => Mathf.Lerp(at0, at100, level / 100f);

        private static void Load(Player player)
        {
            // A drag or split may still point at the old inventory, so it is released before the
            // inventory is replaced.
            Forget(s_inventory);
            s_for = player;
            s_inventory = new Inventory("$bird_gear", null, 1, 1);
            // Hooked before reading so that later edits save; the read itself is silenced by
            // s_loading inside Read.
            s_inventory.m_onChanged = OnChanged;
            if (player.m_customData.TryGetValue(DataKey, out string text) && !string.IsNullOrEmpty(text))
            {
                byte[] data = null;
                try
                {
                    data = System.Convert.FromBase64String(text);
                }
                catch (System.FormatException)
                {
                    // Unreadable base64 leaves data null, which Read treats as an empty slot.
                    BirdheimPlugin.Log.LogWarning("gear: the character's data is not readable; the bird wears nothing");
                }
                Read(data, s_inventory, "the character's");
            }
            Publish();
        }

        private static void OnChanged()
        {
            if (s_loading) return;
            Save();
            Publish();
        }

        private static void Save()
        {
            Player player = Player.m_localPlayer;
            // Saves only into the player the inventory was loaded for, so one character's piece
            // never lands in another's data.
            if (player == null || player != s_for || s_inventory == null) return;
            byte[] data = Write(s_inventory);
            if (data == null)
            {
                // Write gives null for an empty slot, so the key is removed instead of keeping an
                // empty payload.
                player.m_customData.Remove(DataKey);
                return;
            }
            player.m_customData[DataKey] = System.Convert.ToBase64String(data);
        }

        /// <summary>Lets go of a drag or split the inventory screen still holds from an inventory that is going away.</summary>
        private static void Forget(Inventory old)
        {
            InventoryGui gui = InventoryGui.instance;
            if (old == null || gui == null) return;
            if (gui.m_dragInventory == old) gui.SetupDragItem(null, null, 1);
            if (gui.m_splitInventory == old) gui.OnSplitCancel();
        }

        public static void Publish()
        {
            Companion companion = Companion.Local;
            // Only the owner of the companion's ZDO writes it; elsewhere, or before the companion
            // exists, this does nothing.
            if (companion == null || companion.NView == null || !companion.NView.IsValid() || !companion.NView.IsOwner()) return;
            // A cache loaded for another player publishes 0, not that player's piece.
            int worn = s_inventory != null && s_for == Player.m_localPlayer ? (int)Worn : 0;
            ZDO zdo = companion.NView.GetZDO();
            if (zdo.GetInt(WornKey, 0) != worn) zdo.Set(WornKey, worn);
        }

        public static byte[] Snapshot()
        {
            if (Inventory == null) return null;
            return Write(s_inventory);
        }

        public static void Clear()
        {
            if (Inventory == null) return;
            Forget(s_inventory);
            // Any change callback during the removal is ignored, and the save and publish below
            // run once.
            s_loading = true;
            s_inventory.RemoveAll();
            s_loading = false;
            Save();
            Publish();
        }

        public static void Set(byte[] data, Vector3 leftoversAt)
        {
            if (Inventory == null) return;
            // The read would overwrite a piece already in the slot, so that piece is put down at
            // leftoversAt first.
            if (s_inventory.NrOfItems() > 0)
            {
                BirdheimPlugin.Log.LogWarning("gear: a bird came out of a house while the character still held another's piece: put down");
                DropAll(leftoversAt);
            }
            Forget(s_inventory);
            Read(data, s_inventory, "the house's");
            Save();
            Publish();
        }

        public static int DropAll(Vector3 at)
        {
            if (Inventory == null) return 0;
            int dropped = 0;
            // Taken before RemoveAll so the removed item can still be dropped into the world.
            ItemDrop.ItemData piece = Piece;
            if (piece != null)
            {
                Forget(s_inventory);
                s_inventory.RemoveAll();
                PutDown(piece, at);
                dropped = 1;
            }
            Save();
            Publish();
            return dropped;
        }

        public static int DropAll(byte[] data, Vector3 at)
        {
            // A throwaway inventory with no change hook, so reading a resting bird's data never
            // touches the local slot.
            Inventory inventory = new Inventory("$bird_gear", null, 1, 1);
            if (!Read(data, inventory, "a resting bird's")) return 0;
            ItemDrop.ItemData piece = inventory.GetItemAt(0, 0);
            if (piece == null) return 0;
            PutDown(piece, at);
            return 1;
        }

        private static void PutDown(ItemDrop.ItemData item, Vector3 at)
        {
            if (item.m_dropPrefab == null) return;
            // Dropped with a random turn about the vertical axis.
            ItemDrop.DropItem(item, item.m_stack, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)).OnPlayerDrop();
        }

        public static GearKind KindIn(byte[] data)
        {
            if (data == null || data.Length == 0) return GearKind.None;
            Inventory inventory = new Inventory("$bird_gear", null, 1, 1);
            if (!Read(data, inventory, "a resting bird's")) return GearKind.None;
            return KindOf(inventory.GetItemAt(0, 0));
        }

        /// <summary>The format version, the saved inventory, and an empty list of named values; nothing for an empty inventory.</summary>
        private static byte[] Write(Inventory inventory)
        {
            if (inventory == null || inventory.NrOfItems() == 0) return null;
            // Layout: int format, the byte array from Inventory.Save, then an int count of
            // name/float pairs, here always 0.
            ZPackage package = new ZPackage();
            package.Write(DataFormat);
            ZPackage items = new ZPackage();
            inventory.Save(items);
            package.Write(items.GetArray());
            package.Write(0);
            return package.GetArray();
        }

        private static bool Read(byte[] data, Inventory into, string whose)
        {
            // No data counts as a good read of an empty slot.
            if (data == null || data.Length == 0) return true;
            // The previous flag is restored in finally, so a read nested in another silenced step
            // keeps that step silenced.
            bool wasLoading = s_loading;
            s_loading = true;
            try
            {
                ZPackage package = new ZPackage(data);
                int format = package.ReadInt();
                // Formats up to DataFormat are read; a newer one is refused before the target
                // inventory is touched.
                if (format > DataFormat)
                {
                    BirdheimPlugin.Log.LogWarning($"gear: {whose} is of a newer version ({format})");
                    return false;
                }
                byte[] items = package.ReadByteArray();
                if (items != null && items.Length != 0) into.Load(new ZPackage(items));
                // The named values are read past and discarded, so a payload with a count of 2
                // followed by two string/float pairs still reads as success.
                int values = package.ReadInt();
                for (int i = 0; i < values; i++)
                {
                    package.ReadString();
                    package.ReadSingle();
                }
                return true;
            }
            catch (System.Exception e)
            {
                BirdheimPlugin.Log.LogWarning("gear: " + whose + " could not be read: " + e.Message);
                return false;
            }
            finally
            {
                s_loading = wasLoading;
            }
        }

        /// <summary>Why the item can't be put on the bird now, or null when it can.</summary>
        public static string CannotWear(Player player, ItemDrop.ItemData item)
        {
            // The checks run in this order, so the first reason that applies is the one shown.
            if (Cargo.Frozen) return Loc.L("common.not_now");
            if (KindOf(item) == GearKind.None) return Loc.L("common.not_for_birds");
            if (!Settings.GearEnabled.Value) return Loc.L("gear.gear_is_off");
            if (!Unlocked(player)) return Loc.L("gear.from_bird_bond", Settings.GearFrom.Value);
            return null;
        }

        public static void Unload()
        {
            Forget(s_inventory);
            // Saved while s_for is still set, so the last state reaches the character's data; the
            // next access to Inventory loads afresh.
            Save();
            s_inventory = null;
            s_for = null;
        }

        public static string Describe()
        {
            ItemDrop.ItemData piece = Piece;
            return string.Format("wears {0} ({1}); Bird Bond {2:0.0}", piece != null ? piece.m_shared.m_name : "nothing", Worn, Level);
        }
    }
}
