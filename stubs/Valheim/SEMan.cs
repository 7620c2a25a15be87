// Stand-in for the game's SEMan: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;

public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;
    public ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    // A copy of the effect runs on the character; one of a name at a time, the running one is restarted when asked.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null) return null;
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        // itemLevel, skillLevel and worldLevel are never used here, so the copy keeps the
        // template's levels. The game's SEMan passes the item and skill levels on to the new
        // effect.
        StatusEffect copy = statusEffect.Clone();
        copy.name = statusEffect.name;
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect running = GetStatusEffect(nameHash);
        if (running == null) return false;
        running.Stop();
        m_statusEffects.Remove(running);
        return true;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect running in m_statusEffects.ToArray())
        {
            running.UpdateStatusEffect(dt);
            if (running.IsDone())
            {
                running.Stop();
                m_statusEffects.Remove(running);
            }
        }
    }
}
