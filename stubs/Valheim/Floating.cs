// Stand-in for the game's Floating: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public float m_force = 0.5f;
    public float m_damping = 0.05f;
    public Rigidbody m_body;

    public void Awake() => m_body = GetComponent<Rigidbody>();

    // The water is flat: the world's water level, and west of the coast a sea standing SeaLevel over the ground.
    public const float SeaCoast = -50f;
    public const float SeaLevel = 1.5f;

    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        ZoneSystem.instance == null ? -10000f : p.x < SeaCoast ? Mathf.Max(SeaLevel, ZoneSystem.instance.m_waterLevel) : ZoneSystem.instance.m_waterLevel;

    // Below the surface the body is pushed up, the deeper the more.
    public void FixedUpdate()
    {
        if (m_body == null) return;
        float depth = GetLiquidLevel(transform.position) + m_waterLevelOffset - transform.position.y;
        if (depth <= 0f) return;
        Vector3 velocity = m_body.linearVelocity;
        velocity += Vector3.up * (Mathf.Clamp01(depth) * m_force * 9.81f * Time.fixedDeltaTime);
        velocity.y -= velocity.y * Mathf.Clamp01(m_damping); // the water calms its bobbing
        m_body.linearVelocity = velocity;
    }
}
