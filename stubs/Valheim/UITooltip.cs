// Stand-in for the game's UITooltip: a plain replacement written for the Birdheim example and tests.
using TMPro;
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    // The tooltip shown now and the object made for it from its prefab.
    public static UITooltip m_current;
    public static GameObject m_tooltip;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
        if (m_current == this) Fill();
    }

    public void OnHoverStart(GameObject go)
    {
        HideTooltip();
        m_current = this;
        if (m_tooltipPrefab != null)
        {
            m_tooltip = Instantiate(m_tooltipPrefab, transform, false);
            m_tooltip.SetActive(true);
        }
        Fill();
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }

    /// <summary>
    /// The anchor and fixed position are stored but never used to place the tooltip in this stub,
    /// whereas the game positions the tooltip by them.
    /// </summary>
    void Fill()
    {
        if (m_tooltip == null) return;
        Transform topic = m_tooltip.transform.Find("Topic");
        Transform text = m_tooltip.transform.Find("Text");
        if (topic != null && topic.GetComponent<TMP_Text>() != null) topic.GetComponent<TMP_Text>().text = m_topic;
        if (text != null && text.GetComponent<TMP_Text>() != null) text.GetComponent<TMP_Text>().text = m_text;
    }
}
