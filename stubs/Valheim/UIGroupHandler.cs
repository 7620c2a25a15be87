// Stand-in for the game's UIGroupHandler: a plain replacement written for the Birdheim example and tests.
using UnityEngine;
using UnityEngine.EventSystems;

public class UIGroupHandler : MonoBehaviour
{
    public int m_groupPriority;
    public GameObject m_defaultElement;
    public GameObject m_enableWhenActiveAndGamepad;
    public bool m_active = true;

    public bool IsActive => m_active;

    // The active group takes the gamepad's focus: its default element is selected and its gamepad frame shows.
    public void SetActive(bool active)
    {
        m_active = active;
        bool gamepad = ZInput.IsGamepadActive();
        if (m_enableWhenActiveAndGamepad != null) m_enableWhenActiveAndGamepad.SetActive(active && gamepad);
        if (active && gamepad && m_defaultElement != null && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(m_defaultElement);
    }
}
