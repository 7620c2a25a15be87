using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Birdheim;

/// <summary>
/// Applies the patch classes and records which did not take, for the feature
/// guards and the report. It is the one place that knows which patches
/// flying and two-area takeoffs depend on.
/// </summary>
internal static class PatchHealth
{
    private static readonly HashSet<string> s_failed = new();
    public static IReadOnlyCollection<string> Failed => s_failed;

    /// <summary>The patches flying itself needs.</summary>
    private static readonly string[] FlightNeeds =
    {
        "Patches+GameCamera_UpdateCamera", "Patches+Player_LateUpdate",
        "Patches+PlayerController_TakeInput", "Patches+Player_TakeInput"
    };

    /// <summary>Prefixes of the patch classes two-area takeoffs need.</summary>
    private static readonly string[] TwoAreaNeeds = { "TwoAreas+", "Patches+ZDOMan_ReleaseNearbyZDOS" };

    /// <summary>
    /// Applies every class in this plugin's assembly. A class whose target
    /// cannot be resolved is left out on its own and recorded, instead of
    /// taking the whole mod down.
    /// </summary>
    public static void PatchAll(Harmony harmony, Assembly assembly)
    {
        s_failed.Clear();
        foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
        {
            try
            {
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception e)
            {
                var name = Name(type);
                s_failed.Add(name);
                BirdheimPlugin.Log.LogError($"patch {name} not applied, left out: {(e.InnerException ?? e).Message}");
            }
        }
        if (s_failed.Count > 0)
            BirdheimPlugin.Log.LogWarning($"{s_failed.Count} patch(es) not applied: {string.Join(", ", s_failed)}"
                + (FlightMissing ? " - flying is off" : TwoAreasMissing ? " - flights stay near the body" : ""));
    }

    private static string Name(Type type) => type.FullName?.Replace("Birdheim.", "") ?? type.Name;

    /// <summary>
    /// Whether flying itself is off.
    /// </summary>
    public static bool FlightMissing => FlightNeeds.Any(s_failed.Contains);

    /// <summary>
    /// Whether two-area takeoffs are off.
    /// </summary>
    public static bool TwoAreasMissing => s_failed.Any(failed => TwoAreaNeeds.Any(need => failed.StartsWith(need, StringComparison.Ordinal)));
}
