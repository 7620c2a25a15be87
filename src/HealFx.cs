/*
 * Builds one recoloured copy of the game's medium health potion effect and one higher-pitched copy
 * of its minor potion drink sound, then spawns both on a player as a heal cue. The copies are kept
 * as templates under a holder object that survives scene loads. Play calls Load lazily and does
 * nothing until ZNetScene can supply both prefabs. Unload destroys the holder and clears the
 * cached templates, so the next Play builds them again.
 */
using HarmonyLib;
using UnityEngine;

namespace Birdheim
{
    internal static class HealFx
    {
        private static readonly Color Trails = new Color(0.45f, 0.95f, 0.3f, 1f);
        private static readonly Color Flakes = new Color(1f, 0.82f, 0.3f, 0.6f);
        private static readonly Color Flare = new Color(0.55f, 1f, 0.35f, 0.14f);
        private static readonly Color Cloud = new Color(0.6f, 0.95f, 0.5f, 0.2f);
        private static readonly Color Glow = new Color(0.5f, 1f, 0.3f, 1f);

        /// <summary>
        /// s_holder is inactive, so the templates parented to it stay idle. Play parents each
        /// spawned copy to the player instead.
        /// </summary>
        private static GameObject s_holder, s_swirl, s_sound;

        public static void Play(Player player, float seconds)
        {
            if (player == null || !Load()) return;
            // A request for 20 s gives a 10 s swirl, and its flare then emits for 6 s.
            seconds = Mathf.Clamp(seconds, 1f, 10f);

            Transform parent = player.transform;
            GameObject swirl = Object.Instantiate(s_swirl, player.GetCenterPoint(), parent.rotation, parent);
            swirl.name = "Birdheim_HealSwirl";
            foreach (ParticleSystem ps in swirl.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Each system is stopped and cleared before its duration is set, because Unity
                // rejects that change while a system is playing.
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.duration = ps.name == "flare" ? seconds * 0.6f : seconds;
                ps.Play(false);
            }
            // The extra 3 s lets particles emitted near the end live out their lifetime.
            Object.Destroy(swirl, seconds + 3f);

            GameObject sound = Object.Instantiate(s_sound, player.GetCenterPoint(), parent.rotation, parent);
            sound.name = "Birdheim_HealSound";
            Object.Destroy(sound, 6f);
        }

        private static bool Load()
        {
            // Both templates must exist to skip this step. If either is missing, a new pair is
            // built under the same holder.
            if (s_swirl != null && s_sound != null) return true;
            GameObject potion = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_Potion_health_medium") : null;
            GameObject drink = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_Potion_health_minor") : null;
            if (potion == null || drink == null) return false;

            if (s_holder == null)
            {
                s_holder = new GameObject("Birdheim_HealFx");
                s_holder.SetActive(false);
                Object.DontDestroyOnLoad(s_holder);
            }

            s_swirl = Object.Instantiate(potion, s_holder.transform, false);
            foreach (ParticleSystem ps in s_swirl.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // With looping off, each spawned copy stops emitting after the duration that Play
                // sets.
                main.loop = false;
                switch (ps.name)
                {
                    case "trails":
                        main.startColor = Trails;
                        main.gravityModifier = -0.08f;
                        var emission = ps.emission;
                        emission.rateOverTime = 16f;
                        var trail = ps.colorOverLifetime;
                        if (trail.enabled)
                        {
                            // Only the colour keys change. The potion's own alpha keys are kept,
                            // or a fade from opaque to clear is used if it has none.
                            var from = trail.color.gradient;
                            var grow = new Gradient();
                            grow.SetKeys(
                                new[]
                                {
                                    new GradientColorKey(new Color(1f, 0.95f, 0.55f), 0f),
                                    new GradientColorKey(Color.white, 0.5f),
                                    new GradientColorKey(new Color(0.75f, 1f, 0.7f), 1f),
                                },
                                from != null
                                    ? from.alphaKeys
                                    : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                            trail.color = grow;
                        }
                        break;
                    case "flakes": main.startColor = Flakes; break;
                    case "flare": main.startColor = Flare; break;
                    case "soft cloud": main.startColor = Cloud; break;
                }
            }
            foreach (Light light in s_swirl.GetComponentsInChildren<Light>(true))
            {
                light.color = Glow;
            }

            s_sound = Object.Instantiate(drink, s_holder.transform, false);
            foreach (ZSFX sfx in s_sound.GetComponentsInChildren<ZSFX>(true))
            {
                sfx.m_minPitch = 1.25f;
                sfx.m_maxPitch = 1.35f;
            }
            return true;
        }

        public static void Unload()
        {
            if (s_holder != null) Object.Destroy(s_holder);
            s_sound = null;
            s_swirl = null;
            s_holder = null;
        }
    }
}
