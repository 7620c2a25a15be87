using System.Collections.Generic;
using UnityEngine;

namespace Birdheim
{
    // The sparrows' own life, after the game's update of each wild sparrow owned here: on the ground
    // they hop about and peck, the flock keeps together, and a player coming at them puts them up
    // with the alarm call.
    internal static class SparrowLife
    {
        private const float Startle = 4f;      // a player nearer than this puts a sparrow up
        private const float RunStartle = 9f;   // and a running one from this far
        private const float FlockReach = 25f;  // sparrows within this keep together
        private const float Mate = 6f;         // on the ground, a mate this near is hopped towards
        private const float HopTime = 0.2f;
        private const float PeckTime = 0.18f;

        private sealed class Life
        {
            public float Next;        // until the next hop or peck
            public float Gather;      // until it looks for its flock again
            public float Hop = -1f;   // the hop under way, in seconds, or below zero
            public Vector3 From, To;
            public float Peck = -1f;  // the peck under way, likewise
            public Quaternion Upright;
        }

        private static readonly Dictionary<RandomFlyingBird, Life> s_lives = new Dictionary<RandomFlyingBird, Life>();
        private static float s_alarmAt = -99f;
        private static Vector3 s_alarmWhere;
        private static float s_pruneAt;

        public static void AfterUpdate(RandomFlyingBird bird, float dt, bool landed)
        {
            if (Time.time - s_pruneAt > 5f)
                Prune();
            if (!s_lives.TryGetValue(bird, out Life life))
                s_lives[bird] = life = new Life { Next = Random.Range(0.5f, 2f), Gather = Random.Range(0f, 1f) };

            // Taming steers a sparrow at a ring; its own life waits.
            if (Taming.Holds(bird))
            {
                Settle(bird, life);
                return;
            }

            life.Gather -= dt;
            if (life.Gather <= 0f)
            {
                life.Gather = 1f;
                KeepTogether(bird);
            }

            // A player near one that was down: up with the alarm, whether or not the game's update
            // already put it up.
            float away = float.MaxValue;
            Player player = landed ? Taming.Nearest(bird.transform.position, out away) : null;
            if (player != null && (away < Startle || (away < RunStartle && player.IsRunning())))
            {
                Startled(bird, player);
                return;
            }

            if (!landed || !bird.m_nview.GetZDO().GetBool(ZDOVars.s_landed))
            {
                Settle(bird, life);
                return;
            }

            OnTheGround(bird, life, dt);
        }

        public static void Clear()
        {
            foreach (KeyValuePair<RandomFlyingBird, Life> pair in s_lives)
            {
                if (pair.Key != null)
                    Settle(pair.Key, pair.Value);
            }
            s_lives.Clear();
            s_alarmAt = -99f;
        }

        // Hops and pecks, one at a time, with a pause between.
        private static void OnTheGround(RandomFlyingBird bird, Life life, float dt)
        {
            if (life.Hop >= 0f)
            {
                life.Hop += dt;
                float t = Mathf.Clamp01(life.Hop / HopTime);
                Vector3 at = Vector3.Lerp(life.From, life.To, t);
                at.y += Mathf.Sin(t * Mathf.PI) * 0.06f;
                bird.transform.position = at;
                if (t >= 1f)
                    life.Hop = -1f;
                return;
            }

            if (life.Peck >= 0f)
            {
                life.Peck += dt;
                float t = Mathf.Clamp01(life.Peck / PeckTime);
                bird.m_landedModel.transform.localRotation = life.Upright * Quaternion.Euler(40f * Mathf.Sin(t * Mathf.PI), 0f, 0f);
                if (t >= 1f)
                    Settle(bird, life);
                return;
            }

            life.Next -= dt;
            if (life.Next > 0f)
                return;
            life.Next = Random.Range(0.4f, 2.2f);

            if (Random.value < 0.55f || !Hop(bird, life))
            {
                life.Upright = bird.m_landedModel.transform.localRotation;
                life.Peck = 0f;
            }
        }

