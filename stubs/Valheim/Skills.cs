// Stand-in for the game's Skills: a plain replacement written for the Birdheim example and tests.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes,
        WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride, All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) => m_info = info;

        // The experience a level takes grows with the level.
        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;

        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            float step = m_info != null ? m_info.m_increseStep : 1f;
            m_accumulator += step * factor * Game.m_skillGainRate;
            bool levelled = false;
            while (m_level < 100f && m_accumulator >= GetNextLevelRequirement())
            {
                m_accumulator -= GetNextLevelRequirement();
                m_level = Mathf.Min(100f, Mathf.Floor(m_level) + 1f);
                levelled = true;
            }
            if (m_level >= 100f) m_accumulator = 0f;
            return levelled;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public bool m_useSkillCap;
    public float m_totalSkillCap = 600f;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    public void Awake() => m_player = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SkillDef GetSkillDef(SkillType type)
    {
        foreach (SkillDef def in m_skills)
            if (def.m_skill == type) return def;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) => type != SkillType.None && type != SkillType.All && Enum.IsDefined(typeof(SkillType), type);

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        skill = new Skill(GetSkillDef(skillType));
        m_skillData[skillType] = skill;
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f;

    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || !IsSkillValid(skillType)) return;
        Skill skill = GetSkill(skillType);
        float before = skill.m_level;
        if (!skill.Raise(factor)) return;
        if (m_useSkillCap) RebalanceSkills(skillType);
        if (m_player != null && skill.m_level > before)
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)skill.m_level, 0, skill.m_info?.m_icon);
    }

    // Over the cap, the other skills give up levels in proportion to theirs.
    public void RebalanceSkills(SkillType skillType)
    {
        float total = 0f;
        foreach (Skill skill in m_skillData.Values) total += skill.m_level;
        if (total <= m_totalSkillCap) return;
        float over = total - m_totalSkillCap;
        float others = total - GetSkillLevel(skillType);
        if (others <= 0f) return;
        foreach (KeyValuePair<SkillType, Skill> pair in m_skillData)
            if (pair.Key != skillType) pair.Value.m_level = Mathf.Max(0f, pair.Value.m_level - over * pair.Value.m_level / others);
    }

    public void ResetSkill(SkillType skillType) => m_skillData.Remove(skillType);

    private bool Named(SkillType type, string name) => string.Equals(type.ToString(), name, StringComparison.OrdinalIgnoreCase);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        bool all = string.Equals(name, "all", StringComparison.OrdinalIgnoreCase);
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
        {
            if (!IsSkillValid(type) || !(all || Named(type, name))) continue;
            Skill skill = GetSkill(type);
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            skill.m_accumulator = 0f;
            if (m_useSkillCap) RebalanceSkills(type);
            if (showMessage && m_player != null)
                m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased $skill_" + type.ToString().ToLowerInvariant() + ": " + (int)skill.m_level, 0, skill.m_info?.m_icon);
            Console.instance?.Print("Skill " + type + " = " + skill.m_level);
            if (!all) return;
        }
        if (!all) Console.instance?.Print("Skill not found " + name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatResetSkill(string name)
    {
        bool all = string.Equals(name, "all", StringComparison.OrdinalIgnoreCase);
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
        {
            if (!IsSkillValid(type) || !(all || Named(type, name))) continue;
            ResetSkill(type);
            Console.instance?.Print("Skill " + type + " reset");
            if (!all) return;
        }
        if (!all) Console.instance?.Print("Skill not found " + name);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> pair in m_skillData)
        {
            pkg.Write((int)pair.Key);
            pkg.Write(pair.Value.m_level);
            pkg.Write(pair.Value.m_accumulator);
        }
    }

    // Only skills that are valid here are kept.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        // The format version is read and dropped in this stub, so every entry is read as level and
        // accumulator; the game reads an accumulator only when the saved version is 2 or later.
        pkg.ReadInt();
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = pkg.ReadSingle();
            if (!IsSkillValid(type)) continue;
            Skill skill = GetSkill(type);
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}
