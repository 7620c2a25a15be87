using UnityEngine;

namespace Birdheim
{
  /// <summary>
  /// A place for the bird to sit down, which may ride along on a ship.
  /// </summary>
  internal struct Perch
  {
    public Vector3 Point;
    public Vector3 Normal;
    public Collider On;
    public string Kind;
    public float Score;
    public bool Valid;
    public Ship Ship;

    /// <summary>The point and normal in the ship's own space.</summary>
    public Vector3 Local;
    public Vector3 LocalNormal;

    private float m_shipYaw;

    /// <summary>Whether the perch was on a ship that has since been destroyed.</summary>
    public bool ShipGone
    {
      get { return !ReferenceEquals(Ship, null) && Ship == null; }
    }

    /// <summary>Ties the perch to a ship, so that it moves with it.</summary>
    public void Board(Ship ship)
    {
      Ship = ship;
      if (ship == null)
        return;

      Transform transform = ship.transform;
      Local = transform.InverseTransformPoint(Point);
      LocalNormal = transform.InverseTransformDirection(Normal);
      m_shipYaw = transform.eulerAngles.y;
    }

    /// <summary>
    /// Follows the ship since the last call: how far the point moved and how much the ship
    /// turned. False when there is no ship.
    /// </summary>
    public bool Ride(out Vector3 moved, out float turned)
    {
      moved = Vector3.zero;
      turned = 0f;

      if (Ship == null)
        return false;

      Transform transform = Ship.transform;
      Vector3 point = transform.TransformPoint(Local);
      moved = point - Point;
      Point = point;
      Normal = transform.TransformDirection(LocalNormal);

      float yaw = transform.eulerAngles.y;
      turned = Mathf.DeltaAngle(m_shipYaw, yaw);
      m_shipYaw = yaw;
      return true;
    }

    /// <summary>The ship's velocity at the point, or zero without a ship.</summary>
    public Vector3 Velocity
    {
      get
      {
        return Ship != null && Ship.m_body != null
          ? Ship.m_body.GetPointVelocity(Point)
          : Vector3.zero;
      }
    }

    public override string ToString()
    {
      if (!Valid)
        return "none";

      return string.Format("{0} at {1:F1},{2:F1},{3:F1} score={4:F1} on={5}{6}",
        Kind, Point.x, Point.y, Point.z, Score,
        On != null ? On.name : "-",
        Ship != null
          ? string.Format(" ship {0} at {1:F1},{2:F1},{3:F1}", Ship.name, Local.x, Local.y, Local.z)
          : "");
    }
  }
}
