using HarmonyLib;
using UnityEngine;

namespace Birdheim
{
    internal static class KeptBird
    {
        // A margin kept above the ground where no terrain is loaded.
        public const float UnloadedClearance = 10f;

        // How close to its resting point the bird must be to count as arrived.
        public const float ArriveFrom = 120f;

        // The local player's bird, when it is valid and either not staying or not perched.
        public static bool Kept(out Companion bird)
        {
            bird = Companion.Local;
            return bird != null && bird.NView != null && bird.NView.IsValid()
                && (!bird.Staying || bird.State != Companion.Mode.Perched);
        }

        public static bool KeptAlone
        {
            get { return Kept(out Companion bird) && !InLoadedArea(bird.transform.position); }
        }

        // Inside the area around the player's body, or inside the area loaded around the reference position.
        public static bool InLoadedArea(Vector3 point)
        {
            Vector3? centre = TwoAreas.Local;
            if (centre.HasValue && TwoAreas.InBodyArea(point, centre.Value)) return true;

            return InReferenceArea(point);
        }

        // Inside the zone area the game keeps loaded around the world's reference position, judged with the
        // synced simulation distance.
        public static bool InReferenceArea(Vector3 point)
        {
            if (ZNet.instance == null || ZoneSystem.instance == null) return true;

            SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
            Vector2s reference = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            Vector2s at = ZoneSystem.GetZone(point);

            int radius = sim.NearSimulationDistance;
            if (Mathf.Abs(at.x - reference.x) > radius || Mathf.Abs(at.y - reference.y) > radius) return false;

            return sim.IsClassic || at == reference
                || ZoneSystem.instance.ZonesWithinRadius(reference, at, radius, false);
        }

        // Over a zone that is not loaded: the height above the generated ground or the sea, now and ahead
        // along the velocity, whichever is lowest.
        public static bool OverUnloaded(Vector3 at, Vector3 velocity, out float height)
        {
            height = 0f;

            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || WorldGenerator.instance == null) return false;
            if (zones.m_zones.ContainsKey(ZoneSystem.GetZone(at))) return false;

            height = at.y - Ground(at);
            if (velocity.sqrMagnitude > 0.01f)
                height = Mathf.Min(height, Mathf.Min(Over(at + velocity), Over(at + velocity * 2.5f)));

            return true;
        }

        private static float Over(Vector3 p) { return p.y - Ground(p); }

        private static float Ground(Vector3 p)
        {
            return Mathf.Max(WorldGenerator.instance.GetHeight(p.x, p.z), ZoneSystem.instance.m_waterLevel);
        }

        // The resting point of a staying, uncontrolled bird, once the bird is near it and the point lies
        // outside the area loaded around the reference position.
        public static bool Arrival(out Vector3 at)
        {
            at = default;
            if (!Kept(out Companion bird) || !bird.Staying || bird.IsControlled) return false;
            if (Vector3.Distance(bird.transform.position, bird.StayPoint) > ArriveFrom) return false;
            if (InReferenceArea(bird.StayPoint)) return false;

            at = bird.StayPoint;
            return true;
        }

        // The kept bird's ZDO is counted among the near objects, so the scene does not remove it.
        [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        private static class ZNetScene_RemoveObjects
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(System.Collections.Generic.List<ZDO> currentNearObjects)
            {
                if (Kept(out Companion bird)) currentNearObjects.Add(bird.NView.GetZDO());
            }
        }

    }
}
