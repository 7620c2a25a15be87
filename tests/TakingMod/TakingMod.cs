// A test plug-in, not part of Birdheim: another mod that takes away the scene's objects more than
// 300 m from the reference position, with its own postfix on the scene's removal. A test puts it in
// BepInEx/plugins, where the example loads it beside Birdheim.
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TakingMod
{
    [BepInPlugin("tests.takingmod", "Taking mod", "1.0.0")]
    public class TakingMod : BaseUnityPlugin
    {
        private void Awake() => new Harmony("tests.takingmod").PatchAll(typeof(TakingMod).Assembly);

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
        private static class Take
        {
            private static void Postfix(ZNetScene __instance)
            {
                Vector3 reference = ZNet.instance.GetReferencePosition();
                foreach (ZNetView view in __instance.m_instances.Values.ToList())
                    if (view != null && Vector3.Distance(view.transform.position, reference) > 300f)
                        Object.Destroy(view.gameObject);
            }
        }
    }
}
