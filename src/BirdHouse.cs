/*
 * Keeps the birds left in a player-built house as packed byte arrays in the house's ZDO, and shows
 * each one as a view sitting on a seat of the house. Every change goes through an ask and answer
 * pair: any client calls Ask, the ZDO owner's RPC_Ask reloads the list, applies the change, saves,
 * and sends a routed answer that OnAnswer passes on to Flock. Update runs on every client every
 * half second to lay out seats again, reload when the ZDO's data revision changes, shrink items in
 * the box and reconcile the flock. On the owner, Update also times the birds' finds in Bring and
 * lets them fall into the box one piece at a time. Static helpers walk the All list to answer
 * questions about any loaded house.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Birdheim
{
    // A bird house built by the player: birds left here by their owners are kept in the house's ZDO, sit on
    // its seats, and now and then bring home what they find into the house's box.
    internal sealed class BirdHouse : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The main list of birds. The keen, gear and extra keys each hold a side package whose
        /// entries are keyed by bird id, so Load reads this list first and then patches the birds
        /// it finds by id.
        /// </summary>
        private const string BirdsKey = "Birdheim_birds";
        private const string ExtraKey = "Birdheim_birdextra";
        /// <summary>
        /// The number written at the head of the extra package; Load skips that package when the
        /// number it reads is higher than this.
        /// </summary>
        private const int ExtraFormat = 1;
        private const string KeenKey = "Birdheim_birdkeen";
        private const string GearKey = "Birdheim_birdgear";
        /// <summary>
        /// The ask goes to the house's own ZNetView. The answer is a routed RPC that
        /// RegisterAnswers installs once for all houses, because the asker may not have the house
        /// loaded.
        /// </summary>
        private const string AskRpc = "Birdheim_HouseAsk2";
        private const string AnswerRpc = "Birdheim_HouseAnswer3";
        /// <summary>
        /// Written at the head of the main, keen and gear packages. Load reads no birds, and
        /// RPC_Ask refuses every store, when the main package starts with a higher number.
        /// </summary>
        private const int Format = 1;
        /// <summary>
        /// The widest gap between seats that Layout will use; it narrows the gap when the flat top
        /// is short.
        /// </summary>
        private const float SeatSpacing = 0.4f;
        /// <summary>
        /// The most finds a single bird is given in one call of Bring, however many delays have
        /// passed.
        /// </summary>
        private const int MostCatchUp = 7;
        /// <summary>
        /// Once the box holds this many items, Drop makes no new ones, though it still tops up
        /// stacks already there.
        /// </summary>
        private const int MostInBox = 5;
        public const float FindScale = 0.55f;
        /// <summary>
        /// Used twice: as how far over the rim the lowest spot may lie before the box counts as
        /// full, and as the sideways offset of SurfaceAt's extra probes.
        /// </summary>
        private const float MostOverRim = 0.05f;
        private const float PiledOverRim = 0.45f;
        /// <summary>
        /// The horizontal radius used by Settled and AtAnyHouse; Settled also uses it as the height
        /// limit.
        /// </summary>
        private const float AtHouse = 3f;
        /// <summary>
        /// The seconds of Time.time between two pieces let fall into the box.
        /// </summary>
        private const float BetweenDrops = 1.2f;

        /// <summary>
        /// Each house that woke with a ZDO and has not been detached. Awake adds to it and Detach
        /// removes from it.
        /// </summary>
        public static readonly List<BirdHouse> All = new List<BirdHouse>();
        /// <summary>
        /// Scratch collections for Settled, cleared at the start of each call rather than made
        /// anew.
        /// </summary>
        private static readonly List<ZDO> s_nearHouse = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> s_sectorsSeen = new HashSet<ZoneSystem.SectorIndex>();
        /// <summary>
        /// The ZRoutedRpc instance the answer handler was put on; null until RegisterAnswers
        /// succeeds and again after UnregisterAnswers.
        /// </summary>
        private static ZRoutedRpc s_answersOn;
        /// <summary>
        /// Layer masks looked up the first time they are needed; zero means not looked up yet.
        /// </summary>
        private static int s_itemMask;
        private static int s_surfaceMask;

        private ZNetView m_nview;
        private Transform m_drop;
        private WearNTear m_wear;
        private float m_refreshTimer;
        /// <summary>
        /// Set when Awake finds no ZDO, or by Detach; Valid is false from then on.
        /// </summary>
        private bool m_detached;
        /// <summary>
        /// The local player that Update last reconciled the flock for, so that Reconcile runs again
        /// whenever the local player changes.
        /// </summary>
        private Player m_reconciledFor;
        /// <summary>
        /// The seat count the current layout was made for. Layout compares against it to decide
        /// whether to lay out again.
        /// </summary>
        private int m_seatsFor;
        /// <summary>
        /// The top of the house straight above its centre, valid only when m_hasTop is true.
        /// </summary>
        private Vector3 m_middle;
        private bool m_hasTop;
        /// <summary>
        /// The house's own colliders, cached by the first call of TopAt.
        /// </summary>
        private Collider[] m_colliders;
        /// <summary>
        /// The number of BirdSeat0, BirdSeat1, … children in an unbroken run from zero; 0 when the
        /// house has none.
        /// </summary>
        private int m_perches;
        private float m_nextDrop;
        /// <summary>
        /// The inside of the box in the drop point's coordinates. MeasureBox replaces this default
        /// only when the drop point and all five box colliders are found.
        /// </summary>
        private Bounds m_inside = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(0.48f, 0.3f, 0.32f));
        private List<HousedBird> m_birds = new List<HousedBird>();
        /// <summary>
        /// The ZDO data revision last loaded; Refresh skips reloading while the ZDO still has it.
        /// </summary>
        private uint m_seenRevision = uint.MaxValue;
        /// <summary>
        /// The first Bring on the owner comes 3 seconds after waking; after that Update resets the
        /// timer to 5.
        /// </summary>
        private float m_findTimer = 3f;
        /// <summary>
        /// The views keyed by bird id, and the seat points keyed by seat index. Layout clears the
        /// seat points whenever it lays the seats out again.
        /// </summary>
        private readonly Dictionary<int, HousedBirdView> m_views = new Dictionary<int, HousedBirdView>();
        private readonly Dictionary<int, Vector3> m_seats = new Dictionary<int, Vector3>();
        /// <summary>
        /// Below zero until the first Layout, so the first call lays seats out even when the count
        /// equals m_seatsFor's initial 0.
        /// </summary>
        private float m_spacing = -1f;
        /// <summary>
        /// The finds waiting to be let fall, worked through front to back. It is only filled and
        /// emptied on the ZDO owner; Update clears it on any other client.
        /// </summary>
        private readonly List<Bringing> m_bringing = new List<Bringing>();

        /// <summary>
        /// One bird's draw from a single find. Left holds the pieces still to fall, Dropped the
        /// pieces that went in, which give the phrase. JustNow means the find was due less than 60
        /// units of GameTime.Now before Bring ran it.
        /// </summary>
        private sealed class Bringing
        {
            public string Bird;
            public long Owner;
            public bool JustNow;
            public readonly Queue<Finds.Find> Left = new Queue<Finds.Find>();
            public readonly List<Finds.Find> Dropped = new List<Finds.Find>();
        }

        public bool Valid => !m_detached && m_nview != null && m_nview.IsValid();
        public ZDOID Id => Valid ? m_nview.GetZDO().m_uid : ZDOID.None;
        public IReadOnlyList<HousedBird> Birds => m_birds;
        /// <summary>
        /// With seat children, the smaller of their number and the setting: 3 seats and a setting
        /// of 4 give 3. Without any seat children, the setting alone applies.
        /// </summary>
        public int Capacity => m_perches <= 0 ? Settings.HouseCapacity.Value : Mathf.Min(m_perches, Settings.HouseCapacity.Value);
        /// <summary>
        /// False once the bird count reaches Capacity, or when every seat below Capacity is taken.
        /// </summary>
        public bool HasRoom => FreeSeat(m_birds) >= 0;

        private static double Now => GameTime.Now;

        /// <summary>
        /// The order matters: the seats are counted before Refresh, which depends on Capacity, and
        /// MeasureBox needs m_drop to be found first.
        /// </summary>
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            // Without a ZDO the house is detached and disabled, so Update never runs and the house
            // is never added to All.
            if (m_nview == null || m_nview.GetZDO() == null) { m_detached = true; enabled = false; return; }
            m_drop = FindChild(transform, "FindDrop");

            m_perches = 0;
            // Counting stops at the first missing index, so seats 0, 1 and 3 give three perches.
            while (FindChild(transform, "BirdSeat" + m_perches) != null)
            {
                m_perches++;
            }

            MeasureBox();

            m_wear = GetComponent<WearNTear>();

            // A registration left over from before is dropped before this one is made.
            m_nview.Unregister(AskRpc);
            m_nview.Register<ZPackage>(AskRpc, RPC_Ask);

            if (m_wear != null)
            {
                m_wear.m_onDestroyed += OnHouseDestroyed;
            }

            // The house joins All before Refresh(true) loads its birds, builds their views and
            // reconciles the flock.
            All.Add(this);
            Refresh(true);
        }

        private void OnDestroy()
        {
            Detach();
        }

        /// <summary>
        /// Runs once only: a second call returns at the flag. It removes the house from All,
        /// destroys the views it made, and unhooks the destroy callback and the ask RPC. OnDestroy
        /// calls it, and it is public.
        /// </summary>
        public void Detach()
        {
            if (m_detached)
            {
                return;
            }

            m_detached = true;
            All.Remove(this);

            foreach (HousedBirdView view in m_views.Values)
            {
                if (view != null)
                {
                    Destroy(view.gameObject);
                }
            }
            m_views.Clear();

            if (m_wear != null)
            {
                m_wear.m_onDestroyed -= OnHouseDestroyed;
            }

            if (m_nview != null)
            {
                m_nview.Unregister(AskRpc);
            }
        }

        private void Update()
        {
            if (!Valid)
            {
                return;
            }

            float dt = Time.deltaTime;

            // Every half second on every client: lay the seats out again if their count changed,
            // reload on a new data revision, shrink the items in the box, and reconcile once for
            // each new local player.
            m_refreshTimer -= dt;
            if (m_refreshTimer <= 0f)
            {
                m_refreshTimer = 0.5f;
                Layout(SeatCount());
                Refresh();
                Shrink();

                if (Player.m_localPlayer != null && m_reconciledFor != Player.m_localPlayer)
                {
                    m_reconciledFor = Player.m_localPlayer;
                    Flock.Reconcile(this);
                }
            }

            // Only the ZDO owner lets finds fall and draws new ones; a client that is not the
            // owner discards any deliveries it has queued, so that items are only made by the
            // owner.
            if (!m_nview.IsOwner())
            {
                m_bringing.Clear();
                return;
            }

            // Runs every frame, but m_nextDrop paces it to one piece per BetweenDrops.
            DropBrought();

            m_findTimer -= dt;
            if (m_findTimer > 0f)
            {
                return;
            }

            // Draws new finds every 5 seconds.
            m_findTimer = 5f;
            Bring();
        }

        // What is found is let drop one piece at a time, and the words play after the last piece.
        private void DropBrought()
        {
            if (m_bringing.Count == 0 || Time.time < m_nextDrop)
            {
                return;
            }

            // Only the front delivery is worked on. Each pass lets at most one piece fall and then
            // waits BetweenDrops, whether or not the piece went in.
            Bringing next = m_bringing[0];

            if (next.Left.Count > 0)
            {
                Finds.Find find = next.Left.Dequeue();
                if (Drop(find))
                {
                    next.Dropped.Add(find);
                }
                else
                {
                    BirdheimPlugin.Log.LogInfo($"bird house {Id}: {next.Bird} found {find.Prefab.name}, but the box is full");
                }

                m_nextDrop = Time.time + BetweenDrops;
            }

            // When the last piece has just fallen, the same pass goes on to remove the delivery
            // and announce it, without a further wait.
            if (next.Left.Count > 0)
            {
                return;
            }

            m_bringing.RemoveAt(0);

            // When nothing from the delivery went in, it is dropped without any message.
            if (next.Dropped.Count == 0)
            {
                return;
            }

            string phrase = Finds.Phrase(next.Dropped);
            BirdheimPlugin.Log.LogInfo($"bird house {Id}: {next.Bird} brings {phrase} ({string.Join(", ", next.Dropped.ConvertAll(f => f.Prefab.name))}){(next.JustNow ? "" : ", catching up")}");

            Player player = Player.m_localPlayer;
            // The message is shown only to the bird's owner, only within 40 m of the house, and
            // only for finds that were due just now, not for finds that were caught up on.
            if (next.JustNow && player != null && player.GetPlayerID() == next.Owner && Vector3.Distance(player.transform.position, transform.position) < 40f)
            {
                Bond.Tell(player, Loc.L("birdhouse.brings_to_the_bird_house", next.Bird, phrase));
            }
        }

        /// <summary>
        /// Reloads whenever the ZDO's data revision differs from the last one seen, or when forced;
        /// Save forces it so the owner sees its own write at once.
        /// </summary>
        private void Refresh(bool force = false)
        {
            ZDO zdo = m_nview.GetZDO();
            if (!force && zdo.DataRevision == m_seenRevision)
            {
                return;
            }

            m_seenRevision = zdo.DataRevision;
            m_birds = Load(zdo);
            SyncViews();
            Flock.Reconcile(this);
        }

        /// <summary>
        /// The main package reads as format, count and then each bird. Missing data, a higher
        /// format or a read error give an empty list. The side packages then mark keen birds,
        /// attach gear, and copy the request and cargo by id. Ids not in the main list are skipped.
        /// A broken side package is logged and keeps whatever patches it made before the error.
        /// </summary>
        private static List<HousedBird> Load(ZDO zdo)
        {
            var birds = new List<HousedBird>();
            byte[] data = zdo.GetByteArray(BirdsKey);
            if (data == null || data.Length == 0)
            {
                return birds;
            }

            try
            {
                var pkg = new ZPackage(data);
                int format = pkg.ReadInt();
                if (format > Format)
                {
                    BirdheimPlugin.Log.LogWarning($"bird house {zdo.m_uid}: made by a newer version ({format})");
                    return birds;
                }

                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    birds.Add(HousedBird.Read(pkg));
                }
            }
            catch (Exception e)
            {
                BirdheimPlugin.Log.LogWarning($"bird house {zdo.m_uid}: could not read its birds: {e.Message}");
                return birds;
            }

            // Which birds are keen is saved on its own.
            data = zdo.GetByteArray(KeenKey);
            if (data != null && data.Length != 0)
            {
                try
                {
                    var pkg = new ZPackage(data);
                    // The keen package's leading format number is read past.
                    pkg.ReadInt();
                    int count = pkg.ReadInt();
                    for (int i = 0; i < count; i++)
                    {
                        int id = pkg.ReadInt();
                        HousedBird bird = birds.Find(b => b.Id == id);
                        if (bird != null)
                        {
                            bird.Keen = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    BirdheimPlugin.Log.LogWarning($"bird house {zdo.m_uid}: could not read its birds' bonds: {e.Message}");
                }
            }

            // And what each bird wears.
            data = zdo.GetByteArray(GearKey);
            if (data != null && data.Length != 0)
            {
                try
                {
                    var pkg = new ZPackage(data);
                    pkg.ReadInt();
                    int count = pkg.ReadInt();
                    for (int i = 0; i < count; i++)
                    {
                        int id = pkg.ReadInt();
                        byte[] gear = pkg.ReadByteArray();
                        HousedBird bird = birds.Find(b => b.Id == id);
                        if (bird != null && gear != null && gear.Length != 0)
                        {
                            bird.Gear = gear;
                        }
                    }
                }
                catch (Exception e)
                {
                    BirdheimPlugin.Log.LogWarning($"bird house {zdo.m_uid}: could not read its birds' gear: {e.Message}");
                }
            }

            // What a bird carries is saved separately.
            data = zdo.GetByteArray(ExtraKey);
            if (data == null || data.Length == 0)
            {
                return birds;
            }

            try
            {
                var pkg = new ZPackage(data);
                if (pkg.ReadInt() > ExtraFormat)
                {
                    return birds;
                }

                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    int id = pkg.ReadInt();
                    // The extra data is read into a throwaway bird, and only its Request and Cargo
                    // are copied onto the listed bird.
                    var extra = new HousedBird();
                    extra.ReadExtra(pkg);
                    HousedBird bird = birds.Find(b => b.Id == id);
                    if (bird != null)
                    {
                        bird.Request = extra.Request;
                        bird.Cargo = extra.Cargo;
                    }
                }
            }
            catch (Exception e)
            {
                BirdheimPlugin.Log.LogWarning($"bird house {zdo.m_uid}: could not read what its birds carry: {e.Message}");
            }

            return birds;
        }

        /// <summary>
        /// Lets callers read the birds of any house ZDO, loaded or not; null gives an empty list.
        /// </summary>
        public static List<HousedBird> ListOf(ZDO zdo)
        {
            return zdo == null ? new List<HousedBird>() : Load(zdo);
        }

        /// <summary>
        /// Writes all four keys on each save. A side package with no entries is stored as an empty
        /// array, which Load treats as absent, so entries for birds that have gone do not stay
        /// behind. Refresh(true) then brings m_birds and the views up to date.
        /// </summary>
        private void Save(List<HousedBird> birds)
        {
            var pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(birds.Count);
            foreach (HousedBird bird in birds)
            {
                bird.Write(pkg);
            }

            m_nview.GetZDO().Set(BirdsKey, pkg.GetArray());

            var extra = new ZPackage();
            extra.Write(ExtraFormat);
            var made = birds.FindAll(bird => bird.HasExtra);
            extra.Write(made.Count);
            foreach (HousedBird bird in made)
            {
                extra.Write(bird.Id);
                bird.WriteExtra(extra);
            }
            m_nview.GetZDO().Set(ExtraKey, made.Count > 0 ? extra.GetArray() : Array.Empty<byte>());

            var keen = birds.FindAll(bird => bird.Keen);
            var keenPkg = new ZPackage();
            keenPkg.Write(Format);
            keenPkg.Write(keen.Count);
            foreach (HousedBird bird in keen)
            {
                keenPkg.Write(bird.Id);
            }
            m_nview.GetZDO().Set(KeenKey, keen.Count > 0 ? keenPkg.GetArray() : Array.Empty<byte>());

            var geared = birds.FindAll(bird => bird.Gear != null);
            var gearPkg = new ZPackage();
            gearPkg.Write(Format);
            gearPkg.Write(geared.Count);
            foreach (HousedBird bird in geared)
            {
                gearPkg.Write(bird.Id);
                gearPkg.Write(bird.Gear);
            }
            m_nview.GetZDO().Set(GearKey, geared.Count > 0 ? gearPkg.GetArray() : Array.Empty<byte>());

            Refresh(true);
        }

        public HousedBird Find(int id) => m_birds.Find(b => b.Id == id);
        public bool HasBirdOf(long owner) => m_birds.Exists(b => b.Owner == owner);

        public int FreeSeat() => FreeSeat(m_birds);

        // The wanted seat when it is still free, otherwise the first free one.
        private int FreeSeat(List<HousedBird> birds, int wanted)
        {
            if (wanted < 0 || wanted >= Capacity || birds.Count >= Capacity
                || birds.Exists(bird => bird.Seat == wanted))
            {
                return FreeSeat(birds);
            }

            return wanted;
        }

        // The free seat nearest to the line the player is looking along, within about a bird's width.
        public int AimedSeat(Ray look)
        {
            // The seat point is raised by 0.15 to aim at the bird rather than its feet. Seats
            // behind the ray's origin are skipped, and the closest one by distance from the ray
            // wins if it is under 0.6. Example: a seat 2 m ahead and 0.3 m off the line is chosen
            // unless another seat lies closer. The result is -1 when no free seat qualifies.
            const float reach = 0.6f;
            int aimed = -1;
            float best = reach;
            for (int seat = 0; seat < Capacity; seat++)
            {
                if (m_birds.Exists(bird => bird.Seat == seat))
                {
                    continue;
                }

                Vector3 offset = SeatPoint(seat) + Vector3.up * 0.15f - look.origin;
                float along = Vector3.Dot(offset, look.direction);
                if (along < 0f)
                {
                    continue;
                }

                float beside = (offset - look.direction * along).magnitude;
                if (beside < best)
                {
                    best = beside;
                    aimed = seat;
                }
            }

            return aimed;
        }

        public int SeatOf(int id) => Find(id)?.Seat ?? -1;

        /// <summary>
        /// Gives the lowest empty seat index below Capacity. Birds sitting at or above Capacity
        /// still count toward being full, so the result is -1 once the count reaches Capacity.
        /// </summary>
        private int FreeSeat(List<HousedBird> birds)
        {
            if (birds.Count >= Capacity)
            {
                return -1;
            }

            for (int seat = 0; seat < Capacity; seat++)
            {
                if (!birds.Exists(bird => bird.Seat == seat))
                {
                    return seat;
                }
            }

            return -1;
        }

        /// <summary>
        /// Random.Range with ints excludes the upper bound, so ids run from 1 to int.MaxValue - 1
        /// and are never 0, which RPC_Ask reads as "no bird leaving". The draw repeats until the id
        /// is unused.
        /// </summary>
        private static int NewId(List<HousedBird> birds)
        {
            int id;
            do
            {
                id = UnityEngine.Random.Range(1, int.MaxValue);
            } while (birds.Exists(bird => bird.Id == id));

            return id;
        }

        // Where a seat is: the fixed spot where the house has one, otherwise along the top of the house.
        public Vector3 SeatPoint(int seat)
        {
            // Layout runs first, with room for this index, and may clear the cached points. A
            // fixed BirdSeat child is used and cached next. Without a top, the point is 0.9 above
            // the pivot and is not cached. Otherwise seats are centred on the middle: with 3 seats
            // 0.4 apart, seat 0 sits at -0.4, seat 1 at 0 and seat 2 at 0.4. Where TopAt misses,
            // the middle is used.
            Layout(Mathf.Max(SeatCount(), seat + 1));
            if (m_seats.TryGetValue(seat, out Vector3 laid))
            {
                return laid;
            }

            Transform mark = FindChild(transform, "BirdSeat" + seat);
            if (mark != null)
            {
                return m_seats[seat] = mark.position;
            }

            if (!m_hasTop)
            {
                return transform.position + Vector3.up * 0.9f;
            }

            float across = (seat - (m_seatsFor - 1) * 0.5f) * m_spacing;
            return m_seats[seat] = TopAt(across, out Vector3 point) ? point : m_middle;
        }

        // The number of seats laid out: at least the capacity, and enough for every bird and view.
        private int SeatCount()
        {
            // Example: with Capacity 2 and a bird still on seat 3, the count is 4, so that bird
            // keeps a laid-out place.
            int count = Capacity;
            foreach (HousedBird bird in m_birds)
            {
                count = Mathf.Max(count, bird.Seat + 1);
            }
            foreach (HousedBirdView view in m_views.Values)
            {
                if (view != null)
                {
                    count = Mathf.Max(count, view.Seat + 1);
                }
            }
            return count;
        }

        // Spreads `count` seats along the flat part of the top of the house, centred on its middle.
        private void Layout(int count)
        {
            // Nothing is done when the count is the same and a layout exists. Otherwise the seat
            // cache is cleared and the middle of the top is found again.
            if (count == m_seatsFor && m_spacing >= 0f)
            {
                return;
            }

            m_seatsFor = count;
            m_seats.Clear();

            m_hasTop = TopAt(0f, out m_middle);

            float apart = 0f;
            if (m_hasTop)
            {
                // Steps outward by 0.05 m up to 3 m while the top on both sides stays within 0.08
                // m of the middle's height; apart is the last step where both held.
                for (float along = 0.05f; along < 3f; along += 0.05f)
                {
                    if (!TopAt(along, out Vector3 to) || Mathf.Abs(to.y - m_middle.y) > 0.08f
                        || !TopAt(-along, out Vector3 back) || Mathf.Abs(back.y - m_middle.y) > 0.08f)
                    {
                        break;
                    }
                    apart = along;
                }
            }

            // A 0.1 m margin comes off each end. Example: a flat top about 0.5 m each side gives
            // apart 0.4, so 3 seats get min(0.4, 0.8 / 2) = 0.4 and 5 seats get 0.8 / 4 = 0.2. One
            // seat gets a spacing of 0.
            apart = Mathf.Max(0f, apart - 0.1f);
            m_spacing = count > 1 ? Mathf.Min(SeatSpacing, 2f * apart / (count - 1)) : 0f;

            // The cached points were cleared, so every view is placed again, with a fresh random
            // facing from SeatYaw.
            foreach (HousedBirdView view in m_views.Values)
            {
                if (view != null)
                {
                    view.Place(SeatPoint(view.Seat), SeatYaw(view.Seat));
                }
            }
        }

        /// <summary>
        /// Depth-first: each child is checked, then searched in, before its next sibling. The
        /// parent itself is never matched.
        /// </summary>
        private static Transform FindChild(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name)
                {
                    return child;
                }

                Transform found = FindChild(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        // The highest point of the house's own colliders `across` from its centre; false where there is none.
        private bool TopAt(float across, out Vector3 top)
        {
            // The ray starts 4 m above the point `across` along the house's local x axis and is
            // cast 8 m down, against this object's own enabled, non-trigger colliders only. The
            // nearest hit is the highest surface.
            var ray = new Ray(transform.TransformPoint(new Vector3(across, 4f, 0f)), Vector3.down);
            float nearest = float.MaxValue;
            top = Vector3.zero;

            if (m_colliders == null)
            {
                m_colliders = GetComponentsInChildren<Collider>();
            }
            foreach (Collider c in m_colliders)
            {
                if (c != null && !c.isTrigger && c.enabled
                    && c.Raycast(ray, out RaycastHit hit, 8f) && hit.distance < nearest)
                {
                    nearest = hit.distance;
                    top = hit.point;
                }
            }

            return nearest < float.MaxValue;
        }

        // The direction the seat faces: the seat's own facing when the house has it fixed, otherwise
        // roughly the way the house faces, with a little left to chance.
        public float SeatYaw(int seat)
        {
            // The random spread is drawn anew on each call, so every placing turns the bird a
            // little differently.
            Transform mark = FindChild(transform, "BirdSeat" + seat);
            return mark != null
                ? mark.eulerAngles.y + UnityEngine.Random.Range(-20f, 20f)
                : transform.eulerAngles.y + UnityEngine.Random.Range(-35f, 35f);
        }

        /// <summary>
        /// Views are kept in step with m_birds. An existing view is moved only when its bird's seat
        /// changed, and is always given the bird's current data. A missing view is made; when Make
        /// gives null, nothing is stored and the next sync tries again. Views whose id is no longer
        /// listed are destroyed.
        /// </summary>
        private void SyncViews()
        {
            var wanted = new HashSet<int>();
            foreach (HousedBird bird in m_birds)
            {
                wanted.Add(bird.Id);
                if (m_views.TryGetValue(bird.Id, out HousedBirdView view) && view != null)
                {
                    if (view.Seat != bird.Seat)
                    {
                        view.Place(SeatPoint(bird.Seat), SeatYaw(bird.Seat));
                    }
                    view.Set(this, bird);
                }
                else
                {
                    view = HousedBirdView.Make(this, bird, SeatPoint(bird.Seat), SeatYaw(bird.Seat));
                    if (view != null)
                    {
                        m_views[bird.Id] = view;
                    }
                }
            }

            // The keys are copied first because entries are removed while looping.
            foreach (int id in new List<int>(m_views.Keys))
            {
                if (!wanted.Contains(id))
                {
                    if (m_views[id] != null)
                    {
                        Destroy(m_views[id].gameObject);
                    }
                    m_views.Remove(id);
                }
            }
        }

        // Takes a bird out of this house's views without touching the ZDO.
        public void HideView(int id)
        {
            if (!m_views.TryGetValue(id, out HousedBirdView view))
            {
                return;
            }

            if (view != null)
            {
                Destroy(view.gameObject);
            }
            m_views.Remove(id);
        }

        // Asks the house's owner to take a bird in, let one out, or both, in one request.
        public void Ask(int request, Player player, HousedBird coming, int leaving)
        {
            // When nobody owns the ZDO, this client claims it, so that an owner exists to run
            // RPC_Ask.
            if (!m_nview.GetZDO().HasOwner())
            {
                m_nview.ClaimOwnership();
            }

            // The field order must match what RPC_Ask reads: request, player id, name, a flag and
            // then the bird with its extra data, leaving id, skill, fed flag and gear. A leaving
            // id of 0 means no bird is leaving.
            var pkg = new ZPackage();
            pkg.Write(request);
            pkg.Write(player.GetPlayerID());
            pkg.Write(player.GetPlayerName());
            pkg.Write(coming != null);
            if (coming != null)
            {
                coming.Write(pkg);
                coming.WriteExtra(pkg);
            }
            pkg.Write(leaving);
            pkg.Write(player.GetSkillLevel(Birdsight.Type));
            // Sent as true while the player's feeding cooldown still has time left; RPC_Ask passes
            // it to Finds.Delay for the new bird's first find.
            pkg.Write(Feeding.CooldownLeft(player) > 0f);
            pkg.Write(coming?.Gear ?? Array.Empty<byte>());
            m_nview.InvokeRPC(AskRpc, pkg);
        }

        /// <summary>
        /// Runs on the ZDO owner and works on the list freshly loaded from the ZDO, not on m_birds.
        /// Each outcome ends in one Answer: "full" for an unreadable newer store or no seat, "gone"
        /// when the leaving bird is not the asker's, and an empty refusal on success.
        /// </summary>
        private void RPC_Ask(long sender, ZPackage p)
        {
            if (!Valid || !m_nview.IsOwner())
            {
                BirdheimPlugin.Log.LogWarning($"bird house {Id}: asked, but no longer its owner");
                return;
            }

            int request;
            long player;
            string who;
            HousedBird coming;
            int leaving;
            float skill = 0f;
            bool fed = false;
            try
            {
                request = p.ReadInt();
                player = p.ReadLong();
                who = p.ReadString();
                coming = p.ReadBool() ? HousedBird.Read(p) : null;
                coming?.ReadExtra(p);
                leaving = p.ReadInt();
                // Absent from an older request.
                if (p.GetPos() < p.Size())
                {
                    skill = p.ReadSingle();
                    fed = p.ReadBool();
                }
                if (p.GetPos() < p.Size())
                {
                    byte[] gear = p.ReadByteArray();
                    if (coming != null && gear != null && gear.Length != 0)
                    {
                        coming.Gear = gear;
                    }
                }
            }
            catch (Exception e)
            {
                BirdheimPlugin.Log.LogWarning($"bird house {Id}: a request it cannot read: {e.Message}");
                return;
            }

            var birds = Load(m_nview.GetZDO());

            // Birds saved by a newer version are not read, and a store would write over them.
            byte[] saved = m_nview.GetZDO().GetByteArray(BirdsKey);
            if (saved != null && saved.Length != 0 && new ZPackage(saved).ReadInt() > Format)
            {
                Answer(sender, request, "full", null);
                return;
            }

            HousedBird leavingBird = null;
            if (leaving != 0)
            {
                // The leaving bird must belong to the asking player; another player's bird gives
                // the answer "gone".
                leavingBird = birds.Find(bird => bird.Id == leaving && bird.Owner == player);
                if (leavingBird == null)
                {
                    Answer(sender, request, "gone", null);
                    return;
                }
            }

            if (coming != null)
            {
                // A bird coming in takes the seat of the one leaving, if any.
                int seat = leavingBird != null ? leavingBird.Seat : FreeSeat(birds, coming.Seat);
                if (seat < 0)
                {
                    Answer(sender, request, "full", null);
                    return;
                }

                double now = Now;
                // The house, not the asker, decides the id, owner, seat and times. Example: a
                // Birdsight skill of 50 or more makes the bird keen, 49.9 does not.
                coming.Id = NewId(birds);
                coming.Owner = player;
                coming.OwnerName = who;
                coming.Seat = seat;
                coming.StoredAt = now;
                coming.NextFind = now + Finds.Delay(fed);
                coming.Keen = skill >= 50f;

                // The request number goes with the bird into the extra package.
                coming.Request = request;
                birds.Add(coming);
            }

            if (leavingBird != null)
            {
                // The leaving bird is removed after the coming one is added, so for a moment a
                // swap holds one bird more than Capacity.
                birds.Remove(leavingBird);
            }

            Save(birds);

            BirdheimPlugin.Log.LogInfo($"bird house {Id}: {(coming != null ? coming.Name + " in" : "")}{(coming != null && leavingBird != null ? ", " : "")}{(leavingBird != null ? leavingBird.Name + " out" : "")} ({birds.Count}/{Capacity})");

            Answer(sender, request, "", leavingBird);
        }

        // To whoever asked, identified by the number of the request: the refusal, if any, and the bird
        // that left.
        private void Answer(long to, int request, string refusal, HousedBird left)
        {
            var pkg = new ZPackage();
            pkg.Write(request);
            pkg.Write(refusal);
            pkg.Write(left != null);
            if (left != null)
            {
                left.Write(pkg);
                left.WriteExtra(pkg);
                pkg.Write(left.Gear ?? Array.Empty<byte>());
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(to, AnswerRpc, Id, pkg);
        }

        /// <summary>
        /// Writes straight into the function table under the stable hash of the name, replacing any
        /// handler there. It does nothing again until ZRoutedRpc.instance changes.
        /// </summary>
        public static void RegisterAnswers()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == s_answersOn)
            {
                return;
            }

            rpc.m_functions[AnswerRpc.GetStableHashCode()] = new RoutedMethod<ZDOID, ZPackage>(OnAnswer);
            s_answersOn = rpc;
        }

        /// <summary>
        /// The handler is only removed from the instance it was put on, and only while that
        /// instance is still current; the remembered instance is forgotten either way.
        /// </summary>
        public static void UnregisterAnswers()
        {
            if (s_answersOn != null && s_answersOn == ZRoutedRpc.instance)
            {
                s_answersOn.m_functions.Remove(AnswerRpc.GetStableHashCode());
            }

            s_answersOn = null;
        }

        /// <summary>
        /// The house may not be loaded on the asker. All.Find then gives null, so Flock also gets
        /// the ZDOID. Empty gear comes back as null.
        /// </summary>
        private static void OnAnswer(long sender, ZDOID house, ZPackage p)
        {
            int request;
            string refusal;
            HousedBird left;
            try
            {
                request = p.ReadInt();
                refusal = p.ReadString();
                left = p.ReadBool() ? HousedBird.Read(p) : null;
                left?.ReadExtra(p);
                // The gear of what left — absent from an older answer.
                if (left != null && p.GetPos() < p.Size())
                {
                    byte[] gear = p.ReadByteArray();
                    left.Gear = gear != null && gear.Length != 0 ? gear : null;
                }
            }
            catch (Exception e)
            {
                BirdheimPlugin.Log.LogWarning($"bird house {house}: an answer that cannot be read: {e.Message}");
                return;
            }

            Flock.Answered(All.Find(h => h.Valid && h.Id == house), house, request, refusal, left);
        }

        // Where a seat is, also for a house that is not loaded: then above where its ZDO is.
        public static Vector3 SeatOf(BirdHouse house, ZDOID id, int seat, Vector3 otherwise)
        {
            if (house != null && house.Valid)
            {
                return house.SeatPoint(seat);
            }

            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            return zdo == null ? otherwise : zdo.GetPosition() + Vector3.up * 1.5f;
        }

        // ------------------------------------------------------------------
        // Bringing things home: what the birds find, delivered into the house's box.
        // ------------------------------------------------------------------

        private void Bring()
        {
            // Called only on the owner, from Update and BringNow. The early exit checks the cached
            // m_birds, but the work itself is done on a list freshly loaded from the ZDO.
            if (m_birds.Count == 0 || WorldGenerator.instance == null)
            {
                return;
            }

            var birds = Load(m_nview.GetZDO());
            double now = Now;
            bool decided = false;

            // Finds wait until everything around the house is loaded.
            if (birds.Exists(bird => bird.NextFind > 0 && bird.NextFind <= now) && !Settled())
            {
                return;
            }

            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(transform.position);
            // Any house prefab other than the small one counts as big for Finds.Draw.
            bool big = m_nview.GetZDO().GetPrefab() != HousePiece.SmallHash;

            foreach (HousedBird bird in birds)
            {
                // A bird with no find time yet is only given one, and brings nothing this round.
                if (bird.NextFind <= 0)
                {
                    bird.NextFind = now + Finds.Delay(false);
                    decided = true;
                    continue;
                }

                // Finds missed while nobody was here are caught up on, but only so many.
                for (int found = 0; bird.NextFind <= now && found < MostCatchUp; found++)
                {
                    bool justNow = now - bird.NextFind < 60.0;
                    bird.NextFind += Finds.Delay(false);
                    decided = true;
                    var bringing = new Bringing { Bird = bird.Name, Owner = bird.Owner, JustNow = justNow };
                    // A species prefab that is not known is treated as a crow; draws with no
                    // pieces are not queued.
                    Species species = Species.ByPrefab(bird.Species) ?? Species.Crow;
                    foreach (Finds.Find find in Finds.Draw(biome, species, big, bird.Keen))
                    {
                        bringing.Left.Enqueue(find);
                    }

                    if (bringing.Left.Count > 0)
                    {
                        m_bringing.Add(bringing);
                    }
                }

                // After seven catch-up finds the rest of the backlog is dropped, and the next find
                // is set one delay from now.
                if (bird.NextFind <= now)
                {
                    bird.NextFind = now + Finds.Delay(false);
                }
            }

            // The ZDO is only written when some bird's find time changed.
            if (decided)
            {
                Save(birds);
            }
        }

        // Whether everything near the house is loaded.
        private bool Settled()
        {
            // Gathers the ZDOs of the 3×3 zones around the house. Any of them within AtHouse,
            // horizontally and vertically, with a valid prefab must have an instance. Drop finds
            // items in the box through physics, which only sees instanced objects.
            Vector3 at = transform.position;
            Vector2s zone = ZoneSystem.GetZone(at);
            s_nearHouse.Clear();
            s_sectorsSeen.Clear();
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    ZDOMan.instance.FindObjects(new Vector2s(zone.x + dx, zone.y + dy), s_nearHouse, s_sectorsSeen);
                }
            }

            foreach (ZDO zdo in s_nearHouse)
            {
                Vector3 there = zdo.GetPosition() - at;
                if (there.x * there.x + there.z * there.z > AtHouse * AtHouse
                    || Mathf.Abs(there.y) > AtHouse
                    || !ZNetScene.instance.IsPrefabZDOValid(zdo))
                {
                    continue;
                }

                GameObject loaded = ZNetScene.instance.FindInstance(zdo);
                if (loaded == null)
                {
                    return false;
                }
            }

            return true;
        }

        // Puts what one bird found into the box: onto the stacks already there, the rest let fall in at
        // the lowest corner. Whether anything was put in at all.
        private bool Drop(Finds.Find find)
        {
            ItemDrop.ItemData.SharedData shared = find.Prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            if (shared == null)
            {
                return false;
            }

            System.Collections.Generic.List<ItemDrop> inBox = InBox();
            int left = find.Amount;
            foreach (ItemDrop item in inBox)
            {
                if (left <= 0)
                {
                    break;
                }

                ItemDrop.ItemData data = item.m_itemData;
                if (data.m_shared.m_name == shared.m_name && data.m_quality == 1
                    && item.m_nview.IsValid() && item.m_nview.IsOwner())
                {
                    int add = Mathf.Min(left, data.m_shared.m_maxStackSize - data.m_stack);
                    if (add > 0)
                    {
                        item.SetStack(data.m_stack + add);
                        left -= add;
                    }
                }
            }
            if (left <= 0)
            {
                return true;
            }

            // The rim is the drop point's height plus the top of the inside. The spots are inset
            // from the walls by 0.13 along the box and 0.11 across it.
            float top = DropPoint().y + m_inside.max.y;
            Quaternion orientation = m_drop != null ? m_drop.rotation : transform.rotation;
            float length = Mathf.Max(0f, m_inside.extents.x - 0.13f);
            float across = Mathf.Max(0f, m_inside.extents.z - 0.11f);

            Vector3 corner = Vector3.zero;
            float lowest = float.MaxValue;
            // Six candidate spots are tried: the middle and both ends, each against both sides. A
            // spot must be more than 0.01 lower to win, so on a tie the earlier one, the middle,
            // is kept.
            foreach (float breadth in new[] { 0f, -length, length })
            {
                foreach (float width in new[] { -across, across })
                {
                    var spot = new Vector3(breadth, 0f, width);
                    float surface = SurfaceAt(DropPoint() + orientation * spot, top);
                    if (surface < lowest - 0.01f)
                    {
                        lowest = surface;
                        corner = spot;
                    }
                }
            }
            // No more when the box is full, or piled up over the rim.
            if (inBox.Count >= MostInBox || lowest > top + MostOverRim)
            {
                return left < find.Amount;
            }

            // Pieces start 0.1 above what lies at the chosen spot, with a 2 cm random scatter;
            // each further stack is made 0.25 higher so they do not start inside one another.
            float level = lowest + 0.1f;
            while (left > 0)
            {
                var spot = DropPoint() + orientation * (corner + new Vector3(
                    UnityEngine.Random.Range(-0.02f, 0.02f), 0f,
                    UnityEngine.Random.Range(-0.02f, 0.02f)));
                spot.y = level;

                GameObject itemObject = UnityEngine.Object.Instantiate(find.Prefab, spot,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                // A prefab without an ItemDrop is still placed in the world, and the loop ends
                // there, reporting true.
                if (!itemObject.TryGetComponent(out ItemDrop dropped))
                {
                    return true;
                }

                ItemDrop.OnCreateNew(dropped, false);
                int stack = Mathf.Min(left, dropped.m_itemData.m_shared.m_maxStackSize);
                dropped.SetStack(stack);
                left -= stack;
                BirdheimPlugin.Log.LogInfo($"bird house {Id}: {find.Prefab.name} x{stack} let fall from {spot.y - top:+0.00;-0.00} m over the rim (what lies there {lowest - top:+0.00;-0.00})");
                level += 0.25f;
            }

            return true;
        }

        // The height of what lies at a spot in the box, never lower than the box's floor.
        private float SurfaceAt(Vector3 spot, float rim)
        {
            if (s_surfaceMask == 0)
            {
                s_surfaceMask = LayerMask.GetMask(new[] { "item", "piece" });
            }

            float top = DropPoint().y + m_inside.min.y;
            for (int i = 0; i < 5; i++)
            {
                Vector3 at = spot + (i == 0 ? Vector3.zero : Quaternion.Euler(0f, 90f * i, 0f)
                    * new Vector3(MostOverRim, 0f, 0f));
                at.y = rim + 0.6f;
                if (Physics.Raycast(at, Vector3.down, out RaycastHit hit, 1f, s_surfaceMask,
                    QueryTriggerInteraction.Ignore))
                {
                    top = Mathf.Max(top, hit.point.y);
                }
            }
            return top;
        }

        // The inside of the box, in the drop point's own coordinates, from the colliders of its walls
        // and floor.
        private void MeasureBox()
        {
            // Nothing is measured without a drop point, or when any of the five named box
            // colliders is missing; m_inside then keeps its default.
            if (m_drop == null)
            {
                return;
            }

            Bounds? floor = Local("Collider_BoxFloor");
            Bounds?[] sides = { Local("Collider_BoxLeft"), Local("Collider_BoxRight") };
            Bounds?[] ends = { Local("Collider_BoxFront"), Local("Collider_BoxBack") };
            if (floor == null || sides[0] == null || sides[1] == null || ends[0] == null || ends[1] == null)
            {
                return;
            }

            // Takes the wall face nearer to the drop point's origin along one axis. Example: a
            // left wall from x -0.30 to -0.26 and a right wall from 0.25 to 0.29 give 0.26 and
            // 0.25, so breadth is 0.25 and the inside is 0.5 across.
            float Inner(Bounds wall, bool across)
                => across ? Mathf.Min(Mathf.Abs(wall.min.x), Mathf.Abs(wall.max.x))
                          : Mathf.Min(Mathf.Abs(wall.min.z), Mathf.Abs(wall.max.z));
            float breadth = Mathf.Min(Inner(sides[0].Value, true), Inner(sides[1].Value, true));
            float width = Mathf.Min(Inner(ends[0].Value, false), Inner(ends[1].Value, false));

            // The inside runs from the floor's top up to the highest wall top.
            float top = Mathf.Max(Mathf.Max(sides[0].Value.max.y, sides[1].Value.max.y),
                Mathf.Max(ends[0].Value.max.y, ends[1].Value.max.y));
            float bottom = floor.Value.max.y;

            m_inside = new Bounds(new Vector3(0f, (bottom + top) / 2f, 0f),
                new Vector3(2f * breadth, top - bottom, 2f * width));
        }

        // A box collider's bounds in the drop point's own coordinates.
        private Bounds? Local(string name)
        {
            Transform child = FindChild(transform, name);
            BoxCollider c = child != null ? child.GetComponent<BoxCollider>() : null;
            if (c == null)
            {
                return null;
            }

            var bounds = new Bounds(m_drop.InverseTransformPoint(c.transform.TransformPoint(c.center)), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                bounds.Encapsulate(m_drop.InverseTransformPoint(c.transform.TransformPoint(c.center + Vector3.Scale(c.size, corner))));
            }
            return bounds;
        }

        /// <summary>
        /// Without a FindDrop child, 1.2 above the house's pivot is used.
        /// </summary>
        public Vector3 DropPoint()
            => m_drop != null ? m_drop.position : transform.position + Vector3.up * 1.2f;

        /// <summary>
        /// One item can have several colliders, so each ItemDrop is listed once. It is reached
        /// through the collider's rigidbody, or failing that through its parents.
        /// </summary>
        public List<ItemDrop> InBox()
        {
            var result = new List<ItemDrop>();
            if (s_itemMask == 0)
            {
                s_itemMask = LayerMask.GetMask("item");
            }

            Region(out Vector3 centre, out Vector3 half);
            Quaternion orientation = m_drop != null ? m_drop.rotation : transform.rotation;
            foreach (Collider c in Physics.OverlapBox(DropPoint() + orientation * centre, half, orientation, s_itemMask))
            {
                var item = c.attachedRigidbody != null ? c.attachedRigidbody.GetComponent<ItemDrop>() : c.GetComponentInParent<ItemDrop>();
                if (item != null && !result.Contains(item))
                {
                    result.Add(item);
                }
            }

            return result;
        }

        // What counts as the inside of the box: a little wider than the walls, and piled some way over
        // the rim.
        private void Region(out Vector3 centre, out Vector3 half)
        {
            float bottom = m_inside.min.y - 0.02f;
            float top = m_inside.max.y + PiledOverRim;
            centre = new Vector3(m_inside.center.x, (bottom + top) / 2f, m_inside.center.z);
            half = new Vector3(m_inside.extents.x + 0.03f, (top - bottom) / 2f, m_inside.extents.z + 0.03f);
        }

        // Whether the item lies in any bird house's box.
        public static bool InAnyBox(ItemDrop item)
        {
            foreach (BirdHouse house in All)
            {
                if (!house.Valid || house.m_drop == null)
                {
                    continue;
                }

                house.Region(out Vector3 centre, out Vector3 half);
                Vector3 p = house.m_drop.InverseTransformPoint(item.transform.position) - centre;
                if (Mathf.Abs(p.x) <= half.x && Mathf.Abs(p.y) <= half.y && Mathf.Abs(p.z) <= half.z)
                {
                    return true;
                }
            }

            return false;
        }

        // Items in the box are shown smaller, so they fit.
        private void Shrink()
        {
            foreach (ItemDrop item in InBox())
            {
                var scale = item.m_itemData.GetScale() * FindScale;
                if ((item.transform.localScale - scale).sqrMagnitude > 1e-6f)
                {
                    item.transform.localScale = scale;
                }
            }
        }

        // Whether a point is at any bird house: close around it and not far above.
        public static bool AtAnyHouse(Vector3 point)
        {
            foreach (BirdHouse house in All)
            {
                if (!house.Valid)
                {
                    continue;
                }

                Vector3 offset = point - house.transform.position;
                if (offset.y >= -0.5f && offset.y <= AtHouse && new Vector2(offset.x, offset.z).magnitude <= AtHouse)
                {
                    return true;
                }
            }

            return false;
        }

        // Makes every bird here due to bring something right away.
        public void BringNow()
        {
            if (!Valid || !m_nview.IsOwner())
            {
                return;
            }

            var birds = Load(m_nview.GetZDO());
            foreach (HousedBird bird in birds)
            {
                bird.NextFind = Now - 1.0;
            }
            Save(birds);
            Bring();
        }

        // When the house is destroyed, the local player's bird comes back to them if they have none with
        // them; every other bird is let fly off into the wild.
        private void OnHouseDestroyed()
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }

            Player player = Player.m_localPlayer;
            foreach (HousedBird bird in Load(m_nview.GetZDO()))
            {
                Vector3 seat = SeatPoint(bird.Seat);
                bool mine = player != null && bird.Owner == player.GetPlayerID();
                if (mine && !Bond.HasBird(player) && !Flock.Busy)
                {
                    Bond.TakeOut(player, bird, seat + Vector3.up * 0.1f);
                    Bond.Tell(player, Loc.L("birdhouse.the_bird_house_is_broken_comes", bird.Name));
                }
                else
                {
                    Free(bird, seat);
                    if (mine)
                    {
                        Bond.Tell(player, Loc.L("birdhouse.the_bird_house_is_broken_flies", bird.Name));
                    }
                }
            }
        }

        // Lets a bird fly off into the wild, leaving what she carried and wore behind.
        public static void Free(HousedBird bird, Vector3 at)
        {
            if (ZNetScene.instance == null)
            {
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(bird.Species) ?? ZNetScene.instance.GetPrefab("Crow");
            if (prefab == null)
            {
                return;
            }

            GameObject wild = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * 0.3f,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Vector2 away = UnityEngine.Random.insideUnitCircle.normalized * 80f;
            Taming.MakeWild(wild, at + new Vector3(away.x, 0f, away.y));

            if (Cargo.DropAll(bird.Cargo, at + Vector3.up * 0.2f) + Gear.DropAll(bird.Gear, at + Vector3.up * 0.2f) > 0)
            {
                BirdheimPlugin.Log.LogInfo(bird.Name + " leaves what it carried at the bird house");
            }

            BirdheimPlugin.Log.LogInfo(bird.Name + " (" + bird.OwnerName + "'s) flies off to the wild from a bird house");
        }

        /// <summary>
        /// A house must have room, be strictly nearer than the best so far, and pass the access
        /// check. The first house at a given distance is kept.
        /// </summary>
        public static BirdHouse NearestWithRoom(Vector3 from, float within)
        {
            BirdHouse nearest = null;
            float best = within;
            foreach (BirdHouse house in All)
            {
                if (!house.Valid || !house.HasRoom)
                {
                    continue;
                }

                float distance = Vector3.Distance(from, house.transform.position);
                if (distance >= best || !PrivateArea.CheckAccess(house.transform.position, 0f, false, false))
                {
                    continue;
                }

                nearest = house;
                best = distance;
            }

            return nearest;
        }

        // A reading of the house for the console: its own measures, what is in its box and its birds.
        public string Describe()
        {
            var inBox = InBox();
            var text = new StringBuilder($"house {Id} at {transform.position.x:F0},{transform.position.z:F0} " +
                $"owner={m_nview.GetZDO().GetOwner()} mine={m_nview.IsOwner()} birds={m_birds.Count}/{Capacity} modelled={m_drop != null} " +
                $"inside={m_inside.center:F2}+-{m_inside.extents:F2} box={inBox.Count}: " +
                $"{string.Join(", ", inBox.ConvertAll(item => $"{item.m_itemData.m_shared.m_name} x{item.m_itemData.m_stack}"))}");

            double now = Now;
            double day = GameTime.DayLength / 24.0;
            foreach (HousedBird bird in m_birds)
            {
                text.Append($"\n  {bird.Name} ({bird.Species}, {bird.OwnerName}) id={bird.Id} seat={bird.Seat} at {SeatPoint(bird.Seat).x:F2},{SeatPoint(bird.Seat).y:F2},{SeatPoint(bird.Seat).z:F2} strength={bird.Strength:F0} in for {(now - bird.StoredAt) / day:F1} h, next find in {(bird.NextFind - now) / day:F1} h, carries {Cargo.CountOf(bird.Cargo)}, wears {Gear.KindIn(bird.Gear)}");
            }

            return text.ToString();
        }

        public string GetHoverText()
        {
            if (!Valid)
            {
                return "";
            }

            return Localization.instance.Localize(GetHoverName()) + HoverLines(Player.m_localPlayer);
        }

        public string GetHoverName()
        {
            var piece = GetComponent<Piece>();
            return piece != null ? piece.m_name : Loc.L("common.bird_house");
        }

        public float GetHoverOffset()
        {
            return 0.5f;
        }

        /// <summary>
        /// The first line always gives the birds resting against Capacity. The directions come in
        /// this order: a bird already on its way in, a full house, a companion to leave here, or a
        /// bird staying elsewhere to whistle in.
        /// </summary>
        public string HoverLines(Player player)
        {
            var text = new StringBuilder("\n<size=80%>" + Loc.L("birdhouse.birds_resting", m_birds.Count, Capacity) + "</size>");
            if (player == null)
            {
                return text.ToString();
            }

            bool mine = HasBirdOf(player.GetPlayerID());
            if (!Bond.HasBird(player))
            {
                return Localization.instance.Localize(text.ToString());
            }

            // No directions where the player may not use the house.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                return Localization.instance.Localize(text.ToString());
            }

            Companion companion = Companion.Local;
            string name = Bond.Name(player);
            string key = "[<color=yellow><b>$KEY_Use</b></color>]";
            if (companion != null && companion.GoingHome)
            {
                text.Append("\n" + Loc.L("birdhouse.is_on_its_way_in", name));
            }
            else if (!HasRoom)
            {
                text.Append("\n" + (mine ? Loc.L("birdhouse.full_on_one_of_your_birds", key, name) : Loc.L("common.full")));
            }
            else if (companion != null)
            {
                text.Append("\n" + Loc.L("birdhouse.leave_here", key, name));
            }
            else
            {
                if (Bond.StayingAt(player, out _))
                {
                    text.Append("\n" + Loc.L("birdhouse.whistle_here_into_the_house", key, name));
                }
            }
            return Localization.instance.Localize(text.ToString());
        }

        /// <summary>
        /// Refuses held or alternate use, users other than the local player, a player without a
        /// bird, and use while a bird flight is active. Without access the use is taken but nothing
        /// is asked.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || alt || !(user is Player player) || player != Player.m_localPlayer || !Valid || !Bond.HasBird(player) || BirdFlight.Active)
            {
                return false;
            }

            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return true;
            }

            Flock.AskStore(player, this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
