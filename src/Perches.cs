using System.Collections.Generic;
using UnityEngine;

namespace Birdheim
{
    /// A solid place for a bird to perch near the player, found by casting rays down onto the world.
    internal static class Perches
    {
        public static int SolidMask;

        public static int RoofMask;

        public static int FoliageMask;

        /// How far above a point to look for a roof, and how high above the player the downward
        /// search starts.
        public const float RoofReach = 100f;

        /// How far below the player a perch may lie. Raised on high ground — see BelowHigh.
        public const float Below = 4f;

        /// The share of a crown's leaves that counts as under it.
        public const float BranchTouch = 0.8f;

        /// On high ground a perch may lie further below the player: down to the ground plus 2 m,
        /// at most 60 m.
        public static float BelowHigh(Vector3 player)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(player, out float ground) && player.y - ground > 6f ? Mathf.Min(player.y - ground + 2f, 60f) : Below;
        }

        private static readonly RaycastHit[] s_crownHits = new RaycastHit[8];

        private static readonly RaycastHit[] s_hits = new RaycastHit[32];

        /// The raven guide points, gathered anew for every search.
        private static readonly List<GuidePoint> s_guides = new List<GuidePoint>();

        /// FindObjectsByType is costly: the ravens are kept and looked up again only now and then.
        private static Raven[] s_ravens = System.Array.Empty<Raven>();

        private static float s_ravensAt = -99f;

        private static readonly Dictionary<int, Bounds> s_leaves = new Dictionary<int, Bounds>();

