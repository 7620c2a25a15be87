// Stand-in for the game's VisEquipment: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public GameObject m_helmetItemInstance;
    public GameObject m_hairItemInstance;
    public List<GameObject> m_chestItemInstances;
    public List<GameObject> m_shoulderItemInstances;
}
