// Stand-in for the game's FloatingTerrainDummy: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class FloatingTerrainDummy : MonoBehaviour
{
    public Floating m_parent;
}
