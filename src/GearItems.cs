/*
 * Builds three bird gear items by copying stock item prefabs and restyling them. It registers them
 * with ObjectDB and ZNetScene under their own names and gives each a forge recipe. Harmony
 * postfixes on ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake all call Ensure, so the
 * work is redone whenever either database is rebuilt. Each Kind row holds its fixed settings and
 * also the objects made for it (Template, Recipe, CostFrom), which lets later calls reuse the same
 * prefab and recipe and redo only what changed. Uninstall forgets those objects, so the next
 * Ensure starts over.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Birdheim
{
    /// <summary>
    /// The companion's own gear, as items. Each is made at load as a copy of a stock item, renamed and stripped of what it had,
    /// and given a recipe at the forge.
    /// </summary>
    internal static class GearItems
    {
        /// <summary>The prefab names.</summary>
        public const string ShieldPrefab = "Birdheim_GearShield";
        public const string TalonPrefab = "Birdheim_GearTalon";
        public const string LeafPrefab = "Birdheim_GearLeaf";

        /// <summary>The inactive holder the made items stay under once they are instantiated from their source.</summary>
        private const string HolderName = "Birdheim_Items";

        /// <summary>The crafting station the parts have a recipe at.</summary>
        private const string Station = "forge";

        /// <summary>
        /// The child that carries the gear's own mesh; finding it tells Look that the source model
        /// was already replaced.
        /// </summary>
        private const string ModelName = "Birdheim_GearModel";
        /// <summary>
        /// Scale of the model lying on the ground; the centring offset and collider size are
        /// multiplied by it too.
        /// </summary>
        private const float LyingScale = 3.5f;

        private static Kind[] s_kinds;

        /// <summary>
        /// Built on first use, so the Loc names and Settings entries it holds are read then, not
        /// when the class loads.
        /// </summary>
        private static Kind[] Kinds => s_kinds ??= new[]
        {
            new Kind
            {
                Gear = GearKind.Shield,
                PrefabName = ShieldPrefab,
                Source = "ShieldBronzeBuckler",
                Name = Loc.N("gearitems.bird_buckler"),
                Weight = 0.5f,
                Description = Loc.N("gearitems.for_your_bird_it_throws_itself"),
                Cost = Settings.GearShieldCost,
            },
            new Kind
            {
                Gear = GearKind.Talon,
                PrefabName = TalonPrefab,
                Source = "KnifeCopper",
                Name = Loc.N("gearitems.bird_talons"),
                Weight = 0.5f,
                Description = Loc.N("gearitems.for_your_bird_in_a_fight"),
                Cost = Settings.GearTalonCost,
            },
            new Kind
            {
                Gear = GearKind.Leaf,
                PrefabName = LeafPrefab,
                Source = "Dandelion",
                Name = Loc.N("gearitems.bird_leaf"),
                Weight = 0.2f,
                Description = Loc.N("gearitems.for_your_bird_it_forages_berries"),
                Cost = Settings.GearHerbCost,
            },
        };

        /// <summary>Which piece is which: by its prefab name, or, for a piece without a prefab, by its shared name.</summary>
        public static GearKind KindOf(string prefab, string sharedName)
        {
            // A prefab name wins. Only an item with no prefab falls back to its shared name, which
            // may match the kind's Name or "$birdheim_" plus the lowered prefab name, e.g.
            // "$birdheim_birdheim_gearleaf".
            foreach (Kind kind in Kinds)
                if (prefab == kind.PrefabName || (prefab == null && (sharedName == kind.Name || sharedName == "$birdheim_" + kind.PrefabName.ToLowerInvariant())))
                    return kind.Gear;
            return GearKind.None;
        }

        /// <summary>The prefab of the gear of a kind, or none.</summary>
        public static string PrefabOf(GearKind gear) => System.Array.Find(Kinds, kind => kind.Gear == gear)?.PrefabName;

        /// <summary>Makes the three items the first time there is an ObjectDB to make them in, and keeps them registered whenever there is one. Looked for by name
        /// first, so an instance that is already in this game is used as it is.</summary>
        public static void Ensure()
        {
            ObjectDB db = ObjectDB.instance;
            // An ObjectDB with no items yet has no sources to copy, so nothing is made until a
            // later call.
            if (db == null || db.m_items.Count == 0) return;
            foreach (Kind kind in Kinds)
            {
                // The template is looked up or made once and then kept; it is sought again only
                // while it is null, as before the first success or after Uninstall.
                if (kind.Template == null)
                {
                    GameObject existing = Existing(db, kind);
                    kind.Template = existing != null ? existing : Make(db, kind);
                }
                // A kind whose source is missing is skipped now and tried again on the next call.
                if (kind.Template == null) continue;
                // Dressing, registering and the recipe run on every call, so changed settings such
                // as talon damage or costs reach the same template.
                Dress(kind);
                Register(db, kind);
                AddRecipe(db, kind);
            }
        }

        private static GameObject Existing(ObjectDB db, Kind kind)
        {
            GameObject found = db.m_items.Find(item => item != null && item.name == kind.PrefabName);
            // Also sought in ZNetScene by the stable hash of the name, for a copy registered there
            // but not in this ObjectDB.
            if (found == null && ZNetScene.instance != null)
                ZNetScene.instance.m_namedPrefabs.TryGetValue(kind.PrefabName.GetStableHashCode(), out found);
            return found;
        }

        private static GameObject Make(ObjectDB db, Kind kind)
        {
            GameObject source = db.GetItemPrefab(kind.Source);
            if (source == null) { BirdheimPlugin.Log.LogWarning($"gear: no {kind.Source} to make the {kind.Name.ToLowerInvariant()} from"); return null; }
            GameObject holder = GameObject.Find(HolderName);
            if (holder == null)
            {
                holder = new GameObject(HolderName);
                // Inactive, so copies made under it stay inactive in the hierarchy and their
                // components don't start.
                holder.SetActive(false);
                // Kept across scene loads, so the templates outlive the scene they were made in.
                Object.DontDestroyOnLoad(holder);
            }
            GameObject copy = Object.Instantiate(source, holder.transform, false);
            copy.name = kind.PrefabName;
            BirdheimPlugin.Log.LogInfo($"gear: the {kind.Name.ToLowerInvariant()} made from {kind.Source}");
            return copy;
        }

        private static void Dress(Kind kind)
        {
            ItemDrop item = kind.Template.GetComponent<ItemDrop>();
            if (item == null) return;
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            // Name and description go through Loc.Word, keyed by the lowered prefab name and its
            // "_description" form, and are given the Kind's own text.
            shared.m_name = Loc.Word(kind.PrefabName.ToLowerInvariant(), kind.Name);
            shared.m_description = Loc.Word(kind.PrefabName.ToLowerInvariant() + "_description", kind.Description);
            // What the source brought, from stacking and durability to set bonuses, build pieces
            // and value, is reset so the copy carries none of it.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = kind.MaxQuality;
            shared.m_weight = kind.Weight;
            shared.m_useDurability = false;
            shared.m_canBeReparied = false;
            shared.m_teleportable = true;
            shared.m_buildPieces = null;
            shared.m_equipStatusEffect = null;
            shared.m_movementModifier = 0f;
            shared.m_setStatusEffect = null;
            shared.m_setName = "";
            shared.m_value = 0;
            // Only the talons carry damage, all of it pierce, read from the settings each time
            // Ensure runs.
            if (kind.Gear == GearKind.Talon)
            {
                shared.m_damages = new HitData.DamageTypes { m_pierce = Settings.TalonDamage.Value };
                shared.m_damagesPerLevel = new HitData.DamageTypes { m_pierce = Settings.TalonDamagePerLevel.Value };
            }
            // The drop prefab points at the template itself, so items made from it drop and save
            // as the gear, not as the source.
            item.m_itemData.m_dropPrefab = kind.Template;
            Look(kind);
        }

        /// <summary>Replaces the source's model with the gear's own mesh and texture, sizes the collider to it, and gives the item its icon.</summary>
        private static void Look(Kind kind)
        {
            // Without the charm mesh and material from GearLook, the source's own model and icon
            // are left as they are.
            if (!GearLook.Charm(kind.Gear, out Mesh mesh, out Material material)) return;

            GameObject template = kind.Template;
            // On later calls the model is found by name; the source parts are already off, and
            // only the mesh and material are checked.
            Transform model = template.transform.Find(ModelName);
            if (model == null)
            {
                // The source's renderers and colliders are disabled, not removed, and its LODGroup
                // is destroyed so that it no longer drives them.
                foreach (Renderer old in template.GetComponentsInChildren<Renderer>(true)) old.enabled = false;
                foreach (Collider old in template.GetComponentsInChildren<Collider>(true)) old.enabled = false;
                var group = template.GetComponent<LODGroup>();
                if (group != null) Object.DestroyImmediate(group);
                model = new GameObject(ModelName) { layer = template.layer }.transform;
                model.SetParent(template.transform, false);
                model.gameObject.AddComponent<MeshFilter>();
                model.gameObject.AddComponent<MeshRenderer>();
                template.AddComponent<BoxCollider>();
            }

            MeshFilter filter = model.GetComponent<MeshFilter>();
            var renderer = model.GetComponent<MeshRenderer>();
            // The mesh and textured material are loaded only when missing, so later calls reuse
            // what was loaded.
            if (filter.sharedMesh == null || renderer.sharedMaterial == null || renderer.sharedMaterial.mainTexture == null)
            {
                // Shield maps to buckler, leaf to leaf, and any other kind to talon; this picks
                // the mesh resource.
                string which = kind.Gear == GearKind.Shield ? "buckler" :
                               kind.Gear == GearKind.Leaf ? "leaf" : "talon";
                filter.sharedMesh = Sparrow.LoadMesh($"charm_{which}.bin", "Birdheim_item_" + which, "Birdheim.gear.");
                var texture = Sparrow.LoadTexture("gear.rgba", false, "Birdheim.gear.");
                // A new material copied from the charm material with the gear texture set, leaving
                // the charm material itself unchanged.
                renderer.sharedMaterial = new Material(material) { name = "Birdheim_GearItem", mainTexture = texture };
            }
            Mesh shown = filter.sharedMesh;
            if (shown == null) return;

            model.localScale = Vector3.one * LyingScale;
            // Shifting by minus the scaled bounds centre puts the mesh's centre at the item's
            // origin: a centre of (0, 0.02, 0) gives a position of (0, -0.07, 0).
            model.localPosition = -shown.bounds.center * LyingScale;  // centred
            model.localRotation = Quaternion.identity;

            var cover = template.GetComponent<BoxCollider>();
            cover.enabled = true;
            cover.center = Vector3.zero;
            Vector3 size = shown.bounds.size * LyingScale;
            // Each side is at least 0.04, so a flat mesh still gets a usable box: a scaled size of
            // (0.35, 0.0175, 0.35) becomes (0.35, 0.04, 0.35).
            cover.size = new Vector3(Mathf.Max(size.x, 0.04f), Mathf.Max(size.y, 0.04f), Mathf.Max(size.z, 0.04f));

            // An icon already taken for this mod is kept.
            ItemDrop.ItemData.SharedData shared = template.GetComponent<ItemDrop>().m_itemData.m_shared;
            Sprite existing = shared.m_icons != null && shared.m_icons.Length != 0 ? shared.m_icons[0] : null;
            if (existing != null && existing.texture != null && existing.texture.name.StartsWith("Birdheim_Icon_")) return;
            // A new icon is rendered from the template; when none comes back, the source's icon
            // stays.
            Sprite icon = PieceIcons.Take(template);
            if (icon != null) shared.m_icons = new Sprite[] { icon };
        }

        private static void Register(ObjectDB db, Kind kind)
        {
            // Both databases are keyed by the stable hash of the prefab name.
            int hash = kind.PrefabName.GetStableHashCode();
            // Any other object under the same name is dropped, so only the current template is
            // listed.
            db.m_items.RemoveAll(item => item != null && item != kind.Template && item.name == kind.PrefabName);
            if (!db.m_items.Contains(kind.Template)) db.m_items.Add(kind.Template);
            db.m_itemByHash[hash] = kind.Template;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            // A different prefab already filed under this hash is taken out of ZNetScene's list
            // before the template takes its place.
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject old) && old != kind.Template && old != null)
                scene.m_prefabs.Remove(old);
            if (!scene.m_prefabs.Contains(kind.Template)) scene.m_prefabs.Add(kind.Template);
            scene.m_namedPrefabs[hash] = kind.Template;
        }

        /// <summary>The recipe that makes one at the forge, costing what the settings say now.</summary>
        private static void AddRecipe(ObjectDB db, Kind kind)
        {
            string recipeName = "Recipe_" + kind.PrefabName;
            // The recipe object is made once per kind; clearing CostFrom makes its resources get
            // built on this first pass.
            if (kind.Recipe == null)
            {
                kind.Recipe = ScriptableObject.CreateInstance<Recipe>();
                kind.Recipe.name = recipeName;
                kind.CostFrom = null;
            }
            Recipe recipe = kind.Recipe;
            recipe.m_item = kind.Template.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            // Follows the setting on every call, so turning gear off disables the recipe without
            // removing it.
            recipe.m_enabled = Settings.GearEnabled.Value;
            recipe.m_minStationLevel = 1;
            GameObject station = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Station) : null;
            // Without a forge prefab in ZNetScene the station is left as it was, which for a new
            // recipe is none.
            if (station != null) recipe.m_craftingStation = station.GetComponent<CraftingStation>();
            // The two cost strings joined, e.g. "A:2|A:1,B:3"; the resources are rebuilt only when
            // this differs from the last one used.
            string cost = kind.Cost.Value + "|" + Settings.GearUpgradeCost.Value;
            if (kind.CostFrom != cost)
            {
                List<Piece.Requirement> resources = new List<Piece.Requirement>(Requirements(kind.Cost.Value, kind.Name));
                // Upgrade costs apply only when a piece can have more than one star; every kind
                // here keeps the default MaxQuality of 3.
                if (kind.MaxQuality > 1)
                {
                    foreach (Piece.Requirement upgrade in Requirements(Settings.GearUpgradeCost.Value, kind.Name + " upgrade"))
                    {
                        // An upgrade item that is also in the base cost gets its per-level amount
                        // on that entry; any other is added at 0 for the first level. With base
                        // "A:2" and upgrade "A:1,B:3" this gives A at 2 plus 1 per level and B at
                        // 0 plus 3 per level.
                        Piece.Requirement repeat = resources.Find(need => need.m_resItem == upgrade.m_resItem);
                        if (repeat != null) repeat.m_amountPerLevel = upgrade.m_amount;
                        else resources.Add(new Piece.Requirement
                        {
                            m_resItem = upgrade.m_resItem, m_amount = 0, m_amountPerLevel = upgrade.m_amount, m_recover = true,
                        });
                    }
                }
                recipe.m_resources = resources.ToArray();
                kind.CostFrom = cost;
            }
            // Other recipes of the same name are removed, so the current one is the only one
            // listed.
            db.m_recipes.RemoveAll(other => other != null && other != recipe && other.name == recipeName);
            if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
        }

        /// <summary>item:count,item:count: a pair that isn't a positive count of a findable item is skipped, with a warning where the item isn't found.</summary>
        private static Piece.Requirement[] Requirements(string setting, string what)
        {
            List<Piece.Requirement> requires = new List<Piece.Requirement>();
            // Each pair is split on ':' and its parts trimmed, so "A:2, B:1" reads both; an empty
            // setting yields no requirements.
            foreach (string pair in setting.Split(','))
            {
                string[] parts = pair.Split(':');
                // Pairs like "A", "A:x" or "A:0" are skipped without a warning.
                if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out int amount) || amount <= 0) continue;
                // Items are looked up in the current ObjectDB; with none loaded, every pair is
                // warned about and skipped.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(parts[0].Trim()) : null;
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null) { BirdheimPlugin.Log.LogWarning($"{what} cost: no item {parts[0].Trim()}"); continue; }
                requires.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = 0, m_recover = true });
            }
            return requires.ToArray();
        }

        public static void Uninstall()
        {
            foreach (Kind kind in Kinds)
            {
                // Each recipe is taken out of the current ObjectDB, if there is one, and
                // destroyed; the template objects are only forgotten.
                if (kind.Recipe != null) { ObjectDB.instance?.m_recipes.Remove(kind.Recipe); Object.Destroy(kind.Recipe); }
                kind.Recipe = null;
                // With these cleared, the next Ensure looks up or makes the template again and
                // builds a fresh recipe.
                kind.Template = null;
                kind.CostFrom = null;
            }
        }

        /// <summary>A piece's settings, one row of data each.</summary>
        private sealed class Kind
        {
            public GearKind Gear;
            public string PrefabName, Source, Name, Description;
            public float Weight;
            /// <summary>How many stars a piece can have.</summary>
            public int MaxQuality = 3;
            /// <summary>
            /// The setting with this piece's base cost as item:count pairs.
            /// </summary>
            public ConfigEntry<string> Cost;
            /// <summary>
            /// The prefab found or made for this piece, which Dress, Look, Register and AddRecipe
            /// all work on.
            /// </summary>
            public GameObject Template;
            public Recipe Recipe;
            /// <summary>
            /// The joined cost string the recipe's resources were last built from.
            /// </summary>
            public string CostFrom;
        }

        /// <summary>
        /// Runs once ObjectDB has woken, when its items first exist.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake
        {
            private static void Postfix() => Ensure();
        }

        /// <summary>
        /// CopyOtherDB refills the ObjectDB, so the items and recipes are put back after it.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class ObjectDB_CopyOtherDB
        {
            private static void Postfix() => Ensure();
        }

        /// <summary>
        /// Runs after ZNetScene wakes, so the templates are also added to its prefab lists.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix() => Ensure();
        }
    }
}
