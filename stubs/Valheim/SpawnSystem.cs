// Stand-in for the game's SpawnSystem: a plain stand-in (every few seconds, each spawner whose time, biome and chance allow it raises a group near the local player).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public bool m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public string m_requiredPersistentEvent = "";
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 35f;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public bool m_insidePlayerBase;
        public float m_groundOffset = 0.5f;
        public float m_groundOffsetRandom;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    public static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public float m_levelUpChance = 10f;
    public float m_updateTimer;
    public readonly Dictionary<string, double> m_lastSpawn = new Dictionary<string, double>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_instances.Add(this);
    }

    public void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 4f) return;
        m_updateTimer = 0f;
        Player player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null || WorldGenerator.instance == null) return;
        // One system per zone: this one spawns for the zone it stands in, when the player is in it.
        if (ZoneSystem.GetZone(transform.position) != ZoneSystem.GetZone(player.transform.position)) return;
        double now = ZNet.instance.GetTimeSeconds();
        foreach (SpawnSystemList list in m_spawnLists)
        {
            if (list == null) continue;
            foreach (SpawnData data in list.m_spawners) UpdateSpawnList(data, player.transform.position, now);
        }
    }

    /// <summary>
    /// Tilt, forest, player-base, spawn-radius and level-up settings are never read in this stub,
    /// so a spawn point is judged by biome, biome area and altitude alone; the game also checks
    /// those settings before spawning and may raise the level of what it spawns.
    /// </summary>
    private void UpdateSpawnList(SpawnData data, Vector3 center, double now)
    {
        if (!data.m_enabled || data.m_devDisabled || data.m_prefab == null) return;
        string key = data.m_name + "/" + data.m_prefab.name;
        // A spawner that never spawned here is due at once.
        if (!m_lastSpawn.TryGetValue(key, out double last)) last = double.MinValue;
        if (now - last < data.m_spawnInterval) return;
        m_lastSpawn[key] = now;
        if (UnityEngine.Random.Range(0f, 100f) > data.m_spawnChance) return;
        if (!string.IsNullOrEmpty(data.m_requiredGlobalKey) && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(data.m_requiredGlobalKey))) return;
        if (!string.IsNullOrEmpty(data.m_requiredPersistentEvent)) return;
        bool day = EnvMan.IsDay();
        if (day && !data.m_spawnAtDay || !day && !data.m_spawnAtNight) return;
        if (data.m_requiredEnvironments != null && data.m_requiredEnvironments.Count > 0)
        {
            EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            if (env == null || !data.m_requiredEnvironments.Contains(env.m_name)) return;
        }
        if (CountNear(data.m_prefab, center, 64f) >= data.m_maxSpawned) return;

        float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        float distance = data.m_spawnDistance + UnityEngine.Random.Range(0f, data.m_spawnDistance * 0.5f);
        Vector3 at = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
        if ((WorldGenerator.instance.GetBiome(at) & data.m_biome) == 0) return;
        if ((WorldGenerator.instance.GetBiomeArea(at) & data.m_biomeArea) == 0) return;
        float ground = WorldGenerator.instance.GetHeight(at.x, at.z);
        float altitude = ground - (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 0f);
        if (altitude < data.m_minAltitude || altitude > data.m_maxAltitude) return;

        int count = UnityEngine.Random.Range(data.m_groupSizeMin, data.m_groupSizeMax + 1);
        for (int i = 0; i < count; i++)
        {
            Vector2 spread = UnityEngine.Random.insideUnitCircle * data.m_groupRadius;
            Vector3 spot = new Vector3(at.x + spread.x, ground + data.m_groundOffset + UnityEngine.Random.Range(0f, data.m_groundOffsetRandom), at.z + spread.y);
            Instantiate(data.m_prefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }
    }

    private static int CountNear(GameObject prefab, Vector3 center, float range)
    {
        if (ZNetScene.instance == null) return 0;
        int hash = prefab.name.GetStableHashCode();
        int count = 0;
        foreach (KeyValuePair<ZDO, ZNetView> pair in ZNetScene.instance.m_instances)
            if (pair.Key.GetPrefab() == hash && Vector3.Distance(pair.Key.GetPosition(), center) < range) count++;
        return count;
    }
}
