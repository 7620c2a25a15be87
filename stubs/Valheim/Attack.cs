// Stand-in for the game's Attack: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

[System.Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public float m_attackDelay = 0.5f;
    public float m_attackRecover = 0.3f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 20f;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public Character m_target;
    public float m_time;
    public bool m_done;

    public Attack Clone() => (Attack)MemberwiseClone();

    public void Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        m_time = 0f;
        m_done = false;
    }

    // Winds up (the draw or the swing), then hits once; true when it is over.
    public bool Update(float dt)
    {
        m_time += dt;
        // The hit lands on a timer, once m_time reaches m_attackDelay, rather than when the game's
        // animation event triggers it.
        if (!m_done && m_time >= m_attackDelay)
        {
            m_done = true;
            if (m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile) FireProjectile();
            else DoMeleeAttack();
        }
        return m_time >= m_attackDelay + m_attackRecover;
    }

    HitData Hit(Vector3 point, Vector3 dir)
    {
        HitData hit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_point = point, m_dir = dir, m_pushForce = 1f, m_dodgeable = true, m_blockable = true };
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        return hit;
    }

    // A projectile loosed from the chest at the target's centre (or straight ahead).
    void FireProjectile()
    {
        if (m_attackProjectile == null) return;
        Vector3 from = m_character.GetCenterPoint() + m_character.transform.forward * (m_character.GetRadius() + 0.3f);
        Vector3 dir = m_target != null && !m_target.IsDead() ? (m_target.GetCenterPoint() - from).normalized : m_character.transform.forward;
        GameObject go = Object.Instantiate(m_attackProjectile, from, Quaternion.LookRotation(dir));
        HitData hit = Hit(from, dir);
        hit.m_ranged = true;
        go.GetComponent<Projectile>()?.Setup(m_character, dir * m_projectileVel, hit);
    }

    // The target (or, with none, the nearest character before the attacker) within reach takes the hit.
    void DoMeleeAttack()
    {
        Character target = m_target;
        if (target == null)
        {
            float best = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == m_character || c.IsDead()) continue;
                Vector3 to = c.transform.position - m_character.transform.position;
                to.y = 0f;
                if (to.magnitude < best && Vector3.Angle(m_character.transform.forward, to) < 60f) { best = to.magnitude; target = c; }
            }
        }
        if (target == null || target.IsDead()) { HitPiece(); return; }
        Vector3 flat = target.transform.position - m_character.transform.position;
        flat.y = 0f;
        if (flat.magnitude > m_attackRange + target.GetRadius() + m_character.GetRadius()) { HitPiece(); return; }
        target.Damage(Hit(target.GetCenterPoint(), flat.normalized));
    }

    // With no creature in reach, a built piece before the attacker within reach takes the hit.
    void HitPiece()
    {
        Vector3 from = m_character.GetCenterPoint();
        foreach (WearNTear piece in WearNTear.s_allInstances.ToArray())
        {
            Collider shape = piece.GetComponentInChildren<Collider>();
            Vector3 at = shape != null ? shape.ClosestPoint(from) : piece.transform.position;
            Vector3 to = at - from;
            to.y = 0f;
            if (to.magnitude > m_attackRange + m_character.GetRadius() || (to.sqrMagnitude > 1e-4f && Vector3.Angle(m_character.transform.forward, to) >= 60f)) continue;
            piece.Damage(Hit(at, to.sqrMagnitude > 1e-4f ? to.normalized : m_character.transform.forward));
            return;
        }
    }
}
