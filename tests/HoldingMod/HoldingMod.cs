// A test plug-in, not part of Birdheim: another mod that holds the game's object loading to the
// player's own area, as a mod with its own prefix on the scene's loading would. A test puts it in
// BepInEx/plugins, where the example loads it beside Birdheim.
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
