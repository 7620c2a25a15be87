using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Birdheim
{
    /// <summary>
    /// The bird band: an item made at ObjectDB time from an existing template under this
    /// prefab name, crafted at the workbench. Its definition is dressed and re-registered on
    /// every Ensure, so a value changed in the config shows in the next session. Using one
    /// lays out rings.
    /// </summary>
    internal static class BandItem
    {
        public const string Prefab = "Birdheim_Band";
        const string Source = "LeatherScraps";
        const string HolderName = "Birdheim_Items";
        const string Station = "piece_workbench";
        const string IconPrefix = "Birdheim.band.";

        static GameObject s_template;
        static Recipe s_recipe;
        static string s_costFrom;
        static Sprite s_icon;

        /// <summary>The item's template.</summary>
        public static GameObject Template
        {
            get { return s_template; }
        }

        /// <summary>Whether this item is a band.</summary>
        public static bool Is(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == Prefab;
        }

        /// <summary>The band the player carries, if they carry one.</summary>
        public static ItemDrop.ItemData In(Player player)
        {
            if (player == null) return null;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (Is(item)) return item;
            return null;
        }

        /// <summary>Drops one band in the world at a point.</summary>
        public static void DropAt(Vector3 at)
        {
            if (s_template == null) return;
            ItemDrop.DropItem(s_template.GetComponent<ItemDrop>().m_itemData, 1, at + Vector3.up * 0.4f,
                Quaternion.identity);
        }

        public static void Ensure()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items.Count == 0) return;
            // An existing prefab of this name is adopted first, else one is made.
            if (s_template == null)
            {
                GameObject found = db.m_items.Find(delegate(GameObject item)
                {
                    return item != null && item.name == Prefab;
                });
                if (found == null && ZNetScene.instance != null) ZNetScene.instance.m_namedPrefabs.TryGetValue(Prefab.GetStableHashCode(), out found);
                s_template = found != null ? found : Make(db);
            }
            if (s_template == null) return;
            Dress();
            Register(db);
            AddRecipe(db);
        }

        static GameObject Make(ObjectDB db)
        {
            GameObject source = db.GetItemPrefab(Source);
            if (source == null)
            {
                BirdheimPlugin.Log.LogWarning("band: no " + Source + " to make it from");
                return null;
            }
            GameObject holder = GameObject.Find(HolderName);
            if (holder == null)
            {
                holder = new GameObject(HolderName);
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            GameObject item = UnityEngine.Object.Instantiate(source, holder.transform, false);
            item.name = Prefab;
            BirdheimPlugin.Log.LogInfo("band: made from " + Source);
            return item;
        }

        /// <summary>
        /// The item's definition: its localized name and description, type, stacking,
        /// weight, and its icon, loaded once.
        /// </summary>
        static void Dress()
        {
            ItemDrop drop = s_template.GetComponent<ItemDrop>();
            if (drop == null) return;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = Loc.Word("birdheim_band", "banditem.bird_band");
            shared.m_description = Loc.Word("birdheim_band_description", "banditem.use_it_to_lay_a_ring");
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_maxStackSize = 10;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.1f;
            shared.m_teleportable = true;
            shared.m_value = 0;
            drop.m_itemData.m_dropPrefab = s_template;
            if (s_icon == null)
            {
                Texture2D texture = Sparrow.LoadTexture("icon.rgba", false, IconPrefix);
                if (texture != null)
                {
                    texture.filterMode = FilterMode.Bilinear;
                    s_icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                    s_icon.name = "Birdheim_Icon_Band";
                }
            }
            if (s_icon != null) shared.m_icons = new[] { s_icon };
        }

        /// <summary>Registers the item with ObjectDB and ZNetScene, idempotent, displacing any other prefab under its name.</summary>
        static void Register(ObjectDB db)
        {
            int hash = StringExtensionMethods.GetStableHashCode(Prefab);
            db.m_items.RemoveAll(delegate(GameObject item)
            {
                return item != null && item != s_template && item.name == Prefab;
            });
            if (!db.m_items.Contains(s_template)) db.m_items.Add(s_template);
            db.m_itemByHash[hash] = s_template;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject old) && old != s_template && old != null) scene.m_prefabs.Remove(old);
            if (!scene.m_prefabs.Contains(s_template)) scene.m_prefabs.Add(s_template);
            scene.m_namedPrefabs[hash] = s_template;
        }

        /// <summary>
        /// The recipe: enabled with taming, its cost rebuilt whenever the config value changes.
        /// </summary>
        static void AddRecipe(ObjectDB db)
        {
            if (s_recipe == null)
            {
                s_recipe = ScriptableObject.CreateInstance<Recipe>();
                s_recipe.name = "Recipe_Birdheim_Band";
                s_costFrom = null;
            }
            s_recipe.m_item = s_template.GetComponent<ItemDrop>();
            s_recipe.m_amount = 1;
            s_recipe.m_enabled = Settings.Taming.Value;
            GameObject station = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Station) : null;
            if (station != null) s_recipe.m_craftingStation = station.GetComponent<CraftingStation>();
            s_recipe.m_minStationLevel = 1;
            if (s_costFrom != Settings.BandCost.Value)
            {
                var cost = new List<Piece.Requirement>();
                foreach (string part in Settings.BandCost.Value.Split(','))
                {
                    string[] pair = part.Split(':');
                    if (pair.Length != 2 || !int.TryParse(pair[1].Trim(), out int amount) || amount <= 0) continue;
                    ItemDrop item = db.GetItemPrefab(pair[0].Trim())?.GetComponent<ItemDrop>();
                    if (item == null)
                    {
                        BirdheimPlugin.Log.LogWarning("band cost: no item " + pair[0].Trim());
                        continue;
                    }
                    cost.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = 0, m_recover = true });
                }
                s_recipe.m_resources = cost.ToArray();
                s_costFrom = Settings.BandCost.Value;
            }
            db.m_recipes.RemoveAll(delegate(Recipe other)
            {
                return other != null && other != s_recipe && other.name == "Recipe_Birdheim_Band";
            });
            if (!db.m_recipes.Contains(s_recipe)) db.m_recipes.Add(s_recipe);
        }

        /// <summary>The band's ObjectDB entries come back out.</summary>
        public static void Uninstall()
        {
            if (s_recipe != null)
            {
                ObjectDB.instance?.m_recipes.Remove(s_recipe);
                UnityEngine.Object.Destroy(s_recipe);
            }
            s_recipe = null;
            s_template = null;
            s_icon = null;
            s_costFrom = null;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake
        {
            private static void Postfix()
            {
                BandItem.Ensure();
            }
        }

        /// <summary>Client-side: the item is ensured after the database is copied.</summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDB_CopyOtherDB
        {
            private static void Postfix()
            {
                BandItem.Ensure();
            }
        }

        /// <summary>
        /// Ensured again once ZNetScene is up, so the prefab is registered there by name.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix()
            {
                BandItem.Ensure();
            }
        }

        /// <summary>
        /// Each species' name and diet, inserted into the band's tooltip after its name line.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static class ItemData_GetTooltip
        {
            private static void Postfix(ItemDrop.ItemData item, bool appending, ref string __result)
            {
                if (appending || !BandItem.Is(item) || __result == null) return;
                // After the item's own first line.
                int name_end = __result.IndexOf('\n');
                if (name_end < 0) return;
                Player player = Player.m_localPlayer;
                var added = new System.Text.StringBuilder();
                foreach (Species species in Species.All)
                {
                    // The ash crow is listed only once the player knows the Ashlands.
                    if (species == Species.AshCrow && (player == null || !player.m_knownBiome.Contains(BiomeSector.GetBiomeName(Heightmap.Biome.AshLands)))) continue;
                    added.Append('\n').Append("<color=orange>" + Loc.L(species.Label) + "</color>: " + Loc.L(species.DietWords));
                }
                __result = __result.Insert(name_end + 1, added.ToString().Substring(1) + "\n");
            }
        }

        /// <summary>
        /// Using the band lays out rings, unless it is used on a hovered tame target outside
        /// the inventory; every other item keeps its own UseItem.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class Humanoid_UseItem
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool fromInventoryGui)
            {
                if (__instance != Player.m_localPlayer || !BandItem.Is(item)) return true;
                GameObject hovered = __instance.GetHoverObject();
                // Hovering a tame target: the ordinary use goes to it.
                if (!fromInventoryGui && hovered != null && hovered.GetComponentInParent<TameTouch>() != null)
                    return true;
                Taming.Scatter(Player.m_localPlayer, null);
                return false;
            }
        }
    }
}
