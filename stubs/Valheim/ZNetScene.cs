// Stand-in for the game's ZNetScene: a plain stand-in (prefabs by name, and the objects raised for ZDOs near the reference position, destroyed when they fall out of it).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    public readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        CreateDestroyObjects();
    }

    // --- prefabs
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();
    public bool IsPrefabZDOValid(ZDO zdo) => zdo != null && GetPrefab(zdo.GetPrefab()) != null;

    // --- instances
    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && known == view) m_instances.Remove(zdo);
    }

    public ZNetView FindInstanceView(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    public GameObject FindInstance(ZDO zdo)
    {
        ZNetView view = FindInstanceView(zdo);
        return view != null ? view.gameObject : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null ? FindInstance(zdo) : null;
    }

    public bool HaveInstance(ZDO zdo) => FindInstanceView(zdo) != null;

    // Whether the zone around a point is loaded and its objects raised.
    public bool IsAreaReady(Vector3 point)
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point))) return false;
        List<ZDO> here = new List<ZDO>();
        ZDOMan.instance?.FindObjects(ZoneSystem.GetZone(point), here);
        foreach (ZDO zdo in here)
            if (IsPrefabZDOValid(zdo) && !HaveInstance(zdo)) return false;
        return true;
    }

    // The object and its ZDO go.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    // A ZDO destroyed elsewhere takes its object with it.
    public void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view != null)
        {
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }
    }

    // --- raising and removing by distance from the reference position, 64 m zones
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        // Every in-range ZDO is raised in the same frame here, unlike the game, which caps how
        // many objects it creates per frame.
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in currentNearObjects) CreateObject(zdo);
        foreach (ZDO zdo in currentDistantObjects) CreateObject(zdo);
    }

    public GameObject CreateObject(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid() || HaveInstance(zdo)) return null;
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || prefab.GetComponent<ZNetView>() == null) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go;
        try
        {
            go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;
        }
        return go;
    }

    // Objects whose ZDO is in neither list are taken away; an owned, non-persistent ZDO goes with its object.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        HashSet<ZDO> keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        List<ZDO> gone = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Value == null || !keep.Contains(pair.Key)) gone.Add(pair.Key);
        }
        foreach (ZDO zdo in gone)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            if (view != null)
            {
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
            if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
    }
}
