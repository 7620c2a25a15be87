/*
 * Keeps a small inventory of up to two slots for the local character's bird, saved as base64 in
 * the character's custom data and rebuilt whenever the local player object changes. Every change
 * to it is saved back, and its stack count is written to the bird's network object. Update runs
 * each frame: while the bird is perched under control, FindNear picks one target along the
 * camera's view, and UseKey turns that target into opening a chest, using an item stand, picking a
 * plant or taking a dropped item. Takes and stand uses wait for network ownership over later
 * frames. Picking a plant is followed by gathering what fell from it. The move and drop methods
 * return null when done, an empty string when refused silently, and otherwise a message to show.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Birdheim
{
    // What the bird carries between flights: at most two slots,
    // however strong the bond.

    internal static class Cargo
    {
        /// <summary>
        /// Set by Shown only for a container the bird asked to open within the last five seconds,
        /// and cleared by Closed. DropAtBird, MoveOut and MoveIn treat this container's inventory
        /// specially.
        /// </summary>
        public static Container BirdChest { get; private set; }
        /// <summary>
        /// Key on the bird's ZDO under which Publish writes how many stacks the bird holds.
        /// Describe reads it back, with -1 meaning there is no valid network view.
        /// </summary>
        public const string CountKey = "Birdheim_cargo";

        // What the bird holds is kept in the character's custom data.
        const string DataKey = "Birdheim.cargo";
        /// <summary>
        /// Written as the first int of every saved package. Read refuses data that starts with a
        /// larger number instead of trying to load it.
        /// </summary>
        const int DataFormat = 1;

        /// <summary>
        /// The inventory is Width by one, so every stack sits at grid y 0 and its slot index is its
        /// x.
        /// </summary>
        public const int Width = 2;  // two slots across

        /// <summary>
        /// Seconds to wait for network ownership of a dropped item or an item stand before giving
        /// up with a message.
        /// </summary>
        const float TakeWait = 3f;

        static Inventory s_inventory;   // the character's own. What the bird carries.
        static Player s_for;            // the character s_inventory reads
        static bool s_loading;          // our own load, not a change

        static readonly Collider[] s_hits = new Collider[64];
        /// <summary>
        /// Both masks are filled on first use; a zero item mask means FindNear has not looked them
        /// up yet.
        /// </summary>
        static int s_itemMask;
        static int s_solidMask;            // what the ray stops at
        static ItemDrop s_nearItem;        // the item the key points at
        static Container s_nearChest;      // the chest the key points at
        static ItemStand s_nearStand;      // the stand the key points at
        static Pickable s_nearPlant;       // the berry bush or flower it points at

        // Picking a plant: the plant drops what it yields at the player,
        // and whatever falls near it with a matching name is gathered.
        static readonly List<ItemDrop> s_fallen = new List<ItemDrop>();
        /// <summary>
        /// -99 marks that no gather is under way. A pick stores Time.time, which is never negative,
        /// so the checks against zero tell the two apart.
        /// </summary>
        static float s_pickedTime = -99f;
        static readonly HashSet<string> s_pickedNames = new HashSet<string>();
        static Vector3 s_pickedAt;
        /// <summary>
        /// How long after a pick fallen drops are still collected: 1.4 s when this client owns the
        /// plant, 4 s otherwise.
        /// </summary>
        static float s_pickedWait;
        /// <summary>
        /// The first reason a fallen drop could not be taken. It is told once when the gather ends,
        /// so a full cargo gives one message rather than one per drop.
        /// </summary>
        static string s_pickedLeft;
        /// <summary>
        /// Prefab name of the plant's own yield, which Gather takes ahead of any extra drops.
        /// </summary>
        static string s_pickedOwn;

        /// <summary>
        /// Reused buffer for ChestDistance, so measuring every frame allocates no new list.
        /// </summary>
        static readonly List<Collider> s_parts = new List<Collider>();
        static readonly List<Container> s_seen = new List<Container>();
        static ItemStand s_stand;         // the stand something is done with now
        static ItemDrop.ItemData s_standPut;  // nonnull: put it; null: take it off
        /// <summary>
        /// Time the stand action began, for the TakeWait timeout in AtStand.
        /// </summary>
        static float s_standSince;
        static ItemDrop s_taking;         // the item being picked up right now
        /// <summary>
        /// Time the pickup began; Taking gives up after TakeWait seconds without ownership.
        /// </summary>
        static float s_takingSince;

        static Container s_askedChest;  // we asked the chest to be opened
        /// <summary>
        /// Shown accepts the requested chest only within five seconds of this time, and Update
        /// drops the request after that.
        /// </summary>
        static float s_askedAt;
        public static bool BirdChestOwned;

        /// <summary>
        /// Counts down in Update. At zero the look refresh and Publish run, and the timer restarts
        /// at two seconds.
        /// </summary>
        static float s_scanTimer;
        /// <summary>
        /// Radius of the sphere cast for loose items, so an item need not lie exactly on the
        /// camera's forward line.
        /// </summary>
        const float AimRadius = 0.12f;
        /// <summary>
        /// Last result of FindNear in words, read only by Describe.
        /// </summary>
        static string s_trace = "";
        /// <summary>
        /// RaycastNonAlloc returns its hits in no set order, so FindNear sorts them nearest first
        /// with this comparer.
        /// </summary>
        static readonly IComparer<RaycastHit> s_byDistance =
            Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));
        /// <summary>
        /// Shared by the ray and the sphere cast in FindNear. A cast that hits more than 32
        /// colliders keeps only 32 of them.
        /// </summary>
        static readonly RaycastHit[] s_rayHits = new RaycastHit[32];

        /// <summary>
        /// Unlocked slots follow the Birdsight skill: 2 from CargoTwoSlotsFrom, 1 from CargoFrom,
        /// otherwise 0, and 0 whenever cargo is turned off. With thresholds of 10 and 30, level 20
        /// gives 1 slot and level 30 gives 2. The two-slot threshold is checked first, so it wins
        /// even if it is set below the one-slot threshold.
        /// </summary>
        public static int Slots(Player player)
        {
            if (player == null || !Settings.CargoEnabled.Value)
            {
                return 0;
            }
            float lvl = player.GetSkillLevel(Birdsight.Type);
            return Settings.CargoTwoSlotsFrom.Value <= lvl ? 2
                   : Settings.CargoFrom.Value <= lvl ? 1
                   : 0;
        }

        // The most the slots as a whole will hold, whatever is in them.
        public static float MostWeight(Player player)
        {
            // The cap applies to the whole cargo and depends only on the number of unlocked slots.
            // With no slots the cap is 0, so Fits allows nothing.
            return Slots(player) switch
            {
                1 => Settings.CargoWeightOne.Value,
                2 => Settings.CargoWeightTwo.Value,
                _ => 0f,
            };
        }

        /// <summary>
        /// Opening chests needs cargo enabled, the OpenChests setting on and the skill at
        /// CargoChestsFrom. It does not depend on how many slots are unlocked.
        /// </summary>
        public static bool OpensChests(Player player)
        {
            return player != null
                && Settings.CargoEnabled.Value
                && Settings.OpenChests.Value
                && player.GetSkillLevel(Birdsight.Type) >= Settings.CargoChestsFrom.Value;
        }

        /// <summary>
        /// The cargo of the current local player. It is loaded from that player's custom data on
        /// first use, or when the local player object changes. Most members go through this getter,
        /// so a change of character reloads the cargo before anything is read.
        /// </summary>
        public static Inventory Inventory
        {
            get
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return null;  // nobody at the controls: nobody's bird
                }
                if (s_for != player || s_inventory is null)
                {
                    Load(player);
                }
                return s_inventory;
            }
        }

        /// <summary>
        /// Compares by reference, so another inventory with the same contents is not the cargo.
        /// Before any cargo is loaded, every inventory gives false.
        /// </summary>
        public static bool Is(Inventory inventory)
        {
            return inventory is not null && ReferenceEquals(inventory, s_inventory);
        }

        /// <summary>
        /// Number of stacks held, at most Width, not the number of single items; 0 when there is no
        /// local player.
        /// </summary>
        public static int Count => Inventory?.NrOfItems() ?? 0;

        /// <summary>
        /// Sum of every stack's weight. Reading Inventory first makes sure s_inventory belongs to
        /// the current player before it is walked.
        /// </summary>
        public static float Weight
        {
            get
            {
                float w = 0f;
                if (Inventory is not null)
                {
                    foreach (ItemDrop.ItemData i in s_inventory.GetAllItems())
                    {
                        w += i.GetWeight();
                    }
                }
                return w;
            }
        }

        /// <summary>
        /// The multiplier grows linearly with the carried weight. With CargoSlows at 0.5 and 4 kg
        /// carried it is 1 + 0.5 × 4 / 10 = 1.2; an empty cargo gives exactly 1.
        /// </summary>
        public static float LoadFactor => 1f + Settings.CargoSlows.Value * Mathf.Max(0f, Weight) / 10f;

        /// <summary>
        /// Replaces the cargo object instead of clearing it. Forget first releases any drag or
        /// split the GUI still holds on the old object.
        /// </summary>
        static void Load(Player player)
        {
            Forget(s_inventory);
            s_for = player;
            // One row of Width slots with no owner object; the name is a localization token.
            s_inventory = new Inventory("$bird_cargo", null, Width, 1);
            // Hooked before the read. Read raises s_loading around its own load, so only later
            // changes reach Save.
            s_inventory.m_onChanged = OnChanged;
            // Missing or empty data leaves the new inventory empty.
            if (player.m_customData.TryGetValue(DataKey, out string base64)
                && !string.IsNullOrEmpty(base64))
            {
                // Safe test-decodes the text before the real decode runs, so unreadable text logs
                // a warning instead of throwing out of the Inventory getter.
                Read(s_inventory, System.Convert.FromBase64String(Safe(base64)), "the character's");
            }
            // Publishes right after loading, so the bird's count matches the newly loaded cargo.
            Publish();
        }

        // Unreadable data runs as carrying nothing.
        static string Safe(string base64)
        {
            // Decodes once only as a test; those bytes are thrown away and Load decodes the text
            // again.
            try
            {
                System.Convert.FromBase64String(base64);
                return base64;
            }
            catch (System.FormatException)
            {
                BirdheimPlugin.Log.LogWarning("cargo: the character's data is not readable; the bird carries nothing");
                return "";
            }
        }

        // Reads data into an inventory; s_loading keeps its own OnChanged from saving the result.
        static bool Read(Inventory into, byte[] data, string whose)
        {
            // Having nothing to read counts as success, and the target is left as it was.
            if (data is null || data.Length == 0)
            {
                return true;
            }
            // The old flag is restored rather than cleared, so a Read nested inside another load
            // keeps saves off until the outer load ends.
            bool was = s_loading;
            s_loading = true;
            try
            {
                ZPackage package = new ZPackage(data);
                int format = package.ReadInt();
                // Data in a newer format is left unread and reported as a failure; an equal or
                // older number goes on to Inventory.Load.
                if (format > DataFormat)
                {
                    BirdheimPlugin.Log.LogWarning($"cargo: {whose} is of a newer version ({format})");
                    return false;
                }
                into.Load(package);
                return true;
            }
            catch (System.Exception ex)
            {
                // Any exception while loading is logged and turns into false. Whatever
                // Inventory.Load had already put into the target is not undone here.
                BirdheimPlugin.Log.LogWarning($"cargo: {whose} could not be read: {ex.Message}");
            }
            finally
            {
                s_loading = was;
            }
            return false;
        }

        /// <summary>
        /// An empty cargo writes nothing. Save then deletes the key, and Snapshot returns null
        /// instead of a package with no items in it.
        /// </summary>
        static byte[] Write(Inventory inventory)
        {
            if (inventory is null || inventory.NrOfItems() == 0)
            {
                return null;
            }
            ZPackage package = new ZPackage();
            package.Write(DataFormat);
            // The format number goes in front of the inventory's own layout, in the order Read
            // expects.
            inventory.Save(package);
            return package.GetArray();
        }

        /// <summary>
        /// Runs on every change to the cargo inventory outside Read. Saving and publishing here
        /// keeps the character's data and the bird's count in step with each move.
        /// </summary>
        static void OnChanged()
        {
            if (s_loading)
            {
                return;
            }
            Save();
            Publish();
        }

        /// <summary>
        /// Writes only for the player the cargo was loaded for. After a change of character, one
        /// character's things never land in another's data.
        /// </summary>
        static void Save()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player != s_for || s_inventory is null)
            {
                return;
            }
            byte[] bytes = Write(s_inventory);
            if (bytes is null)
            {
                // Removing the key, rather than storing an empty value, leaves no entry at all for
                // an empty cargo.
                player.m_customData.Remove(DataKey);
                return;
            }
            player.m_customData[DataKey] = System.Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Called before the cargo is replaced, emptied or has items taken out. This keeps the
        /// inventory GUI from holding a drag or split that points into it.
        /// </summary>
        static void Forget(Inventory old)
        {
            InventoryGui gui = InventoryGui.instance;
            if (old is null || gui == null)
            {
                return;
            }
            // A stack being dragged or split out of the old inventory is let go.
            if (ReferenceEquals(gui.m_dragInventory, old))
            {
                gui.SetupDragItem(null, null, 1);
            }
            if (ReferenceEquals(gui.m_splitInventory, old))
            {
                gui.OnSplitCancel();
            }
        }

        /// <summary>
        /// Only the client that owns the bird's network object writes. The count is 0 when the
        /// loaded cargo belongs to a player other than the local one.
        /// </summary>
        public static void Publish()
        {
            Companion bird = Companion.Local;
            if (bird == null || bird.NView == null || !bird.NView.IsValid() || !bird.NView.IsOwner())
            {
                return;  // with nobody at the controls
            }
            int count = s_inventory is not null && s_for == Player.m_localPlayer
                ? s_inventory.NrOfItems()
                : 0;
            ZDO zdo = bird.NView.GetZDO();
            // Writes only when the value differs, so the two-second call from Update sets nothing
            // while the cargo is unchanged.
            if (zdo.GetInt(CountKey) != count)
            {
                zdo.Set(CountKey, count);
            }
            // The look components are attached on every publish, and Update publishes every two
            // seconds.
            CargoLook.Attach(bird.gameObject);
            GearLook.Attach(bird.gameObject);
        }

        /// <summary>
        /// The cargo as bytes, or null when it is empty. Reading Inventory first loads the current
        /// player's cargo.
        /// </summary>
        public static byte[] Snapshot()
        {
            return Write(Inventory);
        }

        /// <summary>
        /// Empties the cargo without putting anything down in the world, unlike DropAll.
        /// </summary>
        public static void Clear()
        {
            if (Inventory is null)
            {
                return;
            }
            Forget(s_inventory);
            s_inventory.RemoveAll();
        }

        // The house's things, when a bird comes out of one again.
        // Whatever was already there comes out again rather than disappears.
        public static void Set(byte[] data, Vector3 leftoversAt)
        {
            if (Inventory is null)
            {
                return;
            }
            // Anything still held is put down at leftoversAt before the house's data is read in,
            // so the read does not mix with it.
            if (s_inventory.NrOfItems() > 0)
            {
                BirdheimPlugin.Log.LogWarning("cargo: a bird came out of a house while the character still held another's things: put down");
                DropAll(leftoversAt);
            }
            Forget(s_inventory);
            // Read runs with s_loading raised, so OnChanged stays quiet, and the explicit Save and
            // Publish below record the result. If Read fails it only logs, and Save records
            // whatever the cargo then holds.
            Read(s_inventory, data, "the house's");
            Save();
            Publish();
        }

        /// <summary>
        /// Returns the number of stacks put down, not the number of items. The list is copied
        /// before RemoveAll so the removed items are still at hand to be dropped.
        /// </summary>
        public static int DropAll(Vector3 at)
        {
            if (Inventory is null || s_inventory.NrOfItems() == 0)
            {
                return 0;
            }
            Forget(s_inventory);
            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(s_inventory.GetAllItems());
            s_inventory.RemoveAll();
            foreach (ItemDrop.ItemData item in all)
            {
                // Each stack is dropped whole at the same point; PutDown gives each one its own
                // random turn and push.
                PutDown(item, item.m_stack, at);
            }
            return all.Count;
        }

        // What a resting bird carries, put down from its saved data.
        public static int DropAll(byte[] data, Vector3 at)
        {
            if (data is null || data.Length == 0)
            {
                return 0;
            }
            // A scratch inventory with no OnChanged hook, so reading a resting bird's data never
            // touches the character's cargo or saved data.
            Inventory other = new Inventory("$bird_cargo", null, Width, 1);
            if (!Read(other, data, "a resting bird's"))
            {
                return 0;
            }
            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(other.GetAllItems());
            foreach (ItemDrop.ItemData item in all)
            {
                PutDown(item, item.m_stack, at);
            }
            return all.Count;
        }

        // How many things a resting bird's data carries.
        public static int CountOf(byte[] data)
        {
            // Unreadable data, or data in a newer format, counts as 0.
            if (data is null || data.Length == 0)
            {
                return 0;
            }
            Inventory other = new Inventory("$bird_cargo", null, Width, 1);
            return Read(other, data, "a resting bird's") ? other.NrOfItems() : 0;
        }

        /// <summary>
        /// Spawns a world drop of amount items from item, at a random yaw and with a slight upward
        /// push. It returns null and drops nothing when the item has no drop prefab or the amount
        /// is not positive.
        /// </summary>
        static ItemDrop PutDown(ItemDrop.ItemData item, int amount, Vector3 at)
        {
            if (item is null || item.m_dropPrefab == null || amount <= 0)
            {
                return null;
            }
            ItemDrop drop = ItemDrop.DropItem(item, amount, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            drop.OnPlayerDrop();
            Rigidbody body = drop.GetComponent<Rigidbody>();
            if (body != null)
            {
                // Each horizontal axis gets up to 0.5 either way and the upward speed is 0.5, so
                // stacks dropped at one point spread a little.
                body.linearVelocity = new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0.5f, UnityEngine.Random.Range(-0.5f, 0.5f));
            }
            return drop;
        }

        /// <summary>
        /// While Flock.Unresolved holds, moves into or out of the cargo are refused with
        /// common.not_now.
        /// </summary>
        public static bool Frozen => Flock.Unresolved;

        /// <summary>
        /// A bird on the shoulder is near at any distance. Otherwise the bird's body must be within
        /// CargoNear of a point one unit above the player's position.
        /// </summary>
        public static bool Near(Player player)
        {
            Companion bird = Companion.Local;
            return player != null
                && bird != null
                && (bird.State == Companion.Mode.Shoulder
                    || Vector3.Distance(bird.Body, player.transform.position + Vector3.up) <= Settings.CargoNear.Value);
        }

        // Why the bird will not hold this thing. Null: it will.
        public static string CannotAdd(Player player, int slot)
        {
            // The checks run in the order frozen, no slots, locked slot, and the first that
            // applies is the reason returned. For example, with one slot unlocked, slot 1 gives
            // cargo.locked.
            if (Frozen)
            {
                return Loc.L("common.not_now");
            }
            int slots = Slots(player);
            if (slots == 0)
            {
                return Loc.L("cargo.not_yet");
            }
            if (slot >= slots)
            {
                return Loc.L("cargo.locked");
            }
            return null;
        }

        // How many of an item still fit into a slot, by stack size and weight,
        // with `leaving` coming back out of the slots first.
        public static int Fits(Player player, ItemDrop.ItemData item, int slot, float leaving = 0f)
        {
            // Quest items never fit.
            if (Inventory is null || item is null || item.m_shared.m_questItem)
            {
                return 0;
            }
            ItemDrop.ItemData other = s_inventory.GetItemAt(slot, 0);
            int room;
            // An empty slot, or one holding this very item, offers a full stack's worth of room. A
            // stack of the same type offers what it still lacks, and anything else offers none.
            if (other is null || ReferenceEquals(other, item))
            {
                room = item.m_shared.m_maxStackSize;
            }
            else if (other.IsSameType(item))
            {
                room = other.m_shared.m_maxStackSize - other.m_stack;
            }
            else
            {
                return 0;
            }
            // Example: a same-type stack of 20 with a stack size of 50 leaves room for 30. At 0.5
            // kg each, with MostWeight 10, 6 kg carried and nothing leaving, the remaining weight
            // is 4, so 8 fit and 8 are allowed.
            float each = item.GetWeight(1);
            float remaining = MostWeight(player) - (Weight - leaving);
            // Weightless things are limited only by the room.
            int fits = each <= 0f ? int.MaxValue : Mathf.FloorToInt(remaining / each + 0.0001f);
            // The result is never negative, even when the cargo is already over its cap.
            return Mathf.Max(0, Mathf.Min(room, fits));
        }

        /// <summary>
        /// Adds up to amount fresh copies of a prefab's item, filling one slot at a time, and
        /// returns how many went in. It stops early at a missing or locked slot, at no room or
        /// weight left, or when the add is refused. Example: 5 of an item that stacks to 3, with
        /// two free slots and weight to spare, go in as 3 and then 2.
        /// </summary>
        public static int AddFound(Player player, GameObject prefab, int amount)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (Inventory is null || drop == null || amount <= 0)
            {
                return 0;
            }
            int done = 0;
            while (done < amount)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                // The stack is set to 1 while a slot is chosen and room measured; the real count
                // is set once it is known.
                item.m_stack = 1;
                int slot = SlotFor(player, item);
                if (slot < 0 || CannotAdd(player, slot) is not null)
                {
                    break;
                }
                int wants = Mathf.Min(amount - done, Fits(player, item, slot));
                if (wants < 1)
                {
                    break;
                }
                item.m_stack = wants;
                if (!s_inventory.AddItem(item, wants, slot, 0, false))
                {
                    break;
                }
                done += wants;
            }
            return done;
        }

        // A slot for one of these: one the kind already lies in,
        // with room left, and failing that the first free one.
        static int SlotFor(Player player, ItemDrop.ItemData item)
        {
            // Searches unlocked slots only. Weight is not considered here, so callers check Fits
            // afterwards. Returns -1 when every unlocked slot holds another kind or a full stack.
            int slots = Slots(player);
            for (int slot = 0; slot < slots; slot++)
            {
                ItemDrop.ItemData other = s_inventory.GetItemAt(slot, 0);
                if (other is not null
                    && other.IsSameType(item)
                    && other.m_stack < other.m_shared.m_maxStackSize)
                {
                    return slot;
                }
            }
            for (int slot = 0; slot < slots; slot++)
            {
                if (s_inventory.GetItemAt(slot, 0) is null)
                {
                    return slot;
                }
            }
            return -1;
        }

        // One of the bird's own things, put down in front of it.
        public static string DropAtBird(Player player, Inventory from, ItemDrop.ItemData item, int amount)
        {
            // Returns null once dropped, an empty string for a silent refusal, or a message to
            // show, the same convention MoveOut and MoveIn use.
            if (player == null || from is null || item is null || !from.ContainsItem(item))
            {
                return "";
            }
            string name = Bond.Name(player);
            Companion bird = Companion.Local;
            if (bird == null || bird.NView == null || !bird.NView.IsValid())
            {
                return TooFar(player);
            }
            if (Is(from) && Frozen)
            {
                return Loc.L("common.not_now");
            }
            if (item.m_shared.m_questItem)
            {
                return "";
            }
            // Items in the bird's chest are dropped only while this client owns that chest's
            // network object.
            if (BirdChest != null && ReferenceEquals(from, BirdChest.GetInventory()) && !BirdChest.IsOwner())
            {
                return "";
            }
            // A request for 0 becomes 1, and a request for 30 from a stack of 12 becomes 12, the
            // whole stack.
            amount = Mathf.Clamp(amount, 1, item.m_stack);
            Vector3 at = InFront(bird);
            // A whole stack removes the item object itself, and if that removal fails nothing is
            // dropped. A partial amount only lowers the stored count.
            if (amount >= item.m_stack)
            {
                if (!from.RemoveItem(item))
                {
                    return "";
                }
            }
            else
            {
                from.RemoveItem(item, amount);
            }
            PutDown(item, amount, at);
            player.m_dropEffects.Create(at, Quaternion.identity);
            BirdheimPlugin.Log.LogInfo($"cargo: {name} drops {item.m_shared.m_name} x{amount} at {at}");
            return null;
        }

        /// <summary>
        /// Moves a whole cargo stack into the open container or into the player's own inventory,
        /// whichever applies. Only what the target accepted is taken out of the cargo.
        /// </summary>
        public static string MoveOut(Player player, ItemDrop.ItemData item)
        {
            InventoryGui gui = InventoryGui.instance;
            if (player == null || gui == null || Inventory is null || !s_inventory.ContainsItem(item))
            {
                return "";
            }
            Bond.Name(player);
            if (Frozen)
            {
                return Loc.L("common.not_now");
            }
            Inventory room;
            // An open container counts only when this client owns it, and only if it is the bird's
            // own chest or the bird is near the player.
            if (gui.m_currentContainer != null && gui.m_currentContainer.IsOwner()
                && (gui.m_currentContainer == BirdChest || Near(player)))
            {
                room = gui.m_currentContainer.GetInventory();  // the bird's own chest, or an open one nearby
            }
            else if (Near(player))
            {
                room = player.GetInventory();
            }
            else
            {
                return TooFar(player);
            }
            int want = item.m_stack;
            ItemDrop.ItemData moving = item.Clone();
            // AddItem may take only part of a stack, leaving the rest in the clone's count. For
            // example, from a stack of 10, if the add fails with 4 left in the clone, then 6 moved
            // and 6 leave the cargo.
            int moved = room.AddItem(moving) ? want : want - moving.m_stack;
            if (moved <= 0)
            {
                return Loc.L("common.no_room");
            }
            s_inventory.RemoveItem(item, moved);
            gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
            return null;
        }

        /// <summary>
        /// Moves as much of a stack from another inventory into the cargo as the slot and weight
        /// allow. The cargo receives its copy before the source loses anything.
        /// </summary>
        public static string MoveIn(Player player, Inventory from, ItemDrop.ItemData item)
        {
            InventoryGui gui = InventoryGui.instance;
            if (player == null || gui == null || from is null || Inventory is null || !from.ContainsItem(item))
            {
                return "";
            }
            if (BirdChest != null && ReferenceEquals(from, BirdChest.GetInventory()) && !BirdChest.IsOwner())
            {
                return "";
            }
            int slot = SlotFor(player, item);
            // The slot is clamped to 0 for CannotAdd, so frozen or no-slot reasons are reported
            // ahead of common.full.
            string stop = CannotAdd(player, Mathf.Max(0, slot));
            if (stop is not null)
            {
                return stop;
            }
            if (slot < 0)
            {
                return Loc.L("common.full");
            }
            int wants = Mathf.Min(item.m_stack, Fits(player, item, slot));
            if (wants <= 0)
            {
                return TooHeavy(player);
            }
            ItemDrop.ItemData moving = item.Clone();
            moving.m_stack = wants;
            // The cargo's copy is never equipped, whatever state the source item was in.
            moving.m_equipped = false;
            if (!s_inventory.AddItem(moving, wants, slot, 0, false))
            {
                return "";
            }
            // The source loses only what the cargo took; the rest of the stack stays where it was.
            from.RemoveItem(item, wants);
            gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
            return null;
        }

        public static string TooHeavy(Player player)
        {
            return Loc.L("cargo.too_heavy");
        }

        public static string TooFar(Player player)
        {
            return Loc.L("common.too_far_away");
        }

        /// <summary>
        /// Called once per frame with the frame time. With no local player it ends all pending
        /// actions; when the local player has changed it reloads the cargo.
        /// </summary>
        public static void Update(float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                s_nearItem = null;
                s_nearChest = null;
                s_nearStand = null;
                s_nearPlant = null;
                s_taking = null;
                s_stand = null;
                s_fallen.Clear();
                return;
            }
            if (s_for != player)
            {
                Load(player);
            }
            Companion bird = Companion.Local;
            // Targets are searched only while bird flight is active and the bird is perched under
            // control. Otherwise they are cleared, which also makes UseKey do nothing.
            bool sitting = BirdFlight.Active && bird != null && bird.State == Companion.Mode.ControlledPerched;
            if (sitting)
            {
                FindNear(player, bird);
            }
            else
            {
                s_nearItem = null;
                s_nearChest = null;
                s_nearStand = null;
                s_nearPlant = null;
            }
            // Pickups, gathers and stand actions started on earlier frames continue here, and each
            // gives up by itself when sitting is false.
            if (s_taking != null)
            {
                Taking(player, bird, sitting);
            }
            Gather(player, bird, sitting);
            if (s_stand != null)
            {
                AtStand(player, bird, sitting);
            }
            // A chest asked for more than five seconds ago is forgotten, matching the five-second
            // window in Shown.
            if (s_askedChest != null && Time.time - s_askedAt > 5f)
            {
                s_askedChest = null;
            }
            // Every two seconds the look components and the bird's published count are refreshed,
            // whether or not anything changed.
            s_scanTimer -= dt;
            if (s_scanTimer <= 0f)
            {
                s_scanTimer = 2f;
                CargoLook.Refresh();
                GearLook.Refresh();
                CompanionHover.Refresh();
                Publish();
            }
        }

        /// <summary>
        /// Reach grows with species size, and Crow is used when no kind is set. For example, size
        /// 0.5 gives 0.9 + 0.35 = 1.25 units.
        /// </summary>
        public static float Reach(Companion bird)
        {
            return 0.9f + 0.7f * (bird.Kind ?? Species.Crow).Size;
        }

        #region Taking from the ground

        // The nearest thing the key may mean: a plant, a chest or stand along
        // the view ray, or an item close to the bird.
        static void FindNear(Player player, Companion bird)
        {
            s_nearItem = null;
            s_nearChest = null;
            s_nearStand = null;
            s_nearPlant = null;
            // With no slots unlocked and nothing carried, no target is searched at all, chests
            // included.
            if (Slots(player) == 0 && Count == 0)
            {
                return;
            }
            Transform look = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (look == null)
            {
                return;
            }
            // The masks are looked up the first time the item mask is still zero.
            if (s_itemMask == 0)
            {
                s_itemMask = LayerMask.GetMask("item");
                s_solidMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "vehicle", "terrain");
            }
            float reach = Reach(bird);
            Vector3 mouth = bird.transform.position;
            Vector3 eye = look.position;
            Vector3 ahead = look.forward;
            // The ray reaches past the bird by its reach plus one unit. With the camera 3 units
            // from the bird and a reach of 1.25, the length is 5.25.
            float length = Vector3.Distance(eye, bird.Body) + reach + 1f;

            bool wants = Slots(player) > 0;
            bool opensChests = OpensChests(player);

            float shot = length;   // the ray stops at the first solid hit
            Component found = null;

            int count = Physics.RaycastNonAlloc(eye, ahead, s_rayHits, length,
                s_solidMask | s_itemMask, QueryTriggerInteraction.Collide);
            // Sorted nearest first, so the loop can stop at the first plant, usable chest or
            // stand, or solid surface.
            System.Array.Sort(s_rayHits, 0, count, s_byDistance);
            for (int i = 0; i < count; i++)
            {
                Collider part = s_rayHits[i].collider;
                if (part == null)
                {
                    continue;
                }
                // Loose items are skipped here so they do not end the ray; the sphere cast below
                // finds them.
                if ((1 << part.gameObject.layer & s_itemMask) != 0 && ItemOf(part) != null)
                {
                    continue;
                }
                // Plants count only when a slot is unlocked, and only when ripe and within reach
                // plus 0.2 of the bird, measured to half a unit above the plant's base.
                Pickable wild = wants ? part.GetComponentInParent<Pickable>() : null;
                if (Ripe(wild)
                    && Vector3.Distance(wild.transform.position + Vector3.up * 0.5f, mouth) <= reach + 0.2f)
                {
                    found = wild;
                    shot = s_rayHits[i].distance;
                    break;
                }
                if (opensChests)
                {
                    Component usable = Usable(player, bird, part, reach);
                    if (usable is not null)
                    {
                        found = usable;
                        shot = s_rayHits[i].distance;
                        break;
                    }
                }
                // The first non-trigger collider on a solid layer ends the search, so nothing
                // behind a wall is chosen; shot records where the ray stopped.
                if (!part.isTrigger && (1 << part.gameObject.layer & s_solidMask) != 0)
                {
                    shot = s_rayHits[i].distance;
                    break;
                }
            }
            // Looking steeply down: what the bird itself targets.
            if (found == null && opensChests
                && ahead.y < -0.7f && bird.Target.Valid && bird.Target.On != null)
            {
                // An ahead.y below -0.7 means looking more than about 44 degrees below level. The
                // collider the bird itself targets is tried then, still limited by reach.
                Component usable = Usable(player, bird, bird.Target.On, reach);
                if (usable is not null)
                {
                    found = usable;
                }
            }

            // Items are looked for only when a slot is unlocked. The sphere cast runs only to 0.3
            // past where the ray stopped, so an item just in front of a wall counts but one behind
            // it does not.
            if (wants)
            {
                float near = float.MaxValue;
                int itemHits = Physics.SphereCastNonAlloc(eye, AimRadius, ahead, s_rayHits,
                    Mathf.Min(length, shot + 0.3f), s_itemMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < itemHits; i++)
                {
                    RaycastHit hit = s_rayHits[i];
                    // Keeps the hit nearest along the cast among items within reach of the bird.
                    // Pieces, quest items and drops without a valid network view are passed over.
                    if (hit.distance >= near)
                    {
                        continue;
                    }
                    if (Vector3.Distance(hit.collider.bounds.ClosestPoint(mouth), mouth) > reach)
                    {
                        continue;
                    }
                    ItemDrop drop = ItemOf(hit.collider);
                    if (drop != null && !drop.IsPiece() && drop.m_nview != null
                        && drop.m_nview.IsValid() && !drop.m_itemData.m_shared.m_questItem)
                    {
                        near = hit.distance;
                        s_nearItem = drop;
                    }
                }
                // An item in reach wins over any plant, chest or stand the ray found, and
                // returning here leaves those three null.
                if (s_nearItem != null)
                {
                    s_trace = $"item {s_nearItem.name}";
                    return;
                }
            }

            // Found is a single component, so at most one of these three casts is non-null.
            s_nearPlant = found as Pickable;
            s_nearChest = found as Container;
            s_nearStand = found as ItemStand;
            s_trace = $"ray {count} hits, until {shot:F2} of {length:F2}, found {(found != null ? found.name : "-")}";
        }

        // A chest (not a tombstone) or a stand with something to do, within reach.
        static Component Usable(Player player, Companion bird, Collider hit, float reach)
        {
            // A chest among the collider's parents is checked first. If one exists, the stand
            // check is never reached, even when that chest is out of reach.
            Container insideChest = hit.GetComponentInParent<Container>();
            if (insideChest != null)
            {
                // Reach is measured from the bird to the chest's nearest solid collider, not to
                // its pivot.
                if (insideChest.GetComponent<TombStone>() != null || insideChest.m_nview == null
                    || !insideChest.m_nview.IsValid() || !(ChestDistance(bird, insideChest) <= reach))
                {
                    return null;
                }
                return insideChest;
            }
            ItemStand stand = hit.GetComponentInParent<ItemStand>();
            // A stand counts only when StandUse offers something: an attachment that may be
            // removed, or a cargo item it accepts.
            if (stand != null && stand.m_nview != null && stand.m_nview.IsValid()
                && ChestDistance(bird, stand) <= reach && StandUse(player, stand) is not null)
            {
                return stand;
            }
            return null;
        }

        static bool Ripe(Pickable plant)
        {
            // Also requires the yield prefab to carry an ItemDrop, which Yield relies on to clone
            // the item.
            return plant != null && plant.m_nview != null && plant.m_nview.IsValid()
                && plant.CanBePicked()
                && plant.m_itemPrefab != null
                && plant.m_itemPrefab.GetComponent<ItemDrop>() != null;
        }

        // One of what the plant yields, as an item.
        static ItemDrop.ItemData Yield(Pickable plant)
        {
            ItemDrop.ItemData item = plant.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = plant.m_itemPrefab;
            item.m_stack = 1;
            return item;
        }

        static string CannotPick(Player player, Pickable plant)
        {
            // Returns null when one unit of the yield fits. Otherwise it returns the first reason
            // among frozen, no slots, locked, full and too heavy.
            ItemDrop.ItemData item = Yield(plant);
            int slot = SlotFor(player, item);
            string why = CannotAdd(player, Mathf.Max(0, slot));
            if (why is null)
            {
                if (slot >= 0)
                {
                    return Fits(player, item, slot) >= 1 ? null : TooHeavy(player);
                }
                why = Loc.L("common.full");
            }
            return why;
        }

        // The plant picks itself the game's way; what falls near it is gathered afterwards.
        static void Pick(Player player, Companion bird, Pickable plant)
        {
            // Nothing starts while frozen, while a pickup is pending, or while an earlier gather
            // is still running.
            if (Frozen || s_taking != null || s_pickedTime >= 0f)
            {
                return;
            }
            string why = CannotPick(player, plant);
            if (why is not null)
            {
                Bond.Tell(player, why);
                return;
            }
            bird.Bow(35f, 0.3f);
            s_pickedAt = plant.transform.position;
            s_pickedTime = Time.time;
            s_pickedWait = plant.m_nview.IsOwner() ? 1.4f : 4f;
            s_pickedLeft = null;
            s_pickedNames.Clear();
            s_pickedOwn = plant.m_itemPrefab.name;
            // Every prefab name that may fall from the plant, its own yield and each extra drop,
            // is accepted by Gather.
            s_pickedNames.Add(s_pickedOwn);
            foreach (DropTable.DropData extra in plant.m_extraDrops.m_drops)
            {
                if (extra.m_item != null)
                {
                    s_pickedNames.Add(extra.m_item.name);
                }
            }
            // The plant is picked as the player would pick it, so its drops appear in the world
            // and Gather collects them afterwards.
            plant.Interact(player, false, false);
        }

        static void Gather(Player player, Companion bird, bool sitting)
        {
            // Runs every frame after a pick until the wait is over and nothing is left to take.
            // Leaving the perch ends the gather at once and forgets what was found.
            if (s_pickedTime < 0f)
            {
                return;
            }
            if (!sitting)
            {
                s_fallen.Clear();
                s_pickedTime = -99f;
                return;
            }
            float since = Time.time - s_pickedTime;
            if (since < s_pickedWait)
            {
                // During the wait, each new drop is remembered once if its prefab name is one the
                // plant yields and it lies within 1.5 units sideways and 3 units vertically of the
                // plant.
                foreach (ItemDrop drop in ItemDrop.s_instances)
                {
                    // The 0.05 s of slack lets drops spawned in the same instant as the pick
                    // count.
                    if (drop == null || s_fallen.Contains(drop) || drop.m_spawnTime < s_pickedTime - 0.05f)
                    {
                        continue;
                    }
                    Vector3 offset = drop.transform.position - s_pickedAt;
                    if (VectorMath.Flat(offset).magnitude > 1.5f || Mathf.Abs(offset.y) > 3f)
                    {
                        continue;
                    }
                    if (s_pickedNames.Contains(Utils.GetPrefabName(drop.gameObject)))
                    {
                        s_fallen.Add(drop);
                    }
                }
            }
            // Drops are taken one at a time, and the next starts only after the current pickup has
            // finished.
            if (s_taking == null)
            {
                // The plant's own yield first, then whatever else fell.
                ItemDrop next = null;
                foreach (ItemDrop drop in s_fallen)
                {
                    // A drop younger than 0.9 s is not taken yet.
                    if (drop == null || Time.time - drop.m_spawnTime < 0.9f)
                    {
                        continue;
                    }
                    if (next == null
                        || (Utils.GetPrefabName(drop.gameObject) == s_pickedOwn
                            && Utils.GetPrefabName(next.gameObject) != s_pickedOwn))
                    {
                        next = drop;
                    }
                }
                if (next != null)
                {
                    s_fallen.Remove(next);
                    if (next.m_nview != null && next.m_nview.IsValid())
                    {
                        // A drop that will not fit is passed over, and only the first reason is
                        // kept for the end.
                        if (CanTake(player, next, out string why) > 0)
                        {
                            Take(player, bird, next);
                        }
                        else if (s_pickedLeft is null)
                        {
                            s_pickedLeft = why;
                        }
                    }
                }
                // Drops destroyed in the meantime are removed so they do not keep the gather
                // running.
                s_fallen.RemoveAll(drop => drop == null);
            }
            // The gather ends only once the wait has passed, the list is empty and no pickup is
            // pending.
            if (since >= s_pickedWait && s_fallen.Count == 0 && s_taking == null)
            {
                if (s_pickedLeft is not null)
                {
                    Bond.Tell(player, s_pickedLeft);
                }
                s_pickedTime = -99f;
                s_pickedLeft = null;
            }
        }

        // What a stand offers: "take" for its attachment, an item of the bird's
        // to put on it, or null.
        static object StandUse(Player player, ItemStand stand)
        {
            // With an attachment the stand offers only its removal, and nothing if removal is not
            // allowed. Without one, it offers the first cargo item it accepts. UseStand and
            // HoverText tell the two results apart by type.
            if (stand.HaveAttachment())
            {
                return stand.m_canBeRemoved ? "take" : null;
            }
            if (Inventory is null)
            {
                return null;
            }
            foreach (ItemDrop.ItemData item in s_inventory.GetAllItems())
            {
                if (item.m_dropPrefab != null && stand.CanAttach(item))
                {
                    return item;
                }
            }
            return null;
        }

        // The item on a stand, as one item.
        static ItemDrop.ItemData OnStand(ItemStand stand)
        {
            // The stand keeps its item's prefab name and the item's details in its ZDO, and the
            // item is rebuilt from both as one unequipped piece. Returns null when the object
            // database is missing or the prefab is unknown.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(stand.GetAttachedItem()) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return null;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            ItemDrop.LoadFromZDO(item, stand.m_nview.GetZDO(), -1);
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_equipped = false;
            return item;
        }

        static void UseStand(Player player, Companion bird, ItemStand stand)
        {
            // Runs one stand action at a time. It checks ward access and, for a removal, room in
            // the cargo, then asks for ownership and lets AtStand finish now or on a later frame.
            if (s_stand != null || Frozen)
            {
                return;
            }
            if (!PrivateArea.CheckAccess(stand.transform.position, 0f, true, false))
            {
                return;
            }
            object use = StandUse(player, stand);
            if (use is null)
            {
                return;
            }
            // A removal is checked for room before anything starts; a put needs no such check here
            // because the item is already carried.
            if (use is string)
            {
                ItemDrop.ItemData item = OnStand(stand);
                if (item is null)
                {
                    return;
                }
                int slot = SlotFor(player, item);
                // The first refusal wins: frozen, no slots or locked, then full, then too heavy.
                string why = CannotAdd(player, Mathf.Max(0, slot))
                    ?? (slot < 0 ? Loc.L("common.full")
                        : Fits(player, item, slot) < 1 ? TooHeavy(player) : null);
                if (why is not null)
                {
                    Bond.Tell(player, why);
                    return;
                }
            }
            bird.Bow(25f, 0.3f);
            s_stand = stand;
            // A string use leaves s_standPut null, which AtStand reads as a removal.
            s_standPut = use as ItemDrop.ItemData;
            s_standSince = Time.time;
            if (!stand.m_nview.IsOwner())
            {
                stand.m_nview.InvokeRPC("RPC_RequestOwn");
            }
            AtStand(player, bird, true);
        }

        static void AtStand(Player player, Companion bird, bool sitting)
        {
            // Finishes the stand action once this client owns the stand. It gives up if the bird
            // leaves its perch, if the bird moves more than half a unit beyond reach, or if
            // ownership does not come within TakeWait.
            ItemStand stand = s_stand;
            if (stand == null || stand.m_nview == null || !stand.m_nview.IsValid() || !sitting || bird == null
                || ChestDistance(bird, stand) > Reach(bird) + 0.5f)
            {
                s_stand = null;
                return;
            }
            if (!stand.m_nview.IsOwner())
            {
                if (Time.time - s_standSince > TakeWait)
                {
                    s_stand = null;
                    Bond.Tell(player, Loc.L("cargo.can_t_reach_it"));
                }
                return;
            }
            // Cleared before acting, so each request is tried only once, even when the checks
            // below fail quietly.
            s_stand = null;
            ZDO zdo = stand.m_nview.GetZDO();
            ItemDrop.ItemData put = s_standPut;
            s_standPut = null;
            if (put is null)
            {
                // Things may have changed while ownership was awaited, so the removal is checked
                // again. The item is added to the cargo before the stand is cleared, and if the
                // add fails the stand keeps its item.
                if (!stand.HaveAttachment() || !stand.m_canBeRemoved)
                {
                    return;
                }
                ItemDrop.ItemData item = OnStand(stand);
                if (item is null)
                {
                    return;
                }
                int slot = SlotFor(player, item);
                if (slot < 0 || CannotAdd(player, slot) is not null || Fits(player, item, slot) < 1
                    || !s_inventory.AddItem(item, 1, slot, 0, false))
                {
                    return;
                }
                // Clearing the stand's stored item and type, then telling every client to show
                // nothing, empties the stand for all clients.
                zdo.Set(ZDOVars.s_item, 0, false);
                zdo.Set(ZDOVars.s_type, 0, false);
                stand.m_nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", 0, 0, 0, 0);
                stand.m_effects.Create(stand.m_dropSpawnPoint != null ? stand.m_dropSpawnPoint.position : stand.transform.position, Quaternion.identity);
                player.m_pickupEffects.Create(bird.Body, Quaternion.identity);
                BirdheimPlugin.Log.LogInfo($"cargo: {Bond.Name(player)} takes {item.m_shared.m_name} off {stand.m_name}");
                return;
            }
            // A put needs the stand still empty, and the item still carried, still acceptable and
            // with a prefab to name it by.
            if (stand.HaveAttachment() || !s_inventory.ContainsItem(put) || !stand.CanAttach(put) || put.m_dropPrefab == null)
            {
                return;
            }
            ItemDrop.ItemData one = put.Clone();
            one.m_stack = 1;
            one.m_equipped = false;
            // The stand records the item by the stable hash of its prefab name, with the item's
            // details saved beside it in the same ZDO.
            int hash = put.m_dropPrefab.name.GetStableHashCode();
            zdo.Set(ZDOVars.s_item, hash, false);
            ItemDrop.SaveToZDO(one, zdo, -1);
            // Only one unit leaves the cargo, even from a larger stack.
            s_inventory.RemoveOneItem(put);
            stand.m_nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", hash, one.m_variant, one.m_quality, stand.GetOrientation());
            BirdheimPlugin.Log.LogInfo($"cargo: {Bond.Name(player)} puts {one.m_shared.m_name} on {stand.m_name}");
        }

        // A spot on the ground just in front of the bird, or at the bird
        // itself when something is in the way or there is no ground.
        public static Vector3 InFront(Companion bird)
        {
            // The bird's facing is flattened onto the ground plane. When it points nearly straight
            // up or down, the world forward is used instead.
            float size = (bird.Kind ?? Species.Crow).Size;
            Vector3 ahead = VectorMath.Flat(bird.transform.forward);
            ahead = ahead.sqrMagnitude > 0.01f ? ahead.normalized : Vector3.forward;
            // Size 0.5 puts the spot 0.35 + 0.3 = 0.65 units ahead.
            float distance = 0.35f + 0.6f * size;
            Vector3 body = bird.Body;
            if (s_solidMask == 0)
            {
                s_solidMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "vehicle", "terrain");
            }
            // The cast starts 0.25 behind the body, so its hit distance includes that 0.25, which
            // is taken off again below.
            Vector3 origin = body - ahead * 0.25f + Vector3.up * 0.05f;
            float radius = Mathf.Min(0.1f, 0.5f * (bird.Kind ?? Species.Crow).BodyRadius);
            if (Physics.SphereCast(origin, radius, ahead, out RaycastHit hit, distance + 0.25f, s_solidMask, QueryTriggerInteraction.Ignore))
            {
                // The spot is pulled back to 0.1 short of the obstacle. A hit at 0.6 along the
                // cast puts it 0.25 ahead of the body, and a very close hit puts it at the body.
                distance = Mathf.Max(0f, hit.distance - 0.25f - 0.1f);
            }
            Vector3 spot = body + ahead * distance;
            // Falls back to the bird's own position when there is no ground within 1.2 units below
            // the spot, or when something solid lies between the bird and the spot. Either result
            // is lifted 0.1.
            if (!Physics.Raycast(spot + Vector3.up * 0.5f, Vector3.down, 1.7f, s_solidMask, QueryTriggerInteraction.Ignore)
                || Physics.Linecast(body, spot, s_solidMask, QueryTriggerInteraction.Ignore))
            {
                return body + Vector3.up * 0.1f;
            }
            return spot + Vector3.up * 0.1f;
        }

        static ItemDrop ItemOf(Collider hit)
        {
            // Finds the ItemDrop through the collider's rigidbody, or through the parent of a
            // FloatingTerrainDummy on that rigidbody. Returns null when neither has one.
            Rigidbody body = hit.attachedRigidbody;
            if (body == null)
            {
                return null;
            }
            ItemDrop drop = body.GetComponent<ItemDrop>();
            if (drop == null)
            {
                FloatingTerrainDummy dummy = body.GetComponent<FloatingTerrainDummy>();
                if (dummy != null && dummy.m_parent != null)
                {
                    drop = dummy.m_parent.GetComponent<ItemDrop>();
                }
            }
            return drop;
        }

        // Distance from the bird to the nearest solid collider of a piece.
        public static float ChestDistance(Companion bird, Component chest)
        {
            float nearest = float.MaxValue;
            // Only active children go into the shared list, and of those only enabled non-trigger
            // colliders are measured. With none, the distance to the piece's pivot is used.
            chest.GetComponentsInChildren(false, s_parts);
            foreach (Collider part in s_parts)
            {
                if (part.enabled && !part.isTrigger)
                {
                    nearest = Mathf.Min(nearest, Vector3.Distance(part.bounds.ClosestPoint(bird.Body), bird.Body));
                }
            }
            if (nearest != float.MaxValue)
            {
                return nearest;
            }
            return Vector3.Distance(chest.transform.position, bird.Body);
        }

        public static void UseKey(Companion bird)
        {
            // Acts on the target FindNear chose, and only while the bird is perched under control.
            // At most one target is set, so the order of these checks never has to choose between
            // them.
            Player player = Player.m_localPlayer;
            if (player == null || bird == null || bird.State != Companion.Mode.ControlledPerched)
            {
                return;
            }
            if (s_nearChest != null)
            {
                OpenChest(player, bird, s_nearChest);
                return;
            }
            if (s_nearStand != null)
            {
                UseStand(player, bird, s_nearStand);
                return;
            }
            if (s_nearPlant != null)
            {
                Pick(player, bird, s_nearPlant);
                return;
            }
            if (s_nearItem != null)
            {
                Take(player, bird, s_nearItem);
            }
        }

        static int CanTake(Player player, ItemDrop drop, out string why)
        {
            // Returns how many of the drop's stack the cargo can take now, with the reason when
            // that number is 0. Load is called on the drop before its item data is read.
            why = null;
            drop.Load();
            ItemDrop.ItemData item = drop.m_itemData;
            int slot = SlotFor(player, item);
            why = CannotAdd(player, Mathf.Max(0, slot));
            if (why is not null)
            {
                return 0;
            }
            if (slot < 0)
            {
                why = Loc.L("common.full");
                return 0;
            }
            // Example: a drop of 20 where 8 fit by weight gives 8, and the rest stays on the
            // ground.
            int wants = Mathf.Min(item.m_stack, Fits(player, item, slot));
            if (wants <= 0)
            {
                why = TooHeavy(player);
            }
            return wants;
        }

        static void Take(Player player, Companion bird, ItemDrop drop)
        {
            // Starts a pickup after the same checks CanTake makes, refuses items stuck in tar, and
            // asks for ownership. Taking finishes it now or on a later frame.
            if (s_taking != null)
            {
                return;
            }
            if (CanTake(player, drop, out string why) <= 0)
            {
                Bond.Tell(player, why);
                return;
            }
            if (drop.InTar())
            {
                Bond.Tell(player, Localization.instance.Localize("$hud_itemstucktar"));
                return;
            }
            bird.Bow(35f, 0.3f);
            s_taking = drop;
            s_takingSince = Time.time;
            if (!drop.m_nview.IsOwner())
            {
                drop.RequestOwn();
            }
            Taking(player, bird, true);
        }

        // Finishes a pickup once the item is ours; gives up when it moved
        // out of reach or ownership did not come within a few seconds.
        static void Taking(Player player, Companion bird, bool sitting)
        {
            ItemDrop drop = s_taking;
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || !sitting || bird == null)
            {
                s_taking = null;
                return;
            }
            // Distance here is measured to the bird's transform, with half a unit of slack over
            // reach.
            if (Vector3.Distance(drop.transform.position, bird.transform.position) > Reach(bird) + 0.5f)
            {
                s_taking = null;
                Bond.Tell(player, TooFar(player));
                return;
            }
            if (!drop.m_nview.IsOwner())
            {
                if (Time.time - s_takingSince > TakeWait)
                {
                    s_taking = null;
                    Bond.Tell(player, Loc.L("cargo.can_t_reach_it"));
                    return;
                }
                // Ownership is asked for again every frame until it arrives or TakeWait passes.
                drop.RequestOwn();
                return;
            }
            s_taking = null;

            // Checked again once ownership arrives, since the stack on the ground may have
            // changed. A refusal with no reason, such as tar, stays silent.
            int took = CanTake(player, drop, out string why);
            if (took <= 0 || drop.InTar() || drop.IsPiece())
            {
                if (why is not null)
                {
                    Bond.Tell(player, why);
                }
                return;
            }
            ItemDrop.ItemData item = drop.m_itemData;
            int have = item.m_stack;
            int slot = SlotFor(player, item);
            ItemDrop.ItemData moving = item.Clone();
            moving.m_stack = took;
            moving.m_equipped = false;
            // The cargo gets its copy before the drop is touched, so if the add fails the ground
            // stack is left whole.
            if (!s_inventory.AddItem(moving, took, slot, 0, false))
            {
                return;
            }
            // A fully taken stack is destroyed over the network. Otherwise the ground stack keeps
            // the rest: 20 on the ground with 8 taken leaves 12.
            if (took >= have)
            {
                ZNetScene.instance.Destroy(drop.gameObject);
            }
            else
            {
                drop.SetStack(have - took);
            }
            player.m_pickupEffects.Create(bird.Body, Quaternion.identity);
            player.Message(MessageHud.MessageType.TopLeft, $"{Bond.Name(player)}: {Localization.instance.Localize(item.m_shared.m_name)}", took, item.GetIcon(), false);
            BirdheimPlugin.Log.LogInfo($"cargo: {Bond.Name(player)} takes {item.m_shared.m_name} x{took} (of {have}); carries {Weight:0.0} kg");
        }

        static void OpenChest(Player player, Companion bird, Container chest)
        {
            // Remembers which chest was asked for and when, then opens it the normal way. Shown
            // later decides whether the container that appears is the bird's.
            if (InventoryGui.instance == null)
            {
                return;
            }
            if (Frozen)
            {
                return;
            }
            s_askedChest = chest;
            s_askedAt = Time.time;
            bird.Bow(25f, 0.3f);
            chest.Interact(player, false, false);
        }

        public static void Shown(Container container)
        {
            // Only a chest the bird asked for just now is the bird's.
            BirdChest = container != null && container == s_askedChest && Time.time - s_askedAt < 5f ? container : null;
            BirdChestOwned = false;
            // The request is spent either way, so a later, unrelated container is never taken for
            // the bird's.
            s_askedChest = null;
            // Take all and stack all come back for any container that is not the bird's.
            Buttons(BirdChest == null);
        }

        public static void Closed()
        {
            // Clears the bird chest and restores the buttons; Unload calls it as well.
            BirdChest = null;
            BirdChestOwned = false;
            Buttons(true);
        }

        // "Take all" and "stack all" are hidden while the bird's chest is open.
        static void Buttons(bool shown)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
            {
                return;
            }
            if (gui.m_takeAllButton != null && gui.m_takeAllButton.gameObject.activeSelf != shown)
            {
                gui.m_takeAllButton.gameObject.SetActive(shown);
            }
            if (gui.m_stackAllButton != null && gui.m_stackAllButton.gameObject.activeSelf != shown)
            {
                gui.m_stackAllButton.gameObject.SetActive(shown);
            }
        }

        // The bird, perched and controlled, is within reach of its chest.
        public static bool BirdAtChest()
        {
            // Uses the same half-unit margin over reach as taking items and using stands.
            Companion bird = Companion.Local;
            return BirdChest != null && BirdFlight.Active && bird != null
                && bird.State == Companion.Mode.ControlledPerched
                && ChestDistance(bird, BirdChest) <= Reach(bird) + 0.5f;
        }

        // The player stands close enough to a chest to keep it open.
        public static bool PlayerAtChest(Player player, Container chest)
        {
            // Measured between pivots, against the inventory GUI's own auto-close distance.
            return player != null && chest != null && InventoryGui.instance != null
                && Vector3.Distance(chest.transform.position, player.transform.position) <= InventoryGui.instance.m_autoCloseDistance;
        }

        // What the prompt shows for the thing the key points at.
        public static string HoverText()
        {
            // Checks the targets in the order chest, plant, stand, item. Returns null when there
            // is no local player, when a UI is open, or when nothing is targeted.
            Player player = Player.m_localPlayer;
            if (player == null || BirdFlight.UiOpen())
            {
                return null;
            }
            if (s_nearChest != null && s_nearChest.m_nview != null && s_nearChest.m_nview.IsValid())
            {
                // A chest that checks guard stones and denies this player shows the no-access line
                // instead of the open prompt.
                return Localization.instance.Localize(s_nearChest.m_checkGuardStone
                    && !PrivateArea.CheckAccess(s_nearChest.transform.position, 0f, false, false)
                    ? $"{s_nearChest.m_name}\n$piece_noaccess"
                    : $"{s_nearChest.m_name}\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
            }
            if (s_nearPlant != null && Ripe(s_nearPlant))
            {
                string why = CannotPick(player, s_nearPlant);
                return Localization.instance.Localize(why is null
                    ? $"{s_nearPlant.GetHoverName()}\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup"
                    : $"{s_nearPlant.GetHoverName()}\n<color=#b0b0b0>{why}</color>");
            }
            if (s_nearStand != null && s_nearStand.m_nview != null && s_nearStand.m_nview.IsValid())
            {
                if (!PrivateArea.CheckAccess(s_nearStand.transform.position, 0f, false, false))
                {
                    return Localization.instance.Localize($"{s_nearStand.m_name}\n$piece_noaccess");
                }
                object use = StandUse(player, s_nearStand);
                if (use is ItemDrop.ItemData put)
                {
                    return Localization.instance.Localize($"{s_nearStand.m_name}\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_attach ({put.m_shared.m_name})");
                }
                if (use is not null)
                {
                    // The stand's current item name is shown together with the take prompt.
                    return Localization.instance.Localize($"{s_nearStand.m_name} ( {s_nearStand.m_currentItemName} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_take");
                }
            }
            ItemDrop drop = s_nearItem;
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid())
            {
                return null;
            }
            int wants = CanTake(player, drop, out string whyNot);
            ItemDrop.ItemData item = drop.m_itemData;
            // The label adds a quality above 1 in brackets and a stack size above 1. When only
            // part of the stack fits, the prompt names how many: a stack of 20 with 8 fitting
            // shows pickup 8.
            string name = item.m_shared.m_name
                + (item.m_quality > 1 ? $"[{item.m_quality}]" : "")
                + (item.m_stack > 1 ? $" x{item.m_stack}" : "");
            if (wants <= 0)
            {
                return Localization.instance.Localize($"{name}\n<color=#b0b0b0>{whyNot ?? Loc.L("cargo.too_heavy")}</color>");
            }
            string much = wants < item.m_stack ? $" {wants}" : "";
            return Localization.instance.Localize($"{name}\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup{much}");
        }

        // What may not go through a portal is put down where the portal is.
        public static int LeaveAtPortal(Player player, Vector3 at)
        {
            // Only the local player's own bird is checked, and only when its cargo holds something
            // and is not frozen.
            if (player == null || player != Player.m_localPlayer
                || !Bond.HasBird(player) || Inventory is null || s_inventory.NrOfItems() == 0 || Frozen)
            {
                return 0;
            }
            // Non-teleportable stacks are collected first and removed afterwards, so the cargo is
            // not changed while its items are being walked.
            List<ItemDrop.ItemData> left = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in s_inventory.GetAllItems())
            {
                if (!item.m_shared.m_teleportable)
                {
                    left.Add(item);
                }
            }
            if (left.Count == 0)
            {
                return 0;
            }
            Forget(s_inventory);
            foreach (ItemDrop.ItemData item in left)
            {
                s_inventory.RemoveItem(item);
            }
            foreach (ItemDrop.ItemData item in left)
            {
                // Each stack is dropped whole after all the removals; the return value is the
                // number of stacks left behind.
                PutDown(item, item.m_stack, at);
            }
            BirdheimPlugin.Log.LogInfo($"portal: {left.Count} thing(s) left at the portal ({string.Join(", ", left.ConvertAll(i => $"{(i.m_dropPrefab != null ? i.m_dropPrefab.name : null)} x{i.m_stack}"))})");
            return left.Count;
        }

        public static void Unload()
        {
            // Closes the bird's chest if the GUI is showing it, saves the cargo into the character
            // one last time, then drops every reference so the next access loads afresh.
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && BirdChest != null && gui.m_currentContainer == BirdChest)
            {
                gui.CloseContainer();
            }
            Closed();
            Forget(s_inventory);
            // Save runs before s_for is cleared, because it writes only for the player the cargo
            // belongs to.
            Save();
            s_inventory = null;
            s_for = null;
            s_nearItem = null;
            s_nearChest = null;
            s_nearStand = null;
            s_nearPlant = null;
            s_fallen.Clear();
            s_stand = null;
            s_standPut = null;
            s_taking = null;
            s_askedChest = null;
        }

        public static string Describe(Player player)
        {
            // Builds one line of state for inspection: slots and skill level, weight against the
            // cap, load factor, flags, the count published on the bird, each held stack by its
            // slot x, the last FindNear trace, and the current targets.
            List<string> held = new List<string>();
            if (Inventory is not null)
            {
                foreach (ItemDrop.ItemData item in s_inventory.GetAllItems())
                {
                    held.Add($"[{item.m_gridPos.x}] {item.m_shared.m_name} x{item.m_stack} ({item.GetWeight():0.0} kg)");
                }
            }
            Companion bird = Companion.Local;
            int published = bird != null && bird.NView != null && bird.NView.IsValid()
                ? bird.NView.GetZDO().GetInt(CountKey) : -1;
            string near = s_nearItem != null ? s_nearItem.m_itemData.m_shared.m_name
                : s_nearChest != null ? s_nearChest.m_name
                : s_nearStand != null ? s_nearStand.m_name
                : s_nearPlant != null ? s_nearPlant.GetHoverName()
                : "-";
            return $"slots {Slots(player)} (level {player.GetSkillLevel(Birdsight.Type):0}), {Weight:0.0}/{MostWeight(player):0.#} kg, load x{LoadFactor:0.00}, "
                + $"chests {OpensChests(player)}, frozen {Frozen}, near {Near(player)}, published {published}; "
                + $"holds: {(held.Count > 0 ? string.Join(", ", held) : "nothing")}; "
                + $"trace: {s_trace}; near: {near}; bird chest: {(BirdChest != null ? BirdChest.m_name : "-")}";
        }

        #endregion Taking from the ground

        /// <summary>
        /// Read-only views of the current targets, and whether a pickup is pending.
        /// </summary>
        public static ItemDrop NearItem => s_nearItem;
        public static Container NearChest => s_nearChest;
        public static ItemStand NearStand => s_nearStand;
        public static Pickable NearPlant => s_nearPlant;
        public static bool TakingNow => s_taking != null;
    }
}
