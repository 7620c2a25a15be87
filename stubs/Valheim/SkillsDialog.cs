// Stand-in for the game's SkillsDialog: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class SkillsDialog : MonoBehaviour
{
    // One row per skill: a name, a level and a tooltip with the skill's description.
    public GameObject m_elementPrefab;
    public RectTransform m_listRoot;
    public readonly List<GameObject> m_elements = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        foreach (GameObject old in m_elements) Destroy(old);
        m_elements.Clear();
        if (player == null || m_elementPrefab == null) return;
        foreach (var pair in player.GetSkills().m_skillData)
        {
            var skill = pair.Value;
            GameObject element = Instantiate(m_elementPrefab, m_listRoot != null ? (Transform)m_listRoot : transform, false);
            element.SetActive(true);
            string name = Localization.instance != null ? Localization.instance.Localize("$skill_" + pair.Key.ToString().ToLowerInvariant()) : pair.Key.ToString();
            element.transform.Find("name").GetComponent<TMP_Text>().text = name;
            element.transform.Find("level").GetComponent<TMP_Text>().text = ((int)skill.m_level).ToString();
            UITooltip tip = element.GetComponentInChildren<UITooltip>(true);
            if (tip != null && skill.m_info != null) tip.Set(name, skill.m_info.m_description);
            m_elements.Add(element);
        }
    }
}
