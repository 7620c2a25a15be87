// A test plug-in, not part of Birdheim: another mod's prefix on the scene's loading
// (ZNetScene.CreateDestroyObjects), which lets the loading run and which LoadingGuard counts. A test
// puts it in BepInEx/plugins, where the example loads it beside Birdheim.
using BepInEx;
using HarmonyLib;

namespace HoldingMod
{
    [BepInPlugin("tests.holdingmod", "Holding mod", "1.0.0")]
    public class HoldingMod : BaseUnityPlugin
    {
        private void Awake() => new Harmony("tests.holdingmod").PatchAll(typeof(HoldingMod).Assembly);

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
        private static class Hold
        {
            private static bool Prefix() => true;
        }
    }
}
