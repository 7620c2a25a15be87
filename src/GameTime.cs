using UnityEngine;

namespace Birdheim;

// Game time in seconds, and the day's length.
internal static class GameTime
{
    public static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0;

    // One day's length, game seconds
    public static double DayLength => EnvMan.instance ? EnvMan.instance.m_dayLengthSec : 1800.0;
}
