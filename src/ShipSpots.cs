/*
 * Finds where a bird can perch on a ship and picks one of those spots at random. The spots are
 * measured once per prefab name and cached in the ship's local space. Each Pick converts them to
 * world space, so the cached spots follow the moving ship. Measure builds the spots from downward
 * raycasts made by Top, plus the bounds of the mast's meshes. Measure and Top share static scratch
 * buffers, and Clear empties the cache so the next Of measures again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Birdheim
{
  // Where a bird can stand on a ship, read off the ship's own geometry: the bow, the stern,
  // along the rails and at the mast head.
  internal static class ShipSpots
  {
    /// <summary>
    /// Local is in the ship transform's space, and Weight sets the spot's relative odds in Pick.
    /// </summary>
    internal struct Spot
    {
      public string Kind; // bow | stern | rail | mast
      public Vector3 Local;
      public float Weight;

      public override string ToString()
      {
        return string.Format("{0} ({1:F2}, {2:F2}, {3:F2})", Kind, Local.x, Local.y, Local.z);
      }
    }

    /// <summary>
    /// A ship-local height: a rail hit at or below it ends that side's scan with no rail.
    /// </summary>
    private const float WaterLine = 0.35f;

    /// <summary>
    /// Keyed by prefab name, so every ship of one prefab reuses the spots measured on the first one
    /// seen.
    /// </summary>
    private static readonly Dictionary<string, Spot[]> s_of = new Dictionary<string, Spot[]>();
    /// <summary>
    /// RaycastNonAlloc fills at most these 32 slots, and any further hits are dropped.
    /// </summary>
    private static readonly RaycastHit[] s_hits = new RaycastHit[32];
    /// <summary>
    /// Scratch list reused by Measure, which returns a copy via ToArray so cached arrays never
    /// alias it.
    /// </summary>
    private static readonly List<Spot> s_made = new List<Spot>();

    public static Spot[] Of(Ship ship)
    {
      string key = Utils.GetPrefabName(ship.gameObject);
      if (s_of.TryGetValue(key, out Spot[] got)) return got;
      got = Measure(ship);
      s_of[key] = got;
      BirdheimPlugin.Log.LogInfo("spots on a " + key + ": " + string.Join(", ", got));
      return got;
    }

    public static void Clear() { s_of.Clear(); }

    /// <summary>
    /// Returns default, with Valid false, when no spot passes the checks.
    /// </summary>
    public static Perch Pick(Ship ship, Vector3 player, Vector3 avoid)
    {
      Spot[] spots = Of(ship);
      Transform at = ship.transform;
      Collider on = Hull(ship);
      float totalWeight = 0f;
      Perch pick = default;
      foreach (Spot spot in spots)
      {
        Vector3 point = at.TransformPoint(spot.Local);
        // Skips spots within 1.6 of the player or within 0.5 of the avoided point.
        if (Vector3.Distance(point, player) < 1.6f) continue;
        if (Vector3.Distance(point, avoid) < 0.5f) continue;
        // Skips spots whose liquid level comes within 0.2 below the point or rises above it.
        if (Floating.GetLiquidLevel(point, 1f, LiquidType.All) > point.y - 0.2f) continue;
        // A sphere of radius 0.25, centred 0.45 along the ship's up, must be free of solid
        // geometry.
        if (Physics.CheckSphere(point + at.up * 0.45f, 0.25f, Perches.SolidMask, QueryTriggerInteraction.Ignore)) continue;
        totalWeight += spot.Weight;
        // Weighted reservoir pick: each passing spot replaces the current pick with odds
        // Weight/total. For a bow (2.5) followed by a mast (3), the mast wins with 3/5.5 and the
        // bow keeps 2.5/5.5.
        if (Random.value * totalWeight > spot.Weight) continue;
        pick = new Perch {Point = point, Normal = at.up, On = on, Kind = spot.Kind, Valid = true};
      }
      if (pick.Valid) pick.Board(ship);
      return pick;
    }

    // The ship's own solid collider, the first one on its rigidbody.
    private static Collider Hull(Ship ship)
    {
      // Returns null when no such collider exists.
      foreach (Collider col in ship.GetComponentsInChildren<Collider>())
        if (!col.isTrigger && col.attachedRigidbody == ship.m_body) return col;
      return null;
    }

    // The deck, the rails and the mast head, in the ship's own space: the bow and the stern are
    // the highest deck within reach of either end.
    private static Spot[] Measure(Ship ship)
    {
      s_made.Clear();
      Transform transform = ship.transform;
      Bounds bounds = default;
      bool any = false;
      // Collects the layers of the ship's own colliders so Top's raycasts test only those layers.
      int mask = 0;

      // Its own colliders only, those on the ship's rigidbody.
      foreach (Collider col in ship.GetComponentsInChildren<Collider>())
      {
        if (col.isTrigger || col.attachedRigidbody != ship.m_body) continue;
        mask |= 1 << col.gameObject.layer;
        Bounds b = col.bounds;
        // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i=5 is the (+,-,+) corner of the
        // world box, taken into local space.
        for (int i = 0; i < 8; i++)
        {
          Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3(
              (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
          Vector3 local = transform.InverseTransformPoint(corner);
          if (!any) { bounds = new Bounds(local, Vector3.zero); any = true; }
          else bounds.Encapsulate(local);
        }
      }
      // An empty array here is cached like any other result.
      if (!any) return System.Array.Empty<Spot>();

      Spot bow = default, stern = default;
      // Walks the centreline in 0.1 steps. The bow is the highest deck within 1.2 of max z, the
      // stern the highest within 1.2 of min z.
      for (float z = bounds.max.z; z >= bounds.min.z; z -= 0.1f)
      {
        if (!Top(ship, mask, bounds, new Vector3(0f, 0f, z), out Vector3 deck)) continue;
        if (z > bounds.max.z - 1.2f && (bow.Kind == null || deck.y > bow.Local.y))
          bow = new Spot {Kind = "bow", Local = deck, Weight = 2.5f};
        if (z < bounds.min.z + 1.2f && (stern.Kind == null || deck.y > stern.Local.y))
          stern = new Spot {Kind = "stern", Local = deck, Weight = 1.5f};
      }
      if (bow.Kind != null) s_made.Add(bow);
      if (stern.Kind != null) s_made.Add(stern);

      // Scanning in from each side, the first hit is the rail, if it stands above the water line.
      foreach (float along in new[] {0.3f, 0.7f})
      {
        float z = Mathf.Lerp(bounds.min.z, bounds.max.z, along);
        foreach (float side in new[] {-1f, 1f})
        {
          // Steps inward 0.05 at a time from max x down to 0.3. The negative side mirrors the same
          // distances through side. The first deck hit ends the scan.
          for (float x = bounds.max.x; x > 0.3f; x -= 0.05f)
          {
            if (!Top(ship, mask, bounds, new Vector3(side * x, 0f, z), out Vector3 deck))
              continue;
            if (deck.y <= WaterLine)
              break;
            s_made.Add(new Spot {Kind = "rail", Local = deck, Weight = 0.6f});
            break;
          }
        }
      }

      // The mast head: the highest point of the mast's meshes, if it stands well above the mast base.
      if (ship.m_mastObject != null)
      {
        // With no meshes, yard stays at negative infinity and no mast spot is added.
        float yard = float.NegativeInfinity;
        foreach (MeshFilter mesh in ship.m_mastObject.GetComponentsInChildren<MeshFilter>(true))
        {
          if (mesh.sharedMesh == null) continue;
          Bounds b = mesh.sharedMesh.bounds;
          for (int i = 0; i < 8; i++)
          {
            Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3(
                (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
            yard = Mathf.Max(yard, transform.InverseTransformPoint(mesh.transform.TransformPoint(corner)).y);
          }
        }
        Vector3 mast = transform.InverseTransformPoint(ship.m_mastObject.transform.position);
        // Only a top at least 1 above the mast object's origin makes a spot.
        if (yard > mast.y + 1f)
          s_made.Add(new Spot {Kind = "mast", Local = new Vector3(mast.x, yard, mast.z), Weight = 3f});
      }
      return s_made.ToArray();
    }

    /// <summary>
    /// Casts down from 1 above the bounds' top, far enough to clear the whole box. The nearest hit
    /// on the ship's own body is the highest surface, returned in local space.
    /// </summary>
    private static bool Top(Ship ship, int mask, Bounds bounds, Vector3 at, out Vector3 top)
    {
      Transform transform = ship.transform;
      Vector3 above = transform.TransformPoint(new Vector3(at.x, bounds.max.y + 1f, at.z));
      int n = Physics.RaycastNonAlloc(above, -transform.up, s_hits, bounds.size.y + 2f,
          mask, QueryTriggerInteraction.Ignore);
      float best = float.MaxValue;
      top = default;
      for (int i = 0; i < n; i++)
      {
        RaycastHit h = s_hits[i];
        if (h.collider.attachedRigidbody != ship.m_body) continue;
        if (h.distance >= best) continue;
        best = h.distance;
        top = transform.InverseTransformPoint(h.point);
      }
      return best < float.MaxValue;
    }
  }
}
