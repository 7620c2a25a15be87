using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Birdheim;

/// <summary>
/// Whether a flight may take Birdheim beyond one loaded area.
///
/// Another mod's patches on the game's object creation and release, or a
/// missing second-area patch of Birdheim's own, keep flights inside one
/// loaded area, within <see cref="Reach"/> of the body.
/// </summary>
internal static class LoadingGuard
{
    /// <summary>
    /// How far a flight's destination may lie from the body while flights are
    /// held in one area.
    /// </summary>
    public const float Reach = 100f;

    private static float s_checkedAt = -99f;
    private static bool s_single;
    private static string s_why = "";
    private static bool s_told;

    /// <summary>
    /// Whether a flight may not reach beyond the player's own area, so the
    /// destination is held inside <see cref="Reach"/>. Checked at most every
    /// few seconds.
    /// </summary>
    public static bool SingleArea
    {
        get
        {
            if (Time.time - s_checkedAt > 5f) Check();
            return s_single;
        }
    }

    /// <summary>The patches that force one area, for the report that names them.</summary>
    public static string Why => s_why;

    private static void Check()
    {
        s_checkedAt = Time.time;
        var holding = new List<string>();
        if (PatchHealth.TwoAreasMissing) holding.Add("Birdheim's own second-area patches missing");

        // Prefixes and transpilers on these methods are what holds an area
        // back, except those of known owners.
        foreach (var original in new MethodBase[]
        {
            AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects)),
            AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects)),
            AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))
        })
        {
            var info = original != null ? Harmony.GetPatchInfo(original) : null;
            var outsiders = info != null
                ? info.Prefixes.Concat(info.Transpilers).Where(p => !Known.Contains(p.owner))
                : null;
            if (outsiders == null) continue;
            foreach (var patch in outsiders)
            {
                // Performance Optimizations' patches are let through while its
                // compatibility is active.
                if (patch.owner == "dev.ontrigger.vpo" && PerformanceOptimizationsCompat.Active) continue;
                holding.Add($"{patch.owner} on {original.DeclaringType?.Name}.{original.Name}");
            }
        }

        var single = holding.Count > 0;
        var why = string.Join(", ", holding.Distinct());
        if (single && (!s_single || why != s_why))
            BirdheimPlugin.Log.LogWarning($"flights stay within {Reach:F0} m of the body, in one loaded area: {why}");
        s_single = single;
        s_why = why;
    }

    /// <summary>Owners of patches on the game that Birdheim expects to run alongside.</summary>
    private static readonly HashSet<string> Known = new() { "welmedex.birdheim", "MidnightsFX.ValheimCommunityPatch" };

    /// <summary>Tells the player once per session that flights are held close.</summary>
    public static void TellOnce(Player player)
    {
        if (!SingleArea || s_told || player == null) return;
        s_told = true;
        Bond.Tell(player, Loc.L("birdflight.short_reach_other_mod"));
    }
}
