// Stand-in for the game's StatusEffect: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public float m_ttl;
    public float m_cooldown;
    public EffectList m_startEffects = new EffectList();
    public float m_time;
    public Character m_character;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public StatusEffect Clone() => Instantiate(this);

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (character != null) m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime() => m_time = 0f;

    /// <summary>
    /// Stop does nothing in this stub, unlike the game, where stopping removes the effects started
    /// in Setup.
    /// </summary>
    public virtual void Stop()
    {
    }
}
