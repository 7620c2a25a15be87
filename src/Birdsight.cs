/*
 * Adds a custom skill to the game's Skills system through Harmony patches, raises it and announces
 * configured milestones as the level passes them. The skill id comes from a stable hash, and
 * patches on GetSkillDef and IsSkillValid make the game accept that id, backed by a definition
 * that is built on first use. Raises through Raise, RaiseLevels or the raise cheat lead to
 * Reached, which compares the old and new levels against the sorted Milestones list. Tooltip reads
 * the same list to rewrite the skill's description just before the skills dialog is set up. Cheat
 * commands that name the skill, or "all", are intercepted so this skill is raised or reset as
 * well.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;

namespace Birdheim
{
    internal static class Birdsight
    {
        public static readonly string DisplayName = Loc.N("birdsight.bird_bond");
        public static readonly string Description = Loc.N("birdsight.how_far_and_how_long_you");

        public const float Pace = 0.7692308f;

        /// <summary>
        /// A stable hash keeps the id the same across runs. The C# remainder keeps the hash's sign,
        /// so Math.Abs yields 0 to 99999 and the id always lands between 1000 and 100999.
        /// </summary>
        public static readonly Skills.SkillType Type = (Skills.SkillType)(1000 + Math.Abs("Birdheim_Birdsight".GetStableHashCode() % 100000));

        public static string LocalizationKey => "skill_" + ((int)Type).ToString();

        [HarmonyPatch(typeof(Skills), "GetSkillDef")]
        private static class Skills_GetSkillDef
        {
            /// <summary>
            /// A definition is filled in only when the game found none, so a definition the game
            /// already has for a matching id is left alone.
            /// </summary>
            private static void Postfix(Skills.SkillType type, ref Skills.SkillDef __result)
            { if (__result == null && type == Birdsight.Type) __result = Birdsight.Def; }
        }

        [HarmonyPatch(typeof(Skills), "IsSkillValid")]
        private static class Skills_IsSkillValid
        {
            /// <summary>
            /// Forces the result to true for this id, whatever the game's own check returned.
            /// </summary>
            private static void Postfix(Skills.SkillType type, ref bool __result)
            { if (type == Birdsight.Type) __result = true; }
        }

        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static class Skills_RaiseSkill
        {
            /// <summary>
            /// Records the level before the raise, but only for this skill; -1 marks every other
            /// skill so the postfix can skip it.
            /// </summary>
            private static void Prefix(Skills __instance, Skills.SkillType skillType, out float __state)
            { __state = skillType == Birdsight.Type ? __instance.GetSkillLevel(Birdsight.Type) : -1f; }

            private static void Postfix(Skills __instance, Skills.SkillType skillType, float __state)
            {
                // Announcements happen only for the local player's skills, and only when the
                // prefix captured a level.
                if (skillType != Birdsight.Type || __state < 0f || __instance.m_player == null || __instance.m_player != Player.m_localPlayer) return;
                float level = __instance.GetSkillLevel(Birdsight.Type);
                // Only a real increase is passed on. For example, going from 9.6 to 10.1 lets
                // Reached announce a milestone set at 10.
                if (level > __state) Birdsight.Reached(__instance.m_player, __state, level);
            }
        }

        [HarmonyPatch(typeof(Skills), "CheatRaiseSkill")]
        private static class Skills_CheatRaiseSkill
        {
            private static bool Prefix(Skills __instance, string name, float value, bool showMessage)
            {
                // For "all", this skill is raised here and true is returned so the original still
                // runs for the built-in skills. For a matching name, false is returned, so the
                // original is skipped.
                bool all = Birdsight.IsAll(name);
                if (!all && !Birdsight.IsCheatName(name)) return true;
                var skill = __instance.GetSkill(Birdsight.Type);
                float before = skill.m_level;
                // The level is clamped to 0 to 100, so a negative value can lower it but never
                // below zero.
                skill.m_level = UnityEngine.Mathf.Clamp(before + value, 0f, 100f);
                // When the skill cap is in use, rebalancing runs with this skill as the one that
                // changed.
                if (__instance.m_useSkillCap) __instance.RebalanceSkills(Birdsight.Type);
                if (__instance.m_player != null && __instance.m_player == Player.m_localPlayer && skill.m_level > before)
                    Birdsight.Reached(__instance.m_player, before, skill.m_level);
                // The message appears only for a direct raise of this skill, not when "all" is
                // used.
                if (!all && showMessage)
                {
                    string text = string.Format("{0}: {1}", Loc.L(Birdsight.DisplayName), (int)skill.m_level);
                    __instance.m_player?.Message(MessageHud.MessageType.TopLeft, text, 0, Birdsight.Def.m_icon, false);
                    Console.instance?.Print(text);
                }
                return all;
            }
        }

        [HarmonyPatch(typeof(Skills), "CheatResetSkill")]
        private static class Skills_CheatResetSkill
        {
            private static bool Prefix(Skills __instance, string name)
            {
                // Uses the same routing as the raise cheat: "all" resets this skill and then lets
                // the original reset the rest.
                bool all = Birdsight.IsAll(name);
                if (!all && !Birdsight.IsCheatName(name)) return true;
                __instance.ResetSkill(Birdsight.Type);
                if (!all) Console.instance?.Print(Loc.L(Birdsight.DisplayName) + ": 0");
                return all;
            }
        }

        [HarmonyPatch(typeof(SkillsDialog), "Setup")]
        private static class SkillsDialog_Setup
        {
            private static void Prefix(Player player)
            {
                // The description is rewritten right before the dialog builds, so the reached
                // milestones match the current level. It is skipped while the player has no data
                // for this skill.
                if (player != null && player.GetSkills().m_skillData.TryGetValue(Birdsight.Type, out var skill) && skill.m_info != null)
                    skill.m_info.m_description = Birdsight.Tooltip(player);
            }
        }

        [HarmonyPatch(typeof(Localization), "SetupLanguage")]
        private static class Localization_SetupLanguage
        {
            private static void Postfix(Localization __instance)
            { Loc.Token(Birdsight.LocalizationKey, Birdsight.DisplayName); }
        }

        private static Skills.SkillDef s_def;
        public static Skills.SkillDef Def
        {
            get
            {
                // The definition is built once. Its step of 1 is the base that RaiseLevels reads
                // back.
                if (s_def == null) s_def = new Skills.SkillDef { m_skill = Type, m_description = Description, m_increseStep = 1f };
                // The icon is retried on every access until it is found, because Feather returns
                // null while the item prefab is unavailable.
                if (s_def.m_icon == null) s_def.m_icon = Icons.Feather();
                return s_def;
            }
        }

        public static void Raise(Player player, float amount)
        {
            // Gain grows with level. At level 20 with SkillGain 1, an amount of 1 becomes 1 ×
            // 0.7692308 × 1 × 3 ≈ 2.31 before it is passed to RaiseSkill. Zero or negative amounts
            // are ignored.
            if (player == null || amount <= 0f) return;
            float level = player.GetSkillLevel(Type);
            player.RaiseSkill(Type, amount * Birdsight.Pace * Settings.SkillGain.Value * (1f + level / 10f));
        }

        /// <summary>
        /// Raises the skill by a number of levels rather than by a raw amount. Each call crosses at
        /// most five level boundaries and stops at 100.
        /// </summary>
        public static void RaiseLevels(Player player, float levels)
        {
            var skills = (player != null) ? player.GetSkills() : null;
            if (skills == null || levels <= 0f) return;
            var skill = skills.GetSkill(Type);
            // This is the gain per unit passed to RaiseSkill, and dividing by it turns an
            // accumulator amount back into a RaiseSkill amount. If it is zero or less, the method
            // returns.
            float gain = skill.m_info.m_increseStep * Game.m_skillGainRate;
            if (gain <= 0f) return;
            for (int safety = 0; safety < 5 && levels > 0.0001f && skill.m_level < 100f; safety++)
            {
                float next = skill.GetNextLevelRequirement();
                // Example: with next 10, accumulator 4 and levels 1.5, gainNeeded is 15, which is
                // not below toNext 6. The skill is raised to the next level and 0.9 levels remain
                // for the next pass.
                float gainNeeded = next * levels;
                float toNext = next - skill.m_accumulator;
                if (gainNeeded < toNext) { player.RaiseSkill(Type, gainNeeded / gain); return; }
                // The 1.0001 factor pushes the amount slightly past the threshold, so float
                // rounding cannot leave the level one short.
                player.RaiseSkill(Type, (toNext / gain) * 1.0001f);
                levels -= toNext / next;
            }
        }

        /// <summary>
        /// Only milestones at or below 100 are listed, because the level is clamped there. The list
        /// is sorted ascending, so tooltips and announcements come out in level order.
        /// </summary>
        public static List<(int Level, string Name, string News)> Milestones()
        {
            var list = new List<(int Level, string Name, string News)>();
            if (Settings.GearEnabled.Value && Settings.GearFrom.Value <= 100)
                list.Add((Settings.GearFrom.Value, Loc.N("birdsight.wears_gear"), Loc.N("common.can_wear_gear")));
            if (Settings.CargoEnabled.Value)
            {
                if (Settings.CargoFrom.Value <= 100)
                    list.Add((Settings.CargoFrom.Value, Loc.N("birdsight.carries_one_thing"), Loc.N("birdsight.can_carry_things")));
                if (Settings.CargoTwoSlotsFrom.Value <= 100)
                    list.Add((Settings.CargoTwoSlotsFrom.Value, Loc.N("birdsight.carries_two_things"), Loc.N("common.carries_two_things")));
                if (Settings.OpenChests.Value && Settings.CargoChestsFrom.Value <= 100)
                    list.Add((Settings.CargoChestsFrom.Value, Loc.N("birdsight.opens_chests"), Loc.N("birdsight.opens_chests_news")));
            }
            list.Sort((a, b) => a.Level.CompareTo(b.Level));
            return list;
        }

        public static string Tooltip(Player player)
        {
            // With no player, every milestone shows as unreached.
            float level = (player != null) ? player.GetSkillLevel(Type) : 0f;
            var text = new StringBuilder(Loc.L(Description));
            var milestones = Milestones();
            // Adds a blank line between the description and the milestone lines.
            if (milestones.Count > 0) text.Append('\n');
            foreach (var milestone in milestones)
            {
                int at = milestone.Level;
                string name = milestone.Name;
                // A reached milestone gets an orange level number; an unreached one is greyed as a
                // whole line.
                text.Append(level >= at
                    ? string.Format("\n<color=orange>{0}</color>: {1}", at, Loc.L(name))
                    : string.Format("\n<color=#8c8c8c>{0}: {1}</color>", at, Loc.L(name)));
            }
            return text.ToString();
        }

        /// <summary>
        /// Announces each milestone whose level satisfies before &lt; level ≤ after. A single raise
        /// that crosses several milestones announces each of them once, in ascending order.
        /// </summary>
        private static void Reached(Player player, float before, float after)
        {
            foreach (var milestone in Milestones())
            {
                int at = milestone.Level;
                if (before >= at || after < at) continue;
                string text = Loc.L(milestone.News, Bond.Name(player));
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, false);
                MessageHud.instance?.QueueUnlockMsg(Icons.Feather(), string.Format("{0} {1}", Loc.L(DisplayName), at), text);
                BirdheimPlugin.Log.LogInfo(string.Format("told: {0} {1}: {2}", DisplayName, at, text));
                var companion = Companion.Local;
                if (companion != null)
                {
                    // The local companion reacts too, but it is set idle only in the Follow and
                    // Shoulder modes.
                    companion.Caw(2);
                    var state = companion.State;
                    if (state == Companion.Mode.Follow || state == Companion.Mode.Shoulder) companion.Idle(0.95f);
                }
            }
        }

        /// <summary>
        /// Registers the same token as the language-setup patch, but can be called outside that
        /// patch.
        /// </summary>
        public static void AddWords()
        {
            Loc.Token(LocalizationKey, DisplayName);
        }

        /// <summary>
        /// Underscores and case are ignored, so "Bird_Bond" and "BIRDSIGHT" both match; a null name
        /// never matches.
        /// </summary>
        private static bool IsCheatName(string name)
        { var c = name?.Replace("_", "").ToLowerInvariant(); return c == "birdbond" || c == "birdsight"; }
        private static bool IsAll(string name)
        { return name != null && name.ToLowerInvariant() == "all"; }
    }
}
