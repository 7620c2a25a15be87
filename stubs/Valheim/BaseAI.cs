// Stand-in for the game's BaseAI: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public Character m_character;
    public ZNetView m_nview;
    public bool m_sleeping;
    public bool m_alerted;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsSleeping() => m_sleeping;
    public bool IsAlerted() => m_alerted;

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
        if (alert) m_sleeping = false;
    }
}
