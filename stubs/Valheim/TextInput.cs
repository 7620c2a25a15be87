// Stand-in for the game's TextInput: a plain stand-in (a text box asked of the player; the host gives the text with SetText).
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput m_instance;

    public static TextInput instance
    {
        get
        {
            if (m_instance == null) m_instance = new GameObject("TextInput").AddComponent<TextInput>();
            return m_instance;
        }
    }

    public TextReceiver m_queuedSign;
    public string m_topic = "";
    public int m_charLimit;
    public bool m_visibleFrame;

    public void Awake() => m_instance = this;

    public void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_visibleFrame;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_visibleFrame = true;
    }

    // The player typed a text and confirmed it.
    public void SetText(string text)
    {
        if (m_queuedSign == null) return;
        if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        TextReceiver sign = m_queuedSign;
        Hide();
        sign.SetText(text);
    }

    public void Hide()
    {
        m_queuedSign = null;
        m_visibleFrame = false;
    }
}
