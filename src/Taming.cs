using System.Collections.Generic;
using UnityEngine;

namespace Birdheim;

/// <summary>
/// Winning a wild bird over. The band lays out a ring of the food the wild birds near eat; a wild bird
/// that sees it comes down and eats, trusting the one who laid it a little more with each bite, and once it
/// trusts enough it waits for the band (TameTouch). A player too close or running frightens it off, and
/// enough frights send it away for good. The state lives on the bird's ZDO.
/// </summary>
internal static class Taming
{
    private const string OwnerKey = "Birdheim_owner";
    private const string TamerKey = "Birdheim_tamer";
    private const string TrustKey = "Birdheim_trust"; // bites taken
    private const string FrightsKey = "Birdheim_frights";
    private const string FrightAtKey = "Birdheim_frightAt"; // game second of the last fright
    private const string ClaimKey = "Birdheim_claim"; // the player it comes to trust
    private const string ReadyKey = "Birdheim_ready"; // trusts enough for the band
    private const string UnseenKey = "Birdheim_unseen"; // seconds with nobody near
    private const string DroppedKey = "Birdheim_dropped"; // on ring food: who laid it

    private const float SeesRing = 40f;
    private const float RingAhead = 4f;
    private const float RingRadius = 1.2f;
    private const float Forgets = 180f; // seconds alone before a bird forgets its trust
    private const float Shy = 6f, Trusting = 1.5f; // how near a player may come, from no trust to full
    private const float Pause = 10f; // before a frightened bird comes back to a ring
    private const float Walk = 0.8f;

    private enum Phase { Coming, Eating, Walking, Waiting, Fleeing }

    // A bird this machine steers while it is at a ring.
    private sealed class Held
    {
        public Phase Phase;
        public ItemDrop Food;
        public Vector3 At; // where the bird is, as the last step left it
        public Vector3 Spot; // where it goes or stands
        public float Timer;
    }

    private static readonly Dictionary<RandomFlyingBird, Held> s_held = new Dictionary<RandomFlyingBird, Held>();
    private static readonly Dictionary<RandomFlyingBird, float> s_looks = new Dictionary<RandomFlyingBird, float>();
    private static readonly HashSet<ZDOID> s_told = new HashSet<ZDOID>();
    private static float s_scan;

    // Whether taming steers this bird now (its own life waits meanwhile).
    internal static bool Holds(RandomFlyingBird bird) => s_held.ContainsKey(bird);

    // Each frame, here: the touch on trusting birds, the news of one that waits for your band.
    public static void Update(float dt)
    {
        s_scan -= dt;
        if (s_scan > 0f)
        {
            return;
        }

        s_scan = 0.5f;
        Prune();
        Player player = Player.m_localPlayer;
        foreach (IMonoUpdater updater in RandomFlyingBird.Instances.ToArray())
        {
            if (updater is not RandomFlyingBird bird || bird.m_nview == null || !bird.m_nview.IsValid())
            {
                continue;
            }

            ZDO zdo = bird.m_nview.GetZDO();
            bool trusting = Settings.Taming.Value && zdo.GetLong(OwnerKey, 0L) == 0L && zdo.GetInt(TrustKey) > 0;
            TameTouch touch = bird.GetComponentInChildren<TameTouch>(true);
            if (trusting && touch == null)
            {
                TameTouch.Attach(bird);
            }
            else if (!trusting && touch != null)
            {
                TameTouch.Remove(touch);
            }

            if (!trusting || !zdo.GetBool(ReadyKey))
            {
                s_told.Remove(zdo.m_uid);
                continue;
            }

            if (player != null && zdo.GetLong(ClaimKey, 0L) == player.GetPlayerID()
                && Vector3.Distance(player.transform.position, bird.transform.position) < SeesRing && s_told.Add(zdo.m_uid))
            {
                Species kind = Species.Of(bird.gameObject) ?? Species.Crow;
                Bond.Tell(player, Loc.L("taming.trusts_you_use_the_band", Loc.L(kind.TheNoun)));
            }
        }
    }

