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

    // The character's file under the game's data folder: <data>/characters/<name>.fch.
    public string FilePath() => System.IO.Path.Combine(Application.persistentDataPath, "characters", m_playerName + ".fch");

    /// <summary>
    /// Save writes only the id, the logout flag, the logout point and the player data. The name
    /// lives only in the file name, and m_playerStats is never written, unlike the game, which also
    /// saves the statistics with the profile.
    /// </summary>
    public void Save()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_playerID);
        pkg.Write(m_haveLogoutPoint);
        pkg.Write(m_logoutPoint);
        pkg.Write(m_playerData ?? new byte[0]);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath()));
        System.IO.File.WriteAllBytes(FilePath(), pkg.GetArray());
    }

    public bool Load()
    {
        if (!System.IO.File.Exists(FilePath())) return false;
        ZPackage pkg = new ZPackage(System.IO.File.ReadAllBytes(FilePath()));
        m_playerID = pkg.ReadLong();
        m_haveLogoutPoint = pkg.ReadBool();
        m_logoutPoint = pkg.ReadVector3();
        m_playerData = pkg.ReadByteArray();
        return true;
    }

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
