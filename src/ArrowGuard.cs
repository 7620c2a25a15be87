using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Birdheim
{
    /// <summary>
    /// The buckler, in use. While it is the active gear and the bond has strength to spend,
    /// the bird watches incoming projectiles, works out where each one's way passes nearest
    /// the player's centre, and dives to a point on that way so as to reach it an instant
    /// before the projectile does. A ranged hit on the player that lands within the planned
    /// meeting window is dropped as a catch; the cost is charged once and a cool-down starts.
    /// Between catches the bird also circles between the player and an archer drawing on them.
    /// </summary>
    internal static class ArrowGuard
    {
        // The bird's dash speed, in m/s.
        const float DashSpeed = 70f;

        /// <summary>
        /// The way counts as aimed at the player when its closest point to the chest is within
        /// this distance (plus the projectile's blast radius).
        /// </summary>
        const float Aimed = 1.3f;

        // The window around the planned meeting time in which a hit counts as caught.
        const float Before = 0.35f;
        const float BeforeRemote = 0.7f;
        const float After = 0.6f;
        /// <summary>
        /// Whether the planned projectile is simulated by another client, whose hits can
        /// register earlier; the window's early side is then BeforeRemote.
        /// </summary>
        static bool s_plannedRemote;

        /// <summary>The shortest dive time planned for.</summary>
        const float MinDash = 0.15f;

        /// <summary>Margin kept between the bird's arrival and the projectile's.</summary>
        const float LastMoment = 0.04f;

        // How far toward a drawing archer the guard circle's centre may sit.
        const float GuardToward = 3f;

        // How long a guard lasts after the archer was last seen drawing.
        const float GuardAfter = 1.5f;

        static readonly List<Projectile> s_shots = new List<Projectile>();
        static readonly Dictionary<Projectile, Vector3> s_lastAt = new Dictionary<Projectile, Vector3>();
        static readonly Dictionary<Projectile, Vector3> s_velocity = new Dictionary<Projectile, Vector3>();
        static readonly HashSet<Projectile> s_ignored = new HashSet<Projectile>();
        static readonly HashSet<Projectile> s_unreached = new HashSet<Projectile>();
        static readonly HashSet<Projectile> s_described = new HashSet<Projectile>();
        static Projectile s_planned;
        static Vector3 s_meetPoint;          // where the bird meets the projectile
        static float s_meetAt = -99f;        // when
        static float s_damage;
        static float s_readyAt;
        static Character s_archer;           // the drawer the buckler stands against
        static float s_guardUntil;
        static Vector3 s_centre;
        static bool s_haveCentre;
        static int s_catches, s_dives, s_made, s_aimed;
        static string s_trace = "";

        /// <summary>Diagnostics: pause the game at the next dive.</summary>
        public static bool FreezeOnDive;

        /// <summary>How far off a drawing archer is watched for, by the enchant's level.</summary>
        public static float Watch(float level)
        {
            return Gear.ParamAt(level, Settings.GuardWatch0.Value, Settings.GuardWatch100.Value);
        }

        /// <summary>How far the bird dives to meet a shot, by the enchant's level.</summary>
        public static float Reach(float level)
        {
            return Gear.ParamAt(level, Settings.GuardReach0.Value, Settings.GuardReach100.Value);
        }

        /// <summary>How long between catches, by the enchant's level.</summary>
        public static float Every(float level)
        {
            return Gear.ParamAt(level, Settings.GuardEvery0.Value, Settings.GuardEvery100.Value);
        }

        /// <summary>What a catch costs, by the enchant's level: a share of the bond's maximum time, less per quality level.</summary>
        public static float Cost(Player player, float level)
        {
            return Gear.ParamAt(level, Settings.GuardCost0.Value, Settings.GuardCost100.Value)
                * Bond.MaxTime(player) * Mathf.Max(0f, 1f - Settings.GuardCostLessPerLevel.Value * (Gear.Quality - 1));
        }

        /// <summary>Whether the buckler can act now.</summary>
        static bool Ready(Player player, Companion bird)
        {
            if (player == null || bird == null || Gear.Active != GearKind.Shield) return false;
            if (bird.IsControlled || bird.GoingHome || bird.Eating || player.InInterior() || player.IsDead()) return false;
            if (Time.time < s_readyAt) return false;
            return Bond.Strength >= 2f;
        }

        public static void Update(float dt)
        {
            s_shots.RemoveAll(delegate(Projectile shot) { return shot == null; });
            Player player = Player.m_localPlayer;
            Companion bird = Companion.Local;
            Track(dt);
            if (!Ready(player, bird))
            {
                if (Gear.Active == GearKind.Shield && bird != null)
                    s_trace = Time.time < s_readyAt
                        ? string.Format("resting from a catch, {0:0.0} s", s_readyAt - Time.time) : "not ready";
                s_archer = null;
                return;
            }
            float level = Gear.Level;
            // While a planned meeting is still open, start nothing new.
            if (s_meetAt > 0f && Time.time < s_meetAt + After) return;
            s_planned = null;
            Guard(player, bird, level);
            Catch(player, bird, level);
        }

        /// <summary>
        /// Keeps each projectile's velocity: its own where this client owns it, else measured
        /// from its movement between frames.
        /// </summary>
        static void Track(float dt)
        {
            foreach (Projectile shot in s_shots)
            {
                Vector3 position = shot.transform.position;
                if (shot.m_nview != null && shot.m_nview.IsValid() && shot.m_nview.IsOwner())
                    s_velocity[shot] = shot.m_vel;
                else if (s_lastAt.TryGetValue(shot, out Vector3 lastPosition) && dt > 0f)
                {
                    Vector3 measured = (position - lastPosition) / dt;
                    // Blended with the previous reading to smooth out the jitter of measured positions.
                    s_velocity[shot] = s_velocity.TryGetValue(shot, out Vector3 noted)
                        && noted != Vector3.zero ? Vector3.Lerp(noted, measured, 0.5f) : measured;
                }
                s_lastAt[shot] = position;
            }
            if (s_lastAt.Count > s_shots.Count * 2 + 16)
            {
                var gone = new List<Projectile>();
                foreach (Projectile key in s_lastAt.Keys) if (key == null) gone.Add(key);
                foreach (Projectile key in gone)
                {
                    s_lastAt.Remove(key);
                    s_velocity.Remove(key);
                    s_ignored.Remove(key);
                    s_unreached.Remove(key);
                    s_described.Remove(key);
                }
            }
        }

        /// <summary>
        /// True when a dive was called or is being waited for. For each projectile aimed at
        /// the player, the point on its way nearest the bird that the bird can reach in time
        /// and in clear line is taken; a way that passes wide or out of reach is passed over.
        /// </summary>
        static bool Catch(Player player, Companion bird, float level)
        {
            Vector3 chest = player.GetCenterPoint();
            Vector3 from = bird.Body;
            float reach = Reach(level);
            foreach (Projectile shot in s_shots)
            {
                if (s_ignored.Contains(shot)) continue;
                if (!s_velocity.TryGetValue(shot, out Vector3 velocity) || shot.m_didHit) continue;
                if (shot.m_owner != null && shot.m_owner.IsPlayer()) { s_ignored.Add(shot); continue; }
                float speed = velocity.magnitude;
                if (speed < 3f) continue;
                Vector3 p0 = shot.transform.position;
                float gravity = shot.m_nview != null && shot.m_nview.IsValid() && shot.m_nview.IsOwner() ? shot.m_gravity : 0f;
                float tClosest = 0f, miss = float.MaxValue;
                for (float t = 0f; t <= 3f; t += 0.02f)
                {
                    float distance = Vector3.Distance(At(p0, velocity, gravity, t), chest);
                    if (distance < miss) { miss = distance; tClosest = t; }
                }
                bool described = s_described.Add(shot);
                if (described)
                    BirdheimPlugin.Log.LogInfo(string.Format(
                        "guard: a shot seen: {0} ({1:0} m/s, gravity {2:0.0}, blast {3:0.0} m), {4:0.0} m off, passes {5:0.0} m from the chest in {6:0.00} s",
                        shot.name, speed, gravity, shot.m_aoe, Vector3.Distance(p0, chest), miss, tClosest));
                if (tClosest <= 0.02f || tClosest > 3f || miss > Aimed + Mathf.Max(0f, shot.m_aoe)) continue;
                if (!s_unreached.Contains(shot) && described) s_aimed++;
                // Along the way before its closest approach, the point nearest the bird that
                // the bird can reach before the projectile does.
                float horizon = tClosest - BeforeRemote / speed;
                float bestT = -1f, bestD = float.MaxValue;
                Vector3 bestPoint = Vector3.zero;
                for (int i = 0; i <= 32; i++)
                {
                    float t = horizon * i / 32f;
                    if (t <= 0.06f) continue;
                    Vector3 point = At(p0, velocity, gravity, t);
                    float d = Vector3.Distance(from, point);
                    if (d > reach || d >= bestD) continue;
                    if (d / DashSpeed + LastMoment > t) continue;
                    if (Physics.Linecast(from, point, Perches.SolidMask, QueryTriggerInteraction.Ignore)) continue;
                    bestT = t; bestD = d; bestPoint = point;
                }
                if (bestT < 0f)
                {
                    if (s_unreached.Add(shot))
                    {
                        // The nearest the way passes to the bird at all, for the trace.
                        float nearest = float.MaxValue;
                        for (int i = 0; i <= 16; i++) nearest = Mathf.Min(nearest, Vector3.Distance(from, At(p0, velocity, gravity, horizon * i / 16f)));
                        BirdheimPlugin.Log.LogInfo(string.Format("guard: a shot at the player ({0:0} m/s, {1:0.0} m off, {2:0.00} s) out of reach: its way passes {3:0.0} m from the bird ({4}, {5}), reach {6:0.0} m",
                            speed, Vector3.Distance(p0, chest), tClosest, nearest, bird.State, bird.CurrentGoal, reach));
                    }
                    continue;
                }
                float dash = Mathf.Max(bestD / DashSpeed, MinDash);
                if (bestT > dash + LastMoment)
                {
                    s_trace = string.Format("waits {0:0.00} s to dive {1:0.0} m", bestT - dash, bestD);
                    return true;
                }
                Dive(player, bird, shot, bestPoint, bestT, velocity);
                return true;
            }
            return false;
        }

        static Vector3 At(Vector3 p, Vector3 v, float gravity, float t)
        {
            return p + v * t + Vector3.down * (0.5f * gravity * t * t);
        }

        static void Dive(Player player, Companion bird, Projectile shot, Vector3 meet, float t, Vector3 v)
        {
            s_planned = shot;
            s_plannedRemote = shot.m_nview == null || !shot.m_nview.IsValid() || !shot.m_nview.IsOwner();
            s_meetPoint = meet;
            s_meetAt = Time.time + t;
            s_damage = shot.m_damage.GetTotalDamage();
            s_ignored.Add(shot);
            s_dives++;
            float distance = Vector3.Distance(bird.Body, meet);
            bird.Dash(meet, t, v);
            if (FreezeOnDive)
            {
                // Diagnostics: pause the game at this dive so it can be looked at.
                FreezeOnDive = false;
                Console.instance?.TryRunCommand("hb_pause 1", false, false);
            }
            s_trace = string.Format("dives {0:0.0} m to meet a shot in {1:0.00} s", distance, t);
            BirdheimPlugin.Log.LogInfo(string.Format("guard: {0} dives {1:0.0} m ({2:0} m/s) to meet a shot ({3:0} m/s, {4:0} damage) in {5:0.00} s",
                Bond.Name(player), distance, distance / t, v.magnitude, s_damage, t));
        }

        /// <summary>
        /// Circles between the player and an archer drawing on them, for as long as the draw
        /// holds and GuardAfter beyond it.
        /// </summary>
        static void Guard(Player player, Companion bird, float level)
        {
            if (s_archer != null && !s_archer.IsDead() && IsDrawing(s_archer, player, Watch(level)))
                s_guardUntil = Time.time + GuardAfter;
            else
            {
                Character drawer = Drawing(player, Watch(level));
                if (drawer != null)
                {
                    // A new drawer is taken over only when there is none, or the current one
                    // has not been seen drawing for a moment.
                    if (s_archer == null || Time.time > s_guardUntil - GuardAfter + 0.3f)
                    {
                        if (drawer != s_archer)
                            BirdheimPlugin.Log.LogInfo(string.Format("guard: {0} guards against a drawing {1} {2:0} m off",
                                Bond.Name(player), drawer.m_name, Vector3.Distance(drawer.transform.position, player.transform.position)));
                        s_archer = drawer;
                        s_guardUntil = Time.time + GuardAfter;
                    }
                }
            }
            if (s_archer == null || s_archer.IsDead() || Time.time > s_guardUntil)
            {
                s_archer = null;
                s_haveCentre = false;
                return;
            }
            Vector3 toward = VectorMath.Flat(s_archer.transform.position - player.transform.position);
            float distanceTo = toward.magnitude;
            if (distanceTo < 2f) return;                          // nothing to stand between
            toward /= distanceTo;
            // The circle's centre sits above the player, up to GuardToward nearer the drawer,
            // eased so the circle walks with them rather than jumping.
            Vector3 target = player.transform.position + Vector3.up * Settings.GuardHeight.Value + toward * Mathf.Min(GuardToward, distanceTo * 0.4f);
            s_centre = s_haveCentre ? Vector3.MoveTowards(s_centre, target, 6f * Time.deltaTime) : target;
            s_haveCentre = true;
            bird.Guard(s_centre);
            s_trace = string.Format("guards against a {0} {1:0} m off, {2:0.0} m from its circle's centre ({3:+0.0;-0.0} m)",
                s_archer.m_name, distanceTo, Vector3.Distance(bird.Body, s_centre), bird.Body.y - s_centre.y);
        }

        /// <summary>The nearest drawer within <paramref name="within"/> of the player.</summary>
        static Character Drawing(Player player, float within)
        {
            Character best = null;
            float bestD = within;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsDrawing(c, player, bestD)) continue;
                bestD = Vector3.Distance(c.transform.position, player.transform.position);
                best = c;
            }
            return best;
        }

        /// <summary>
        /// A threat in a projectile attack, targeting the player, and within range but not
        /// too close (Guard).
        /// </summary>
        static bool IsDrawing(Character c, Player player, float within)
        {
            var humanoid = c as Humanoid;
            if (humanoid == null || !Companion.IsThreat(c)) return false;
            if (humanoid.m_currentAttack?.m_attackType != Attack.AttackType.Projectile
                && humanoid.m_currentAttack?.m_attackType != Attack.AttackType.TriggerProjectile) return false;
            if (!(c.GetBaseAI() is MonsterAI ai) || ai.GetTargetCreature() != player) return false;
            float distance = Vector3.Distance(c.transform.position, player.transform.position);
            return distance < within && distance >= 3f;
        }

        /// <summary>
        /// Catches the planned projectile where this client owns it: within the meeting
        /// window, once it comes within reach of the bird, or of the meeting point from just
        /// before the meeting time.
        /// </summary>
        public static void FixedUpdate()
        {
            Projectile shot = s_planned;
            Companion bird = Companion.Local;
            if (shot == null || bird == null || shot.m_nview == null || !shot.m_nview.IsValid() || !shot.m_nview.IsOwner()) return;
            if (Time.time < s_meetAt - Before || Time.time > s_meetAt + After) return;
            Vector3 position = shot.transform.position;
            float radius = 1.1f + shot.m_vel.magnitude * Time.fixedDeltaTime;
            if (Vector3.Distance(position, bird.Body) > radius
                && (Time.time < s_meetAt - 0.02f || Vector3.Distance(position, s_meetPoint) > radius)) return;
            ZNetScene.instance.Destroy(shot.gameObject);
            Caught(position, s_damage);
        }

        /// <summary>
        /// Called from Character.RPC_Damage before its damage is applied: true, to have the hit
        /// dropped, when a ranged hit on the local player lands within the planned meeting window.
        /// </summary>
        public static bool Spends(Character target, HitData hit)
        {
            if (target != Player.m_localPlayer || hit == null || !hit.m_ranged) return false;
            if (s_meetAt < 0f || Time.time < s_meetAt - (s_plannedRemote ? BeforeRemote : Before) || Time.time > s_meetAt + After)
            {
                if (Gear.Active == GearKind.Shield)
                    BirdheimPlugin.Log.LogInfo(string.Format("guard: a shot hit the player ({0:0} damage){1}", hit.GetTotalDamage(),
                        s_meetAt > 0f ? string.Format(", {0:+0.00;-0.00} s from a planned meeting", Time.time - s_meetAt) : ", no dive for it"));
                return false;
            }
            Caught(hit.m_point, hit.GetTotalDamage());
            return true;
        }

        /// <summary>
        /// What a catch does: clear the plan, charge the bond, start the cool-down, show it.
        /// </summary>
        static void Caught(Vector3 at, float damage)
        {
            Player player = Player.m_localPlayer;
            Companion bird = Companion.Local;
            float level = Gear.Level;
            s_meetAt = -99f;
            s_planned = null;
            s_readyAt = Time.time + Every(level);
            float cost = Cost(player, level);
            Bond.Spend(cost);
            s_catches++;
            ItemDrop buckler = ObjectDB.instance?.GetItemPrefab("Birdheim_GearShield")?.GetComponent<ItemDrop>();
            if (buckler != null)
                buckler.m_itemData.m_shared.m_blockEffect.Create(at, Quaternion.identity, null, 1f, -1, default(ZDOID));
            // The bird's hit effect and a caw mark the catch.
            bird?.GetComponent<Destructible>()?.m_hitEffect.Create(bird.Body, Quaternion.identity, null, 1f, -1, default(ZDOID));
            bird?.GearCaw();
            BirdheimPlugin.Log.LogInfo(string.Format("guard: {0} catches a shot ({1:0} damage), costs {2:0.0} s of strength",
                Bond.Name(player), damage, cost));
        }

        public static string Describe()
        {
            float level = Gear.Level;
            return string.Format("buckler level {0:0.0}: watch {1:0} m, reach {2:0.0} m, every {3:0} s, {4:0.0} s of strength a catch; ",
                    level, Watch(level), Reach(level), Every(level), Cost(Player.m_localPlayer, level)) +
                string.Format("shots known {0} (made {1}, aimed {2}), dives {3}, catches {4}; ready in {5:0.0} s; {6}",
                    s_shots.Count, s_made, s_aimed, s_dives, s_catches, Mathf.Max(0f, s_readyAt - Time.time), s_trace);
        }

        public static void Unload()
        {
            s_shots.Clear();
            s_lastAt.Clear();
            s_velocity.Clear();
            s_ignored.Clear();
            s_unreached.Clear();
            s_described.Clear();
            s_planned = null;
            s_archer = null;
            s_meetAt = -99f;
        }

        /// <summary>Clears the cool-down, so the next dive need not wait.</summary>
        public static void ReadyNow()
        {
            s_readyAt = 0f;
        }

        [HarmonyPatch(typeof(Projectile), "Awake")]
        private static class Projectile_Awake
        {
            private static void Postfix(Projectile __instance)
            {
                s_shots.Add(__instance);
                s_made++;
            }
        }

        /// <summary>
        /// The met projectile, caught: the bond took the blow (ArrowGuard.Spends).
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                return !Spends(__instance, hit);
            }
        }
    }
}
