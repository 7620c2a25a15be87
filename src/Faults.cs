/*
 * Counts failures for each named step and logs the first one and every 300th after it. While the
 * bird's flight is active or still blending out, failures less than 2 s apart form a streak. The
 * third in a streak stops the flight, and the sixth sets FlightBroken. FlightBroken stays set
 * until FlightStarted or Reset clears it.
 */
using System;
using System.Collections.Generic;

namespace Birdheim
{
    internal static class Faults
    {
        private static readonly Dictionary<string, int> s_counts = new Dictionary<string, int>();
        private static float s_flightFaultAt = -99f;
        private static int s_flightFaults;

        public static bool FlightBroken { get; private set; }

        public static void Report(string step, Exception e)
        {
            s_counts.TryGetValue(step, out var seen);
            s_counts[step] = ++seen;
            // For a step that fails every frame, this logs at counts 1, 300 and 600.
            if (seen == 1 || seen % 300 == 0)
            {
                BirdheimPlugin.Log.LogError($"{step} failed ({seen}x): {e}");
            }

            if (!BirdFlight.Active && BirdFlight.Blend <= 0f) return;
            // A gap of 2 s or more restarts the streak at 1.
            s_flightFaults = UnityEngine.Time.time - s_flightFaultAt < 2f ? s_flightFaults + 1 : 1;
            s_flightFaultAt = UnityEngine.Time.time;
            if (s_flightFaults < 3) return;

            try { if (BirdFlight.Active) BirdFlight.Stop(BirdFlight.End.Unknown); }
            catch (Exception stop) { BirdheimPlugin.Log.LogError("the flight could not be ended: " + stop.Message); }

            if (s_flightFaults >= 6 && !FlightBroken)
            {
                FlightBroken = true;
                BirdheimPlugin.Log.LogError("the flight keeps failing: the view and the controls given back to the player");
            }
        }

        public static void FlightStarted()
        {
            FlightBroken = false;
            s_flightFaults = 0;
        }

        public static void Reset()
        {
            s_counts.Clear();
            FlightBroken = false;
            s_flightFaults = 0;
        }
    }
}
