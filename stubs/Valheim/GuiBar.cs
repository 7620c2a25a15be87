// Stand-in for the game's GuiBar: a plain replacement written for the Birdheim example and tests.
using UnityEngine;
using UnityEngine.UI;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width = 100f;
    public float m_value = 1f;
    public Color m_color = Color.white;

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp01(value);
        Apply();
    }

    public void SetWidth(float width)
    {
        m_width = width;
        Apply();
    }

    public void SetColor(Color color)
    {
        m_color = color;
        Image image = m_bar != null ? m_bar.GetComponent<Image>() : GetComponent<Image>();
        if (image != null) image.color = color;
    }

    // The fill is as wide as the share of the bar's width that the value fills.
    void Apply()
    {
        if (m_bar == null) return;
        m_bar.sizeDelta = new Vector2(m_width * m_value, m_bar.sizeDelta.y);
    }
}
