using UnityEngine;

namespace Birdheim
{
    /// <summary>
    /// Small vector helpers for the flight and the birds' ground work. Angles are in radians.
    /// </summary>
    internal static class VectorMath
    {
        /// <summary>The vector laid flat on the ground: its y set to 0.</summary>
        public static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// Turns <paramref name="v" /> about <paramref name="axis" /> by <paramref name="radians" />, the same way
        /// Quaternion.AngleAxis turns it.
        /// </summary>
        public static Vector3 Rotate(Vector3 v, Vector3 axis, float radians)
        {
            float length = axis.magnitude;
            if (length < 1e-6f) return v;
            Vector3 k = axis / length;
            float cos = Mathf.Cos(radians), sin = Mathf.Sin(radians);
            return v * cos + Vector3.Cross(k, v) * sin + k * (Vector3.Dot(k, v) * (1f - cos));
        }

        /// <summary>
        /// Swings <paramref name="a" /> toward <paramref name="b" /> along the arc between them, the length going
        /// linearly; <paramref name="t" /> is held to 0..1.
        /// </summary>
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float la = a.magnitude, lb = b.magnitude;
            if (la < 1e-6f || lb < 1e-6f) return Vector3.Lerp(a, b, t);
            Vector3 from = a / la, to = b / lb;
            float angle = Mathf.Acos(Mathf.Clamp(Vector3.Dot(from, to), -1f, 1f));
            return Turned(from, to, angle, angle * t) * Mathf.Lerp(la, lb, t);
        }

        /// <summary>
        /// Turns <paramref name="from" /> toward <paramref name="to" /> by at most <paramref name="maxRadians" />,
        /// keeping the length of <paramref name="from" />.
        /// </summary>
        public static Vector3 RotateTowards(Vector3 from, Vector3 to, float maxRadians)
        {
            float lf = from.magnitude, lt = to.magnitude;
            if (lf < 1e-6f || lt < 1e-6f) return from;
            Vector3 a = from / lf, b = to / lt;
            float angle = Mathf.Acos(Mathf.Clamp(Vector3.Dot(a, b), -1f, 1f));
            return Turned(a, b, angle, Mathf.Min(angle, Mathf.Max(maxRadians, 0f))) * lf;
        }

        // The unit vector a turned by step toward the unit vector b, angle apart. Opposite vectors turn
        // about any axis at right angles to a.
        private static Vector3 Turned(Vector3 a, Vector3 b, float angle, float step)
        {
            if (angle < 1e-6f) return b;
            Vector3 axis = Vector3.Cross(a, b);
            if (axis.sqrMagnitude < 1e-12f)
            {
                axis = Vector3.Cross(a, Vector3.up);
                if (axis.sqrMagnitude < 1e-12f) axis = Vector3.Cross(a, Vector3.right);
            }

            return Rotate(a, axis, step);
        }
    }
}
