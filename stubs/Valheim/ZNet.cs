// Stand-in for the game's ZNet: a plain stand-in (the session: the server or a client joined to it over loopback TCP, the local player, the players' list, the clock, the reference position).
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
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

    // Set before the world starts (the host's command line): the port a server listens on (127.0.0.1 only; 0: nobody can join),
    // or the "address:port" of the server this game joins as a client.
    public static int s_listenPort;
    public static string s_joinAddress;
    public TcpListener m_listener;
    public IPEndPoint m_joinAt;
    public float m_connectTimer;
    public float m_sendTimer;
    public string m_sentSyncedData = "";

    /// <summary>
    /// Connections here are plain loopback TCP between processes on one machine, chosen through
    /// s_listenPort and s_joinAddress, unlike the game, which connects through Steam or PlayFab.
    /// </summary>
    public void Awake()
    {
        instance = this;
        if (!string.IsNullOrEmpty(s_joinAddress))
        {
            m_isServer = false;
            m_joinAt = IPEndPoint.Parse(s_joinAddress);
            if (m_sessionID == 0) m_sessionID = 100000L + System.Environment.ProcessId;
        }
        // Session IDs are fixed here: 1001 for a server, and 100000 plus the process id for a
        // client. The game generates its UID at random instead.
        if (m_sessionID == 0) m_sessionID = 1001L;
        m_zdoMan = new ZDOMan(m_sessionID);
        m_worldLoaded = m_isServer && m_zdoMan.LoadWorld(WorldPath());
        m_routedRpc = new ZRoutedRpc(m_sessionID);
        if (m_isServer && s_listenPort > 0)
        {
            m_listener = new TcpListener(IPAddress.Loopback, s_listenPort);
            m_listener.Start();
            Debug.Log("[net] listening on 127.0.0.1:" + s_listenPort);
        }
    }

    // Whether this game plays with others over the network (it then runs in real time).
    public bool IsNetworked() => m_listener != null || m_joinAt != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_rpc.m_socket?.Close();
        m_peers.Clear();
        m_listener?.Stop();
        m_listener = null;
        if (ZDOMan.instance == m_zdoMan) m_zdoMan.ShutDown();
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        // The clock runs locally on each side. A client takes the server's time only once, in
        // RPC_PeerInfo, and is never resynced, unlike the game, where the server keeps sending its
        // time to peers.
        m_netTime += dt;
        UpdateNetwork(dt);
        m_zdoMan?.Update(dt);
        m_zdoMan?.SendZDOs();
        UpdatePlayerList();
        foreach (ZNetPeer peer in m_peers) peer.m_rpc.m_socket?.Flush();
    }

    // --- the network: new connections, the calls that came, leavers, and what is sent at short intervals
    private void UpdateNetwork(float dt)
    {
        while (m_listener != null && m_listener.Pending())
            OnNewConnection(new ZNetPeer(new ZRpc(new ZSocket(m_listener.AcceptSocket())), 0L));
        if (m_joinAt != null && m_peers.Count == 0)
        {
            m_connectTimer -= dt;
            if (m_connectTimer <= 0f)
            {
                m_connectTimer = 0.5f;
                ZSocket socket = ZSocket.Connect(m_joinAt);
                if (socket != null)
                {
                    Debug.Log("[net] connected to " + m_joinAt);
                    ZNetPeer server = new ZNetPeer(new ZRpc(socket), 0L);
                    OnNewConnection(server);
                    SendPeerInfo(server.m_rpc);
                }
            }
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_rpc.IsConnected()) Disconnect(peer);
        }
        m_sendTimer += dt;
        if (m_sendTimer < 0.1f) return;
        m_sendTimer = 0f;
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            if (m_isServer)
            {
                SendPlayerList(peer);
                continue;
            }
            peer.m_rpc.Invoke("RefPos", m_referencePosition, m_publicReferencePosition);
            peer.m_rpc.Invoke("CharacterID", m_characterID);
            string data = string.Join("\n", SyncedData(m_serverSyncedPlayerData));
            if (data != m_sentSyncedData)
            {
                m_sentSyncedData = data;
                ZPackage pkg = new ZPackage();
                pkg.Write(m_serverSyncedPlayerData.Count);
                foreach (KeyValuePair<string, string> pair in m_serverSyncedPlayerData)
                {
                    pkg.Write(pair.Key);
                    pkg.Write(pair.Value);
                }
                peer.m_rpc.Invoke("ServerSyncedPlayerData", pkg);
            }
        }
    }

    private static IEnumerable<string> SyncedData(Dictionary<string, string> data)
    {
        foreach (KeyValuePair<string, string> pair in data) yield return pair.Key + "=" + pair.Value;
    }

    private void Disconnect(ZNetPeer peer)
    {
        Debug.Log("[net] " + (string.IsNullOrEmpty(peer.m_playerName) ? "a peer" : peer.m_playerName) + " left");
        peer.m_rpc.m_socket?.Close();
        m_peers.Remove(peer);
        m_routedRpc?.RemovePeer(peer);
        m_zdoMan?.RemovePeer(peer);
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_sessionID);
        pkg.Write(Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "");
        pkg.Write(m_netTime);
        pkg.Write(m_worldName);
        rpc.Invoke("PeerInfo", pkg);
    }

    private void SendPlayerList(ZNetPeer to)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_players.Count);
        foreach (PlayerInfo info in m_players)
        {
            pkg.Write(info.m_name);
            pkg.Write(info.m_host);
            pkg.Write(info.m_characterID);
            pkg.Write(info.m_publicPosition);
            pkg.Write(info.m_position);
        }
        to.m_rpc.Invoke("PlayerList", pkg);
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        m_players.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            PlayerInfo info = new PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID() };
            info.m_publicPosition = pkg.ReadBool();
            info.m_position = pkg.ReadVector3();
            m_players.Add(info);
        }
    }

    private void RPC_RefPos(ZRpc rpc, Vector3 pos, bool publicRefPos)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_refPos = pos;
        peer.m_publicRefPos = publicRefPos;
    }

    private void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_characterID = characterID;
    }

    private void RPC_ServerSyncedPlayerData(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_serverSyncedPlayerData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) peer.m_serverSyncedPlayerData[pkg.ReadString()] = pkg.ReadString();
    }

    // The server keeps the list: this player and every connected one; a client has it from the server.
    private void UpdatePlayerList()
    {
        if (!m_isServer) return;
        m_players.Clear();
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            m_players.Add(new PlayerInfo
            {
                m_name = peer.m_playerName,
                m_host = peer.m_uid.ToString(),
                m_characterID = peer.m_characterID,
                m_userInfo = new UserInfo(),
                m_publicPosition = peer.m_publicRefPos,
                m_position = peer.m_refPos,
            });
        }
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
    /// <summary>
    /// This is always false in this stub, unlike the game, where a dedicated server build reports
    /// true.
    /// </summary>
    public bool IsDedicated() => false;
    public string GetWorldName() => m_worldName;
    // The world's file under the game's data folder: read on start, written on quitting.
    public bool m_worldLoaded;
    public string WorldPath() => System.IO.Path.Combine(Application.persistentDataPath, "worlds", m_worldName + ".db");
    public void SaveWorld() { if (m_isServer) m_zdoMan.SaveWorld(WorldPath()); }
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

    // A connection came up (on the server: a client joined; on a client: the server was reached).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    // The other end's id and name: the server answers with its own, then both start sending.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        double netTime = pkg.ReadDouble();
        string world = pkg.ReadString();
        // The handshake here checks no version, password or ban list, unlike the game's, which can
        // refuse a peer on any of them.
        if (m_isServer) SendPeerInfo(rpc);
        else
        {
            m_netTime = netTime;
            m_worldName = world;
        }
        Debug.Log("[net] " + (m_isServer ? "joined: " : "joined the server of ") + peer.m_playerName + " (" + peer.m_uid + ")");
        rpc.Register<Vector3, bool>("RefPos", RPC_RefPos);
        rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        rpc.Register<ZPackage>("ServerSyncedPlayerData", RPC_ServerSyncedPlayerData);
        rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        m_routedRpc?.AddPeer(peer);
        m_zdoMan?.AddPeer(peer);
    }
}