    // Using the band: a ring of food the wild birds near eat, in front of the player.
    public static void Scatter(Player player, ItemDrop.ItemData food)
    {
        if (player == null)
        {
            return;
        }

        if (!Settings.Taming.Value)
        {
            Bond.Tell(player, Loc.L("taming.taming_is_off"));
            return;
        }

        Inventory inventory = player.GetInventory();
        List<Species> near = WildNear(player.transform.position, SeesRing * 1.5f);
        food ??= Pick(inventory, near);
        string name = food?.m_dropPrefab != null ? food.m_dropPrefab.name : null;
        if (name == null || !Eaten(name, near))
        {
            Species kind = near.Count > 0 ? near[0] : Species.Crow;
            Bond.Tell(player, Loc.L("taming.you_carry_nothing_eat", Loc.L(kind.Plural), Loc.L(kind.DietWords)));
            return;
        }

        Vector3 ahead = VectorMath.Flat(player.transform.forward);
        Vector3 centre = player.transform.position + (ahead.sqrMagnitude > 0.01f ? ahead.normalized : Vector3.forward) * RingAhead;
        string words = Localization.instance.Localize(food.m_shared.m_name);
        int count = Mathf.Min(Settings.SeedsToTame.Value, Count(inventory, name));
        float turn = Random.Range(0f, 360f);
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData item = Find(inventory, name);
            if (item == null)
            {
                break;
            }

            Vector3 spot = centre + Quaternion.Euler(0f, turn + 360f * i / count, 0f) * Vector3.forward * RingRadius;
            spot.y = Ground(spot) + 0.15f;
            ItemDrop drop = ItemDrop.DropItem(item, 1, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            drop.OnPlayerDrop();
            inventory.RemoveItem(item, 1);
            if (drop.m_nview != null && drop.m_nview.IsValid())
            {
                drop.m_nview.GetZDO().Set(DroppedKey, player.GetPlayerID());
            }
        }

        Bond.Tell(player, Loc.L(near.Count > 0 ? "taming.you_lay_out_a_ring" : "taming.you_lay_out_a_ring_no_bird", count, words));
    }

    // Before the game's update of a landed wild bird owned here: one at a ring judges its frights here.
    public static void BeforeUpdate(RandomFlyingBird bird, ZDO zdo)
    {
        if (s_held.ContainsKey(bird))
        {
            bird.m_avoidDangerDistance = 0f;
        }
    }

    // After the game's update of a wild bird owned here: it looks for a ring, and at one it is steered here.
    public static void AfterUpdate(RandomFlyingBird bird, float dt)
    {
        ZDO zdo = bird.m_nview.GetZDO();
        bool held = s_held.TryGetValue(bird, out Held hold);
        Species kind = Species.Of(bird.gameObject);
        if (!Settings.Taming.Value || kind == null || zdo.GetLong(OwnerKey, 0L) != 0L)
        {
            if (held)
            {
                LetGo(bird, hold);
            }

            return;
        }

        if (!s_looks.TryGetValue(bird, out float look))
        {
            look = Random.Range(0f, 1f);
        }

        look -= dt;
        if (look <= 0f)
        {
            look = 1f;
            if (Alone(bird, zdo) && held)
            {
                LetGo(bird, hold);
                held = false;
            }

            if (!held && Comes(bird, zdo, kind, out ItemDrop food))
            {
                s_held[bird] = hold = new Held { Phase = Phase.Coming, Food = food, At = bird.transform.position };
                hold.Spot = Beside(food, hold.At);
                if (zdo.GetLong(ClaimKey, 0L) == 0L)
                {
                    zdo.Set(ClaimKey, food.m_nview.GetZDO().GetLong(DroppedKey, 0L));
                }

                held = true;
            }
        }

        s_looks[bird] = look;
        if (held)
        {
            Step(bird, zdo, kind, hold, dt);
        }
    }

    // The taming state forgotten: a bird let go starts afresh.
    public static void Forget(ZDO zdo)
    {
        if (zdo == null)
        {
            return;
        }

        zdo.Set(TrustKey, 0);
        zdo.Set(FrightsKey, 0);
        zdo.Set(FrightAtKey, 0L);
        zdo.Set(ClaimKey, 0L);
        zdo.Set(ReadyKey, false);
        zdo.Set(UnseenKey, 0f);
    }

    // A bird just made (let go from a house) is a wild one, flying off towards the point.
    public static void MakeWild(GameObject bird, Vector3 towards)
    {
        ZNetView nview = bird != null ? bird.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid())
        {
            return;
        }

