/*
 * Plugin entry point. Awake passes BepInEx's config, logger and plugin folder to Install. Install
 * stores the logger in Log, moves legacy config before binding settings, then creates one Harmony
 * instance named by Guid and applies the patches, compatibility hooks and runtime setup in turn.
 * Uninstall undoes these and clears the Harmony instance.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Birdheim
{
    [BepInPlugin(Guid, "Birdheim", Version)]
    [BepInDependency("dev.ontrigger.vpo", BepInDependency.DependencyFlags.SoftDependency)]
    public class BirdheimPlugin : BaseUnityPlugin
    {
        public const string  Guid    = "welmedex.birdheim";
        public const string  Version = "1.1.4";

        /// <summary>
        /// Set by Install; it stays null until then.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log;

        private static HarmonyLib.Harmony s_harmony;

        private void Awake()
        {
            Install(Config, Logger, System.IO.Path.GetDirectoryName(Info.Location));
        }

        public static void Install(BepInEx.Configuration.ConfigFile config, BepInEx.Logging.ManualLogSource logger,
            string pluginDirectory)
        {
            Log = logger;
            Legacy.MoveConfig(config);
            Settings.Bind(config);

            s_harmony = new HarmonyLib.Harmony(Guid);
            PatchHealth.PatchAll(s_harmony, typeof(BirdheimPlugin).Assembly);
            PerformanceOptimizationsCompat.Install(s_harmony);
            Runtime.Install();
            Log.LogInfo($"Birdheim {Version} loaded");
        }

        public static void Uninstall()
        {
            PerformanceOptimizationsCompat.Uninstall();
            Runtime.Uninstall();
            // UnpatchAll with Guid removes only patches made under this id. The null check lets
            // Uninstall run safely before Install or run twice.
            s_harmony?.UnpatchAll(Guid);
            s_harmony = null;
        }
    }
}
