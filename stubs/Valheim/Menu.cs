// Stand-in for the game's Menu: a plain stand-in (the pause menu; shown or not).
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public bool m_visible;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
