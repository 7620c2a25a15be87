using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Birdheim
{
    // First-person view: while the view is away from the player, their head and the helmet and shoulder
    // pieces hidden for the first-person camera are shown again, and hidden again once it returns.
    internal static class FirstPersonMods
    {
        public const float ZoomSpeed = 10f;

        private static bool s_away;
        private static bool s_headShown;
        private static Player s_player;

        public static float ZoomSens(GameCamera camera) => camera.m_zoomSens > 0 ? camera.m_zoomSens : ZoomSpeed;

        public static void ViewAway(Player player, bool away)
        {
            if (away == s_away) return;
            s_away = away;
            if (away) ShowBody(player);
            else      HideAgain();
        }

        public static void Uninstall()
        {
            CameraScope.Reset();
            if (s_away) ViewAway(null, false);
        }

        private static void ShowBody(Player player)
        {
            s_player = player;
            if (player == null) return;
            if (player.m_head is Transform head && head.localScale.sqrMagnitude < .01f) { head.localScale = Vector3.one; s_headShown = true; }
            if (player.m_visEquipment is VisEquipment visual)
            {
                Unhide(visual.m_helmetItemInstance);
                if (visual.m_shoulderItemInstances != null)
                    foreach (var shoulder in visual.m_shoulderItemInstances) Unhide(shoulder);
            }
        }

        // Renderers that only cast shadows are made visible again, and remembered.
        private static void Unhide(GameObject item)
        {
            if (item == null) return;
            foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
                if (renderer.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                {
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    s_shown.Add(renderer);
                }
        }

        // Hides the head and the remembered renderers again.
        private static void HideAgain()
        {
            if (s_headShown && s_player != null && s_player.m_head is Transform head) head.localScale = Vector3.zero;
            foreach (var renderer in s_shown) if (renderer != null) renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            s_shown.Clear(); s_headShown = false; s_player = null;
        }
        private static readonly List<Renderer> s_shown = new();
    };
}
