/*
 * Drives a resting bird's idle motions: a preen, fluff or settle move, plus a gradual doze. Start
 * picks a move and its length. Step advances time and recomputes Turn, Lift and Puff for the
 * caller to read, and the doze grows only while Step is told the bird is sleepy. SleepyWeather
 * gives that flag from night or wet weather.
 */
using UnityEngine;

namespace Birdheim
{
    internal sealed class RestMoves
    {
        public enum Move
        {
            None,

            Preen,

            Fluff,

            Settle,
        }

        private Move m_move = Move.None;
        private float m_time;
        private float m_length;
        private float m_side = 1f;

        private float m_doze;

        private readonly float m_pace;
        private readonly float m_size;

        public RestMoves(Species kind)
        {
            // Pace speeds up or slows down every move: Sparrow 1.5, Gull 0.75, others 1.
            m_pace = kind == Species.Sparrow ? 1.5f : kind == Species.Gull ? 0.75f : 1f;

            // A null kind counts as size 1, and sizes are floored at 0.4.
            m_size = Mathf.Max(kind?.Size ?? 1f, 0.4f);
        }

        public Quaternion Turn { get; private set; } = Quaternion.identity;
        public float Lift { get; private set; }

        public Vector3 Puff { get; private set; } = Vector3.one;

        public bool Busy => m_move != Move.None;

        public float Doze => m_doze;

        /// <summary>
        /// With settle, a roll below 0.5 preens, below 0.8 fluffs, and anything else settles.
        /// Without it, below 0.6 preens and the rest fluff. A roll of 0.9 settles, or fluffs when
        /// settle is false.
        /// </summary>
        public void StartAny(float roll, bool settle = true)
        {
            Start(roll < (settle ? 0.5f : 0.6f) ? Move.Preen
                : !settle || roll < 0.8f ? Move.Fluff
                : Move.Settle);
        }

        public void Start(Move move)
        {
            // Ignored while more than half dozing; any current move carries on.
            if (m_doze > 0.5f) return;

            m_move = move;
            m_time = 0f;
            m_side = Random.value < 0.5f ? -1f : 1f;
            // Lengths are divided by pace. A Fluff lasts 1.3 s normally, about 0.87 s for a
            // sparrow and 1.73 s for a gull. None gets 0, and Step ends it on the next call.
            m_length = (move switch
            {
                Move.Preen => Random.Range(1.8f, 2.8f),
                Move.Fluff => 1.3f,
                Move.Settle => 0.8f,
                _ => 0f,
            }) / m_pace;
        }

        public void Step(float dt, bool sleepy)
        {
            // Doze rises at 0.25 per second while sleepy (four seconds from 0 to 1) and falls at
            // 1.5 per second otherwise.
            m_doze = Mathf.MoveTowards(m_doze, sleepy ? 1f : 0f, dt * (sleepy ? 0.25f : 1.5f));

            float preen = 0f;
            float pitch = 0f;
            float lean = 0f;
            float bob = 0f;
            Vector3 puff = Vector3.one;

            if (m_move != Move.None)
            {
                m_time += dt;
                float t = Mathf.Clamp01(m_time / Mathf.Max(m_length, 0.01f));

                float range = m_move == Move.Preen ? 0.18f : 0.25f;
                // The envelope ramps up over the first range fraction of the move and down over
                // the last, holding 1 between. For a Preen at t 0.09, the minimum is 0.5 and
                // SmoothStep gives 0.5.
                float envelope = Mathf.SmoothStep(0f, 1f, Mathf.Min(t / range, (1f - t) / range));
                // Oscillations run on pace-scaled time, so faster species wobble faster.
                float local = m_time * m_pace;

                switch (m_move)
                {
                    case Move.Preen:
                        // Pitch is 22 degrees plus up to 6 on the positive half of a 3.5-cycle
                        // wave, with yaw 55 and roll 12 toward the random side.
                        pitch = (22f + 6f * Mathf.Max(0f, Mathf.Sin(local * Mathf.PI * 2f * 3.5f))) * envelope;
                        preen = m_side * 55f * envelope;

                        lean = m_side * 12f * envelope;
                        break;

                    case Move.Fluff:
                        {
                            // Swell peaks mid-move, where width and depth reach 1.13 and height
                            // 0.93.
                            float swell = Mathf.Sin(t * Mathf.PI);
                            puff = new Vector3(
                                1f + 0.13f * swell,
                                1f - 0.07f * swell,
                                1f + 0.13f * swell);
                        }

                        break;

                    case Move.Settle:
                        preen = 5f * Mathf.Sin(local * Mathf.PI * 2f * 3f) * envelope;
                        bob = -0.012f * envelope;
                        break;
                }

                // The move ends once normalised time reaches 1, after this call's pose is
                // computed.
                if (t >= 1f) m_move = Move.None;
            }

            // Doze nod, lowering and swell are added on top of any move.
            float drowsy = Mathf.SmoothStep(0f, 1f, m_doze);
            const float nodDeg = 14f;
            const float lower = 0.02f;
            const float dozeSwell = 0.06f;
            const float flatten = 0.08f;
            pitch += nodDeg * drowsy;
            bob -= lower * drowsy;
            puff = Vector3.Scale(puff, new Vector3(1f + dozeSwell * drowsy, 1f - flatten * drowsy, 1f + dozeSwell * drowsy));

            Turn = Quaternion.Euler(pitch, preen, lean);
            // Lift scales with species size, so larger birds sink further.
            Lift = bob * m_size;
            Puff = puff;
        }

        /// <summary>
        /// True only when EnvMan exists and it is night or the current environment is wet.
        /// </summary>
        public static bool SleepyWeather()
        {
            EnvSetup setup = EnvMan.instance?.GetCurrentEnvironment();
            return EnvMan.instance != null && (EnvMan.IsNight() || setup != null && setup.m_isWet);
        }
    }
}
