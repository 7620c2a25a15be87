// Stand-in for the game's TreeBase: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_trunk;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
}
