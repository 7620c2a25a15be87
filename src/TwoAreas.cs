using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Birdheim;

// A second loaded area while the reference position is away with the flown bird: around the
// kneeling body, or where a kept bird arrives. The scene's search around the reference position
// also finds the second area's objects, so they are created, kept and sent as the game's own area
// is; their unowned objects are owned here, and given up again once no area holds them.
internal static class TwoAreas
{
    // The second area's centre, or null when there is none.
    public static Vector3? Local { get; private set; }

    private static Vector2s? s_zone;
    private static bool s_scene, s_inner, s_releasing;
    private static readonly List<ZDO> s_near = new List<ZDO>(), s_distant = new List<ZDO>();
    private static readonly HashSet<ZDO> s_have = new HashSet<ZDO>();
    private static readonly HashSet<ZDOID> s_claimed = new HashSet<ZDOID>();
    private static readonly List<ZDOID> s_ids = new List<ZDOID>();

    public static void Set(Vector3? centre)
    {
        Vector2s? zone = centre.HasValue ? ZoneSystem.GetZone(centre.Value) : null;
        bool moved = zone != s_zone;
        Local = centre;
        s_zone = zone;
        PerformanceOptimizationsCompat.BodyArea(centre);
        if (moved)
            Drain();
    }

    // The objects owned for the second area that no area holds any more are given up, so whoever
    // is near them can own them.
    public static void Drain()
    {
        ZDOMan man = ZDOMan.instance;
        if (man == null || s_claimed.Count == 0)
        {
            s_claimed.Clear();
            return;
        }

        s_ids.Clear();
        s_ids.AddRange(s_claimed);
        foreach (ZDOID id in s_ids)
        {
            ZDO zdo = man.GetZDO(id);
            if (zdo != null && zdo.IsOwner())
            {
                Vector3 at = zdo.GetPosition();
                if (KeptBird.InReferenceArea(at) || Local.HasValue && InBodyArea(at, Local.Value))
                    continue;
                zdo.SetOwner(0L);
            }

            s_claimed.Remove(id);
        }
    }

    // Inside the zones kept loaded around the centre: the game's near area, judged as the game
    // judges its own (cf. KeptBird.InReferenceArea).
    public static bool InBodyArea(Vector3 point, Vector3 centre)
    {
        if (ZNet.instance == null || ZoneSystem.instance == null)
            return false;

        SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
        Vector2s middle = ZoneSystem.GetZone(centre);
        Vector2s at = ZoneSystem.GetZone(point);
        int radius = sim.NearSimulationDistance;
        if (Mathf.Abs(at.x - middle.x) > radius || Mathf.Abs(at.y - middle.y) > radius)
            return false;

        return sim.IsClassic || at == middle || ZoneSystem.instance.ZonesWithinRadius(middle, at, radius, false);
    }

    // The second area's objects, found the way the game finds its own.
    private static void Find(ZDOMan man, Vector2s zone, SimulationDistance sim)
    {
        s_near.Clear();
        s_distant.Clear();
        s_inner = true;
        try
        {
            man.FindSectorObjects(zone, sim, s_near, s_distant);
        }
        finally
        {
            s_inner = false;
        }
    }

    // Adds what is not there yet; nothing that stands in `not` either.
    private static void Merge(List<ZDO> from, List<ZDO> into, List<ZDO> not)
    {
        s_have.Clear();
        s_have.UnionWith(into);
        if (not != null)
            s_have.UnionWith(not);
        foreach (ZDO zdo in from)
            if (zdo != null && s_have.Add(zdo))
                into.Add(zdo);
    }

    // The scene's own pass over the objects around the reference position.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
    private static class ZNetScene_CreateDestroyObjects
    {
        private static void Prefix() => s_scene = true;

        private static void Finalizer() => s_scene = false;
    }

    // The sector search of the scene's pass, and of the send around the reference position: the
    // protected objects and the second area join the lists.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.FindSectorObjects),
        new[] { typeof(Vector2s), typeof(SimulationDistance), typeof(List<ZDO>), typeof(List<ZDO>) })]
    private static class ZDOMan_FindSectorObjects
    {
        // By position: sector, simulation distance, near objects, distant objects.
        private static void Postfix(ZDOMan __instance, Vector2s __0, SimulationDistance __1, List<ZDO> __2, List<ZDO> __3)
        {
            if (s_inner || s_releasing || __2 == null || ZNet.instance == null)
                return;
            if (!s_scene && __0 != ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()))
                return; // another peer's area

            Safeguards.Keep(__2);
            if (!s_zone.HasValue || s_zone.Value == __0)
                return;

            Find(__instance, s_zone.Value, __1);
            Merge(s_near, __2, null);
            if (__3 != null)
                Merge(s_distant, __3, __2);
        }
    }

    // Whatever else decided the lists, the protected objects are not removed.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
    private static class ZNetScene_RemoveObjects
    {
        private static void Prefix(List<ZDO> currentNearObjects)
        {
            Safeguards.Keep(currentNearObjects);
        }
    }

    // The game gives up what lies outside its area and owns what is unowned inside it: the second
    // area is left out of its pass, and its unowned objects are owned here.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
    private static class ZDOMan_ReleaseNearbyZDOS
    {
        private static void Prefix() => s_releasing = true;

        private static void Postfix(ZDOMan __instance)
        {
            if (!s_zone.HasValue || ZNet.instance == null)
                return;

            Find(__instance, s_zone.Value, ZNet.instance.GetSyncedSimulationDistance());
            long me = ZDOMan.GetSessionID();
            foreach (ZDO zdo in s_near)
            {
                if (zdo == null || !zdo.Persistent || zdo.HasOwner())
                    continue;
                zdo.SetOwner(me);
                s_claimed.Add(zdo.m_uid);
            }
        }

        private static void Finalizer() => s_releasing = false;
    }
}
