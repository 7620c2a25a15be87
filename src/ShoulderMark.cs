using UnityEngine;

namespace Birdheim
{
    // A cue for where the shoulder seat is: a small cloud of the world's fireflies kept at the
    // seat, pulsing slowly while the bird is away and steady while it is worn.
    //
    // It is not lit. The copy of the FireFlies system has its LightLods and Lights destroyed,
    // so only this instance goes dark — the firefly clouds elsewhere in the world keep theirs.
    //
    // Local view only: it follows the local player's seat and is shown on this client alone.
    internal static class ShoulderMark
    {
        private const string Name = "Birdheim_ShoulderMark";
        private static ParticleSystem s_motes;

        private static float s_shown; // 0..1, eases toward the gate rather than switching

        public static void Update(float dt)
        {
            Player player = Player.m_localPlayer;
            Companion leader = Companion.Local;

            // The gate: off while the bird is on the shoulder, staying, going home or being
            // controlled, while the camera rides the bird, and indoors.
            bool want = player != null
                && !player.IsDead()
                && Settings.ShoulderMark.Value
                && !BirdFlight.CameraOnBird
                && Bond.HasBird(player)
                && Bond.ShoulderWanted(player)
                && !player.InInterior()
                && (leader == null
                    || (leader.State != Companion.Mode.Shoulder
                        && !leader.Staying && !leader.GoingHome && !leader.IsControlled));

            if (!want && s_motes == null)
            {
                return;
            }
            if (s_motes == null && !Make())
            {
                return;
            }

            bool worn = leader != null
                && leader.CurrentGoal == Companion.Goal.Shoulder
                && (leader.State == Companion.Mode.Dismounted || leader.State == Companion.Mode.Shoulder);

            s_shown = Mathf.MoveTowards(s_shown, want ? 1f : 0f, dt);

            // Steady while worn; a slow pulse otherwise.
            float life = worn ? 1f : 0.35f + (0.65f * (0.5f + (0.5f * Mathf.Sin(Time.time * Mathf.PI * 0.8f))));

            var flies = s_motes.emission;
            flies.rateOverTime = 9f * s_shown * life;

            if (player != null)
            {
                Vector3 seat = Companion.Seat(player, leader == null || leader.RightShoulder, out _);
                s_motes.transform.position = seat + (Vector3.up * 0.08f);
            }

            // Removed only once faded out and the last particles have died.
            if (!want && s_shown <= 0f && s_motes.particleCount == 0)
            {
                Remove();
            }
        }

        private static bool Make()
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("FireFlies")
                : null;
            ParticleSystem theirs = prefab != null ? prefab.GetComponentInChildren<ParticleSystem>(true) : null;
            if (theirs == null)
            {
                return false;
            }

            GameObject mine = Object.Instantiate(theirs.gameObject);
            mine.name = Name;

            foreach (LightLod lod in mine.GetComponentsInChildren<LightLod>(true))
            {
                Object.Destroy(lod);
            }
            foreach (Light l in mine.GetComponentsInChildren<Light>(true))
            {
                Object.Destroy(l);
            }

            s_motes = mine.GetComponent<ParticleSystem>();
            var main = s_motes.main;
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.11f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
            main.startSpeed = 0f;
            main.maxParticles = 12;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            var shape = s_motes.shape;
            shape.radius = 0.09f;

            var size = s_motes.sizeBySpeed;
            size.enabled = false;

            var noise = s_motes.noise;
            noise.strength = 0.05f;
            noise.frequency = 0.8f;

            var emission = s_motes.emission;
            emission.rateOverDistance = 0f;
            emission.rateOverTime = 0f;

            s_shown = 0f;
            return true;
        }

        public static void Remove()
        {
            if (s_motes != null)
            {
                Object.Destroy(s_motes.gameObject);
            }
            s_motes = null;
            s_shown = 0f;
        }

        public static string Describe()
        {
            return s_motes != null
                ? $"mark at {s_motes.transform.position} shown={s_shown:F2} rate={s_motes.emission.rateOverTime.constant:F1} particles={s_motes.particleCount}"
                : "no mark";
        }
    }
}
