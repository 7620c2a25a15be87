// Stand-in for the game's EffectList: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Each enabled effect of the variant is made at the spot: attached to the parent where it says so.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawnedBy = default)
    {
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            if (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant) continue;
            Quaternion rotation = effect.m_randomRotation ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : baseRot;
            GameObject instance = Object.Instantiate(effect.m_prefab, basePos, rotation);
            if (effect.m_scale) instance.transform.localScale = instance.transform.localScale * scale;
            if (effect.m_attach && baseParent != null)
            {
                instance.transform.SetParent(baseParent);
                if (effect.m_inheritParentRotation) instance.transform.rotation = baseParent.rotation;
            }
            made.Add(instance);
        }
        return made.ToArray();
    }
}