        // A short hop, towards the nearest mate on the ground when it is not beside it, else anywhere;
        // only on open ground.
        private static bool Hop(RandomFlyingBird bird, Life life)
        {
            Vector3 from = bird.transform.position;
            if (ZoneSystem.instance == null || Mathf.Abs(ZoneSystem.instance.GetSolidHeight(from) - from.y) > 0.25f)
                return false;

            Vector2 random = Random.insideUnitCircle.normalized;
            Vector3 way = new Vector3(random.x, 0f, random.y);
            RandomFlyingBird mate = NearestMate(bird, Mate, true);
            if (mate != null)
            {
                Vector3 to = mate.transform.position - from;
                to.y = 0f;
                if (to.magnitude > 1.2f)
                    way = (to.normalized * 2f + way * 0.7f).normalized;
            }

            Vector3 end = from + way * Random.Range(0.12f, 0.3f);
            end.y = ZoneSystem.instance.GetSolidHeight(end);
            if (Mathf.Abs(end.y - from.y) > 0.2f)
                return false;

            life.From = from;
            life.To = end;
            life.Hop = 0f;
            bird.transform.rotation = Quaternion.LookRotation(way);
            return true;
        }

        // Up and away from the player, the mates on the ground near it too; one alarm for the flock.
        private static void Startled(RandomFlyingBird bird, Player player)
        {
            Vector3 at = bird.transform.position;
            if (Time.time - s_alarmAt > 3f || (at - s_alarmWhere).sqrMagnitude > 400f)
            {
                BirdSounds.Alarm(bird);
                s_alarmAt = Time.time;
                s_alarmWhere = at;
            }

            foreach (IMonoUpdater updater in RandomFlyingBird.Instances)
            {
                if (updater is RandomFlyingBird other && Wild(other) && (other == bird || other.m_nview.GetZDO().GetBool(ZDOVars.s_landed))
                    && (other.transform.position - at).sqrMagnitude < 100f && !Taming.Holds(other))
                    FlyOff(other, player.transform.position);
            }
        }

        private static void FlyOff(RandomFlyingBird bird, Vector3 from)
        {
            if (s_lives.TryGetValue(bird, out Life life))
                Settle(bird, life);
            Vector3 away = bird.transform.position - from;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            bird.m_nview.GetZDO().Set(ZDOVars.s_landed, false);
            bird.m_spawnPoint = bird.transform.position + away * 12f;
        }

        // The flock's home drifts together: each sparrow's towards the middle of its mates' homes.
        private static void KeepTogether(RandomFlyingBird bird)
        {
            Vector3 sum = Vector3.zero;
            int mates = 0;
            foreach (IMonoUpdater updater in RandomFlyingBird.Instances)
            {
                if (updater is RandomFlyingBird other && other != bird && Wild(other)
                    && (other.transform.position - bird.transform.position).sqrMagnitude < FlockReach * FlockReach)
                {
                    sum += other.m_spawnPoint;
                    mates++;
                }
            }

            if (mates > 0)
                bird.m_spawnPoint = Vector3.Lerp(bird.m_spawnPoint, sum / mates, 0.2f);
        }

        private static RandomFlyingBird NearestMate(RandomFlyingBird bird, float within, bool landed)
        {
            RandomFlyingBird nearest = null;
            float best = within * within;
            foreach (IMonoUpdater updater in RandomFlyingBird.Instances)
            {
                if (updater is not RandomFlyingBird other || other == bird || !Wild(other)
                    || (landed && !other.m_nview.GetZDO().GetBool(ZDOVars.s_landed)))
                    continue;
                float distance = (other.transform.position - bird.transform.position).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    nearest = other;
                }
            }
            return nearest;
        }

        // Another wild sparrow this machine owns.
        private static bool Wild(RandomFlyingBird bird)
        {
            if (bird == null || bird.m_nview == null || !bird.m_nview.IsValid() || !bird.m_nview.IsOwner())
                return false;
            ZDO zdo = bird.m_nview.GetZDO();
            return Sparrow.Is(zdo) && zdo.GetLong("Birdheim_owner", 0L) == 0L;
        }

        // A peck or hop under way is ended where it stands.
        private static void Settle(RandomFlyingBird bird, Life life)
        {
            if (life.Peck >= 0f && bird.m_landedModel != null)
                bird.m_landedModel.transform.localRotation = life.Upright;
            life.Peck = -1f;
            life.Hop = -1f;
        }

        private static void Prune()
        {
            s_pruneAt = Time.time;
            foreach (RandomFlyingBird gone in new List<RandomFlyingBird>(s_lives.Keys))
            {
                if (gone == null)
                    s_lives.Remove(gone);
            }
        }
    }
}
