// Stand-in for the game's ZNetPeer: a plain stand-in (another connected game; none exist in one process).
using System.Collections.Generic;
using UnityEngine;

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public bool m_publicRefPos;
    public readonly Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();

    public ZNetPeer(ZRpc rpc, long uid)
    {
        m_rpc = rpc;
        m_uid = uid;
    }

    public bool IsReady() => m_uid != 0;
}
