// Stand-in for the game's ZDOMan: a plain stand-in (creates, finds and destroys ZDOs, kept by id and by 64 m zone; sends the changed ones to the connected games).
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
        // The game's ZDOMan looks only at persistent ZDOs here and also takes those whose owner's
        // active area no longer reaches them; this stub takes only ownerless near ZDOs, persistent
        // or not.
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

    // --- the connected games: each is sent the ZDOs that changed since it last heard of them (never its own, unless their owner changed)
    public readonly Dictionary<ZNetPeer, Dictionary<ZDOID, (uint data, uint owner)>> m_peers = new Dictionary<ZNetPeer, Dictionary<ZDOID, (uint data, uint owner)>>();

    public void AddPeer(ZNetPeer peer)
    {
        m_peers[peer] = new Dictionary<ZDOID, (uint data, uint owner)>();
        peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        peer.m_rpc.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    // A game that left: its passing objects go with it, its lasting ones have no owner.
    public void RemovePeer(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        foreach (ZDO zdo in new List<ZDO>(m_objectsByID.Values))
        {
            if (zdo.GetOwner() != peer.m_uid) continue;
            if (zdo.Persistent) zdo.SetOwner(0L);
            else DestroyZDO(zdo);
        }
    }

    // Called by ZNet each frame.
    public void SendZDOs()
    {
        foreach (KeyValuePair<ZNetPeer, Dictionary<ZDOID, (uint data, uint owner)>> pair in m_peers)
        {
            ZNetPeer peer = pair.Key;
            if (!peer.IsReady()) continue;
            ZPackage zdos = new ZPackage();
            int count = 0;
            // This stub puts every changed ZDO in the world into one package; the game picks only
            // those near the peer's reference position, most urgent first, within a data limit per
            // send.
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                bool known = pair.Value.TryGetValue(zdo.m_uid, out (uint data, uint owner) told);
                if (known && told.data == zdo.DataRevision && told.owner == zdo.OwnerRevision) continue;
                if (zdo.GetOwner() == peer.m_uid && (!known || told.owner == zdo.OwnerRevision)) continue;
                pair.Value[zdo.m_uid] = (zdo.DataRevision, zdo.OwnerRevision);
                WriteZDO(zdos, zdo);
                count++;
            }
            if (count > 0)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(count);
                pkg.Write(zdos);
                peer.m_rpc.Invoke("ZDOData", pkg);
            }
            if (m_destroySendList.Count > 0)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(m_destroySendList.Count);
                foreach (ZDOID id in m_destroySendList) pkg.Write(id);
                peer.m_rpc.Invoke("DestroyZDO", pkg);
            }
        }
        m_destroySendList.Clear();
    }

    // The world on disk: its lasting ZDOs, as they are sent to another game; read back ownerless on start.
    public void SaveWorld(string path)
    {
        ZPackage zdos = new ZPackage();
        int count = 0;
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.Persistent) { WriteZDO(zdos, zdo); count++; }
        ZPackage pkg = new ZPackage();
        pkg.Write(count);
        pkg.Write(zdos);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        System.IO.File.WriteAllBytes(path, pkg.GetArray());
    }

    public bool LoadWorld(string path)
    {
        if (!System.IO.File.Exists(path)) return false;
        RPC_ZDOData(null, new ZPackage(System.IO.File.ReadAllBytes(path)));
        foreach (ZDO zdo in m_objectsByID.Values) zdo.m_owner = 0L;
        return true;
    }

    private static void WriteZDO(ZPackage pkg, ZDO zdo)
    {
        pkg.Write(zdo.m_uid);
        pkg.Write(zdo.m_prefab);
        pkg.Write(zdo.m_owner);
        pkg.Write(zdo.m_position);
        pkg.Write(zdo.m_rotation);
        pkg.Write(zdo.Persistent);
        pkg.Write(zdo.Distant);
        pkg.Write(zdo.DataRevision);
        pkg.Write(zdo.OwnerRevision);
        WriteValues(pkg, ZDOExtraData.s_ints, zdo.m_uid, pkg.Write);
        WriteValues(pkg, ZDOExtraData.s_longs, zdo.m_uid, pkg.Write);
        WriteValues(pkg, ZDOExtraData.s_floats, zdo.m_uid, pkg.Write);
        WriteValues(pkg, ZDOExtraData.s_strings, zdo.m_uid, pkg.Write);
        WriteValues(pkg, ZDOExtraData.s_byteArrays, zdo.m_uid, pkg.Write);
        WriteValues(pkg, ZDOExtraData.s_vec3, zdo.m_uid, pkg.Write);
        WriteValues(pkg, ZDOExtraData.s_quats, zdo.m_uid, pkg.Write);
    }

    private static void WriteValues<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id, System.Action<T> write)
    {
        if (!store.TryGetValue(id, out BinarySearchDictionary<int, T> values)) { pkg.Write(0); return; }
        pkg.Write(values.Count);
        foreach (KeyValuePair<int, T> value in values)
        {
            pkg.Write(value.Key);
            write(value.Value);
        }
    }

    private static void ReadValues<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id, System.Func<T> read, bool keep)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            int hash = pkg.ReadInt();
            T value = read();
            if (keep) ZDOExtraData.Set(store, id, hash, value);
        }
    }

    // ZDOs from another game: taken unless this game owns one and its owner did not change there.
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(rpc) : null;
        int count = pkg.ReadInt();
        ZPackage zdos = pkg.ReadPackage();
        for (int i = 0; i < count; i++)
        {
            ZDOID id = zdos.ReadZDOID();
            int prefab = zdos.ReadInt();
            long owner = zdos.ReadLong();
            Vector3 position = zdos.ReadVector3();
            Quaternion rotation = zdos.ReadQuaternion();
            bool persistent = zdos.ReadBool(), distant = zdos.ReadBool();
            uint dataRevision = zdos.ReadUInt(), ownerRevision = zdos.ReadUInt();
            ZDO zdo = GetZDO(id);
            // The game also skips incoming data whose revisions are no newer than the ones it
            // holds; this stub overwrites a ZDO it does not own even with older data.
            bool take = zdo == null || !zdo.IsOwner() || ownerRevision > zdo.OwnerRevision;
            if (take)
            {
                if (zdo == null)
                {
                    zdo = new ZDO(id, position);
                    m_objectsByID[id] = zdo;
                    AddToSector(zdo, zdo.m_sector);
                }
                ZDOExtraData.Release(id);
                zdo.m_prefab = prefab;
                zdo.m_owner = owner;
                zdo.SetPosition(position);
                zdo.m_rotation = rotation;
                zdo.Persistent = persistent;
                zdo.Distant = distant;
            }
            ReadValues(zdos, ZDOExtraData.s_ints, id, zdos.ReadInt, take);
            ReadValues(zdos, ZDOExtraData.s_longs, id, zdos.ReadLong, take);
            ReadValues(zdos, ZDOExtraData.s_floats, id, zdos.ReadSingle, take);
            ReadValues(zdos, ZDOExtraData.s_strings, id, zdos.ReadString, take);
            ReadValues(zdos, ZDOExtraData.s_byteArrays, id, zdos.ReadByteArray, take);
            ReadValues(zdos, ZDOExtraData.s_vec3, id, zdos.ReadVector3, take);
            ReadValues(zdos, ZDOExtraData.s_quats, id, zdos.ReadQuaternion, take);
            if (!take) continue;
            zdo.DataRevision = dataRevision;
            zdo.OwnerRevision = ownerRevision;
            if (peer != null && m_peers.TryGetValue(peer, out Dictionary<ZDOID, (uint data, uint owner)> told)) told[id] = (dataRevision, ownerRevision);
        }
    }

    public void RPC_DestroyZDO(ZRpc rpc, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) DestroyZDO(GetZDO(pkg.ReadZDOID()));
    }

    // Called by ZNet each frame.
    public void Update(float dt)
    {
        m_releaseTimer += dt;
        if (m_releaseTimer < 2f) return;
        m_releaseTimer = 0f;
        // Ownership is sorted here only around this game's own position; in the game the server
        // does this every two seconds for itself and for each peer's reference position, and a
        // client does not.
        if (ZNet.instance != null) ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), m_sessionID);
    }
}
