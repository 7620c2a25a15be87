// Stand-in for the game's CharacterDrop: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
    }

    public List<Drop> m_drops = new List<Drop>();
}
