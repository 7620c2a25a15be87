using System.Collections.Generic;
using UnityEngine;

namespace Birdheim
{
  // What stands on the player's shoulder, in coordinates their own bones carry so that a turn of
  // the body brings the surface with it: the body itself, its worn layers, the hair and helmet.
  // Skinned meshes are baked in their current pose, and unskinned ones are taken straight off
  // the mesh asset. Only triangles near the given point are kept, and the bake is redone a few
  // times a second at most.
  internal static class ShoulderSurface
  {
    private const float Refresh = 0.25f;
    private const float Around = 0.35f;

    private static readonly HumanBodyBones[] s_boneIds = new HumanBodyBones[]
    {
      HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm,
      HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm,
      HumanBodyBones.UpperChest, HumanBodyBones.Chest, HumanBodyBones.Neck
    };

    private static Player s_player;
    private static float s_bakedAt = -99f;
    private static readonly List<Transform> s_bones = new List<Transform>();
    private static readonly Vector3[] s_boneAt = new Vector3[s_boneIds.Length];
    private static readonly Matrix4x4[] s_toBone = new Matrix4x4[s_boneIds.Length];
    private static readonly Matrix4x4[] s_toWorld = new Matrix4x4[s_boneIds.Length + 1];
    private static int[] s_pointBone = new int[1024];
    private static Vector3[] s_pointAt = new Vector3[1024];
    private static Vector3[] s_world = new Vector3[1024];
    private static int s_points;
    private static int[] s_corners = new int[3072];
    private static int s_cornerCount;
    private static readonly List<Vector3> s_vertices = new List<Vector3>();
    private static readonly List<int> s_triangles = new List<int>();
    private static Mesh s_bake;
    private static Vector3[] s_meshWorld = new Vector3[0];
    private static int[] s_pointOf = new int[0];

    public static int Triangles => s_cornerCount / 3;
    private static int s_sourceCount;
    private static Vector3 s_near;
    private static readonly List<GameObject> s_sources = new List<GameObject>();
    private static readonly List<Renderer> s_renderers = new List<Renderer>();
    private static readonly List<(Renderer, bool)> s_seen = new List<(Renderer, bool)>();

    // What the last bake had to work with: its sources, its bones, and every renderer seen
    // with whether it was drawn.
    public static string Baked
    {
      get
      {
        if (s_bakedAt < 0f) return "";
        System.Text.StringBuilder text = new System.Text.StringBuilder();
        foreach ((Renderer renderer, bool on) in s_seen)
          text.Append(renderer != null
              ? renderer.name + "(" + renderer.GetType().Name + "," + (on ? "on" : "off") + ") "
              : "(gone) ");
        return string.Format("{0} sources, {1} bones, near {2}: {3} -> {4} triangles",
            s_sourceCount, s_bones.Count, s_near, text, Triangles);
      }
    }

    // The last mesh taken, its vertex count and the world-space span of its vertices.
    private static Mesh s_lastMesh;
    private static int s_lastVertices;
    private static Vector3 s_lastMin;
    private static Vector3 s_lastMax;

    public static string LastSpan
    {
      get
      {
        return s_lastMesh == null ? "" : string.Format("{0} {1} vertices in {2} - {3}",
            s_lastMesh.name, s_lastVertices, s_lastMin, s_lastMax);
      }
    }

    // Brings the surface up to the player's current pose, rebaking around the point for a
    // different player or once the last bake is stale; false without a player.
    public static bool Now(Player player, Vector3 near)
    {
      if (player == null) return false;
      if (player != s_player || Time.time - s_bakedAt > Refresh) Bake(player, near);
      int bones = s_bones.Count;
      for (int b = 0; b < bones; b++)
      {
        Transform bone = s_bones[b];
        s_toWorld[b] = bone != null ? bone.localToWorldMatrix : Matrix4x4.identity;
      }
      s_toWorld[bones] = Matrix4x4.identity;
      for (int p = 0; p < s_points; p++)
        s_world[p] = s_toWorld[s_pointBone[p]].MultiplyPoint3x4(s_pointAt[p]);
      return true;
    }

