// Stand-in for the game's EnemyHud: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public float m_distance;
    }

    public static EnemyHud instance;

    // Characters within this distance of the local player get a health hud.
    public float m_maxShowDistance = 30f;
    public readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Unlike the game's hud, this stub draws nothing and only tracks which characters are in range
    /// and how far away they are.
    /// </summary>
    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            m_huds.Clear();
            return;
        }
        Vector3 center = player.transform.position;
        List<Character> gone = new List<Character>();
        foreach (Character character in m_huds.Keys)
            if (character == null) gone.Add(character);
        foreach (Character character in gone) m_huds.Remove(character);

        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character == player) continue;
            float distance = Vector3.Distance(center, character.transform.position);
            if (distance > m_maxShowDistance)
            {
                m_huds.Remove(character);
                continue;
            }
            if (!m_huds.TryGetValue(character, out HudData hud))
                m_huds[character] = hud = new HudData { m_character = character };
            hud.m_distance = distance;
        }
    }
}
