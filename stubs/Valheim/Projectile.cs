// Stand-in for the game's Projectile: a plain replacement written for the Birdheim example and tests.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public float m_gravity;
    public float m_rayRadius;
    public float m_ttl = 4f;
    public float m_attackForce;
    public float m_backstabBonus = 1f;
    public bool m_dodgeable;
    public bool m_blockable;
    public EffectList m_hitEffects = new EffectList();
    public ZNetView m_nview;
    public Vector3 m_vel = Vector3.zero;
    public Character m_owner;
    public bool m_didHit;
    private readonly RaycastHit[] m_hits = new RaycastHit[16];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Setup(Character owner, Vector3 velocity, HitData hitData = null)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
            m_dodgeable = hitData.m_dodgeable;
            m_blockable = hitData.m_blockable;
        }
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    // Flies under gravity; what it meets on the way is hit.
    public void FixedUpdate()
    {
        if (m_didHit || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { ZNetScene.instance.Destroy(gameObject); return; }
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 step = m_vel * dt;
        float length = step.magnitude;
        if (length > 0f)
        {
            // m_rayRadius and m_aoe are never read in this stub, so the test is a thin ray and
            // only the collider it meets takes damage. The game's Projectile sweeps a sphere when
            // m_rayRadius is set and damages everything within m_aoe.
            int count = Physics.RaycastNonAlloc(from, step / length, m_hits, length, ~0, QueryTriggerInteraction.Ignore);
            RaycastHit nearest = default;
            float best = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Character hitCharacter = m_hits[i].collider != null ? m_hits[i].collider.GetComponentInParent<Character>() : null;
                if (hitCharacter != null && hitCharacter == m_owner) continue;
                if (m_hits[i].distance < best) { best = m_hits[i].distance; nearest = m_hits[i]; }
            }
            if (best < float.MaxValue)
            {
                OnHit(nearest.collider, nearest.point, nearest.normal);
                return;
            }
            transform.position = from + step;
            transform.rotation = Quaternion.LookRotation(m_vel);
        }
    }

    public void OnHit(Collider collider, Vector3 hitPoint, Vector3 normal)
    {
        m_didHit = true;
        transform.position = hitPoint;
        m_hitEffects.Create(hitPoint, Quaternion.LookRotation(-m_vel.normalized));
        Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (target != null)
        {
            HitData hit = new HitData
            {
                m_damage = m_damage,
                m_pushForce = m_attackForce,
                m_backstabBonus = m_backstabBonus,
                m_dodgeable = m_dodgeable,
                m_blockable = m_blockable,
                m_ranged = true,
                m_point = hitPoint,
                m_dir = m_vel.normalized,
            };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
        else if (collider != null && collider.GetComponentInParent<Destructible>() is Destructible destructible)
        {
            destructible.Damage(new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_ranged = true });
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}
