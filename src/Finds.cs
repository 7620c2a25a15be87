using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Birdheim
{
    // What a bird can come back with from its territory: light items that the biome's plants and creatures hand
    // out, weighted by how common each one is and how heavy it is, plus a trickle of treasure.  Fish count far
    // more for a gull than for any other bird.
    internal static class Finds
    {
        private sealed class Entry { public GameObject Prefab; public float Weight; public bool Fish; public int Least = 1, Most = 1; public string From = ""; }

        private const float MostWeight = 1.0f;
        private const float Light      = 0.25f;
        private const float Spread     = 0.6f;
        private const double FedSooner = 0.5;
        private const float MoreTreasure = 2.5f;
        private const float Flatten    = 0.35f;

        private static readonly Dictionary<string, float> s_dull = new Dictionary<string, float>()
        {
            ["Dandelion"] = 0.15f,
        };
        public const float KeenFrom = 50f;
        private static readonly (string Prefab, float Weight, int Least, int Most)[] s_treasures =
        {
            ("Coins", 40f, 10, 60),
            ("Amber", 30f, 1, 1),
            ("AmberPearl", 20f, 1, 1),
            ("Ruby", 10f, 1, 1),
        };

        private static readonly Dictionary<Heightmap.Biome, List<Entry>> s_tables = new();

        // How long until the bird is back with a find: a log-normal spread around the configured days, never
        // sooner than the configured hours, capped at six days; a fed bird is back in half the time.
        public static double Delay(bool fed = false)
        {
            double dayLength = GameTime.DayLength;
            double soonest = dayLength * Settings.FindAfterHours.Value / 24.0;
            double spread = Math.Max(dayLength * 0.05, dayLength * Settings.FindDays.Value - soonest);
            double normal = Math.Sqrt(-2.0 * Math.Log(1.0 - UnityEngine.Random.value * 0.999999)) *
                            Math.Cos(2.0 * Math.PI * UnityEngine.Random.value);
            double after = soonest + Math.Min(spread * Math.Exp(Spread * normal), dayLength * 6);
            return fed ? after * FedSooner : after;
        }

        public struct Find
        {
            public GameObject Prefab;
            public int Amount;
        }

        // What a flight back hands over: one find, and a 50-50 chance each of one more for an iron house and
        // for a keen bird, never the same item twice.
        public static List<Find> Draw(Heightmap.Biome biome, Species species, bool ironHouse, bool keen)
        {
            int count = 1 + (ironHouse && UnityEngine.Random.value < 0.5f ? 1 : 0) +
                            (keen && UnityEngine.Random.value < 0.5f ? 1 : 0);
            var found = new List<Find>();
            for (int attempt = 0; found.Count < count && attempt < count * 4; attempt++)
            {
                Find find = DrawOne(biome, species);
                if (find.Prefab != null && !found.Exists(f => f.Prefab == find.Prefab))
                    found.Add(find);
            }
            return found;
        }

        private static Find DrawOne(Heightmap.Biome biome, Species species)
        {
            float chance = Settings.TreasureChance.Value * MoreTreasure
                         * (species == Species.Gull ? Spread : 1.5f);
            if (UnityEngine.Random.value < chance)
                return Treasure();
            var table = Table(biome);
            float total = 0f;
            foreach (var e in table) total += Weight(e, species);
            if (total <= 0f) return Treasure();
            float pick = UnityEngine.Random.value * total;
            var chosen = table[table.Count - 1];
            foreach (var e in table)
            {
                pick -= Weight(e, species);
                if (pick <= 0f) { chosen = e; break; }
            }
            return new Find { Prefab = chosen.Prefab, Amount = UnityEngine.Random.Range(chosen.Least, chosen.Most + 1) };
        }

        private static float Weight(Entry entry, Species species) =>
            entry.Weight * (entry.Fish ? (species == Species.Gull ? 6f : 0.2f) : 1f);

        private static Find Treasure()
        {
            float total = 0f;
            foreach (var t in s_treasures) total += t.Weight;
            float pick = UnityEngine.Random.value * total;
            foreach (var t in s_treasures)
            {
                pick -= t.Weight;
                if (pick <= 0f)
                {
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(t.Prefab) : null;
                    return new Find { Prefab = prefab, Amount = UnityEngine.Random.Range(t.Least, t.Most + 1) };
                }
            }
            return default;
        }

        // One find for a message: the item's localized name, with the stack size when there is more than one.
        public static string Phrase(Find find)
        {
            ItemDrop item = find.Prefab != null ? find.Prefab.GetComponent<ItemDrop>() : null;
            string name = item != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : Loc.L("finds.something");
            return find.Amount <= 1 ? name : Loc.L("finds.text", find.Amount, name);
        }

        // A handful of phrases, joined for a message (the language's "and" between the last two, its list comma
        // between the others).
        public static string Phrase(List<Find> finds)
        {
            var phrases = finds.ConvertAll(Phrase);
            if (phrases.Count > 1)
                return Loc.L("common.and",
                                string.Join(Loc.L("common.list_comma"), phrases.GetRange(0, phrases.Count - 1)),
                                phrases[phrases.Count - 1]);
            return phrases.Count == 1 ? phrases[0] : Loc.L("finds.nothing");
        }

        // Everything a biome's vegetation and creatures hand out, and its fish, weighted by how common the
        // source is; built once per biome.
        private static List<Entry> Table(Heightmap.Biome biome)
        {
            if (s_tables.TryGetValue(biome, out var cached))
                return cached;

            var entries = new Dictionary<string, Entry>();

            if (ZoneSystem.instance != null)
                foreach (var veg in ZoneSystem.instance.m_vegetation)
                {
                    if (!veg.m_enable || veg.m_prefab == null || (veg.m_biome & biome) == 0) continue;
                    float searchable = veg.m_max < 1f ? veg.m_max : (veg.m_min + veg.m_max) * 0.5f;
                    float density = Mathf.Sqrt(Mathf.Max(0f, searchable) * (veg.m_groupSizeMin + veg.m_groupSizeMax) * 0.5f);
                    AddSource(entries, veg.m_prefab, density, "plant " + veg.m_prefab.name);
                }

            foreach (var data in Spawners())
            {
                if (!data.m_enabled || data.m_devDisabled || data.m_prefab == null || (data.m_biome & biome) == 0) continue;
                if (!string.IsNullOrEmpty(data.m_requiredGlobalKey) && (ZoneSystem.instance == null ||
                    !ZoneSystem.instance.GetGlobalKey(data.m_requiredGlobalKey))) continue;
                if (!string.IsNullOrEmpty(data.m_requiredPersistentEvent)) continue;
                // A boss is not a find.
                Character character = data.m_prefab.GetComponent<Character>();
                if (character != null && character.m_boss) continue;
                float per = Mathf.Sqrt(data.m_maxSpawned * (data.m_groupSizeMin + data.m_groupSizeMax) * 0.5f)
                          * Mathf.Clamp01(data.m_spawnChance / 100f);
                if (data.m_requiredEnvironments != null && data.m_requiredEnvironments.Count > 0)
                    per *= 0.5f;   // only about under some weather
                AddSource(entries, data.m_prefab, per, "creature " + data.m_prefab.name);
            }

            foreach (var species in Species.All)
            {
                var bird = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(species.Prefab) : null;
                if (bird != null) AddSource(entries, bird, 3f, "bird " + species.Prefab);
            }

            s_tables[biome] = entries.Values.ToList();
            s_tables[biome].RemoveAll(entry => entry.Weight <= 0f);
            foreach (var entry in s_tables[biome])
            {
                entry.Weight = Mathf.Pow(entry.Weight, Flatten);
                if (s_dull.TryGetValue(entry.Prefab.name, out float scale)) entry.Weight *= scale;
            }
            BirdheimPlugin.Log.LogInfo($"bird house finds for {biome}: {s_tables[biome].Count} kinds");
            return s_tables[biome];
        }

        // Every spawner the zone controller's spawn system knows of.
        private static IEnumerable<SpawnSystem.SpawnData> Spawners()
        {
            var spawnerPrefab = ZoneSystem.instance != null && ZoneSystem.instance.m_zoneCtrlPrefab != null
                ? ZoneSystem.instance.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() : null;
            if (spawnerPrefab == null) yield break;
            foreach (var list in spawnerPrefab.m_spawnLists)
            {
                if (list == null) continue;
                foreach (var data in list.m_spawners) yield return data;
            }
        }

        private static void AddSource(Dictionary<string, Entry> entries, GameObject source, float common, string from)
        {
            if (common <= 0f) return;
            if (source.GetComponent<Pickable>() is Pickable pickable)
            {
                AddItem(entries, pickable.m_itemPrefab, common, from);
                AddTable(entries, pickable.m_extraDrops, common, from);
            }
            if (source.GetComponent<DropOnDestroyed>() is DropOnDestroyed burst) AddTable(entries, burst.m_dropWhenDestroyed, common, from);
            if (source.GetComponent<TreeBase>() is TreeBase tree) AddTable(entries, tree.m_dropWhenDestroyed, common, from);
            if (source.GetComponent<CharacterDrop>() is CharacterDrop mob)
                foreach (var drop in mob.m_drops)
                    if (drop != null && !drop.m_onePerPlayer)
                        AddItem(entries, drop.m_prefab, common * Mathf.Clamp01(drop.m_chance), from);
            // A fish is a find in itself.
            if (source.GetComponent<Fish>() is Fish) AddItem(entries, source, common, from, fish: true);
        }

        private static void AddTable(Dictionary<string, Entry> entries, DropTable table, float common, string from)
        {
            if (table == null || table.m_drops == null || table.m_drops.Count == 0) return;
            float weights = 0f, expect = 0f;
            foreach (var drop in table.m_drops) weights += Mathf.Max(0f, drop.m_weight);
            if (weights <= 0f) return;
            expect = table.m_dropChance * (table.m_dropMin + table.m_dropMax) * 0.5f;
            foreach (var drop in table.m_drops)
                AddItem(entries, drop.m_item, common * expect * Mathf.Max(0f, drop.m_weight) / weights, from);
        }

        private static void AddItem(Dictionary<string, Entry> entries, GameObject prefab, float common, string from, bool fish = false)
        {
            if (prefab == null || common <= 0f) return;
            if (!prefab.TryGetComponent<ItemDrop>(out var item)) return;
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            bool isFish = fish || shared.m_itemType == ItemDrop.ItemData.ItemType.Fish;
            if (!isFish && shared.m_itemType is not (ItemDrop.ItemData.ItemType.Material or ItemDrop.ItemData.ItemType.Consumable))
                return;
            if (!shared.m_teleportable || shared.m_value > 0 || (!isFish && shared.m_weight > MostWeight)) return;

            // The heavier the item, the rarer the find.
            float rel = Light / (Light + Mathf.Max(0f, shared.m_weight));
            if (!entries.TryGetValue(prefab.name, out Entry entry))
            {
                entry = new Entry() { Prefab = prefab, Fish = isFish };
                entries[prefab.name] = entry;
            }
            entry.Weight += common * rel * rel;
            // One fish at a time, one or two of a heavier item, two to four of a light one.
            if (isFish) entry.Least = entry.Most = 1;
            else if (shared.m_weight >= 0.5f) { entry.Least = 1; entry.Most = 2; }
            else { entry.Least = 2; entry.Most = 4; }
            if (entry.From.Length < 60 && !entry.From.Contains(from))
                entry.From += (entry.From.Length > 0 ? ", " : "") + from;
        }

        // The table a biome rolls from for a species, with each entry's chance and where it comes from.
        public static string Show(Heightmap.Biome biome, Species species)
        {
            var entries = Table(biome);
            float total = entries.Sum(entry => Weight(entry, species)), treasure = Settings.TreasureChance.Value * MoreTreasure * (species == Species.Gull ? Spread : 1.5f);
            var text = new System.Text.StringBuilder($"{biome} for a {Loc.En(species.Noun)}: treasure {treasure * 100f:F1} %, the rest:");
            foreach (var entry in entries.OrderByDescending(entry => Weight(entry, species)))
                text.Append($"\n  {(1f - treasure) * Weight(entry, species) / Mathf.Max(total, 1e-6f) * 100f,5:F1} %  {entry.Prefab.name} x{entry.Least}-{entry.Most}  ({entry.From})");
            return text.ToString();
        }

        public static void Clear() => s_tables.Clear();
    }
}
