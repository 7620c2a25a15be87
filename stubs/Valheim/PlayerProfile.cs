// Stand-in for the game's PlayerProfile: a plain stand-in (the character's saved data held in memory: name, id, player data, logout point, statistics).
using System.Collections.Generic;
using UnityEngine;

public class PlayerProfile
{
    public string m_playerName = "Player";
    public long m_playerID = 1L;
    public byte[] m_playerData;
    public bool m_haveLogoutPoint;
    public Vector3 m_logoutPoint;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public PlayerProfile(string name = "Player", long id = 1L)
    {
        m_playerName = name;
        m_playerID = id;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData == null || m_playerData.Length == 0) return;
        player.Load(new ZPackage(m_playerData));
    }

    public void SetLogoutPoint(Vector3 point)
    {
        m_haveLogoutPoint = true;
        m_logoutPoint = point;
    }

    public bool HaveLogoutPoint() => m_haveLogoutPoint;
    public Vector3 GetLogoutPoint() => m_logoutPoint;
    public void ClearLogoutPoint() => m_haveLogoutPoint = false;

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float now);
        m_playerStats[stat] = now + amount;
    }
}
