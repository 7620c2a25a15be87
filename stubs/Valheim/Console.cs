// Stand-in for the game's Console: a plain stand-in (the in-game console: a Terminal with one instance).
using UnityEngine;

public class Console : Terminal
{
    public static Console m_instance;

    public static Console instance
    {
        get
        {
            if (m_instance == null) m_instance = new GameObject("Console").AddComponent<Console>();
            return m_instance;
        }
    }

    public bool m_visible;

    public void Awake() => m_instance = this;

    public void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;
}
