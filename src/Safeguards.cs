using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Birdheim;

// Keeps the local character and its bird safe while the camera is away from the
// character: their objects are held in the send, and the character is respawned if its
// object is taken away during a flight.
internal static class Safeguards
{
    // Gone longer than this out of a flight, a knelt bird is no longer part of it.
    private const float After = 15f;

    private static bool s_respawn;
    private static float s_outAt = -99f;
    private static Vector3 s_lostAt;
    private static ZDOID s_lostId = ZDOID.None;
    private static bool s_told;
    private static readonly List<ZDO> s_protected = new List<ZDO>();

    // Set while the game's own respawn runs.
    private static bool s_respawning;

    public static bool Guarding => BirdFlight.CameraOnBird || Patches.Split || Time.time - s_outAt < After;

    public static void Update()
    {
        if (BirdFlight.CameraOnBird || Patches.Split)
        {
            s_outAt = Time.time;
            if (!s_told)
            {
                s_told = true;
                BirdheimPlugin.Log.LogInfo($"safeguard: {Hookers()}");
            }
        }

        if (!s_respawn)
        {
            return;
        }

        // The character came back: no respawn.
        if (Player.m_localPlayer != null)
        {
            s_respawn = false;
            return;
        }

        if (Game.instance == null || Game.instance.IsShuttingDown())
        {
            s_respawn = false;
            return;
        }

        s_respawn = false;

        // The flight is handed back first.
        if (BirdFlight.Active)
        {
            BirdFlight.Stop(BirdFlight.End.Lost);
        }

        // The lost character's object is taken away before the respawn, so no unowned
        // leftover stays behind.
        if (s_lostId != ZDOID.None)
        {
            ZDO lost = ZDOMan.instance?.GetZDO(s_lostId);
            if (lost is not null)
            {
                if (!lost.HasOwner())
                {
                    lost.SetOwner(ZDOMan.GetSessionID());
                }

                if (lost.IsOwner())
                {
                    ZDOMan.instance.DestroyZDO(lost);
                }
            }

            s_lostId = ZDOID.None;
        }

        // The character is cleared from the connection before the respawn.
        ZNet.instance?.SetCharacterID(ZDOID.None);

        BirdheimPlugin.Log.LogWarning($"safeguard: the character respawns where it knelt, {s_lostAt:F1}");
        Game.instance.RequestRespawn(0.5f, false);
    }

    // Adds the protected objects to the list the send walks.
    public static void Keep(List<ZDO> near)
    {
        if (near is null)
        {
            return;
        }

        s_protected.Clear();
        Protected(s_protected);
        foreach (ZDO zdo in s_protected)
        {
            Add(near, zdo);
        }
    }

    // What the send is asked to keep.
    public static void Protected(List<ZDO> into)
    {
        Companion bird = Companion.Local;
        bool birdLive = bird != null && bird.NView != null && bird.NView.IsValid();

        // The character and the bird while the camera is away from the character.
        if (Guarding)
        {
            Player player = Player.m_localPlayer;
            if (player != null && player.m_nview != null && player.m_nview.IsValid())
            {
                Add(into, player.m_nview.GetZDO());
            }

            if (birdLive)
            {
                Add(into, bird.NView.GetZDO());
            }
        }

        // The bird while it is kept.
        if (birdLive && KeptBird.Kept(out Companion _))
        {
            Add(into, bird.NView.GetZDO());
        }
    }

    private static void Add(List<ZDO> near, ZDO zdo)
    {
        if (zdo is not null && !near.Contains(zdo))
        {
            near.Add(zdo);
        }
    }

    // The other mods hooking the same loading.
    public static string Hookers()
    {
        System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
        foreach (System.Reflection.MethodBase method in new[]
                 {
                     AccessTools.Method(typeof(ZNetScene), "CreateDestroyObjects"),
                     AccessTools.Method(typeof(ZNetScene), "RemoveObjects"),
                     AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS"),
                     AccessTools.Method(typeof(ZDOMan), "FindSectorObjects", new[]
                      {
                          typeof(Vector2s), typeof(SimulationDistance), typeof(System.Collections.Generic.List<ZDO>),
                          typeof(System.Collections.Generic.List<ZDO>),
                      }),
                 })
        {
            if (method is null)
            {
                continue;
            }

            HarmonyLib.Patches info = Harmony.GetPatchInfo(method);
            if (info is null)
            {
                continue;
            }

            System.Collections.Generic.IEnumerable<string> others =
                info.Owners.Where(o => o != BirdheimPlugin.Guid);
            if (others.Any())
            {
                parts.Add($"{method.DeclaringType?.Name}.{method.Name}: {string.Join(", ", others)}");
            }
        }

        return parts.Count == 0
            ? "No other mod hooks the loading."
            : $"Other mods hooking the loading: {string.Join("; ", parts)}";
    }

    // Gone back to the menu.
    public static void Unload()
    {
        s_respawn = false;
        s_respawning = false;
    }

    // The local character's object being taken away during a flight.
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static class Player_OnDestroy
    {
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Guarding)
            {
                return;
            }

            Game game = Game.instance;

            // A death, the game shutting down, or the world closing is not this.
            if (__instance.IsDead() || game == null || game.IsShuttingDown() || ZNet.instance == null ||
                ZNetScene.instance == null)
            {
                return;
            }

            // The game's own respawn.
            if (s_respawning)
            {
                return;
            }

            PlayerProfile profile = game.GetPlayerProfile();
            if (profile is null)
            {
                return;
            }

            s_lostAt = __instance.transform.position;
            s_lostId = ZNet.instance.LocalPlayerCharacterID;
            BirdheimPlugin.Log.LogWarning(
                $"safeguard: the local player's object was taken away in a flight at {s_lostAt:F1}, not by a death or a logout. {Hookers()}");

            // The character's data is saved before the object goes.
            profile.SavePlayerData(__instance);

            // Where the character was, which is what its file records if the respawn is
            // not taken.
            profile.SetLogoutPoint(s_lostAt);
            s_respawn = true;
        }
    }

    // The game's own respawn is not a loss.
    [HarmonyPatch(typeof(Game), "_RequestRespawn")]
    private static class Game_RequestRespawn
    {
        private static void Prefix()
        {
            s_respawning = true;
        }

        private static void Finalizer()
        {
            s_respawning = false;
        }
    }
}
