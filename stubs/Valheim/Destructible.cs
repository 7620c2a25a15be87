// Stand-in for the game's Destructible: a plain replacement written for the Birdheim example and tests.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public GameObject m_spawnWhenDestroyed;
    public ZNetView m_nview;
    public bool m_destroyed;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("health", 0f) <= 0f)
            m_nview.GetZDO().Set("health", m_health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_destroyed || m_nview == null || !m_nview.IsValid()) return;
        // The game sends this hit to the owner as an RPC, but the stub calls it directly, so a hit
        // on a copy owned elsewhere is dropped.
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        float health = m_nview.GetZDO().GetFloat("health", m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}
