/*
 * Counts failures for each named step and logs the first one and every 300th after it. While the
 * bird's flight is active or still blending out, failures less than 2 s apart form a streak. The
 * third in a streak stops the flight, and the sixth sets FlightBroken. FlightBroken stays set
 * until FlightStarted or Reset clears it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Birdheim;

/// <summary>
/// Decides what to do when the code under the flight throws.
///
/// Every throw is counted and logged. When throws keep coming while a flight
/// runs or blends out, the flight is ended, so the player is not left with a
/// broken flight.
/// </summary>
internal static class Faults
{
    /// <summary>Throws by step, for the log to say how often a thing failed.</summary>
    private static readonly Dictionary<string, int> s_counts = new();

    /// <summary>
    /// Throws during the flight that followed each other closely.
    /// </summary>
    private static int s_flightFaults;

    private static float s_flightFaultAt = -99f;

    /// <summary>Seconds within which a throw counts as following the last one.</summary>
    private const float FlightFaultWindow = 2f;

    /// <summary>Throws in a row that end the flight.</summary>
    private const int FlightFaultsCount = 3;

    /// <summary>Throws in a row after which the flight counts as broken.</summary>
    private const int FlightFaultsGiveUp = 6;

    /// <summary>Whether the flight kept failing after it was ended.</summary>
    public static bool FlightBroken { get; private set; }

    /// <summary>
    /// Counts a throw, logs the first and then some, and ends the flight when throws keep coming during it.
    /// </summary>
    public static void Report(string step, System.Exception e)
    {
        s_counts.TryGetValue(step, out var count);
        s_counts[step] = ++count;
        if (count == 1 || count % 300 == 0) BirdheimPlugin.Log.LogError($"{step} failed ({count}x): {e}");

        if (!BirdFlight.Active && BirdFlight.Blend <= 0f) return;
        // A throw while still blending out of the flight counts as well.
        s_flightFaults = UnityEngine.Time.time - s_flightFaultAt < FlightFaultWindow ? s_flightFaults + 1 : 1;
        s_flightFaultAt = UnityEngine.Time.time;
        if (s_flightFaults < FlightFaultsCount) return;

        try { if (BirdFlight.Active) BirdFlight.Stop(BirdFlight.End.Unknown); }
        catch (System.Exception stop) { BirdheimPlugin.Log.LogError($"the flight could not be ended: {stop.Message}"); }

        if (s_flightFaults >= FlightFaultsGiveUp && !FlightBroken)
        {
            FlightBroken = true;
            BirdheimPlugin.Log.LogError("the flight keeps failing: the view and the controls given back to the player");
        }
    }

    /// <summary>Called when a flight begins: the count starts again.</summary>
    public static void FlightStarted()
    {
        FlightBroken = false;
        s_flightFaults = 0;
    }

    /// <summary>Called when the game unloads: nothing from before should decide anything now.</summary>
    public static void Reset()
    {
        s_counts.Clear();
        FlightBroken = false;
        s_flightFaults = 0;
    }
}