        ZDO zdo = nview.GetZDO();
        zdo.Persistent = false; // a wild bird is not kept with the world
        zdo.Set(OwnerKey, 0L);
        zdo.Set(TamerKey, 0L);
        zdo.Set(Bond.WelcomedKey, false);
        Forget(zdo);
        zdo.Set(ZDOVars.s_landed, false);
        RandomFlyingBird wild = bird.GetComponent<RandomFlyingBird>();
        if (wild != null)
        {
            wild.m_spawnPoint = towards;
        }
    }

    // The moment a bird becomes yours.
    public static void TamedEffect(Vector3 at)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_creature_tamed") : null;
        if (prefab == null)
        {
            return;
        }

        GameObject effect = Object.Instantiate(prefab, at, Quaternion.identity);
        effect.name = "Birdheim_Tamed";
        Object.Destroy(effect, 5f);
    }

    // The band put on a bird that trusts the player: it is theirs, and Bond welcomes it.
    internal static void Band(Player player, RandomFlyingBird bird, ItemDrop.ItemData band)
    {
        ZNetView nview = bird != null ? bird.m_nview : null;
        if (player == null || nview == null || !nview.IsValid() || !Settings.Taming.Value)
        {
            return;
        }

        ZDO zdo = nview.GetZDO();
        if (zdo.GetLong(OwnerKey, 0L) != 0L)
        {
            return;
        }

        string noun = Loc.L((Species.Of(bird.gameObject) ?? Species.Crow).TheNoun);
        long id = player.GetPlayerID();
        long claim = zdo.GetLong(ClaimKey, 0L);
        if (claim != 0L && claim != id)
        {
            Bond.Tell(player, Loc.L("taming.trusts_someone_else", noun));
            return;
        }

        if (!zdo.GetBool(ReadyKey))
        {
            Bond.Tell(player, Loc.L("taming.does_not_trust_you_yet", noun, zdo.GetInt(TrustKey), Settings.SeedsToTame.Value));
            return;
        }

        // At the bird limit, the player is asked first.
        if (!Bond.ConfirmLetGo(player))
        {
            return;
        }

        if (!nview.IsOwner())
        {
            nview.ClaimOwnership();
        }

        player.GetInventory().RemoveItem(band, 1);
        if (s_held.TryGetValue(bird, out Held hold))
        {
            LetGo(bird, hold);
        }

        Forget(zdo);
        zdo.Set(OwnerKey, id);
        zdo.Set(TamerKey, id);
        zdo.Set(Bond.WelcomedKey, false);
        foreach (TameTouch touch in bird.GetComponentsInChildren<TameTouch>(true))
        {
            TameTouch.Remove(touch);
        }

        BirdheimPlugin.Log.LogInfo($"a wild {Loc.En((Species.Of(bird.gameObject) ?? Species.Crow).Noun)} banded");
        Bond.WelcomeNow(player);
    }

    // What a trusting bird shows when looked at.
    internal static string Trust(ZDO zdo) => Loc.L("taming.trust", zdo.GetInt(TrustKey), Settings.SeedsToTame.Value);

    internal static bool Ready(ZDO zdo, Player player)
    {
        long claim = zdo.GetLong(ClaimKey, 0L);
        return zdo.GetBool(ReadyKey) && player != null && (claim == 0L || claim == player.GetPlayerID());
    }

    public static void Clear()
    {
        foreach (KeyValuePair<RandomFlyingBird, Held> pair in new List<KeyValuePair<RandomFlyingBird, Held>>(s_held))
        {
            if (pair.Key != null)
            {
                LetGo(pair.Key, pair.Value);
            }
        }

        s_held.Clear();
        s_looks.Clear();
        s_told.Clear();
        s_scan = 0f;
        foreach (TameTouch touch in Object.FindObjectsByType<TameTouch>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            TameTouch.Remove(touch);
        }
    }

    // One step of a bird at a ring.
    private static void Step(RandomFlyingBird bird, ZDO zdo, Species kind, Held hold, float dt)
    {
        if (hold.Phase != Phase.Fleeing && Frightened(bird, zdo, hold, out Player by))
        {
            Fright(bird, zdo, kind, hold, by);
        }

        switch (hold.Phase)
        {
            case Phase.Coming:
            {
                if (!Fresh(hold.Food))
                {
                    LetGo(bird, hold);
                    return;
                }

                // Down in a curve: the aim sinks to the spot as the bird comes nearer.
                Vector3 to = hold.Spot;
                float across = VectorMath.Flat(to - hold.At).magnitude;
                Vector3 aim = to + Vector3.up * Mathf.Min(across * 0.4f, 6f);
                float speed = Mathf.Clamp((to - hold.At).magnitude, 1.5f, Mathf.Max(bird.m_speed, 3f));
                Vector3 was = hold.At;
                hold.At = Vector3.MoveTowards(hold.At, aim, speed * dt);
                bool down = (to - hold.At).sqrMagnitude < 0.01f;
                if (down)
                {
                    hold.At = to;
                    hold.Phase = Phase.Eating;
                    hold.Timer = Settings.EatTime.Value;
                }

                Put(bird, zdo, hold.At, down ? hold.Food.transform.position - to : hold.At - was, down);
                return;
            }
            case Phase.Eating:
                Put(bird, zdo, hold.At, Fresh(hold.Food) ? hold.Food.transform.position - hold.At : bird.transform.forward, true);
                if (!Fresh(hold.Food))
                {
                    Next(bird, zdo, kind, hold);
                    return;
                }

                hold.Timer -= dt;
                if (hold.Timer <= 0f)
                {
                    Bite(bird, zdo, kind, hold);
                }

                return;
            case Phase.Walking:
            {
                Vector3 was = hold.At;
                hold.At = Vector3.MoveTowards(hold.At, hold.Spot, Walk * dt);
                bool there = (hold.Spot - hold.At).sqrMagnitude < 0.0004f;
                Put(bird, zdo, hold.At, there || !Fresh(hold.Food) ? bird.transform.forward : hold.At - was, true);
                if (there)
                {
                    hold.Phase = Phase.Eating;
                    hold.Timer = Settings.EatTime.Value;
                }

                return;
            }
            case Phase.Waiting:
            {
                Player player = Nearest(hold.At, out float away);
                Put(bird, zdo, hold.At, player != null && away < 10f ? player.transform.position - hold.At : bird.transform.forward, true);
                return;
            }
            case Phase.Fleeing:
                hold.At = Vector3.MoveTowards(hold.At, hold.Spot, Mathf.Max(bird.m_speed, 4f) * dt);
                Put(bird, zdo, hold.At, hold.Spot - hold.At, false);
                hold.Timer -= dt;
                if (hold.Timer <= 0f)
                {
                    LetGo(bird, hold);
                }

                return;
        }
    }

    // One bite: the food is gone and the trust grows; then the next piece of the ring, or the wait for the band.
    private static void Bite(RandomFlyingBird bird, ZDO zdo, Species kind, Held hold)
    {
        ItemDrop food = hold.Food;
        if (!food.m_nview.IsOwner())
        {
            food.m_nview.ClaimOwnership();
        }

        ZNetScene.instance.Destroy(food.gameObject);
        hold.Food = null;
        int trust = zdo.GetInt(TrustKey) + 1;
        zdo.Set(TrustKey, trust);
        if (trust >= Settings.SeedsToTame.Value)
        {
            zdo.Set(ReadyKey, true);
            hold.Phase = Phase.Waiting;
            BirdheimPlugin.Log.LogInfo($"a wild {Loc.En(kind.Noun)} trusts enough for the band");
            return;
        }

        Next(bird, zdo, kind, hold);
    }

    // The next piece of food of the same ring, walked to or flown to; without one the bird flies off.
    private static void Next(RandomFlyingBird bird, ZDO zdo, Species kind, Held hold)
    {
        hold.Food = Food(bird, hold.At, 6f, zdo.GetLong(ClaimKey, 0L), kind);
        if (hold.Food == null)
        {
            if (zdo.GetBool(ReadyKey))
            {
                hold.Phase = Phase.Waiting;
                return;
            }

            LetGo(bird, hold);
            return;
        }

        hold.Spot = Beside(hold.Food, hold.At);
        hold.Phase = VectorMath.Flat(hold.Spot - hold.At).magnitude < 3f ? Phase.Walking : Phase.Coming;
    }

    // Whether a bird not steered yet comes to a ring now.
    private static bool Comes(RandomFlyingBird bird, ZDO zdo, Species kind, out ItemDrop food)
    {
        food = null;
        int frights = zdo.GetInt(FrightsKey);
        if (frights >= Settings.FrightsToLeave.Value
            || (frights > 0 && GameTime.Now - zdo.GetLong(FrightAtKey, 0L) < Pause))
        {
            return false;
        }

        food = Food(bird, bird.transform.position, SeesRing, zdo.GetLong(ClaimKey, 0L), kind);
        // Not while someone stands at the ring.
        return food != null && (Nearest(food.transform.position, out float away) == null || away > Calm(zdo) + 1f);
    }

    // The nearest ring food the bird eats and no other bird goes for, laid by the player it trusts, if it trusts one.
    private static ItemDrop Food(RandomFlyingBird bird, Vector3 from, float within, long claim, Species kind)
    {
        ItemDrop best = null;
        float nearest = within;
        foreach (ItemDrop drop in ItemDrop.s_instances)
        {
            if (!Fresh(drop))
            {
                continue;
            }

            long laidBy = drop.m_nview.GetZDO().GetLong(DroppedKey, 0L);
            float distance = VectorMath.Flat(drop.transform.position - from).magnitude;
            if (laidBy == 0L || (claim != 0L && laidBy != claim) || distance >= nearest
                || !kind.EatsName(Utils.GetPrefabName(drop.gameObject)) || Taken(drop, bird))
            {
                continue;
            }

            best = drop;
            nearest = distance;
        }

        return best;
    }

    // One bird to a ring: food near what another bird eats is its.
    private static bool Taken(ItemDrop drop, RandomFlyingBird by)
    {
        foreach (KeyValuePair<RandomFlyingBird, Held> pair in s_held)
        {
            if (pair.Key != by && Fresh(pair.Value.Food)
                && Vector3.Distance(pair.Value.Food.transform.position, drop.transform.position) < RingRadius * 2.5f)
            {
                return true;
            }
        }

        return false;
    }

    // How near a player may come before this bird takes fright: nearer the more it trusts.
    private static float Calm(ZDO zdo)
    {
        return zdo.GetBool(ReadyKey) ? 0.8f : Mathf.Lerp(Shy, Trusting, zdo.GetInt(TrustKey) / (float)Settings.SeedsToTame.Value);
    }

    private static bool Frightened(RandomFlyingBird bird, ZDO zdo, Held hold, out Player by)
    {
        // On the way in it sees the ring only once close.
        if (hold.Phase == Phase.Coming && VectorMath.Flat(hold.Spot - hold.At).magnitude > 12f)
        {
            by = null;
            return false;
        }

        by = Nearest(hold.Phase == Phase.Coming ? hold.Spot : hold.At, out float away);
        if (by == null)
        {
            return false;
        }

        float calm = Calm(zdo);
        return away < calm || (by.IsRunning() && away < Mathf.Max(3f, calm * 2f));
    }

    // A fright: counted, the bird flies up and away, and after enough of them it leaves for good.
    private static void Fright(RandomFlyingBird bird, ZDO zdo, Species kind, Held hold, Player by)
    {
        int frights = zdo.GetInt(FrightsKey) + 1;
        zdo.Set(FrightsKey, frights);
        zdo.Set(FrightAtKey, (long)GameTime.Now);
        if (kind == Species.Sparrow)
        {
            BirdSounds.Alarm(bird);
        }

        Vector3 away = VectorMath.Flat(hold.At - by.transform.position);
        away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
        hold.Phase = Phase.Fleeing;
        hold.Food = null;
        hold.Spot = hold.At + away * 12f + Vector3.up * 6f;
        hold.Timer = 2.5f;
        if (frights < Settings.FrightsToLeave.Value)
        {
            return;
        }

        zdo.Set(ReadyKey, false);
        bird.m_spawnPoint = hold.At + away * 80f;
        long claim = zdo.GetLong(ClaimKey, 0L);
        Player player = Player.m_localPlayer;
        if (player != null && claim == player.GetPlayerID())
        {
            Bond.Tell(player, Loc.L("taming.has_had_enough_frights", Loc.L(kind.TheNoun)));
        }

        BirdheimPlugin.Log.LogInfo($"a wild {Loc.En(kind.Noun)} frightened {frights} times: it leaves");
    }

    // A bird with nobody near for long forgets what it learnt. True when it just did.
    private static bool Alone(RandomFlyingBird bird, ZDO zdo)
    {
        if (zdo.GetInt(TrustKey) == 0 && zdo.GetInt(FrightsKey) == 0)
        {
            return false;
        }

        float unseen = zdo.GetFloat(UnseenKey);
        if (Nearest(bird.transform.position, out float away) != null && away < SeesRing)
        {
            if (unseen != 0f)
            {
                zdo.Set(UnseenKey, 0f);
            }

            return false;
        }

        if (unseen + 1f < Forgets)
        {
            zdo.Set(UnseenKey, unseen + 1f);
            return false;
        }

        Forget(zdo);
        return true;
    }

    // Back to the game's own flight.
    private static void LetGo(RandomFlyingBird bird, Held hold)
    {
        s_held.Remove(bird);
        if (bird == null || bird.m_nview == null || !bird.m_nview.IsValid())
        {
            return;
        }

        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(bird.gameObject)) : null;
        RandomFlyingBird wild = prefab != null ? prefab.GetComponent<RandomFlyingBird>() : null;
        if (wild != null)
        {
            bird.m_avoidDangerDistance = wild.m_avoidDangerDistance;
        }

        if (bird.m_nview.IsOwner())
        {
            bird.m_nview.GetZDO().Set(ZDOVars.s_landed, false);
        }
    }

    // The bird where this step leaves it, facing the way given, on the ground or in the air.
    private static void Put(RandomFlyingBird bird, ZDO zdo, Vector3 at, Vector3 facing, bool landed)
    {
        bird.transform.position = at;
        facing = landed ? VectorMath.Flat(facing) : facing;
        if (facing.sqrMagnitude > 0.0001f)
        {
            bird.transform.rotation = Quaternion.LookRotation(facing.normalized);
        }

        if (zdo.GetBool(ZDOVars.s_landed) != landed)
        {
            zdo.Set(ZDOVars.s_landed, landed);
        }
    }

    private static void Prune()
    {
        foreach (RandomFlyingBird gone in new List<RandomFlyingBird>(s_looks.Keys))
        {
            if (gone == null)
            {
                s_looks.Remove(gone);
                s_held.Remove(gone);
            }
        }

        foreach (RandomFlyingBird gone in new List<RandomFlyingBird>(s_held.Keys))
        {
            if (gone == null)
            {
                s_held.Remove(gone);
            }
        }
    }

    // The kinds of the wild birds near a point.
    private static List<Species> WildNear(Vector3 at, float within)
    {
        List<Species> kinds = new List<Species>();
        foreach (IMonoUpdater updater in RandomFlyingBird.Instances)
        {
            if (updater is not RandomFlyingBird bird || bird.m_nview == null || !bird.m_nview.IsValid()
                || bird.m_nview.GetZDO().GetLong(OwnerKey, 0L) != 0L || Vector3.Distance(bird.transform.position, at) > within)
            {
                continue;
            }

            Species kind = Species.Of(bird.gameObject);
            if (kind != null && !kinds.Contains(kind))
            {
                kinds.Add(kind);
            }
        }

        return kinds;
    }

    // Eaten by a kind near, or by any kind when none is near.
    private static bool Eaten(string prefab, List<Species> near)
    {
        foreach (Species kind in near.Count > 0 ? near : Species.All)
        {
            if (kind.EatsName(prefab))
            {
                return true;
            }
        }

        return false;
    }

    private static ItemDrop.ItemData Pick(Inventory inventory, List<Species> near)
    {
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_dropPrefab != null && Eaten(item.m_dropPrefab.name, near))
            {
                return item;
            }
        }

        return null;
    }

    private static ItemDrop.ItemData Find(Inventory inventory, string prefab)
    {
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefab)
            {
                return item;
            }
        }

        return null;
    }

    private static int Count(Inventory inventory, string prefab)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefab)
            {
                count += item.m_stack;
            }
        }

        return count;
    }

    internal static Player Nearest(Vector3 at, out float distance)
    {
        Player nearest = null;
        distance = float.MaxValue;
        foreach (Player player in Player.GetAllPlayers())
        {
            float d = Vector3.Distance(player.transform.position, at);
            if (!player.IsDead() && d < distance)
            {
                nearest = player;
                distance = d;
            }
        }

        return nearest;
    }

    // A spot on the ground beside the food, on the side the bird comes from.
    private static Vector3 Beside(ItemDrop food, Vector3 from)
    {
        Vector3 side = VectorMath.Flat(from - food.transform.position);
        Vector3 spot = food.transform.position + (side.sqrMagnitude > 0.01f ? side.normalized : Vector3.forward) * 0.3f;
        spot.y = Ground(spot);
        return spot;
    }

    private static bool Fresh(ItemDrop drop) => drop != null && drop.m_nview != null && drop.m_nview.IsValid();

    private static float Ground(Vector3 at) => ZoneSystem.instance != null ? ZoneSystem.instance.GetSolidHeight(at) : at.y;
}
