// Stand-in for the game's Character: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public float m_health = 10f;
    public float m_staggerDamageFactor = 0.5f;
    public Transform m_head;
    public Transform m_eye;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Collider m_collider;
    public Animator m_animator;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public float m_currentHealth = -1f;
    public float m_staggerDamage;
    public float m_staggerTimer;
    public float m_maxAirAltitude = -10000f;
    public bool m_dead;
    public bool m_inInterior;
    public bool m_running;

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan(this, m_nview);
        if (m_currentHealth < 0f) m_currentHealth = m_health;
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        else if (m_staggerDamage > 0f) m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * m_staggerDamageFactor * 0.1f * dt);
        if (m_body != null && m_body.linearVelocity.y >= 0f) m_maxAirAltitude = transform.position.y;
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed", false);
    public bool IsDead() => m_dead;
    public virtual bool InInterior() => m_inInterior;
    public virtual bool IsAttached() => false;
    public bool IsRunning() => m_running;
    public virtual bool IsTeleporting() => false;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_health;
    public void SetMaxHealth(float health) { m_health = health; m_currentHealth = Mathf.Min(m_currentHealth, health); }
    public float GetHealthPercentage() => m_health > 0f ? m_currentHealth / m_health : 0f;
    public float GetStaggerPercentage() => Mathf.Clamp01(m_staggerDamage / (GetMaxHealth() * m_staggerDamageFactor));
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;

    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up;

    public float GetRadius() => m_collider is CapsuleCollider capsule ? capsule.radius : m_collider is SphereCollider sphere ? sphere.radius : 0.5f;

    /// <summary>
    /// showText is ignored in this stub, so no heal number is shown; the game shows floating heal
    /// text when it is true.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_dead) return;
        m_currentHealth = Mathf.Min(m_currentHealth + hp, m_health);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertInFront = false)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // The hit is applied at once on this instance with sender 0, rather than being sent as an
        // RPC to the owner of the object.
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || hit == null) return;
        float damage = hit.GetTotalDamage();
        if (damage > 0f)
        {
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
            AddStaggerDamage(damage * hit.m_staggerMultiplier, hit.m_dir);
        }
        if (m_body != null && hit.m_pushForce > 0f) m_body.linearVelocity += hit.m_dir * hit.m_pushForce;
        OnDamaged(hit);
        m_currentHealth -= damage;
        if (m_currentHealth <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDamaged(HitData hit)
    {
    }

    public void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (damage <= 0f) return;
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor)
        {
            m_staggerDamage = 0f;
            m_staggerTimer = 1f;
        }
    }

    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_currentHealth = 0f;
        m_deathEffects.Create(transform.position, transform.rotation);
        if (!IsPlayer() && ZNetScene.instance != null && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }
}
