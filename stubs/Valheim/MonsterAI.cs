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
    }
}
