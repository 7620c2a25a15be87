using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Birdheim
{
    /// <summary>
    /// The kinds of bird a player can keep: the prefab each is, the words it is called by, its size and what it eats.
    /// One instance per kind, so kinds are compared with ==.
    /// </summary>
    internal sealed class Species
    {
        /// <summary>What a kind eats besides its own list: any seed, any berry, raw meat.</summary>
        [Flags]
        public enum Diet
        {
            None = 0,
            Seeds = 1,
            Berries = 2,
            Meat = 4,
        }

        public static readonly Species Crow = new Species("Crow", "crow", Diet.Seeds, () => Settings.CrowFood)
        {
            Size = 1f, BodyRadius = 0.15f, ModelOffset = new Vector3(0f, 0.2f, 0f), ShoulderScale = 0.7f, PortraitShade = 0.55f,
        };

        public static readonly Species AshCrow = new Species("Crow_Ashlands", "ash_crow", Diet.Seeds | Diet.Berries, () => Settings.AshCrowFood)
        {
            Size = 1f, BodyRadius = 0.15f, ModelOffset = new Vector3(0f, 0.2f, 0f), ShoulderScale = 0.7f, PortraitShade = 0.45f,
        };

        public static readonly Species Gull = new Species("Seagal", "gull", Diet.Meat, () => Settings.GullFood)
        {
            Size = 1.3f, BodyRadius = 0.2f, ModelOffset = new Vector3(0f, 0.25f, 0f), ShoulderScale = 0.55f, PortraitShade = 0.8f,
        };

        // The sparrow prefab is the mod's own, made from the crow at a smaller size.
        public static readonly Species Sparrow = new Species(Birdheim.Sparrow.PrefabName, "sparrow", Diet.Seeds | Diet.Berries, () => Settings.SparrowFood)
        {
            Size = Birdheim.Sparrow.Size, BodyRadius = 0.06f, ModelOffset = new Vector3(0f, 0.08f, 0f), ShoulderScale = 1f, PortraitShade = 0.7f,
        };

        private static readonly Species[] s_all = { Crow, AshCrow, Gull, Sparrow };

        private readonly Func<ConfigEntry<string>> m_foods;

        private Species(string prefab, string id, Diet feeds, Func<ConfigEntry<string>> foods)
        {
            Prefab = prefab;
            Feeds = feeds;
            m_foods = foods;
            Label = $"species.{id}.label";
            Noun = $"species.{id}.noun";
            TheNoun = $"species.{id}.the_noun";
            Plural = $"species.{id}.plural";
            DietWords = $"species.{id}.diet";
        }

        public static IEnumerable<Species> All => s_all;

        /// <summary>The player's kind when none is saved: the Bird.Prefab setting, else the crow.</summary>
        public static Species Default => ByPrefab(Settings.BirdPrefab?.Value) ?? Crow;

        /// <summary>The kind whose prefab has this name, or null.</summary>
        public static Species ByPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            foreach (Species species in s_all)
                if (species.Prefab == prefab) return species;
            return null;
        }

        /// <summary>The kind of a bird in the world, by its prefab; null for an object that is none of them.</summary>
        public static Species Of(GameObject bird) => bird != null ? ByPrefab(Utils.GetPrefabName(bird)) : null;

        /// <summary>The ZNetScene prefab of this kind.</summary>
        public string Prefab { get; }

        // Catalog keys, not words: each goes through Loc.
        public string Label { get; }
        public string Noun { get; }
        public string TheNoun { get; }
        public string Plural { get; }
        public string DietWords { get; }

        /// <summary>How big the bird is beside a crow.</summary>
        public float Size { get; private init; }

        /// <summary>The body's radius, in metres, for contacts and what it carries.</summary>
        public float BodyRadius { get; private init; }

        /// <summary>From the bird's root, at its feet, to the middle of its body.</summary>
        public Vector3 ModelOffset { get; private init; }

        /// <summary>The scale the bird is drawn at while on a shoulder.</summary>
        public float ShoulderScale { get; private init; }

        /// <summary>How bright the portrait is drawn.</summary>
        public float PortraitShade { get; private init; }

        public Diet Feeds { get; }

        /// <summary>The food prefabs this kind eats, from its Taming setting, in the setting's order.</summary>
        public IEnumerable<string> FoodPrefabs()
        {
            string list = m_foods()?.Value;
            if (string.IsNullOrEmpty(list)) yield break;
            foreach (string entry in list.Split(','))
            {
                string prefab = entry.Trim();
                if (prefab.Length > 0) yield return prefab;
            }
        }

        /// <summary>The first food of the list, or null when the list is empty.</summary>
        public string FirstFood
        {
            get
            {
                foreach (string prefab in FoodPrefabs()) return prefab;
                return null;
            }
        }

        /// <summary>Whether the prefab is on this kind's food list.</summary>
        public bool EatsName(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            foreach (string food in FoodPrefabs())
                if (food == prefab) return true;
            return false;
        }

        public override string ToString() => Prefab;
    }
}
