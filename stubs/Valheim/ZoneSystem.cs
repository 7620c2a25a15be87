// Stand-in for the game's ZoneSystem: a plain stand-in (64 m zones, loaded around the reference position; flat ground; global keys).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;

    // One zone, as a key for sets of zones already looked at.
    public readonly struct SectorIndex : IEquatable<SectorIndex>
    {
        public readonly Vector2s m_sector;
        public SectorIndex(Vector2s sector) => m_sector = sector;
        public bool Equals(SectorIndex other) => m_sector == other.m_sector;
        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
        public override int GetHashCode() => m_sector.GetHashCode();
    }

    public class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
    }

    public static ZoneSystem instance;

    public float m_waterLevel = -30f;
    public int m_activeArea = 2;
    public GameObject m_zoneCtrlPrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public readonly Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();
    public readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();

    public void Awake()
    {
        instance = this;
        WorldGenerator.instance ??= new WorldGenerator();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        if (ZNet.instance == null) return;
        UpdateLoadedZones(ZNet.instance.GetReferencePosition());
    }

    // Zones within the active area around the reference zone are loaded, the rest let go.
    public void UpdateLoadedZones(Vector3 center)
    {
        Vector2s zone = GetZone(center);
        int area = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : m_activeArea;
        for (int dy = -area; dy <= area; dy++)
        {
            for (int dx = -area; dx <= area; dx++)
            {
                Vector2s at = new Vector2s(zone.x + dx, zone.y + dy);
                if (!m_zones.ContainsKey(at)) m_zones[at] = LoadZone(at);
            }
        }
        List<Vector2s> gone = null;
        foreach (Vector2s at in m_zones.Keys)
        {
            if (Mathf.Abs(at.x - zone.x) > area + 1 || Mathf.Abs(at.y - zone.y) > area + 1) (gone ??= new List<Vector2s>()).Add(at);
        }
        if (gone != null)
        {
            foreach (Vector2s at in gone)
            {
                if (m_zones[at].m_root != null) Destroy(m_zones[at].m_root);
                m_zones.Remove(at);
            }
        }
    }

    // A zone's controller (its spawn system): a networked one is raised once, when the zone is first generated,
    // and then lives in its ZDO; a plain one lives while the zone is loaded.
    private ZoneData LoadZone(Vector2s zone)
    {
        ZoneData data = new ZoneData();
        if (m_zoneCtrlPrefab == null) return data;
        bool networked = m_zoneCtrlPrefab.GetComponent<ZNetView>() != null;
        if (networked && !m_generatedZones.Add(zone)) return data;
        GameObject ctrl = Instantiate(m_zoneCtrlPrefab, GetZonePos(zone), Quaternion.identity);
        if (!networked) data.m_root = ctrl;
        return data;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    // Whether zone b lies within radius zones of zone a, measured round (edge: the ring just outside counts too).
    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool edge)
    {
        int dx = a.x - b.x, dy = a.y - b.y;
        float r = edge ? radius + 0.5f : radius;
        return dx * dx + dy * dy <= r * r;
    }

    // --- ground
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

    private static int s_solidMask;
    public static int SolidMask => s_solidMask != 0 ? s_solidMask
        : s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    // The highest solid surface under a point: the ground, or a solid collider (not a character) above it.
    public float GetSolidHeight(Vector3 p)
    {
        float ground = GetGroundHeight(p);
        Vector3 from = new Vector3(p.x, Mathf.Max(p.y, ground) + 1000f, p.z);
        return Physics.Raycast(from, Vector3.down, out RaycastHit hit, 2000f, SolidMask) ? Mathf.Max(ground, hit.point.y) : ground;
    }

    // --- global keys
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
}