    // The top of whatever stands at a point, read downward from above it: the highest triangle
    // that reaches it, not a ray, so it does not depend on the winding the triangles happen to
    // face, and two sheets on top of each other resolve to the one above.
    public static bool Height(Vector3 at, out float height)
    {
      height = 0f;
      Vector3 cast = at + Vector3.up * 0.1f;
      bool found = false;
      float best = float.MinValue;
      // Only what lies within reach below the cast point counts.
      const float reach = 0.4f;
      for (int i = 0; i + 2 < s_cornerCount; i += 3)
      {
        if (!Down(cast, s_world[s_corners[i]], s_world[s_corners[i + 1]], s_world[s_corners[i + 2]],
            out float y)) continue;
        if (cast.y - y > reach) continue;
        if (y <= best) continue;
        best = y;
        found = true;
      }
      if (found) height = best;
      return found;
    }

    // Where a vertical line through a point meets a triangle, by barycentrics on the
    // horizontal plane, or false off the triangle or above the point.
    private static bool Down(Vector3 from, Vector3 a, Vector3 b, Vector3 c, out float y)
    {
      y = 0f;
      float den = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
      if (Mathf.Abs(den) < 1e-9f) return false;
      float u = ((b.z - c.z) * (from.x - c.x) + (c.x - b.x) * (from.z - c.z)) / den;
      float v = ((c.z - a.z) * (from.x - c.x) + (a.x - c.x) * (from.z - c.z)) / den;
      float w = 1f - u - v;
      if (u < 0f || v < 0f || w < 0f) return false;
      y = u * a.y + v * b.y + w * c.y;
      return y <= from.y;
    }

    private static void Bake(Player player, Vector3 near)
    {
      s_player = player;
      s_bakedAt = Time.time;
      s_near = near;
      s_points = s_cornerCount = 0;
      s_bones.Clear();
      s_seen.Clear();
      Animator animator = player.m_animator != null ? player.m_animator : player.GetComponentInChildren<Animator>();
      VisEquipment wear = player.GetComponent<VisEquipment>();
      if (animator != null && animator.isHuman)
      {
        foreach (HumanBodyBones id in s_boneIds)
        {
          Transform bone = animator.GetBoneTransform(id);
          if (bone != null) s_bones.Add(bone);
        }
      }
      for (int i = 0; i < s_bones.Count; i++)
      {
        s_boneAt[i] = s_bones[i].position;
        s_toBone[i] = s_bones[i].worldToLocalMatrix;
      }
      if (s_bake == null) s_bake = new Mesh {name = "Birdheim_ShoulderBake"};
      s_sources.Clear();
      if (wear != null)
      {
        if (wear.m_bodyModel != null) s_sources.Add(wear.m_bodyModel.gameObject);
        if (wear.m_chestItemInstances != null) s_sources.AddRange(wear.m_chestItemInstances);
        if (wear.m_hairItemInstance != null) s_sources.Add(wear.m_hairItemInstance);
        if (wear.m_helmetItemInstance != null) s_sources.Add(wear.m_helmetItemInstance);
      }
      s_sourceCount = s_sources.Count;
      foreach (GameObject source in s_sources)
      {
        if (source == null) continue;
        s_renderers.Clear();
        source.GetComponentsInChildren(s_renderers);
        foreach (Renderer renderer in s_renderers)
        {
          // Only what is drawn counts: a hidden renderer's mesh is no surface.
          bool drawn = renderer.enabled && renderer.gameObject.activeInHierarchy;
          s_seen.Add((renderer, drawn));
          if (!drawn) continue;
          if (renderer is SkinnedMeshRenderer skin && skin.sharedMesh != null)
          {
            skin.BakeMesh(s_bake, useScale: false);
            Transform at = skin.transform;
            Take(s_bake, Matrix4x4.TRS(at.position, at.rotation, Vector3.one), near);
          }
          else if (renderer is MeshRenderer)
          {
            // An unskinned mesh is read straight off its asset, when that is readable.
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null && filter.sharedMesh.isReadable)
              Take(filter.sharedMesh, renderer.transform.localToWorldMatrix, near);
          }
        }
      }
      s_sources.Clear();
      s_renderers.Clear();
    }

