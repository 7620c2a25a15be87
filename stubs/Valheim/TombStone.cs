// Stand-in for the game's TombStone: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class TombStone : MonoBehaviour
{
    public string m_text = "$piece_tombstone";
    public ZNetView m_nview;
    public Container m_container;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }
}
