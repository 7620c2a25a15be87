/*
 * Pet and PetOthers both stamp the time that Ready checks against a one-second interval, spawn
 * hearts 0.9 m above the bird and send the line through Bond.Tell. Pet calls Petted on the local
 * Companion, while PetOthers sends the Birdheim_Petted RPC with the player's position through the
 * given ZNetView.
 */
using UnityEngine;

namespace Birdheim
{
    /// Petting a bird: a burst of hearts above it and a "$hud_tamelove" line in the chat.
    internal static class Petting
    {
        private const float Interval = 1f;

        /// <summary>
        /// Starting at -99 makes Ready true from the first frame, since Time.time is never
        /// negative.
        /// </summary>
        private static float s_lastPet = -99f;

        public static bool Ready => Time.time - s_lastPet > Interval;

        public static void Pet(Player player, Companion bird)
        {
            s_lastPet = Time.time;
            Hearts(bird.transform.position + Vector3.up * 0.9f);
            bird.Petted(player.transform.position);
            Bond.Tell(player, Bond.Name(player) + " $hud_tamelove");
        }

        public static void PetOthers(Player player, Transform bird, string name, ZNetView nview)
        {
            s_lastPet = Time.time;
            Hearts(bird.position + Vector3.up * 0.9f);
            nview.InvokeRPC("Birdheim_Petted", player.transform.position);
            Bond.Tell(player, name + " $hud_tamelove");
        }

        private static GameObject s_hearts;

        /// The first particle effect found among the chicken's, the boar's and the wolf's pet effects.
        private static void Hearts(Vector3 at)
        {
            // Only a found effect is cached. If none of the three prefabs has a particle system,
            // nothing is spawned and the search repeats on the next pet.
            if (s_hearts == null)
            {
                foreach (string name in new[] { "fx_chicken_pet", "fx_boar_pet", "fx_wolf_pet" })
                {
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                    var burst = prefab != null ? prefab.GetComponentInChildren<ParticleSystem>(true) : null;
                    if (burst != null)
                    {
                        s_hearts = burst.gameObject;
                        break;
                    }
                }
                if (s_hearts == null)
                {
                    return;
                }
            }
            // Each pet spawns its own copy, which removes itself after 3 seconds.
            GameObject copy = Object.Instantiate(s_hearts, at, Quaternion.identity);
            copy.name = "Birdheim_Hearts";
            Object.Destroy(copy, 3f);
        }

        public static void Unload()
        {
            // Dropping the cached effect makes the next pet search the prefabs again.
            s_hearts = null;
        }
    }
}
