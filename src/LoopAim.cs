using UnityEngine;

namespace Birdheim
{
    /// <summary>
    /// Holding a bird's pitch through a loop.
    ///
    /// Past the pitch limits, the pitch is held as a bearing of its own relative to the course the
    /// bird is flying, so the camera can carry on through the vertical, and comes back to the
    /// player's own pitch once the course is level enough again.
    /// </summary>
    internal static class LoopAim
    {
        // The pitch limits; past either one the bird is looping.
        public const float Top = 50f;
        public const float Bottom = -60f;

        // How far the pitch may lead the course while looping.
        public const float Lead = 45f;

        // How steep a climbing course must be, and how fast the bird, before climbing may pass Top.
        public const float SteepEnough = 35f;
        public const float MinSpeed = 6f;

        // The margin over which a change in pitch eases off as its allowance is reached.
        private const float Soft = 25f;

        public static bool Over(float pitch) => pitch > Top || pitch < Bottom;

        // The direction for this pitch and yaw.
        public static Vector3 Direction(float pitch, float yaw)
        {
            float p = pitch * Mathf.Deg2Rad, y = yaw * Mathf.Deg2Rad;

            return new Vector3(Mathf.Sin(y) * Mathf.Cos(p), Mathf.Sin(p), Mathf.Cos(y) * Mathf.Cos(p));
        }

        // Sideways from this yaw, level.
        public static Vector3 Axis(float yaw)
        {
            float y = yaw * Mathf.Deg2Rad;

            return new Vector3(Mathf.Cos(y), 0f, -Mathf.Sin(y));
        }

        // The course's pitch in the vertical plane of this yaw, all the way round.
        public static float CoursePitch(Vector3 course, float yaw)
        {
            return Mathf.Atan2(course.y, Vector3.Dot(course, Vector3.Cross(Axis(yaw), Vector3.up))) * Mathf.Rad2Deg;
        }

        // The pitch after this change, held within the limits, or within Lead of the course while
        // looping.
        public static float Pitch(float pitch, float change, Vector3 course, float yaw, ref bool looping)
        {
            float speed = course.magnitude;
            float coursePitch = speed > 0.5f ? CoursePitch(course, yaw) : pitch;
            float off = Mathf.DeltaAngle(coursePitch, pitch);

            // How much room the change has: up to Lead from the course while looping, otherwise up
            // to the limits, or past Top when climbing fast on a steep course.
            float need = Over(pitch) || looping
                ? change > 0f ? Lead - off : Lead + off
                : change > 0f
                    ? Mathf.Max(Top - pitch,
                        speed >= MinSpeed && coursePitch >= SteepEnough && coursePitch < 150f ? Lead - off : 0f)
                    : pitch - Bottom;

            // Ease off as the allowance is reached.
            pitch += change * Mathf.Clamp01(need / Soft);
            pitch = Mathf.Repeat(pitch + 180f, 360f) - 180f;

            if (Over(pitch))
                looping = true;

            off = Mathf.DeltaAngle(coursePitch, pitch);

            if (looping && !Over(pitch) && (speed < 0.5f
                || (coursePitch >= Bottom && coursePitch <= Top && Mathf.Abs(off) < 20f)))
                looping = false;

            if (looping && Mathf.Abs(off) > Lead)
                pitch = Mathf.Repeat(coursePitch + Mathf.Sign(off) * Lead + 180f, 360f) - 180f;

            return pitch;
        }
    }
}
