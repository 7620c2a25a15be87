// Stand-in for the game's Ship: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public static readonly List<Ship> s_currentShips = new List<Ship>();

    public GameObject m_mastObject;
    public GameObject m_sailObject;
    public Rigidbody m_body;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_currentShips.Add(this);
    }

    public void OnDestroy() => s_currentShips.Remove(this);
}
