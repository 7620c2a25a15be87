// Stand-in for the game's HitData: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Impact, Self }

    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker == ZDOID.None) return null;
        foreach (Character character in Character.GetAllCharacters())
            if (character != null && character.GetZDOID() == m_attacker) return character;
        return null;
    }

    public HitData Clone() => (HitData)MemberwiseClone();
}
