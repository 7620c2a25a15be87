using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Birdheim
{
  // A sitting mesh for a companion on the player's shoulder: its feet are seated on the
  // shoulder's surface, the body lifted by the mean gap under them and each leg stretched
  // the rest of the way.
  internal sealed class ShoulderFeet : MonoBehaviour
  {
    private const float Ease = 18f;

    private MeshFilter m_filter;
    private Mesh m_original;
    private Mesh m_mesh;
    private Vector3[] m_base;
    private Vector3[] m_work;
    private sbyte[] m_side;
    private float[] m_stretch;
    private int[] m_legs;
    private Vector3 m_footLeft;
    private Vector3 m_footRight;
    private float m_legLength;
    private float m_lift;
    private float m_extendLeft;
    private float m_extendRight;
    private float m_shownLeft;
    private float m_shownRight;
    private bool m_on;
    private bool m_fresh;
    private bool m_lastFound;
    private bool m_lastAirborne;
    private float m_lastSurfaceLeft;
    private float m_lastSurfaceRight;
    private float m_lastFootLeft;
    private float m_lastFootRight;

    public string Describe()
    {
      if (!m_on) return "feet off";
      return string.Format("feet on: lift {0:F1} cm, left leg {1:+0.0;-0.0} cm, right leg {2:+0.0;-0.0} cm, " +
                           "leg {3:F1} cm, {4}", m_lift * 100f, m_extendLeft * 100f, m_extendRight * 100f,
          m_legLength * 100f, Last);
    }

    private string Last
    {
      get
      {
        if (!m_lastFound) return m_lastAirborne ? "off its feet" : "no shoulder under the feet";
        return string.Format("surface under the feet {0:F3}/{1:F3} (feet before {2:F3}/{3:F3})",
            m_lastSurfaceLeft, m_lastSurfaceRight, m_lastFootLeft, m_lastFootRight);
      }
    }

    public static ShoulderFeet Attach(Companion bird)
    {
      if (bird.Vanilla == null || bird.Vanilla.m_landedModel == null) return null;
      ShoulderFeet feet = bird.GetComponent<ShoulderFeet>() ?? bird.gameObject.AddComponent<ShoulderFeet>();
      if (!feet.Ready(bird))
      {
        Destroy(feet);
        return null;
      }
      return feet;
    }

    private bool Ready(Companion bird)
    {
      m_filter = bird.Vanilla.m_landedModel.GetComponentInChildren<MeshFilter>(true);
      if (m_filter == null) return false;
      string stem = bird.Kind == Species.Sparrow ? "sparrow_sitting" : "crow_sitting";
      m_mesh = Sparrow.LoadMesh(stem + ".bin", "Birdheim_ShoulderSitting", "Birdheim.sparrow.");
      if (m_mesh == null || !LoadLegs(stem + ".legs", m_mesh.vertexCount)) return false;
      m_mesh.MarkDynamic();
      m_base = m_mesh.vertices;
      m_work = (Vector3[]) m_base.Clone();
      List<int> legs = new List<int>();
      for (int i = 0; i < m_side.Length; i++)
        if (m_side[i] != 0) legs.Add(i);
      m_legs = legs.ToArray();
      // The leg points in the companion's own space: the fully stretched ones are the feet, the
      // lowest of them the soles, and the leg runs from there up to the unstretched roots.
      Matrix4x4 toBird = transform.worldToLocalMatrix * m_filter.transform.localToWorldMatrix;
      Vector3 footLeft = Vector3.zero;
      Vector3 footRight = Vector3.zero;
      int feetLeft = 0;
      int feetRight = 0;
      float top = float.MinValue;
      float surface = float.MaxValue;
      for (int i = 0; i < m_base.Length; i++)
      {
        if (m_side[i] == 0) continue;
        Vector3 at = toBird.MultiplyPoint3x4(m_base[i]);
        if (m_stretch[i] > 0.9f)
        {
          if (m_side[i] < 0) { footLeft += at; feetLeft++; } else { footRight += at; feetRight++; }
          surface = Mathf.Min(surface, at.y);
        }
        if (m_stretch[i] < 0.1f) top = Mathf.Max(top, at.y);
      }
      if (feetLeft == 0 || feetRight == 0) return false;
      m_footLeft = footLeft / feetLeft;
      m_footRight = footRight / feetRight;
      m_footLeft.y = m_footRight.y = surface;
      m_legLength = Mathf.Max(0.01f, top - surface);
      return true;
    }

    private bool LoadLegs(string file, int count)
    {
      using (Stream stream = Sparrow.Resource(file, "Birdheim.sparrow."))
      {
        if (stream == null) return false;
        using (BinaryReader read = new BinaryReader(stream))
        {
          if (new string(read.ReadChars(4)) != "LEG1" || read.ReadInt32() != count) return false;
          m_side = new sbyte[count];
          m_stretch = new float[count];
          for (int i = 0; i < count; i++)
          {
            m_side[i] = read.ReadSByte();
            m_stretch[i] = read.ReadSingle();
          }
          return true;
        }
      }
    }

    public void Begin()
    {
      if (m_on || m_filter == null) return;
      m_original = m_filter.sharedMesh;
      m_filter.sharedMesh = m_mesh;
      m_on = true;
      m_fresh = true;
    }

    public void End()
    {
      if (!m_on) return;
      m_on = false;
      if (m_filter != null && m_original != null) m_filter.sharedMesh = m_original;
      m_lift = m_extendLeft = m_extendRight = 0f;
    }

    private void OnDestroy()
    {
      End();
      if (m_mesh != null) Destroy(m_mesh);
    }

    // Seats the feet on the shoulder's surface under them, easing the lift and the leg
    // stretch toward it.
    public void Settle(Player player, bool airborne, float dt)
    {
      if (!m_on) return;
      float lift = 0f;
      float stretchLeft = 0f;
      float stretchRight = 0f;
      float scale = transform.lossyScale.y;
      Vector3 footLeft = transform.TransformPoint(m_footLeft);
      Vector3 footRight = transform.TransformPoint(m_footRight);
      bool foundLeft = false;
      bool foundRight = false;
      float surfaceLeft = 0f;
      float surfaceRight = 0f;
      if (!airborne && ShoulderSurface.Now(player, footLeft))
      {
        foundLeft = ShoulderSurface.Height(footLeft, out surfaceLeft);
        foundRight = ShoulderSurface.Height(footRight, out surfaceRight);
      }
      m_lastFound = foundLeft || foundRight;
      m_lastAirborne = airborne;
      if (foundLeft || foundRight)
      {
        // A foot with nothing under it takes the same gap as the other foot.
        if (!foundLeft) surfaceLeft = surfaceRight - (footRight.y - footLeft.y);
        if (!foundRight) surfaceRight = surfaceLeft - (footLeft.y - footRight.y);
        float gapLeft = surfaceLeft - footLeft.y;
        float gapRight = surfaceRight - footRight.y;
        // The body lifts by the mean gap and each leg makes up the rest, bounded to between
        // 0.4 of a leg shorter and 0.8 of a leg longer.
        float gap = 0.5f * (gapLeft + gapRight);
        float leg = m_legLength * scale;
        lift = gap;
        stretchLeft = Mathf.Clamp(gap - gapLeft, -0.4f * leg, 0.8f * leg);
        stretchRight = Mathf.Clamp(gap - gapRight, -0.4f * leg, 0.8f * leg);
        m_lastSurfaceLeft = surfaceLeft;
        m_lastSurfaceRight = surfaceRight;
        m_lastFootLeft = footLeft.y;
        m_lastFootRight = footRight.y;
      }
      float blend = m_fresh ? 1f : 1f - Mathf.Exp(-dt * Ease);
      m_fresh = false;
      m_lift = Mathf.Lerp(m_lift, lift, blend);
      m_extendLeft = Mathf.Lerp(m_extendLeft, stretchLeft, blend);
      m_extendRight = Mathf.Lerp(m_extendRight, stretchRight, blend);
      transform.position += Vector3.up * m_lift;
      Stretch(m_extendLeft, m_extendRight);
    }

    // The same mesh rebuilt with each leg's extra length weighted along it, and written only
    // when the stretch has changed.
    private void Stretch(float left, float right)
    {
      // The lengths the toes are stretched by are in the mesh's pre-scale units, while the feet
      // themselves stand above the surface in the sitting model's scaled space.
      float scale = Mathf.Max(m_filter.transform.lossyScale.y, 1e-5f);
      float stretchLeft = left / scale;
      float stretchRight = right / scale;
      if (Mathf.Abs(stretchLeft - m_shownLeft) * scale < 0.0001f &&
          Mathf.Abs(stretchRight - m_shownRight) * scale < 0.0001f) return;
      m_shownLeft = stretchLeft;
      m_shownRight = stretchRight;
      foreach (int i in m_legs)
      {
        float extra = (m_side[i] < 0 ? stretchLeft : stretchRight) * m_stretch[i];
        m_work[i] = new Vector3(m_base[i].x, m_base[i].y - extra, m_base[i].z);
      }
      m_mesh.vertices = m_work;
      m_mesh.RecalculateBounds();
    }
  }
}
