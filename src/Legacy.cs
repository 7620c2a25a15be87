using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Birdheim
{
    /// <summary>
    /// Everything that remembers the mod's old identity, gathered in one place: the old identity as
    /// BirdCompanion, the new as Birdheim, the renaming from one to the other, and the sweeps that
    /// carry a world's old objects, a character's old data, the old settings and the old skill over
    /// to the new names.
    /// </summary>
    internal static class Legacy
    {
        public const string OldBundle = "birdcompanion";

        private const string Old = "BirdCompanion";
        private const string New = "Birdheim";
        private const string OldGuid = "welmedex.birdcompanion";

        // The world's keys, as the old mod wrote them. They are fixed rather than derived, because
        // they are what a world saved under the old mod actually holds.
        private static readonly string[] s_keys =
        {
            "birdextra", "birdgear", "birdkeen", "birds", "cargo", "claim", "dropped", "fedAt", "food",
            "frightAt", "frights", "gear", "home", "leaving", "mind", "mindSeated", "name", "owner",
            "ready", "ship", "shipAt", "shipYaw", "shoulder", "shoulderRight", "stay", "stayAt",
            "strength", "tamer", "trust", "unseen", "welcomed"
        };

        // The skill an old world wrote Bird Bond's level under.
        private static readonly Skills.SkillType s_oldSkill =
            (Skills.SkillType)(1000 + Math.Abs(("BirdCompanion_" + "Birdsight").GetStableHashCode() % 100000));

        private static ZDOMan s_worldDone;
        // The old prefabs, so an item or creature already built or placed under the old mod keeps
        // turning up. Rebuilt whenever the game's own records change size, and kept beside the
        // game's, never in them.
        private static Dictionary<int, GameObject> s_oldItems, s_oldPrefabs;
        private static int s_itemsSeen, s_prefabsSeen;

        // The new name for an identifier that starts with the old identity.
        public static string Name(string name)
        {
            return name != null && name.StartsWith(Old, StringComparison.Ordinal)
                ? New + name.Substring(Old.Length)
                : name;
        }

        // And back again.
        public static string OldName(string name)
        {
            return name != null && name.StartsWith(New, StringComparison.Ordinal)
                ? Old + name.Substring(New.Length)
                : name;
        }

        // Text saved under the old mod can hold its prefixed identifiers; they are renamed before
        // the text is used here.
        public static string InText(string text)
        {
            return text != null && text.Contains(Old + "_")
                ? text.Replace(Old + "_", New + "_")
                : text;
        }

        // A configuration saved under the old identity is the player's settings, so it is copied
        // over when there is none under the new one yet.
        public static void MoveConfig(ConfigFile config)
        {
            try
            {
                string dir = Path.GetDirectoryName(config.ConfigFilePath) ?? "";
                string old = Path.Combine(dir, OldGuid + ".cfg");

                if (File.Exists(old) && !File.Exists(config.ConfigFilePath))
                {
                    File.Copy(old, config.ConfigFilePath);
                    config.Reload();
                    BirdheimPlugin.Log?.LogInfo($"settings carried over from {Path.GetFileName(old)}");
                }
            }
            catch (Exception e)
            {
                BirdheimPlugin.Log?.LogWarning($"the old settings could not be carried over: {e.Message}");
            }
        }

        // A world saved under the old identity, once, here on the host: every object whose prefab
        // has the old name is re-pointed at the new one, and every value saved under one of the old
        // keys in s_keys is moved to the matching new key.
        private static void World(ZDOMan man)
        {
            Dictionary<int, int> index = new Dictionary<int, int>();

            foreach (KeyValuePair<int, GameObject> p in ZNetScene.instance.m_namedPrefabs)
            {
                if (p.Value != null && p.Value.name.StartsWith(New, StringComparison.Ordinal))
                    index[OldName(p.Value.name).GetStableHashCode()] = p.Key;
            }

            int carried = 0;

            foreach (ZDO zdo in man.m_objectsByID.Values)
            {
                if (index.TryGetValue(zdo.GetPrefab(), out int now))
                {
                    zdo.SetPrefab(now);
                    carried++;
                }
            }

            // Every old key's hash, mapped to the hash of its new key.
            Dictionary<int, int> keys = new Dictionary<int, int>();

            foreach (string key in s_keys)
                keys[("BirdCompanion_" + key).GetStableHashCode()] = ("Birdheim_" + key).GetStableHashCode();

            int moved = 0;

            moved += Move(ZDOExtraData.s_ints, keys, man,
                (zdo, key, value) => zdo.Set(key, value), (zdo, key) => zdo.RemoveInt(key));

            moved += Move(ZDOExtraData.s_longs, keys, man,
                (zdo, key, value) => zdo.Set(key, value), (zdo, key) => zdo.RemoveLong(key));

            moved += Move(ZDOExtraData.s_floats, keys, man,
                (zdo, key, value) => zdo.Set(key, value), (zdo, key) => zdo.RemoveFloat(key));

            // Strings can name old identifiers themselves, so they are renamed on the way.
            moved += Move(ZDOExtraData.s_strings, keys, man,
                (zdo, key, value) => zdo.Set(key, InText(value)), (zdo, key) => zdo.RemoveString(key));

            moved += Move(ZDOExtraData.s_byteArrays, keys, man,
                (zdo, key, value) => zdo.Set(key, value), (zdo, key) => zdo.RemoveByteArray(key));

            moved += Move(ZDOExtraData.s_vec3, keys, man,
                (zdo, key, value) => zdo.Set(key, value), (zdo, key) => zdo.RemoveVec3(key));

            moved += Move(ZDOExtraData.s_quats, keys, man,
                (zdo, key, value) => zdo.Set(key, value), (zdo, key) => zdo.RemoveQuaternion(key));

            if (carried > 0 || moved > 0)
                BirdheimPlugin.Log.LogInfo(
                    $"the world's objects from before carried over: {carried} of the old prefabs, {moved} old keys");
        }

        // One kind of saved data, from its old keys to their new ones: each zdo that carries one
        // keeps a copy of its value under the key it carries now, and loses the one it had.
        private static int Move<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> store,
            Dictionary<int, int> keys, ZDOMan man, Action<ZDO, int, T> set, Action<ZDO, int> remove)
        {
            List<(ZDOID Id, int Old, int New, T Value)> move = new List<(ZDOID, int, int, T)>();

            foreach (KeyValuePair<ZDOID, BinarySearchDictionary<int, T>> stored in store)
            {
                foreach (KeyValuePair<int, T> entry in stored.Value)
                {
                    if (keys.TryGetValue(entry.Key, out int now))
                        move.Add((stored.Key, entry.Key, now, entry.Value));
                }
            }

            foreach (var m in move)
            {
                ZDO zdo = man.GetZDO(m.Id);

                if (zdo == null)
                    continue;

                set(zdo, m.New, m.Value);
                remove(zdo, m.Old);
            }

            return move.Count;
        }

        // This mod's prefabs among these, by the hash of their old names, which is what a world
        // saved under the old mod asks for.
        private static Dictionary<int, GameObject> Olds(IEnumerable<GameObject> prefabs)
        {
            Dictionary<int, GameObject> found = new Dictionary<int, GameObject>();

            foreach (GameObject prefab in prefabs)
            {
                if (prefab != null && prefab.name.StartsWith(New, StringComparison.Ordinal))
                    found[OldName(prefab.name).GetStableHashCode()] = prefab;
            }

            return found;
        }

        // Forgets the old prefabs, so they are looked up afresh.
        public static void Clear()
        {
            s_oldItems = null;
            s_oldPrefabs = null;
        }

        // A character's custom data saved under the old names moves to the new ones, unless the
        // new name already holds something.
        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        private static class Player_Load
        {
            private static void Postfix(Player __instance)
            {
                List<string> old = null;

                foreach (string key in __instance.m_customData.Keys)
                {
                    if (key.StartsWith(Old, StringComparison.Ordinal))
                        (old ?? (old = new List<string>())).Add(key);
                }

                if (old == null)
                    return;

                foreach (string key in old)
                {
                    string value = __instance.m_customData[key];
                    __instance.m_customData.Remove(key);

                    string now = Name(key);

                    if (!__instance.m_customData.ContainsKey(now))
                        __instance.m_customData[now] = InText(value);
                }

                BirdheimPlugin.Log.LogInfo($"the character's {old.Count} keys from before carried over");
            }
        }

        // The old skill stays valid long enough to be loaded, and a character that trained it gets
        // it back under the new one; where it had trained both, the new one stands and the old
        // record is dropped.
        [HarmonyPatch(typeof(Skills), nameof(Skills.IsSkillValid))]
        private static class Skills_IsSkillValid
        {
            private static void Postfix(Skills.SkillType type, ref bool __result)
            {
                if (type == s_oldSkill)
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillDef))]
        private static class Skills_GetSkillDef
        {
            private static void Postfix(Skills.SkillType type, ref Skills.SkillDef __result)
            {
                if (__result == null && type == s_oldSkill)
                    __result = Birdsight.Def;
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.Load))]
        private static class Skills_Load
        {
            private static void Postfix(Skills __instance)
            {
                if (!__instance.m_skillData.TryGetValue(s_oldSkill, out Skills.Skill earned))
                    return;

                __instance.m_skillData.Remove(s_oldSkill);

                if (__instance.m_skillData.ContainsKey(Birdsight.Type))
                    return;

                __instance.m_skillData[Birdsight.Type] = earned;
                BirdheimPlugin.Log.LogInfo($"Bird Bond from before carried over: {earned.m_level:F1}");
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.GetItemPrefab), typeof(int))]
        private static class ObjectDB_GetItemPrefab
        {
            private static void Postfix(ObjectDB __instance, int hash, ref GameObject __result)
            {
                if (__result != null)
                    return;

                if (s_oldItems == null || s_itemsSeen != __instance.m_items.Count)
                {
                    s_oldItems = Olds(__instance.m_items);
                    s_itemsSeen = __instance.m_items.Count;
                }

                if (s_oldItems.TryGetValue(hash, out GameObject item))
                    __result = item;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.GetPrefab), typeof(int))]
        private static class ZNetScene_GetPrefab
        {
            private static void Postfix(ZNetScene __instance, int hash, ref GameObject __result)
            {
                if (__result != null)
                    return;

                Dictionary<int, GameObject> named = __instance.m_namedPrefabs;

                if (s_oldPrefabs == null || s_prefabsSeen != named.Count)
                {
                    s_oldPrefabs = Olds(named.Values);
                    s_prefabsSeen = named.Count;
                }

                if (s_oldPrefabs.TryGetValue(hash, out GameObject prefab))
                    __result = prefab;
            }
        }

        // Before the scene raises any object of a newly loaded world, once per world.
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
        private static class ZNetScene_CreateDestroyObjects
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix()
            {
                ZDOMan man = ZDOMan.instance;

                if (man == null || man == s_worldDone || ZNet.instance == null || ZNetScene.instance == null)
                    return;

                // Marked before the host check, so each world is looked at only once.
                s_worldDone = man;

                if (!ZNet.instance.IsServer())
                    return;

                try
                {
                    World(man);
                }
                catch (Exception e)
                {
                    BirdheimPlugin.Log.LogWarning($"the world's objects from before could not all be carried over: {e}");
                }
            }
        }
    }
}
