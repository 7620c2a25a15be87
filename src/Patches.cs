using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Birdheim
{
  /// <summary>
  /// The game patches that let a companion bird be flown, with the view following it while the
  /// player's body stays where it is.
  /// </summary>
  internal static class Patches
  {
    private static bool IsCompanion(ZNetView nview)
    {
      return nview != null && nview.IsValid() && nview.GetZDO().GetLong(Companion.OwnerHash) != 0;
    }

    /// <summary>
    /// Whether the current frame keeps two areas alive: one around the flown bird and one around
    /// the player's body. Decided once per frame in <c>Player.LateUpdate</c>.
    /// </summary>
    public static bool Split { get; private set; }

    /// <summary>
    /// Every call to the zone manager's reference position in a method, replaced by a call to
    /// <paramref name="with"/>.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceReferencePosition(
      IEnumerable<CodeInstruction> code, MethodInfo with, MethodBase original)
    {
      MethodInfo referencePosition = AccessTools.Method(typeof(ZNet), nameof(ZNet.GetReferencePosition));

      List<CodeInstruction> result = new List<CodeInstruction>(code);
      int replaced = 0;

      foreach (CodeInstruction instruction in result)
      {
        if (!instruction.Calls(referencePosition))
          continue;

        instruction.opcode = OpCodes.Call;
        instruction.operand = with;
        replaced += 1;
      }

      Found(original, replaced);
      return result;
    }

    /// <summary>
    /// Every <c>component.transform.position</c> in a method, replaced by
    /// <see cref="Minimap_FollowTheBird.MapPosition"/>, which answers with the bird's position
    /// for the local player while the view is on the bird.
    /// </summary>
    private static IEnumerable<CodeInstruction> ThroughTheView(
      IEnumerable<CodeInstruction> code, MethodBase original)
    {
      int replaced = 0;
      MethodInfo transform = AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
      MethodInfo position = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
      MethodInfo mapPosition = AccessTools.Method(typeof(Minimap_FollowTheBird), nameof(Minimap_FollowTheBird.MapPosition));

      List<CodeInstruction> result = new List<CodeInstruction>(code);

      for (int i = 0; i + 1 < result.Count; i++)
      {
        if (!result[i].Calls(transform) || !result[i + 1].Calls(position))
          continue;

        result[i].opcode = OpCodes.Call;
        result[i].operand = mapPosition;

        result[i + 1].opcode = OpCodes.Nop;
        result[i + 1].operand = null;

        replaced += 1;
      }

      Found(original, replaced);
      return result;
    }

    /// <summary>
    /// A transpiler that found nothing to replace is reported: the game or another mod changed
    /// the method, and it now behaves as the game's own.
    /// </summary>
    private static void Found(MethodBase original, int replaced)
    {
      if (replaced == 0)
        BirdheimPlugin.Log.LogWarning(
          $"patch: nothing to change in {original?.DeclaringType?.Name}.{original?.Name} (a game update or another mod?): it works as the game's own");
    }

    /// <summary>
    /// The birds' own update: companions steer themselves, wild birds may be tamed, and sparrows
    /// live their own lives.
    /// </summary>
    [HarmonyPatch(typeof(RandomFlyingBird), "CustomFixedUpdate")]
    private static class RandomFlyingBird_CustomFixedUpdate
    {
      /// <summary>What kind of bird this update belongs to, for the postfix.</summary>
      private enum Found: byte { Other, Wild, Sparrow, SparrowDown }

      private static bool Prefix(RandomFlyingBird __instance, float dt,
        out Found __state)
      {
        __state = Found.Other;

        ZNetView nview = __instance.m_nview;
        if (nview == null || !nview.IsValid())
          return true;

        ZDO zdo = nview.GetZDO();
        bool sparrow = Sparrow.Is(zdo);

        if (nview.IsOwner())
        {
          if (zdo.GetLong(Companion.OwnerHash) != 0)
          {
            // A companion with its own controller steers itself: the game's update is skipped.
            if (__instance.GetComponent<Companion>() != null)
              return false;
          }
          else
          {
            bool landed = zdo.GetBool(ZDOVars.s_landed);

            if (landed)
              Taming.BeforeUpdate(__instance, zdo);

            __state = !sparrow ? Found.Wild: landed ? Found.SparrowDown: Found.Sparrow;
          }
        }
        else if (zdo.GetLong(Companion.OwnerHash) != 0)
        {
          // A companion that is not owned here must not pick a new random course.
          __instance.m_randomNoiseTimer = Mathf.Max(__instance.m_randomNoiseTimer, 1f);
        }

        if (sparrow)
          Sparrow.TakeTurns(__instance, dt);

        return true;
      }

      private static void Postfix(RandomFlyingBird __instance, float dt, Found __state)
      {
        if (__state == Found.Other || !__instance.m_nview.IsValid())
          return;

        if (__state != Found.Wild)
          SparrowLife.AfterUpdate(__instance, dt, __state == Found.SparrowDown);

        Taming.AfterUpdate(__instance, dt);
      }
    }

    /// <summary>
    /// The bird's sounds, and for companions the components that make them one.
    /// </summary>
    [HarmonyPatch(typeof(RandomFlyingBird), "Awake")]
    private static class RandomFlyingBird_Awake
    {
      private static void Postfix(RandomFlyingBird __instance)
      {
        // Every kind of bird, the game's own included.
        BirdSounds.Register(__instance);

        // From here on, only companions.
        if (!IsCompanion(__instance.m_nview))
          return;

        Companion.ApplyVisualOffset(__instance);

        CompanionHover.Attach(__instance.gameObject);
        BirdLight.Attach(__instance.gameObject);
        CargoLook.Attach(__instance.gameObject);
        GearLook.Attach(__instance.gameObject);
        ShoulderView.Attach(__instance.gameObject);
      }
    }

    /// <summary>
    /// A companion is not damaged by the game.
    /// </summary>
    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    private static class Destructible_Damage
    {
      private static bool Prefix(Destructible __instance)
      {
        return !IsCompanion(__instance.m_nview);
      }
    }

    /// <summary>
    /// A companion never dies of damage: a hit while flown ends the flight, and a hit while it
    /// is away makes it take off.
    /// </summary>
    [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
    private static class Destructible_RPC_Damage
    {
      private static bool Prefix(Destructible __instance)
      {
        if (!IsCompanion(__instance.m_nview))
          return true;

        Companion companion = __instance.GetComponent<Companion>();
        if (companion != null)
        {
          if (companion.IsControlled)
            BirdFlight.Stop(BirdFlight.End.Crash);

          else if (companion.State == Companion.Mode.Perched)
            companion.TakeOff(companion.GoingHome ? Companion.Goal.ToRoost: Companion.Goal.Escape, true);
        }

        return false;
      }
    }

    /// <summary>
    /// No input to the body while the bird is flown.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    private static class PlayerController_TakeInput
    {
      private static void Postfix(ref bool __result)
      {
        if (BirdFlight.Active && !Faults.FlightBroken)
          __result = false;
      }
    }

    /// <summary>
    /// No input to the local player while the bird is flown.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    private static class Player_TakeInput
    {
      private static void Postfix(Player __instance, ref bool __result)
      {
        if (BirdFlight.Active && !Faults.FlightBroken &&
          __instance == Player.m_localPlayer)
          __result = false;
      }
    }

    /// <summary>
    /// Nothing is hovered over while the camera is on the bird.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
    private static class Player_FindHoverObject
    {
      private static bool Prefix(out GameObject hover, out Character hoverCreature)
      {
        hover = null;
        hoverCreature = null;
        return !BirdFlight.CameraOnBird;
      }
    }

    /// <summary>
    /// The guardian power key is left to the bird where the bird uses it.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
    private static class Player_StartGuardianPower
    {
      private static bool Prefix(Player __instance, ref bool __result)
      {
        if (__instance != Player.m_localPlayer || !CompanionHover.StayKeyOnBird(__instance))
          return true;

        __result = false;
        return false;
      }
    }

    /// <summary>
    /// A hit on the local player is noted, and ends a flight.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnDamaged))]
    private static class Player_OnDamaged
    {
      private static void Postfix(Player __instance, HitData hit)
      {
        if (__instance != Player.m_localPlayer || hit.GetTotalDamage() <= 0.5f)
          return;

        Companion.LastHitTime = Time.time;

        if (BirdFlight.Active)
          BirdFlight.Stop(BirdFlight.End.Hurt);
      }
    }

    /// <summary>
    /// Decides once per frame whether the world is kept around both the bird and the body, and
    /// moves the zone manager's reference position to the bird while it is.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.LateUpdate))]
    private static class Player_LateUpdate
    {
      private static void Postfix(Player __instance)
      {
        if (__instance != Player.m_localPlayer)
          return;

        Companion flown = Companion.Local;

        bool split = flown != null && ZNet.instance != null &&
          !__instance.InInterior() && BirdFlight.CameraOnBird &&
          !LoadingGuard.SingleArea;

        // The second area: the body while split, otherwise where a kept bird arrives, if any.
        Vector3? elsewhere = split
          ? new Vector3?(__instance.transform.position)
          : (KeptBird.Arrival(out Vector3 body) ? new Vector3?(body): null);
        TwoAreas.Set(elsewhere);

        if (split)
          ZNet.instance.SetReferencePosition(flown.transform.position);

        if (split != Patches.Split)
          TwoAreas.Drain();

        Patches.Split = split;
      }
    }

    /// <summary>
    /// While the bird is flown or kept, its ZDO is owned here if no one owns it.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
    private static class ZDOMan_ReleaseNearbyZDOS
    {
      private static void Postfix()
      {
        Companion flown = Companion.Local;
        if (flown == null || flown.NView == null || !flown.NView.IsValid())
          return;

        if (!BirdFlight.Active && !KeptBird.Kept(out _))
          return;

        ZDO zdo = flown.NView.GetZDO();
        if (!zdo.HasOwner())
          zdo.SetOwner(ZDOMan.GetSessionID());
      }
    }

    /// <summary>
    /// The player's weather effects come from where the body is, not from where the bird is.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
    private static class Player_UpdateEnvStatusEffects
    {
      private static void Prefix(Player __instance, out bool[] __state)
      {
        __state = null;

        EnvSetup weather;
        if (__instance != Player.m_localPlayer ||
          !BodyWeather.Swapped(__instance.transform.position, out weather))
          return;

        __state = new bool[]
        {
          EnvMan.s_isCold,
          EnvMan.s_isFreezing,
          EnvMan.s_isWet
        };

        EnvMan.s_isCold = BodyWeather.Cold(weather);
        EnvMan.s_isFreezing = BodyWeather.Freezing(weather);
        EnvMan.s_isWet = weather.m_isWet;
      }

      private static void Postfix(bool[] __state)
      {
        if (__state == null)
          return;

        EnvMan.s_isCold = __state[0];
        EnvMan.s_isFreezing = __state[1];
        EnvMan.s_isWet = __state[2];
      }
    }

    /// <summary>
    /// The bond with the bird is written before the player is saved.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    private static class Player_Save
    {
      private static void Prefix(Player __instance)
      {
        Bond.BeforeSave(__instance);
      }
    }

    /// <summary>
    /// Random events are decided around the body.
    /// </summary>
    [HarmonyPatch(typeof(RandEventSystem), "RefreshPlayerEventData")]
    private static class RandEventSystem_RefreshPlayerEventData
    {
      private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> code, MethodBase __originalMethod)
      {
        return ReplaceReferencePosition(code,
          AccessTools.Method(typeof(RandEventSystem_RefreshPlayerEventData), nameof(Body)),
          __originalMethod);
      }

      /// <summary>The body's position while split, otherwise the game's reference position.</summary>
      public static Vector3 Body(ZNet net)
      {
        return Patches.Split && Player.m_localPlayer != null
          ? Player.m_localPlayer.transform.position
          : net.GetReferencePosition();
      }
    }

    /// <summary>
    /// Reflections are updated around the camera while it is on the bird.
    /// </summary>
    [HarmonyPatch(typeof(ReflectionUpdate), "UpdateReflection")]
    private static class ReflectionUpdate_UpdateReflection
    {
      private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> code, MethodBase __originalMethod)
      {
        return ReplaceReferencePosition(code,
          AccessTools.Method(typeof(ReflectionUpdate_UpdateReflection), nameof(View)),
          __originalMethod);
      }

      public static Vector3 View(ZNet net)
      {
        Camera camera = Utils.GetMainCamera();
        return BirdFlight.CameraOnBird && camera != null
          ? camera.transform.position
          : net.GetReferencePosition();
      }
    }

    /// <summary>
    /// The map follows the bird while the camera is on it.
    /// </summary>
    [HarmonyPatch]
    private static class Minimap_FollowTheBird
    {
      private static IEnumerable<MethodBase> TargetMethods()
      {
        yield return AccessTools.Method(typeof(Minimap), nameof(Minimap.UpdateMap));
        yield return AccessTools.Method(typeof(Minimap), nameof(Minimap.UpdatePlayerMarker));
        yield return AccessTools.Method(typeof(Minimap), nameof(Minimap.TouchZoom));
        yield return AccessTools.Method(typeof(Minimap), nameof(Minimap.ShowPointOnMap));
      }

      private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> code, MethodBase __originalMethod)
      {
        return ThroughTheView(code, __originalMethod);
      }

      /// <summary>
      /// The bird's position for the local player while the camera is on the bird, otherwise the
      /// component's own.
      /// </summary>
      public static Vector3 MapPosition(Component c)
      {
        Companion flown = Companion.Local;
        return BirdFlight.CameraOnBird && flown != null && c == Player.m_localPlayer
          ? flown.transform.position
          : c.transform.position;
      }
    }

    /// <summary>
    /// Enemy huds are shown around the bird while the camera is on it.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.LateUpdate))]
    private static class EnemyHud_LateUpdate
    {
      private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> code, MethodBase __originalMethod)
      {
        return ThroughTheView(code, __originalMethod);
      }
    }

    /// <summary>
    /// The biome shown on the map is the one under the bird while the camera is on it.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateBiome))]
    private static class Minimap_UpdateBiome
    {
      private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> code, MethodBase __originalMethod)
      {
        MethodInfo currentBiome = AccessTools.Method(typeof(Player), nameof(Player.GetCurrentBiomeData));
        MethodInfo below = AccessTools.Method(typeof(Minimap_UpdateBiome), nameof(Below));

        List<CodeInstruction> result = new List<CodeInstruction>(code);
        int replaced = 0;

        foreach (CodeInstruction instruction in result)
        {
          if (!instruction.Calls(currentBiome))
            continue;

          instruction.opcode = OpCodes.Call;
          instruction.operand = below;
          replaced += 1;
        }

        Found(__originalMethod, replaced);
        return result;
      }

      public static BiomeSector Below(Player player)
      {
        Companion flown = Companion.Local;
        return BirdFlight.CameraOnBird && flown != null && WorldGenerator.instance != null
          ? WorldGenerator.instance.GetBiomeSector(flown.transform.position, false)
          : player.GetCurrentBiomeData();
      }
    }

    /// <summary>
    /// Clutter, light levels of detail and the follow object treat a camera on the bird as the
    /// game treats its free-fly camera.
    /// </summary>
    [HarmonyPatch]
    private static class DrawnAroundTheView
    {
      private static IEnumerable<MethodBase> TargetMethods()
      {
        yield return AccessTools.Method(typeof(ClutterSystem), nameof(ClutterSystem.LateUpdate));
        yield return AccessTools.Method(typeof(LightLod), nameof(LightLod.GetLightReferencePoint));
        yield return AccessTools.Method(typeof(FollowPlayer), nameof(FollowPlayer.LateUpdate));
      }

      private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> code, MethodBase __originalMethod)
      {
        MethodInfo freeFly = AccessTools.Method(typeof(GameCamera), nameof(GameCamera.InFreeFly));
        MethodInfo viewAway = AccessTools.Method(typeof(DrawnAroundTheView), nameof(ViewAway));

        List<CodeInstruction> result = new List<CodeInstruction>(code);
        int replaced = 0;

        foreach (CodeInstruction instruction in result)
        {
          if (!instruction.Calls(freeFly))
            continue;

          instruction.operand = viewAway;
          replaced += 1;
        }

        Found(__originalMethod, replaced);
        return result;
      }

      public static bool ViewAway()
      {
        return GameCamera.InFreeFly() || BirdFlight.CameraOnBird;
      }
    }

    /// <summary>
    /// The flight camera, applied after the game's own camera update.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
    private static class GameCamera_UpdateCamera
    {
      [HarmonyPriority(Priority.First)]
      private static void Prefix()
      {
        CameraScope.Enter(BirdFlight.Blend > 0f);
      }

      [HarmonyPriority(Priority.Last)]
      private static void Postfix(GameCamera __instance, float dt)
      {
        try
        {
          BirdFlight.ApplyCamera(__instance, dt);
        }

        catch (Exception thrown)
        {
          Faults.Report("the flight camera", thrown);
        }
      }

      /// <summary>The scope is closed at any exit of the method.</summary>
      [HarmonyPriority(Priority.Last)]
      private static void Finalizer()
      {
        CameraScope.Exit();
      }
    }
    
    [HarmonyPatch(typeof(Player), nameof(Player.InCutscene))]
    private static class Player_InCutscene
    {
      private static void Postfix(Player __instance, ref bool __result)
      {
        // While the camera scope is active, the local player counts as in a cutscene.
        if (CameraScope.Active && __instance == Player.m_localPlayer)
          __result = true;
      }
    }

    /// <summary>
    /// The audio listener moves to the camera once the view is mostly on the bird.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateListner")]
    private static class GameCamera_UpdateListner
    {
      private static void Postfix(GameCamera __instance)
      {
        if (BirdFlight.Blend > 0.5f && __instance.m_listner != null)
          __instance.m_listner.transform.position = __instance.transform.position;
      }
    }
  }
}
