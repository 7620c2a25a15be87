// Stand-in for the game's Ship: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public static readonly List<Ship> s_currentShips = new List<Ship>();

    public GameObject m_mastObject;
    public GameObject m_sailObject;
    public Rigidbody m_body;
    public ZNetView m_nview;
    public Speed m_speed = Speed.Stop;
    public float m_rudderValue;
    public float m_fullSpeed = 6f;
    public float m_backwardSpeed = 1.5f;
    public float m_acceleration = 1.5f;
    public float m_turnSpeed = 25f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_currentShips.Add(this);
    }

    public void OnDestroy() => s_currentShips.Remove(this);

    // The controls: forward sets more sail, backward less (and then rows back); the rudder turns it.
    public void Forward() => m_speed = m_speed switch { Speed.Back => Speed.Stop, Speed.Stop => Speed.Slow, Speed.Slow => Speed.Half, _ => Speed.Full };
    public void Backward() => m_speed = m_speed switch { Speed.Full => Speed.Half, Speed.Half => Speed.Slow, Speed.Slow => Speed.Stop, _ => Speed.Back };
    public void SetRudder(float value) => m_rudderValue = Mathf.Clamp(value, -1f, 1f);

    public bool IsInWater() => Floating.GetLiquidLevel(transform.position) > transform.position.y;

    // Afloat, the sail or the oars bring it up to its speed along its heading, and the rudder turns it; aground, it stops.
    public void FixedUpdate()
    {
        if (m_body == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float speed = !IsInWater() ? 0f : m_speed switch
        {
            Speed.Back => -m_backwardSpeed, Speed.Slow => m_fullSpeed / 3f, Speed.Half => m_fullSpeed * 2f / 3f, Speed.Full => m_fullSpeed, _ => 0f,
        };
        Vector3 flat = new Vector3(m_body.linearVelocity.x, 0f, m_body.linearVelocity.z);
        Vector3 forward = new Vector3(transform.forward.x, 0f, transform.forward.z).normalized;
        flat = Vector3.MoveTowards(flat, forward * speed, m_acceleration * Time.fixedDeltaTime);
        m_body.linearVelocity = new Vector3(flat.x, m_body.linearVelocity.y, flat.z);
        float moving = Mathf.Clamp(Vector3.Dot(flat, forward) / m_fullSpeed, -1f, 1f);
        m_body.angularVelocity = Vector3.up * (m_rudderValue * m_turnSpeed * moving * Mathf.Deg2Rad);
    }
}
