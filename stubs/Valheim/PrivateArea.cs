// Stand-in for the game's PrivateArea: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public bool m_enabledByDefault = true;
    public ZNetView m_nview;
    public Piece m_piece;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    public void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool("enabled", m_enabledByDefault) : m_enabledByDefault;

    public bool IsPermitted(long playerID) => m_piece != null && m_piece.GetCreator() == playerID;

    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;

    // Whether the local player may use things at the point: no enabled ward of someone else's covers it.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        Player player = Player.m_localPlayer;
        long id = player != null ? player.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (!area.IsEnabled() || !area.IsInside(point, radius) || area.IsPermitted(id)) continue;
            if (flash && player != null) player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        return true;
    }
}
