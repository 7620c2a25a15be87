/*
 * When a type looked up by name at runtime is present, Harmony patches two of its static methods.
 * A postfix on its zone-set build forces the 3×3 zones around TwoAreas.Local into its near set and
 * out of its distant set. A prefix on its queued-object destroy drops each ZDO that
 * Safeguards.Protected lists from its pending-removal dictionary. BodyArea resets the type's cache
 * flag only when the body's zone changes, so the sets are rebuilt and the postfix runs again.
 * BodyArea does nothing until Install has set Active.
 */
#pragma warning disable Harmony003

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Birdheim
{
    /// <summary>
    /// Works with Valheim Performance Optimizations: keeps the zones around the resting body in its
    /// active sets and keeps protected objects out of its removal queue.
    /// </summary>
    internal static class PerformanceOptimizationsCompat
    {
        public const string Guid = "dev.ontrigger.vpo";

        public static bool Active { get; private set; }

        private const string TypeName = "ValheimPerformanceOptimizations.Patches.ObjectManagement.ZNetSceneObjectManagementPatch";

        private static HashSet<Vector2s> s_nextNear;
        private static HashSet<Vector2s> s_nextDistant;
        private static IDictionary s_pendingRemoval;
        private static FieldInfo s_cacheInitialized;
        private static Vector2s? s_bodyZone;

        public static void Install(Harmony harmony)
        {
            // Active is cleared first, so an absent or unexpected type leaves every hook off.
            Active = false;
            Type type = AccessTools.TypeByName(TypeName);
            if (type == null)
            {
                return;
            }
            MethodInfo build = AccessTools.Method(type, "BuildActiveZoneSets");
            s_nextNear = AccessTools.Field(type, "NextNearZones")?.GetValue(null) as HashSet<Vector2s>;
            s_nextDistant = AccessTools.Field(type, "NextDistantZones")?.GetValue(null) as HashSet<Vector2s>;
            s_cacheInitialized = AccessTools.Field(type, "_cacheInitialized");
            // AfterBuild writes into both sets and BodyArea writes false into the flag by
            // reflection. If any of these is missing, or the flag is not a bool, nothing is
            // patched and Active stays false.
            if (build == null || s_nextNear == null || s_nextDistant == null || s_cacheInitialized == null || s_cacheInitialized.FieldType != typeof(bool))
            {
                BirdheimPlugin.Log.LogWarning("Valheim Performance Optimizations found, but not as known: the kneeling body's area may be unloaded in a flight");
                return;
            }
            harmony.Patch(build, postfix: new HarmonyMethod(AccessTools.Method(typeof(PerformanceOptimizationsCompat), nameof(AfterBuild))));
            MethodInfo destroy = AccessTools.Method(type, "DestroyQueuedObjects");
            s_pendingRemoval = AccessTools.Field(type, "PendingRemovalObjects")?.GetValue(null) as IDictionary;
            // The removal hook is optional: without it Active still becomes true and only the zone
            // sets are kept.
            if (destroy != null && s_pendingRemoval != null)
            {
                harmony.Patch(destroy, prefix: new HarmonyMethod(AccessTools.Method(typeof(PerformanceOptimizationsCompat), nameof(BeforeDestroy))));
            }
            else
            {
                BirdheimPlugin.Log.LogWarning("Valheim Performance Optimizations: its removal queue not as known - a bird far away may be replaced by a new one");
            }
            Active = true;
            // With no zone remembered, the first BodyArea call that has a body counts as a change
            // and resets the cache.
            s_bodyZone = null;
            BirdheimPlugin.Log.LogInfo("Valheim Performance Optimizations: the kneeling body's area goes into its object pass");
        }

        /// After the active zone sets are built: the body's zone and the eight around it are made near.
        private static void AfterBuild()
        {
            // With no area, both sets are left exactly as they were built.
            Vector3? area = TwoAreas.Local;
            if (area == null)
            {
                return;
            }
            Vector2s zone = ZoneSystem.GetZone(area.Value);
            for (int z = -1; z <= 1; z++)
            {
                for (int x = -1; x <= 1; x++)
                {
                    // Example: body zone (5, -3) gives x from 4 to 6 and y from -4 to -2, nine
                    // zones in all.
                    var around = new Vector2s((short)(zone.x + x), (short)(zone.y + z));
                    s_nextNear.Add(around);
                    s_nextDistant.Remove(around);
                }
            }
        }

        /// Protected objects are taken out of the removal queue before it is worked off.
        private static readonly List<ZDO> s_protected = new List<ZDO>();

        private static void BeforeDestroy()
        {
            if (s_pendingRemoval == null || s_pendingRemoval.Count == 0)
            {
                return;
            }
            // The list is shared between passes and is cleared so that objects protected last time
            // are not removed from the queue again.
            s_protected.Clear();
            Safeguards.Protected(s_protected);
            foreach (ZDO zdo in s_protected)
            {
                s_pendingRemoval.Remove(zdo.m_uid);
            }
        }

        /// When the body's zone changes, the optimization's zone cache is reset so it builds anew.
        public static void BodyArea(Vector3? body)
        {
            if (!Active)
            {
                return;
            }
            Vector2s? zone = body != null ? ZoneSystem.GetZone(body.Value) : (Vector2s?)null;
            // Nullable comparison treats two nulls as equal, so repeated calls with no body do
            // nothing.
            if (zone == s_bodyZone)
            {
                return;
            }
            s_bodyZone = zone;
            // A reflection failure is logged and not thrown, so the caller goes on.
            try
            {
                s_cacheInitialized.SetValue(null, false);
            }
            catch (Exception ex)
            {
                BirdheimPlugin.Log.LogWarning("Valheim Performance Optimizations: its cache not reset (" + ex.Message + ")");
            }
        }

        public static void Uninstall()
        {
            if (Active)
            {
                // BodyArea returns early once Active is false, so it has to run before the flag is
                // cleared for the null zone to trigger a last cache reset.
                BodyArea(null);
            }
            Active = false;
        }
    }
}
