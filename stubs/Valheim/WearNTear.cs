// Stand-in for the game's WearNTear: a plain replacement written for the Birdheim example and tests.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public MaterialType m_materialType;
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public Action m_onDestroyed;
    public Action m_onDamaged;
    public ZNetView m_nview;
    public Piece m_piece;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        s_allInstances.Add(this);
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("health", 0f) <= 0f)
            m_nview.GetZDO().Set("health", m_health);
    }

    public void OnDestroy() => s_allInstances.Remove(this);

    public float GetHealthPercentage() =>
        m_nview != null && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat("health", m_health) / m_health) : 1f;

    public void Damage(HitData hit)
    {
        // A hit from a game that does not own the piece is dropped here, and the hit's full total
        // is taken with no material resistances; the game sends the hit on to the owner, which
        // applies the piece's damage modifiers.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat("health", m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy();
    }

    public void Remove()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Destroy();
    }

    // The piece is taken down: its materials fall where it stood.
    public void Destroy()
    {
        m_onDestroyed?.Invoke();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (m_piece != null) m_piece.DropResources();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}
