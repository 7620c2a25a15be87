// Stand-in for the game's MessageHud: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public class Message
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;
        public float m_time;
    }

    public static MessageHud instance;

    // Messages are shown this long; the list keeps those still on screen.
    public float m_messageShowTime = 4f;
    public readonly List<Message> m_messages = new List<Message>();
    public readonly List<string> m_unlockMsgQueue = new List<string>();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Every message is printed as it comes, localized the way the screen would show it.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertInFront = false, bool silent = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        Message message = new Message { m_type = type, m_text = shown, m_amount = amount, m_icon = icon, m_time = Time.time };
        if (insertInFront) m_messages.Insert(0, message);
        else m_messages.Add(message);
        System.Console.WriteLine(amount > 1 ? $"[message] {shown} x{amount}" : $"[message] {shown}");
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        string shown = Localization.instance != null ? Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(description)
            : topic + ": " + description;
        m_unlockMsgQueue.Add(shown);
        System.Console.WriteLine("[unlock] " + shown);
    }

    public void Update()
    {
        m_messages.RemoveAll(m => Time.time - m.m_time > m_messageShowTime);
    }
}
