using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Birdheim
{
    // The bird house is a piece the ordinary way: it appears in the hammer's build menu, costs resources,
    // and tears down with a hit and the resources back. The wooden chest is the template.
    internal static class HousePiece
    {
        public const string PrefabName = "Birdheim_BirdHouse";
        public const string SmallPrefabName = "Birdheim_BirdHouseSmall";

        public static readonly int Hash = PrefabName.GetStableHashCode();
        public static readonly int SmallHash = SmallPrefabName.GetStableHashCode();

        // The piece the two houses are copied from, and the hidden object that holds the copies.
        private const string Source = "piece_chest_wood";
        private const string HolderName = "Birdheim_Prefabs";

        // The two pieces, a small one and a full-size one.
        private sealed class Kind
        {
            public string PrefabName;
            public int Hash;
            public string Model;
            public string Name;
            public string Description;
            public ConfigEntry<string> Cost;

            public GameObject Template;
            public string CostFrom;
        }

        private static Kind[] s_kinds;
        private static Kind[] Kinds => s_kinds ?? (s_kinds = new[]
        {
            new Kind { PrefabName = HousePiece.SmallPrefabName, Hash = HousePiece.SmallHash, Model = "Birdheim_BirdHouseSmallModel", Name = Loc.N("housepiece.small_bird_house"), Description = Loc.N("housepiece.a_perch_for_one_of_your"), Cost = Settings.SmallHouseCost },
            new Kind { PrefabName = HousePiece.PrefabName, Hash = HousePiece.Hash, Model = "Birdheim_BirdHouseModel", Name = Loc.N("common.bird_house"), Description = Loc.N("housepiece.a_perch_for_three_of_your"), Cost = Settings.HouseRecipe },
        });

        // Whether a player has the large piece: once its recipe is known or its requirements are known.
        public static bool Unlocked(Player player)
        {
            var template = Array.Find(Kinds, kind => kind.Hash == Hash)?.Template;
            Piece piece = template != null ? template.GetComponent<Piece>() : null;
            return player != null && piece != null
                && (player.IsRecipeKnown(piece.m_name) || player.HaveRequirements(piece, Player.RequirementMode.IsKnown));
        }

        public static bool IsHouse(int prefab) => prefab == Hash || prefab == SmallHash;

        // Called from ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake, so the house is in place
        // however those were ordered. Does nothing until the template piece exists.
        public static void Ensure()
        {
            if (!MakeTemplates()) return;
            ApplyCosts();
            RegisterInScene();
            AddToHammer();
        }

        // Puts the house component on the house pieces already loaded in the world.
        public static void Install()
        {
            Ensure();

            if (ZNetScene.instance == null) return;

            foreach (ZNetView view in ZNetScene.instance.m_instances.Values)
            {
                if (view != null && view.GetZDO() != null && IsHouse(view.GetZDO().GetPrefab())
                    && view.GetComponent<BirdHouse>() == null)
                {
                    view.gameObject.AddComponent<BirdHouse>();
                }
            }
        }

        public static void Uninstall()
        {
            PieceTable table = HammerTable();
            foreach (Kind kind in Kinds)
            {
                if (table != null) table.m_pieces.RemoveAll(piece => piece != null && piece.name == kind.PrefabName);

                BirdHouse component = kind.Template != null ? kind.Template.GetComponent<BirdHouse>() : null;
                if (component != null) UnityEngine.Object.DestroyImmediate(component);

                kind.Template = null;
                kind.CostFrom = null;
            }

            // And the component on anything already in the world, so a disabled mod leaves no dead house.
            foreach (BirdHouse house in UnityEngine.Object.FindObjectsByType<BirdHouse>(FindObjectsSortMode.None))
            {
                house.Detach();
                UnityEngine.Object.Destroy(house);
            }

            HouseModel.Unload();
            PieceIcons.Clear();
            RefreshBuildMenu();
        }

        // The icons are made again and the build menu rebuilt, so a change of looks shows right away.
        public static void RedoIcons()
        {
            PieceIcons.Clear();
            foreach (Kind kind in Kinds)
            {
                if (kind.Template == null) continue;
                Sprite icon = PieceIcons.Get(kind.Template);
                if (icon != null) kind.Template.GetComponent<Piece>().m_icon = icon;
            }
            RefreshBuildMenu();
        }

        private static bool MakeTemplates()
        {
            if (Array.TrueForAll(Kinds, kind => kind.Template != null)) return true;

            // The chest is looked up among the scene's prefabs, and in the hammer's pieces as a fallback.
            GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Source) : null;
            if (source == null) source = HammerTable()?.m_pieces.Find(piece => piece != null && piece.name == Source);
            if (source == null) return false; // the world has not built its pieces yet, try again later

            GameObject holder = new GameObject(HolderName);
            holder.SetActive(false); // a template, never seen
            UnityEngine.Object.DontDestroyOnLoad(holder);

            foreach (Kind kind in Kinds)
            {
                if (kind.Template != null) continue;

                GameObject piece = UnityEngine.Object.Instantiate(source, holder.transform, false);
                piece.name = kind.PrefabName;

                Piece definition = piece.GetComponent<Piece>();
                definition.m_name = Loc.Word(kind.PrefabName.ToLowerInvariant(), kind.Name);
                definition.m_description = Loc.Word(kind.PrefabName.ToLowerInvariant() + "_description", kind.Description);

                // The chest is a container; taken off so the house cannot be opened and stocked by players.
                Container container = piece.GetComponent<Container>();
                if (container != null) UnityEngine.Object.DestroyImmediate(container);

                // The house's own looks, or the chest's where the model could not be applied.
                bool dressed = HouseModel.Dress(piece, kind.Model);

                piece.AddComponent<BirdHouse>();

                kind.Template = piece;
                BirdheimPlugin.Log.LogInfo(kind.Name.ToLowerInvariant() + " piece made from " + Source
                    + (dressed ? ", with its model" : ", WITHOUT its model (the chest's look)"));
            }

            return true;
        }

        // The cost is taken again whenever its setting changed.
        private static void ApplyCosts()
        {
            foreach (Kind kind in Kinds)
            {
                if (kind.CostFrom == kind.Cost.Value) continue;

                Piece.Requirement[] cost = Requirements(kind.Cost.Value, kind.Name);
                if (cost.Length == 0) continue; // never leave a piece with no requirements at all

                kind.Template.GetComponent<Piece>().m_resources = cost;
                kind.CostFrom = kind.Cost.Value;
            }
        }

        // Item:amount pairs separated by commas, looked up by prefab name on ZNetScene or ObjectDB.
        private static Piece.Requirement[] Requirements(string setting, string house)
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();

            foreach (string pair in setting.Split(','))
            {
                string[] part = pair.Split(':');
                int amount;
                if (part.Length != 2 || !int.TryParse(part[1].Trim(), out amount) || amount <= 0) continue;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(part[0].Trim()) : null;
                if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(part[0].Trim());
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null) { BirdheimPlugin.Log.LogWarning(house + " cost: no item " + part[0].Trim()); continue; }
                requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
            }

            return requirements.ToArray();
        }

        // A stale template registered under the same hash is replaced, and its holder removed.
        private static void RegisterInScene()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;

            foreach (Kind kind in Kinds) Register(scene, kind.Template, kind.Hash);
        }

        private static void Register(ZNetScene scene, GameObject template, int hash)
        {
            if (template == null) return;

            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject existing) && existing == template)
                return;

            if (existing != null)
            {
                scene.m_prefabs.Remove(existing);

                Transform oldHolder = existing.transform.parent;
                if (oldHolder != null && oldHolder.name == HolderName && oldHolder != template.transform.parent)
                    UnityEngine.Object.Destroy(oldHolder.gameObject);
            }

            scene.m_prefabs.Add(template);
            scene.m_namedPrefabs[hash] = template;
        }

        private static void AddToHammer()
        {
            PieceTable table = HammerTable();
            if (table == null) return;

            bool changed = false;
            foreach (Kind kind in Kinds)
            {
                if (kind.Template == null || table.m_pieces.Contains(kind.Template)) continue;

                // Where no icon can be made yet, the feather stands in.
                Sprite icon = PieceIcons.Get(kind.Template) ?? Icons.Feather();
                if (icon != null) kind.Template.GetComponent<Piece>().m_icon = icon;

                // An older copy of this piece, under the same name, would show twice in the menu.
                table.m_pieces.RemoveAll(other => other != null && other != kind.Template && other.name == kind.PrefabName);
                table.m_pieces.Add(kind.Template);
                changed = true;
            }

            if (changed) RefreshBuildMenu();
        }

        private static PieceTable HammerTable()
        {
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            if (hammer == null) return null;
            return hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        }

        private static void RefreshBuildMenu()
        {
            Player player = Player.m_localPlayer;
            if (player != null && player.m_buildPieces != null) player.UpdateAvailablePiecesList();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix()
            {
                Ensure();
                Finds.Clear();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake
        {
            private static void Postfix() { Ensure(); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDB_CopyOtherDB
        {
            private static void Postfix() { Ensure(); }
        }

        [HarmonyPatch(typeof(ItemDrop), "SetQuality")]
        private static class ItemDrop_SetQuality
        {
            // Items kept in a house's box are shown smaller.
            private static void Postfix(ItemDrop __instance)
            {
                if (BirdHouse.InAnyBox(__instance)) __instance.transform.localScale *= 0.55f;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "TimedDestruction")]
        private static class ItemDrop_TimedDestruction
        {
            // Items lying at a house are not removed over time.
            private static bool Prefix(ItemDrop __instance)
            {
                Vector3 at = __instance.m_body != null ? __instance.m_body.worldCenterOfMass : __instance.transform.position;
                return !BirdHouse.AtAnyHouse(at);
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
        private static class Piece_CanBeRemoved
        {
            // A house piece with a bird in it cannot be torn down.
            private static void Postfix(Piece __instance, ref bool __result)
            {
                if (!__result) return;

                BirdHouse house = __instance.GetComponent<BirdHouse>();
                if (house != null && house.Birds.Count > 0) __result = false;
            }
        }
    }
}
