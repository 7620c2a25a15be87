using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Birdheim
{
    internal static class Herbalist
    {
        private const float FightNear = 30f;
        private const float HitCounts = 8f;
        private const float HealFrom = 30f;
        private const float PeckFor = 1.1f;
        private const float CheckEvery = 2f;
        private static float s_nextTrip;
        private static float s_check;
        private static float s_hitAt = -99f;
        private static Pickable s_bush;
        private static float s_nextHeal;
        private static bool s_coming;
        private static float s_healLeft;
        private static float s_healTime;
        private static float s_healTick;
        private static int s_trips, s_picked, s_heals;
        private static string s_trace = "", s_fightWhy = "";
        private static HashSet<string> s_berries;
        private static string s_berriesFrom;

        public static float Radius(float level) => Gear.ParamAt(level, Settings.HerbRadius0.Value, Settings.HerbRadius100.Value);
        public static float Every(float level) => Gear.ParamAt(level, Settings.HerbEvery0.Value, Settings.HerbEvery100.Value);
        public static int Stop(float level) => Mathf.RoundToInt(Gear.ParamAt(level, Settings.HerbStop0.Value, Settings.HerbStop100.Value));
        public static int PerHeal(float level) => Mathf.RoundToInt(Gear.ParamAt(level, Settings.HerbPerHeal0.Value, Settings.HerbPerHeal100.Value));
        public static float Potency(float level) => Gear.ParamAt(level, Settings.HerbPotency0.Value, Settings.HerbPotency100.Value) * (1f + Settings.HerbPotencyPerLevel.Value * (Gear.Quality - 1));
        public static float Wait(float level) => Gear.ParamAt(level, Settings.HerbWait0.Value, Settings.HerbWait100.Value);

        private static HashSet<string> Berries
        {
            get
            {
                string from = Settings.HerbBerries.Value;
                if (s_berries == null || s_berriesFrom != from)
                {
                    s_berries = new HashSet<string>();
                    foreach (string one in from.Split(','))
                    {
                        if (one.Trim().Length > 0) s_berries.Add(one.Trim());
                    }
                    s_berriesFrom = from;
                }
                return s_berries;
            }
        }

        private static bool IsBerry(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null && Berries.Contains(item.m_dropPrefab.name);

        public static int Carried()
        {
            int count = 0;
            if (Cargo.Inventory != null)
            {
                foreach (ItemDrop.ItemData item in Cargo.Inventory.GetAllItems())
                {
                    if (IsBerry(item)) count += item.m_stack;
                }
            }
            return count;
        }

        public static void Update(float dt)
        {
            Player player = Player.m_localPlayer;
            Companion bird = Companion.Local;
            Healing(player, dt);
            if (player == null || bird == null || Gear.Active != GearKind.Leaf)
            {
                s_bush = null;
                s_coming = false;
                return;
            }
            if (s_bush != null && !bird.Working) s_bush = null;

            float level = Gear.Level;
            bool fight = InFight(player);
            if (fight && s_bush != null)
            {
                s_bush = null;
                bird.EndWork();
            }
            if (fight)
            {
                TryHeal(player, bird, level);
                return;
            }
            s_coming = false;
            if ((s_check -= dt) > 0f) return;
            s_check = CheckEvery;
            if (Time.time < s_nextTrip || s_bush != null) return;
            if (bird.Busy || bird.Staying || bird.GoingHome ||
                (bird.State != Companion.Mode.Flying && bird.State != Companion.Mode.Grounded && bird.State != Companion.Mode.Shoulder))
            {
                Trace($"not now ({bird.State}{(bird.Staying ? ", staying" : "")}, busy {bird.Busy})");
                return;
            }
            if (Cargo.Slots(player) == 0)
            {
                Trace("nowhere to carry them");
                return;
            }
            int carrying = Carried();
            if (carrying >= Stop(level))
            {
                Trace($"carries {carrying} of {Stop(level)}");
                return;
            }
            if (Bond.StrengthFraction(player) < Settings.HerbRested.Value)
            {
                Trace($"resting ({Bond.StrengthFraction(player):P0})");
                return;
            }
            Pickable bush = Nearest(player, bird.transform.position, Radius(level), out string turnedDown);
            if (bush == null)
            {
                Trace($"no berries within {Radius(level):0} m ({turnedDown})");
                s_nextTrip = Time.time + 20f;
                return;
            }
            if (!SpotBy(bush, bird.transform.position, out Perch spot))
            {
                Trace("no spot by " + bush.name);
                s_nextTrip = Time.time + 10f;
                return;
            }

            s_bush = bush;
            s_trips++;
            s_trace = "to " + bush.name;
            bird.GoWork(spot, bush.transform.position + Vector3.up * 0.3f, PeckFor, () => Picked(bush));
        }

        private static Pickable Nearest(Player player, Vector3 from, float radius, out string turnedDown)
        {
            Pickable best = null;
            float bestAt = float.MaxValue;
            Vector3 here = player.transform.position;
            int spent = 0, ward = 0;
            foreach (Pickable pickable in Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
            {
                if (pickable == null || pickable.m_itemPrefab == null || !Berries.Contains(pickable.m_itemPrefab.name)) continue;
                Vector3 at = pickable.transform.position;
                if (Vector3.Distance(at, here) > radius || pickable.m_respawnTimeMinutes <= 0f) continue;
                if (pickable.m_nview == null || !pickable.m_nview.IsValid() || !pickable.CanBePicked()) { spent++; continue; }
                float away = Vector3.Distance(at, from);
                if (away >= bestAt) continue;
                if (!PrivateArea.CheckAccess(at, 0f, false, false)) { ward++; continue; }
                best = pickable;
                bestAt = away;
            }
            turnedDown = $"{spent} picked, {ward} in a ward";
            return best;
        }

        private static void Trace(string text)
        {
            if (text == s_trace) return;
            s_trace = text;
#if TESTTOOLS
            LogAnew();
#endif
        }

        [System.Diagnostics.Conditional("TESTTOOLS")]
        private static void LogAnew() { }

        /// <summary>
        /// Find a spot right next to the bush: the surface under a point at the face of the bush.
        /// </summary>
        private static bool SpotBy(Pickable bush, Vector3 from, out Perch spot)
        {
            spot = default;
            Vector3 stands = bush.transform.position;
            Vector3 toward = VectorMath.Flat(from - stands);
            toward = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward;
            foreach (float onFace in new[] { 0.45f, 0.8f, 0.2f })
            {
                if (!Physics.Raycast(stands + toward * onFace + Vector3.up * 2.5f, Vector3.down, out RaycastHit hit, 5f,
                        Perches.SolidMask, QueryTriggerInteraction.Ignore)) continue;
                if (hit.normal.y < 0.6f) continue;
                if (hit.point.y < Floating.GetLiquidLevel(hit.point, 1f, LiquidType.All) + 0.05f) continue;
                if (Physics.CheckSphere(hit.point + Vector3.up * 0.35f, 0.18f, Perches.SolidMask, QueryTriggerInteraction.Ignore)) continue;
                spot = new Perch { Point = hit.point, Normal = hit.normal, On = hit.collider, Kind = "ground", Valid = true };
                return true;
            }
            return false;
        }

        private static void Picked(Pickable bush)
        {
            s_bush = null;
            Player player = Player.m_localPlayer;
            Companion bird = Companion.Local;
            float level = Gear.Level;
            s_nextTrip = Time.time + Every(level);
            if (player == null || bird == null || bush == null || bush.m_nview == null || !bush.m_nview.IsValid() || !bush.CanBePicked()) return;
            if (Vector3.Distance(bird.transform.position, bush.transform.position) > 2.5f) return;
            int amount = bush.m_dontScale
                ? bush.m_amount
                : Mathf.Max(bush.m_minAmountScaled, Game.instance.ScaleDrops(bush.m_itemPrefab, bush.m_amount));
            int taken = Cargo.AddFound(player, bush.m_itemPrefab, amount);
            if (taken <= 0)
            {
                Trace("no room");
                return;
            }
            bush.m_pickEffector.Create(bush.transform.position, Quaternion.identity, null, 1f);
            bush.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
            s_picked += taken;
            Bond.Spend(Settings.HerbTripCost.Value);
        }

        /// <summary>
        /// A fight just near the player, not the forest around them.
        /// </summary>
        public static bool InFight(Player player)
        {
            if (Time.time - s_hitAt < HitCounts)
            {
                s_fightWhy = "hit";
                return true;
            }
            foreach (Character character in Character.GetAllCharacters())
            {
                float away = Vector3.Distance(character.transform.position, player.transform.position);
                if (!Companion.IsThreat(character) || away > FightNear) continue;
                MonsterAI ai = character.GetBaseAI() as MonsterAI;
                if (ai != null && ai.IsAlerted() && ai.GetTargetCreature() == player)
                {
                    s_fightWhy = $"{character.m_name} after the player, {away:0} m";
                    return true;
                }
            }
            return false;
        }

        private static void TryHeal(Player player, Companion bird, float level)
        {
            if (s_coming || s_healLeft > 0f) return;
            if (player.IsDead() || player.GetHealthPercentage() >= Settings.HerbBelow.Value)
            {
                Trace("in a fight (" + s_fightWhy + "), no foraging");
                return;
            }
            if (Time.time < s_nextHeal)
            {
                Trace($"heals again in {s_nextHeal - Time.time:0} s");
                return;
            }
            if (Carried() == 0)
            {
                Trace("no berries");
                return;
            }
            if (bird.IsControlled || bird.Eating || bird.GoingHome || bird.Dashing)
            {
                Trace("not now");
                return;
            }
            if (bird.State == Companion.Mode.Shoulder)
            {
                Heal(player, bird);
                return;
            }
            Vector3 mouth = player.GetCenterPoint() + Vector3.up * 0.9f;
            float away = Vector3.Distance(bird.Body, mouth);
            if (away > HealFrom)
            {
                Trace($"coming back to heal ({away:0} m)");
                return;
            }
            if (bird.Working) bird.EndWork();
            s_coming = true;
            bird.Strike(mouth, Mathf.Clamp(away / 16f, 0.35f, 1.6f), () =>
            {
                s_coming = false;
                Heal(player, Companion.Local);
            });
        }

        private static void Heal(Player player, Companion bird)
        {
            if (player == null || player.IsDead() || bird == null || Cargo.Inventory == null) return;
            float level = Gear.Level;
            float max = player.GetMaxHealth();
            float most = Mathf.Min(Settings.HerbMost.Value * max, max - player.GetHealth());
            float each = Potency(level);
            float banked = 0f;
            int eaten = 0;
            for (int n = PerHeal(level); banked < most - 0.5f && eaten < n; eaten++)
            {
                ItemDrop.ItemData berry = null;
                foreach (ItemDrop.ItemData item in Cargo.Inventory.GetAllItems()) if (IsBerry(item)) { berry = item; break; }
                if (berry == null) break;
                banked += Mathf.Max(1f, berry.m_shared.m_food) * each;
                Cargo.Inventory.RemoveItem(berry, 1);
            }
            if (eaten == 0) return;
            banked = Mathf.Min(banked, most);

            s_healLeft = banked;
            s_healTime = Mathf.Max(0.01f, Settings.HerbOver.Value);
            s_healTick = 0f;
            s_nextHeal = Time.time + Wait(level);
            s_heals++;

            BirdSounds.Heal(bird, player, s_healTime);
            bird.GetComponent<Destructible>()?.m_hitEffect.Create(bird.Body, Quaternion.identity, null, 1f);
            bird.GearCaw();
            Bond.Spend(Settings.HerbHealCost.Value * Bond.MaxTime(player));
        }

        private static void Healing(Player player, float dt)
        {
            if (s_healLeft <= 0f) return;
            if (player == null || player.IsDead()) { s_healLeft = 0f; return; }
            if ((s_healTick -= dt) > 0f) return;
            s_healTick = 0.5f;
            float portion = Mathf.Min(s_healLeft, s_healLeft / Mathf.Max(1f, Mathf.Ceil(s_healTime / 0.5f)));
            s_healTime = Mathf.Max(0f, s_healTime - 0.5f);
            if (s_healTime <= 0f) portion = s_healLeft;
            player.Heal(portion, true);
            s_healLeft -= portion;
        }

        public static string Describe()
        {
            float level = Gear.Level;
            return $"leaf at Bird Bond {level:0.0}: radius {Radius(level):0} m, a trip every {Every(level):0} s (next in {Mathf.Max(0f, s_nextTrip - Time.time):0} s), stops at {Stop(level)}, carries {Carried()}; " +
                   $"heals with up to {PerHeal(level)} berries, each {Potency(level):0.00} x its health, at most {Settings.HerbMost.Value:P0}, below {Settings.HerbBelow.Value:P0}, every {Wait(level):0} s (next in {Mathf.Max(0f, s_nextHeal - Time.time):0} s); " +
                   $"trips {s_trips}, picked {s_picked}, heals {s_heals}; bush {(s_bush != null ? s_bush.name : "-")}; {s_trace}";
        }

        public static void Now()
        {
            s_nextTrip = 0f;
            s_check = 0f;
            s_nextHeal = 0f;
        }

        public static void Unload()
        {
            s_bush = null;
            s_coming = false;
            s_healLeft = 0f;
            s_nextTrip = 0f;
            s_nextHeal = 0f;
        }

        /// <summary>
        /// Being hit says someone wants the player: cut the gathering short. A hit from a creature counts, not one from a player.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Character_RPC_Damage
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                if (__instance != Player.m_localPlayer || hit == null) return;
                Character attacker = hit.GetAttacker();
                if (attacker != null && !attacker.IsPlayer()) s_hitAt = Time.time;
            }
        }
    }
}
