// Stand-in for the game's ZNet: a plain stand-in (the session: this machine is the server, one local player, the clock, the reference position).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public UserInfo m_userInfo;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;

    public bool m_isServer = true;
    public string m_worldName = "Birdheim";
    public long m_worldUID = 4242;
    public long m_sessionID;
    // Game seconds: the day starts at morning (see EnvMan).
    public double m_netTime = 2340.0;
    public Vector3 m_referencePosition;
    public ZDOID m_characterID;
    public bool m_publicReferencePosition = true;
    public SimulationDistance m_simulationDistance = new SimulationDistance(2, 4, true);
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    public readonly Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();
    public ZDOMan m_zdoMan;
    public ZRoutedRpc m_routedRpc;

    public void Awake()
    {
        instance = this;
        if (m_sessionID == 0) m_sessionID = 1001L;
        m_zdoMan = new ZDOMan(m_sessionID);
        m_routedRpc = new ZRoutedRpc(m_sessionID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (ZDOMan.instance == m_zdoMan) m_zdoMan.ShutDown();
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        m_netTime += dt;
        m_zdoMan?.Update(dt);
        UpdatePlayerList();
    }

    private void UpdatePlayerList()
    {
        m_players.Clear();
        Player local = Player.m_localPlayer;
        if (local != null)
        {
            m_players.Add(new PlayerInfo
            {
                m_name = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "",
                m_host = "",
                m_characterID = m_characterID,
                m_userInfo = UserInfo.GetLocalUser(),
                m_publicPosition = m_publicReferencePosition,
                m_position = local.transform.position,
            });
        }
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
    public long GetUID() => m_sessionID;
    public double GetTimeSeconds() => m_netTime;
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;

    public Vector3 GetReferencePosition() => m_referencePosition;
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    public ZDOID LocalPlayerCharacterID => m_characterID;
    public void SetCharacterID(ZDOID id) => m_characterID = id;

    public List<ZNetPeer> GetPeers() => m_peers;
    public int GetPeerConnections() => m_peers.Count;

    public ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_rpc == rpc) return peer;
        return null;
    }

    public List<PlayerInfo> GetPlayerList() => m_players;

    // The players other than this one who show their position.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        foreach (PlayerInfo info in m_players)
        {
            if (info.m_characterID != m_characterID && info.m_publicPosition) playerList.Add(info);
        }
    }

    // A peer joined (none do in one process; kept for the shape of the game).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
    }
}
