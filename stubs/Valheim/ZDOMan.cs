// Stand-in for the game's ZDOMan: a plain stand-in (creates, finds and destroys ZDOs, kept by id and by 64 m zone).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID;

    public readonly long m_sessionID;
    public uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    public readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    public float m_releaseTimer;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public void ShutDown()
    {
        foreach (ZDOID id in m_objectsByID.Keys) ZDOExtraData.Release(id);
        m_objectsByID.Clear();
        m_objectsBySector.Clear();
        if (instance == this) instance = null;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(m_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(m_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, position) { m_prefab = prefabHash };
        zdo.SetOwner(m_sessionID);
        m_objectsByID[id] = zdo;
        AddToSector(zdo, zdo.m_sector);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        RemoveFromSector(zdo, zdo.m_sector);
        ZDOExtraData.Release(zdo.m_uid);
        zdo.m_valid = false;
        m_destroySendList.Add(zdo.m_uid);
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
    }

    public void SectorChanged(ZDO zdo, Vector2s old)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        RemoveFromSector(zdo, old);
        AddToSector(zdo, zdo.m_sector);
    }

    private void AddToSector(ZDO zdo, Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) m_objectsBySector[sector] = list = new List<ZDO>();
        list.Add(zdo);
    }

    private void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) list.Remove(zdo);
    }

    // The objects of one zone, once per zone: a zone already in sectorsSeen is skipped.
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> sectorsSeen = null)
    {
        if (sectorsSeen != null && !sectorsSeen.Add(new ZoneSystem.SectorIndex(sector))) return;
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) objects.AddRange(list);
    }

    // Near objects in the zones around sector within the near distance; distant ones (Distant flag) farther out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindSectorObjects(Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int near = simulationDistance.NearSimulationDistance;
        int far = simulationDistance.FarSimulationDistance;
        for (int dy = -far; dy <= far; dy++)
        {
            for (int dx = -far; dx <= far; dx++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(sector.x + dx, sector.y + dy), out List<ZDO> list)) continue;
                bool isNear = Mathf.Abs(dx) <= near && Mathf.Abs(dy) <= near;
                foreach (ZDO zdo in list)
                {
                    if (isNear) sectorObjects.Add(zdo);
                    else if (zdo.Distant && distantSectorObjects != null) distantSectorObjects.Add(zdo);
                }
            }
        }
    }

    // Ownerless objects near the reference position are taken; owned ones outside it are let go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2s zone = ZoneSystem.GetZone(refPosition);
        List<ZDO> near = new List<ZDO>();
        FindSectorObjects(zone, ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance() : new SimulationDistance(), near, null);
        HashSet<ZDO> nearSet = new HashSet<ZDO>(near);
        foreach (ZDO zdo in near)
        {
            if (!zdo.HasOwner()) zdo.SetOwner(uid);
        }
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.GetOwner() == uid && !nearSet.Contains(zdo) && ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) == null)
                zdo.SetOwner(0L);
        }
    }

    // Called by ZNet each frame.
    public void Update(float dt)
    {
        m_releaseTimer += dt;
        if (m_releaseTimer < 2f) return;
        m_releaseTimer = 0f;
        if (ZNet.instance != null) ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), m_sessionID);
        m_destroySendList.Clear();
    }
}
