// Stand-in for the game's DropTable: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class DropTable
{
    [System.Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    // Picks the drops by weight: a number of draws between min and max, when the chance says so.
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return result;
        var pool = new List<DropData>(m_drops);
        int draws = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < draws && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData drop in pool) total += drop.m_weight;
            float pick = Random.Range(0f, total);
            DropData chosen = pool[pool.Count - 1];
            foreach (DropData drop in pool)
            {
                if (pick <= drop.m_weight) { chosen = drop; break; }
                pick -= drop.m_weight;
            }
            if (m_oneOfEach) pool.Remove(chosen);
            int stack = Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1);
            for (int n = 0; n < stack; n++) result.Add(chosen.m_item);
        }
        return result;
    }
}
