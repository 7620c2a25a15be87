// Stand-in for the game's Raven: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using UnityEngine;

public class Raven : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public class RavenText
    {
        public bool m_alwaysSpawn = true;
        public bool m_munin;
        public int m_priority;
        public string m_key = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
        public bool m_static;
        public GuidePoint m_guidePoint;
    }

    public static readonly List<RavenText> m_staticTexts = new List<RavenText>();

    public float m_spawnDistance = 15f;
    public float m_despawnDistance = 20f;
    public GameObject m_visual;
    public RavenText m_currentText;
    public bool m_spawned;

    public static void RegisterStaticText(RavenText text)
    {
        if (!m_staticTexts.Contains(text)) m_staticTexts.Add(text);
    }

    public static void UnregisterStaticText(RavenText text) => m_staticTexts.Remove(text);

    public bool IsSpawned() => m_spawned;

    // Sits at the guide point nearest to the player while the player is near it.
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        RavenText nearest = null;
        float best = m_spawnDistance;
        foreach (RavenText text in m_staticTexts)
        {
            if (text?.m_guidePoint == null) continue;
            float distance = Vector3.Distance(player.transform.position, text.m_guidePoint.transform.position);
            if (distance < best) { best = distance; nearest = text; }
        }
        if (nearest != null)
        {
            m_currentText = nearest;
            transform.position = nearest.m_guidePoint.transform.position;
            m_spawned = true;
        }
        else if (m_spawned && (m_currentText?.m_guidePoint == null
            || Vector3.Distance(player.transform.position, m_currentText.m_guidePoint.transform.position) > m_despawnDistance))
        {
            m_spawned = false;
            m_currentText = null;
        }
        if (m_visual != null) m_visual.SetActive(m_spawned);
    }

    public string GetHoverText() => m_spawned ? Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact") : "";
    public string GetHoverName() => m_currentText != null ? m_currentText.m_topic : "";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_spawned || m_currentText == null) return false;
        character.Message(MessageHud.MessageType.Center, m_currentText.m_text);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
