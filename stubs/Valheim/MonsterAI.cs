// Stand-in for the game's MonsterAI: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public float m_alertRange = 9999f;

    public Character GetTargetCreature() => m_targetCreature;

    // A monster that sees a player within its view range targets the nearest one and is alerted.
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        if (m_targetCreature != null && (m_targetCreature.IsDead()
            || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 1.5f))
            m_targetCreature = null;
        if (m_targetCreature == null && !m_sleeping)
        {
            Player player = Player.GetClosestPlayer(transform.position, m_viewRange);
            if (player != null && !player.IsDead()) m_targetCreature = player;
        }
        if (m_targetCreature != null) SetAlerted(true);
        if (m_targetCreature != null) Hunt(m_targetCreature, Time.deltaTime);
    }

    public float m_moveSpeed = 3f;
    public float m_minAttackInterval = 2f;
    public float m_lastAttackTime = -99f;

    // An armed monster closes on its target to its weapon's range, faces it and attacks every interval.
    public void Hunt(Character target, float dt)
    {
        Humanoid humanoid = m_character as Humanoid;
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        if (weapon == null || weapon.m_shared.m_attack == null || humanoid.InAttack()) return;
        Vector3 to = target.transform.position - transform.position;
        to.y = 0f;
        float distance = to.magnitude;
        if (distance > 0.01f) transform.rotation = Quaternion.LookRotation(to / distance);
        float range = weapon.m_shared.m_attack.m_attackRange + target.GetRadius() + m_character.GetRadius();
        if (distance > range * 0.9f)
        {
            transform.position += to / distance * Mathf.Min(m_moveSpeed * dt, distance - range * 0.8f);
            return;
        }
        if (Time.time - m_lastAttackTime < m_minAttackInterval) return;
        if (humanoid.StartAttack(target, false)) m_lastAttackTime = Time.time;
    }
}
