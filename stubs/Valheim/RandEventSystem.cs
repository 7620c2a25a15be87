// Stand-in for the game's RandEventSystem: a plain stand-in (keeps where the players are, around the reference position, for deciding random events; no events run here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public struct PlayerEventData
    {
        public Vector3 position;
        public Heightmap.Biome biome;
        public bool baseValue;
    }

    public static RandEventSystem instance;

    public readonly List<PlayerEventData> m_playerEventDatas = new List<PlayerEventData>();
    public float m_eventIntervalMin = 1f;
    public float m_refreshTimer;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void FixedUpdate()
    {
        m_refreshTimer += Time.fixedDeltaTime;
        if (m_refreshTimer < 2f) return;
        m_refreshTimer = 0f;
        RefreshPlayerEventData();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshPlayerEventData()
    {
        m_playerEventDatas.Clear();
        if (ZNet.instance == null) return;
        Vector3 position = ZNet.instance.GetReferencePosition();
        // This stub keeps one entry only, at the reference position, and baseValue always stays
        // false. The game's RandEventSystem keeps one entry per player and sets baseValue.
        m_playerEventDatas.Add(new PlayerEventData
        {
            position = position,
            biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(position) : Heightmap.Biome.None,
        });
    }
}