        /// The part of a crown the leaves are: the bounds of the first leaf or needle sub-mesh in the
        /// tree, else the collider's own bounds. Cached by collider.
        private static Bounds Leaves(Collider crown)
        {
            int id = crown.GetInstanceID();
            if (s_leaves.TryGetValue(id, out Bounds known))
            {
                return known;
            }
            Bounds leaves = crown.bounds;
            TreeBase tree = crown.GetComponentInParent<TreeBase>();
            Transform root = tree != null ? tree.transform : crown.transform.parent != null ? crown.transform.parent : crown.transform;
            if (s_leaves.Count > 2000)
            {
                s_leaves.Clear();
            }
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
                Material[] materials = renderer.sharedMaterials;
                Mesh mesh = filter.sharedMesh;
                bool found = false;
                for (int part = 0; part < materials.Length && part < mesh.subMeshCount; part++)
                {
                    string material = materials[part] != null ? materials[part].name.ToLowerInvariant() : "";
                    if (!material.Contains("leaf") && !material.Contains("leaves") && !material.Contains("needle"))
                    {
                        continue;
                    }
                    Bounds local = mesh.GetSubMesh(part).bounds;
                    Bounds bounds = new Bounds(renderer.transform.TransformPoint(local.center), Vector3.zero);
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 signs = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                        bounds.Encapsulate(renderer.transform.TransformPoint(local.center + Vector3.Scale(local.extents, signs)));
                    }
                    leaves = bounds;
                    found = true;
                    break;
                }
                if (found)
                {
                    break;
                }
            }
            s_leaves[id] = leaves;
            return leaves;
        }

        public static void Init()
        {
            SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

            /// Roof search: Default, static_solid and piece.
            RoofMask = LayerMask.GetMask("Default", "static_solid", "piece");

            FoliageMask = LayerMask.GetMask("viewblock");
            s_foliageLayer = LayerMask.NameToLayer("viewblock");
        }

        private static int s_foliageLayer;

        public static bool InCrown(Vector3 p, float reach = BranchTouch)
        {
            return Physics.CheckSphere(p, reach, FoliageMask, QueryTriggerInteraction.Collide);
        }

        /// Anything solid straight above the point.
        public static bool UnderRoof(Vector3 p)
        {
            return Physics.Raycast(p + Vector3.up * 0.4f, Vector3.up, RoofReach, RoofMask);
        }
        /// A point under a tree's leaves: the ray looks for foliage above, and the leaves' bounds,
        /// not the collider's, decide whether the point lies under them.
        public static bool UnderCrown(Vector3 p)
        {
            int hits = Physics.RaycastNonAlloc(p + Vector3.up * 0.4f, Vector3.up, s_crownHits, CrownReach, FoliageMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits; i++)
            {
                Bounds bounds = Leaves(s_crownHits[i].collider);
                Vector3 center = bounds.center;
                Vector3 reach = bounds.extents * BranchTouch;
                if (Mathf.Abs(p.x - center.x) < reach.x && Mathf.Abs(p.z - center.z) < reach.z && p.y < bounds.max.y)
                {
                    return true;
                }
            }
            return false;
        }
        public const float CrownReach = 60f;

        public static bool EnemyNear(Vector3 p, float range)
        {
            return LootSpawner.IsMonsterInRange(p, range);
        }

        public static Ship ShipOf(Collider collider)
        {
            return collider != null && collider.attachedRigidbody != null ? collider.attachedRigidbody.GetComponent<Ship>() : null;
        }

        public static Perch Find(Vector3 focus, float minRadius, float maxRadius, Vector3 eye, Vector3 look, Vector3 player, int samples = 36, float keepAway = 2.5f, float groundPenalty = 0f, float below = Below)
        {
            return FindNow(focus, minRadius, maxRadius, eye, look, player, samples, keepAway, groundPenalty, below);
        }

        private static Perch FindNow(Vector3 focus, float minRadius, float maxRadius, Vector3 eye, Vector3 look, Vector3 player, int samples, float keepAway, float groundPenalty, float below)
        {
            Perch best = new Perch();
            bool playerUnderRoof = UnderRoof(player + Vector3.up * 1.8f);

            /// Guide points within reach come first, unless a raven already sits there.
            foreach (GuidePoint guide in Guides())
            {
                if (guide == null)
                {
                    continue;
                }
                Vector3 at = guide.transform.position;
                float horizontal;
                Perch perch;
                if ((horizontal = VectorMath.Flat(at - focus).magnitude) <= maxRadius + 10f && !HuginSitsAt(at))
                {
                    perch = new Perch { Point = at, Normal = Vector3.up, Kind = "guide", Valid = true };
                    if (Acceptable(ref perch, player, playerUnderRoof, false, keepAway, below))
                    {
                        perch.Score = 4f + ViewScore(at, eye, look) - Mathf.Abs(horizontal - 7f) * 0.15f;
                        if (!best.Valid || perch.Score > best.Score)
                        {
                            best = perch;
                        }
                    }
                }
            }
            float from = Mathf.Max(focus.y, player.y) + RoofReach;
            for (int attempt = 0; attempt < samples; attempt++)
            {
                Vector2 offset = Random.insideUnitCircle.normalized * Random.Range(minRadius, maxRadius);
                if (TopSurface(new Vector3(focus.x + offset.x, from, focus.z + offset.y), RoofReach + Mathf.Max(30f, below + 10f), out RaycastHit hit))
                {
                    Perch perch = new Perch { Point = hit.point, Normal = hit.normal, On = hit.collider, Valid = true };
                    perch.Kind = KindOf(hit.collider);
                    perch.Board(ShipOf(hit.collider));
                    if (Acceptable(ref perch, player, playerUnderRoof, true, keepAway, below))
                    {
                        perch.Score = Score(perch, focus, eye, look) - (perch.Kind == "ground" ? groundPenalty : 0f);
                        if (!best.Valid || perch.Score > best.Score)
                        {
                            best = perch;
                        }
                    }
                }
            }
            return best;
        }

        /// A perch stays good while its ship is there, its surface still exists, no enemy is close
        /// and it is above the liquid.
        public static bool StillGood(ref Perch perch, Vector3 player)
        {
            if (!perch.Valid || perch.ShipGone)
            {
                return false;
            }
            if (perch.Kind != "guide" && perch.On == null)
            {
                return false;
            }
            if (EnemyNear(perch.Point, 7f))
            {
                return false;
            }
            /// Liquid level is allowed a little above a point on a ship and must be a little below
            /// one elsewhere.
            return Floating.GetLiquidLevel(perch.Point, 1f) < perch.Point.y + (perch.Ship != null ? 0.6f : -0.1f);
        }

        /// <summary>
        /// The highest solid surface within depth below `from`. Bodies with a rigidbody are skipped
        /// unless they are ships.
        /// </summary>
        public static bool TopSurface(Vector3 from, float depth, out RaycastHit top)
        {
            top = new RaycastHit();
            int count = Physics.RaycastNonAlloc(from, Vector3.down, s_hits, depth, SolidMask, QueryTriggerInteraction.Ignore);
            float best = float.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = s_hits[i];
                if (hit.collider.attachedRigidbody != null && ShipOf(hit.collider) == null)
                {
                    continue;
                }
                if (hit.point.y > best)
                {
                    best = hit.point.y;
                    top = hit;
                }
            }
            return count > 0 && best > float.NegativeInfinity;
        }

        private static bool Acceptable(ref Perch perch, Vector3 player, bool playerUnderRoof, bool checkRoof, float keepAway, float below)
        {
            Vector3 point = perch.Point;
            if (perch.Normal.y < 0.7f)
            {
                return false;
            }
            float drop = point.y - player.y;
            if (drop < -below || drop > 12f)
            {
                return false;
            }
            if (VectorMath.Flat(point - player).magnitude < keepAway)
            {
                return false;
            }
            if (Floating.GetLiquidLevel(point, 1f) > point.y - 0.2f)
            {
                return false;
            }
            /// Room for the bird's body above the surface.
            if (Physics.CheckSphere(point + Vector3.up * 0.45f, 0.3f, SolidMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            if (checkRoof && !playerUnderRoof && UnderRoof(point))
            {
                return false;
            }
            if (EnemyNear(point, 8f))
            {
                return false;
            }
            return true;
        }

        private static float Score(Perch perch, Vector3 focus, Vector3 eye, Vector3 look)
        {
            Vector3 point = perch.Point;
            float score = 0f;
            /// Height above the ground counts, up to 5 m.
            if (ZoneSystem.instance.GetGroundHeight(point, out float ground))
            {
                score += Mathf.Clamp(point.y - ground, 0f, 5f) * BranchTouch;
            }
            score += perch.Kind == "piece" || perch.Kind == "ship" ? 2f : perch.Kind == "rock" ? 1f : perch.Kind == "tree" ? 1f : 0f;
            score += ViewScore(point, eye, look);
            score -= Mathf.Abs(VectorMath.Flat(point - focus).magnitude - 7f) * 0.25f;
            if (UnderCrown(point))
            {
                score -= 1.5f;
            }
            /// Jitter is what makes the best few spread out instead of everyone taking the same one.
            return score + Random.Range(0f, 0.5f);
        }

        private static float ViewScore(Vector3 p, Vector3 eye, Vector3 look)
        {
            Vector3 to = p - eye;
            if (to.sqrMagnitude < 0.01f)
            {
                return 0f;
            }
            /// Points in front of the camera score higher.
            return Mathf.Max(0f, Vector3.Dot(look.normalized, to.normalized) - 0.3f) * 2.5f;
        }

        private static string KindOf(Collider collider)
        {
            string layer = LayerMask.LayerToName(collider.gameObject.layer);
            if (layer == "terrain")
            {
                return "ground";
            }
            if (layer == "piece")
            {
                return "piece";
            }
            return ShipOf(collider) != null ? "ship" : collider.GetComponentInParent<TreeBase>() != null || collider.GetComponentInParent<TreeLog>() != null ? "tree" : "rock";
        }

        private static List<GuidePoint> Guides()
        {
            s_guides.Clear();
            foreach (Raven.RavenText text in Raven.m_staticTexts)
            {
                GuidePoint guide = text?.m_guidePoint;
                if (guide != null)
                {
                    s_guides.Add(guide);
                }
            }
            return s_guides;
        }

        /// Whether a spawned raven sits at the point. The ravens are looked up once a minute, and at
        /// once when one is found to be gone.
        private static bool HuginSitsAt(Vector3 p)
        {
            if (Time.time - s_ravensAt > 60f || System.Array.Exists(s_ravens, r => r == null))
            {
                s_ravensAt = Time.time;
                s_ravens = Object.FindObjectsByType<Raven>(FindObjectsSortMode.None);
            }
            foreach (Raven raven in s_ravens)
            {
                if (raven.IsSpawned() && Vector3.Distance(raven.transform.position, p) < 1.5f)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
