/*
 * Starts and stops the mod and drives its per-frame work. Install sets up the parts in a fixed
 * sequence and creates a runner object that survives scene loads. It subscribes to the BirdLight
 * setting, adopts the local player if one already exists, then refreshes looks and sounds before
 * installing server settings. The runner calls three fixed tables of named steps from Unity's
 * Update, LateUpdate and FixedUpdate, catching each step's exception so one failure never skips
 * the rest. Uninstall unloads the parts, destroys leftover mod components in the scene, unhooks
 * the setting handler and destroys the runner.
 */
using UnityEngine;

namespace Birdheim;

// Where the mod starts and stops.
internal static class Runtime
{
    /// <summary>
    /// The object carrying the Runner; null before Install and after Uninstall.
    /// </summary>
    private static GameObject s_runner;

    // Starts.
    public static void Install()
    {
        Perches.Init();
        Birdsight.AddWords();

        HousePiece.Install();
        Sparrow.Install();

        GearItems.Ensure();
        BandItem.Ensure();

        s_runner = new GameObject("Birdheim_Runner");
        // Kept across scene loads so the steps keep running until Uninstall destroys it.
        Object.DontDestroyOnLoad(s_runner);
        s_runner.AddComponent<Runner>();

        // Removed again in Uninstall, so later setting changes no longer refresh the light.
        Settings.BirdLight.SettingChanged += OnBirdLightChanged;

        // Only a player already present at install time is adopted here.
        if (Player.m_localPlayer != null)
        {
            Bond.Adopt(Player.m_localPlayer);
        }

        BirdLight.Refresh();
        CargoLook.Refresh();
        GearLook.Refresh();
        CompanionHover.AttachLoaded();
        BirdSounds.RegisterLoaded();
        ServerConfig.Install();
    }

    private static void OnBirdLightChanged(object sender, System.EventArgs e)
    {
        BirdLight.Refresh();
    }

    // Ends, back to the menu.
    public static void Uninstall()
    {
        BirdFlight.Stop(BirdFlight.End.Voluntary);
        FirstPersonMods.Uninstall();
        Meditation.Uninstall();
        TwoAreas.Set(null);
        BodyAboard.Unload();
        Cargo.Unload();
        Gear.Unload();
        Herbalist.Unload();
        ArrowGuard.Unload();
        Talon.Unload();
        GearItems.Uninstall();
        BandItem.Uninstall();
        CargoLook.Unload();
        GearLook.Unload();
        Bond.Unload();
        KnownLand.Unload();
        Flock.Unload();
        BirdHouse.UnregisterAnswers();
        HousePiece.Uninstall();
        Sparrow.Uninstall();
        Finds.Clear();
        FlightHud.Remove();
        BirdPanel.Remove();
        Portrait.Clear();
        Taming.Clear();
        // Only the Companion components are destroyed, not their game objects; the search is
        // unsorted.
        foreach (Companion companion in Object.FindObjectsByType<Companion>(FindObjectsSortMode.None))
        {
            Object.Destroy(companion);
        }

        CompanionHover.RemoveAll();
        foreach (BirdLight light in Object.FindObjectsByType<BirdLight>(FindObjectsSortMode.None))
        {
            Object.Destroy(light);
        }

        foreach (ShoulderFeet feet in Object.FindObjectsByType<ShoulderFeet>(FindObjectsSortMode.None))
        {
            Object.Destroy(feet);
        }

        ShoulderSurface.Clear();

        Settings.BirdLight.SettingChanged -= OnBirdLightChanged;
        Whistle.Unload();
        ServerConfig.Uninstall();
        BirdMarker.Remove();
        FlownMarkers.Unload();
        Safeguards.Unload();
        Faults.Reset();
        ShoulderMark.Remove();
        MapReach.Remove();
        Icons.Unload();
        Petting.Unload();
        BirdSounds.Unload();
        Legacy.Clear();
        foreach (ShoulderView shown in Object.FindObjectsByType<ShoulderView>(FindObjectsSortMode.None))
        {
            // DestroyImmediate removes these at once instead of at the end of the frame.
            Object.DestroyImmediate(shown);
        }

        // Cleared only after the Companion components have been destroyed.
        Companion.Local = null;
        // Unity's overloaded null check also treats an already destroyed runner as null, so it is
        // not destroyed twice.
        if (s_runner != null)
        {
            Object.Destroy(s_runner);
        }

        s_runner = null;
    }

    // Runs the mod's steps each frame in one order; a failing step is reported and the
    // rest go on.
    private sealed class Runner : MonoBehaviour
    {
        private void Update()
        {
            // Read once, so every step in this frame sees the same delta.
            float delta = Time.deltaTime;
            foreach ((string name, System.Action<float> step) in s_update)
            {
                try
                {
                    step(delta);
                }
                catch (System.Exception failure)
                {
                    // The step's name goes with the exception, and the loop moves on to the next
                    // step.
                    Faults.Report(name, failure);
                }
            }
        }

        private void LateUpdate()
        {
            RunAll(s_late);
        }

        private void FixedUpdate()
        {
            RunAll(s_fixed);
        }

        /// <summary>
        /// The same catch-and-continue loop as Update, for steps that take no delta.
        /// </summary>
        private static void RunAll((string Name, System.Action Step)[] steps)
        {
            foreach ((string name, System.Action step) in steps)
            {
                try
                {
                    step();
                }
                catch (System.Exception failure)
                {
                    Faults.Report(name, failure);
                }
            }
        }

        // The bird's whole update in one order.
        private static readonly (string Name, System.Action<float> Step)[] s_update =
        {
            ("ServerConfig", _ => ServerConfig.Update()),
            ("Bond", Bond.Update),
            ("Taming", Taming.Update),
            ("BirdFlight", BirdFlight.Update),
            ("Cargo", Cargo.Update),
            ("Herbalist", Herbalist.Update),
            ("ArrowGuard", ArrowGuard.Update),
            ("Talon", Talon.Update),
            ("KnownLand", KnownLand.Update),
            ("Meditation", Meditation.Update),
            ("FlightHud", FlightHud.Update),
            ("BirdPanel", _ => BirdPanel.Update()),
            ("BirdMarker", _ => BirdMarker.Update()),
            ("Safeguards", _ => Safeguards.Update()),
            ("FlownMarkers", FlownMarkers.Update),
            ("CompanionHover", _ => CompanionHover.UpdateStayKey()),
            ("Flock", Flock.Update),
            ("ShoulderMark", ShoulderMark.Update),
        };

        /// <summary>
        /// Unity calls LateUpdate after every Update in the frame, so MapReach sees the frame's
        /// Update results.
        /// </summary>
        private static readonly (string Name, System.Action Step)[] s_late =
        {
            ("MapReach", MapReach.LateUpdate),
        };

        /// <summary>
        /// FixedUpdate runs on the physics timestep, so these steps may run zero, one or several
        /// times in a frame.
        /// </summary>
        private static readonly (string Name, System.Action Step)[] s_fixed =
        {
            ("ArrowGuard.Fixed", ArrowGuard.FixedUpdate),
            ("BodyAboard", BodyAboard.FixedUpdate),
        };
    }
}