    // One mesh's surface in, with every point that is kept recorded once against whichever
    // bone sits nearest it.
    private static void Take(Mesh mesh, Matrix4x4 toWorld, Vector3 near)
    {
      s_vertices.Clear();
      mesh.GetVertices(s_vertices);
      int vertices = s_vertices.Count;
      if (vertices == 0) return;
      if (s_meshWorld.Length < vertices)
      {
        s_meshWorld = new Vector3[vertices];
        s_pointOf = new int[vertices];
      }
      // Every vertex in world space, with the span they cover.
      Vector3 min = toWorld.MultiplyPoint3x4(s_vertices[0]);
      Vector3 max = min;
      for (int v = 0; v < vertices; v++)
      {
        Vector3 at = toWorld.MultiplyPoint3x4(s_vertices[v]);
        s_meshWorld[v] = at;
        s_pointOf[v] = -1;
        if (at.x < min.x) min.x = at.x;
        else if (at.x > max.x) max.x = at.x;
        if (at.y < min.y) min.y = at.y;
        else if (at.y > max.y) max.y = at.y;
        if (at.z < min.z) min.z = at.z;
        else if (at.z > max.z) max.z = at.z;
      }
      s_lastMesh = mesh;
      s_lastVertices = vertices;
      s_lastMin = min;
      s_lastMax = max;
      for (int sub = 0; sub < mesh.subMeshCount; sub++)
      {
        s_triangles.Clear();
        mesh.GetTriangles(s_triangles, sub);
        // Whole triangles whose centre lies within reach of the point on every axis; points
        // shared between triangles are kept once.
        for (int t = 0; t + 2 < s_triangles.Count; t += 3)
        {
          int a = s_triangles[t];
          int b = s_triangles[t + 1];
          int c = s_triangles[t + 2];
          Vector3 wa = s_meshWorld[a];
          Vector3 wb = s_meshWorld[b];
          Vector3 wc = s_meshWorld[c];
          if (Mathf.Abs((wa.x + wb.x + wc.x) / 3f - near.x) > Around) continue;
          if (Mathf.Abs((wa.z + wb.z + wc.z) / 3f - near.z) > Around) continue;
          if (Mathf.Abs((wa.y + wb.y + wc.y) / 3f - near.y) > Around) continue;
          Corner(Keep(a));
          Corner(Keep(b));
          Corner(Keep(c));
        }
      }
    }

    // The point a vertex stands for, kept on first sight in the space of the bone nearest it;
    // with no bones at all it stays in world space, on the identity entry past the bones.
    private static int Keep(int vertex)
    {
      int at = s_pointOf[vertex];
      if (at >= 0) return at;
      Vector3 where = s_meshWorld[vertex];
      int best = -1;
      float nearest = float.MaxValue;
      for (int b = 0; b < s_bones.Count; b++)
      {
        float d = (s_boneAt[b] - where).sqrMagnitude;
        if (d < nearest)
        {
          nearest = d;
          best = b;
        }
      }
      at = s_points++;
      if (at == s_pointAt.Length)
      {
        System.Array.Resize(ref s_pointBone, at * 2);
        System.Array.Resize(ref s_pointAt, at * 2);
        System.Array.Resize(ref s_world, at * 2);
      }
      s_pointBone[at] = best >= 0 ? best : s_bones.Count;
      s_pointAt[at] = best >= 0 ? s_toBone[best].MultiplyPoint3x4(where) : where;
      s_pointOf[vertex] = at;
      return at;
    }

    private static void Corner(int point)
    {
      if (s_cornerCount == s_corners.Length)
        System.Array.Resize(ref s_corners, s_cornerCount * 2);
      s_corners[s_cornerCount++] = point;
    }

    public static void Clear()
    {
      s_player = null;
      s_points = s_cornerCount = 0;
      s_bones.Clear();
      s_seen.Clear();
      s_lastMesh = null;
      s_meshWorld = new Vector3[0];
      s_pointOf = new int[0];
      if (s_bake != null) Object.Destroy(s_bake);
      s_bake = null;
    }
  }
}
