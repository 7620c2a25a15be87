// Stand-in for the game's Game: a plain stand-in (the running game: the profile, spawning and respawning the local player, shutting down).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_skillGainRate = 1f;
    public static float m_resourceRate = 1f;

    public GameObject m_playerPrefab;
    public Vector3 m_spawnPoint = Vector3.zero;
    public bool m_shuttingDown;
    public bool m_requestRespawn;
    public float m_respawnWait;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    public void Awake()
    {
        instance = this;
        // A client who joins plays a character of their own.
        if (ZNet.instance != null && !ZNet.instance.IsServer()) m_playerProfile = new PlayerProfile("Guest", ZNet.instance.GetUID());
        m_playerProfile.Load();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void OnApplicationQuit() => Shutdown();

    public void Shutdown()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (Player.m_localPlayer != null) SavePlayerProfile();
        ZNet.instance?.SaveWorld();
    }

    public bool IsShuttingDown() => m_shuttingDown;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void SavePlayerProfile()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_playerProfile.SavePlayerData(player);
        m_playerProfile.SetLogoutPoint(player.transform.position);
        m_playerProfile.Save();
    }

    public int ScaleDrops(GameObject drop, int amount) => Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate));

    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        // afterDeath is ignored here, while the game uses it to respawn the player at their bed or
        // the world spawn point instead of the logout point.
        m_respawnWait = delay;
        m_requestRespawn = true;
    }

    public void Update()
    {
        if (!m_requestRespawn || m_shuttingDown) return;
        m_respawnWait -= Time.deltaTime;
        if (m_respawnWait <= 0f) _RequestRespawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _RequestRespawn()
    {
        m_requestRespawn = false;
        if (Player.m_localPlayer != null) return;
        Vector3 at = m_playerProfile.HaveLogoutPoint() ? m_playerProfile.GetLogoutPoint() : m_spawnPoint;
        SpawnPlayer(at);
    }

    // The local player's character is raised at a point, with its saved data.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        if (m_playerPrefab == null) return null;
        GameObject go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        if (player == null) return null;
        Player.m_localPlayer = player;
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        m_playerProfile.LoadPlayerData(player);
        ZNetView view = go.GetComponent<ZNetView>();
        if (ZNet.instance != null && view != null && view.IsValid())
        {
            ZNet.instance.SetCharacterID(view.GetZDO().m_uid);
            ZNet.instance.SetReferencePosition(spawnPoint);
        }
        return player;
    }
}
