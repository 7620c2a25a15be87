// Stand-in for the game's TreeLog: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
}
