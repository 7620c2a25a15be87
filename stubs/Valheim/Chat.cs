// Stand-in for the game's Chat: a plain stand-in (hears the routed "ChatMessage" RPC and keeps the lines and map pings it carries).
using System.Collections.Generic;
using UnityEngine;

public class Chat : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping,
    }

    public class Line
    {
        public Vector3 m_position;
        public Type m_type;
        public string m_user;
        public string m_text;
        public float m_time;
    }

    public static Chat m_instance;
    public static Chat instance => m_instance;

    public readonly List<Line> m_lines = new List<Line>();
    public bool m_focused;
    public ZRoutedRpc m_registeredOn;

    public void Awake() => m_instance = this;

    public void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public bool HasFocus() => m_focused;

    public void Update()
    {
        if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == m_registeredOn) return;
        ZRoutedRpc.instance.Register<Vector3, int, UserInfo, string>("ChatMessage", RPC_ChatMessage);
        m_registeredOn = ZRoutedRpc.instance;
    }

    public void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo user, string text)
    {
        Line line = new Line { m_position = position, m_type = (Type)type, m_user = user?.Name ?? "", m_text = text ?? "", m_time = Time.time };
        // Unlike the game's chat, which shows each line in its chat window, this stub only keeps
        // the last 50 lines and writes each one to the log.
        m_lines.Add(line);
        if (m_lines.Count > 50) m_lines.RemoveAt(0);
        Debug.Log(line.m_type == Type.Ping
            ? $"[chat] {line.m_user} pings {position.x:F0}, {position.y:F0}, {position.z:F0}"
            : $"[chat] {line.m_user}: {line.m_text}");
    }
}
