/*
 * Shows a countdown status entry for the bird's rest on a player. One StatusEffect template is
 * created lazily and reused. Show updates its text and adds it only when no effect with its name
 * hash is active, then refreshes the live effect's name and remaining time. Hide removes it by the
 * same hash.
 */
using UnityEngine;

namespace Birdheim
{
    internal static class RestEffect
    {
        public const string EffectName = "Birdheim_Rest";

        private static StatusEffect s_template;

        private static StatusEffect Template()
        {
            if (s_template != null) return s_template;

            s_template = ScriptableObject.CreateInstance<StatusEffect>();
            s_template.name = EffectName;
            s_template.m_name = Loc.L("resteffect.bird_resting");
            s_template.m_icon = Icons.Feather();
            return s_template;
        }

        public static void Show(Player player, float left, bool tired)
        {
            // A missing player or a non-positive remaining time leaves any current entry as it is.
            if (player == null || left <= 0f) return;

            StatusEffect template = Template();
            // Icons.Feather is tried again on each Show until the template has an icon.
            if (template.m_icon == null) template.m_icon = Icons.Feather();

            string name = Bond.Name(player);
            template.m_name = tired ? Loc.L("resteffect.is_tired", name) : Loc.L("resteffect.resting", name);
            template.m_tooltip = Loc.L("resteffect.your_bird_is_getting_its_strength");
            template.m_ttl = left;

            var sem = player.GetSEMan();
            StatusEffect active = sem.GetStatusEffect(EffectName.GetStableHashCode());
            if (active == null)
            {
                active = sem.AddStatusEffect(template, false, 0, 0f, -1);
            }

            if (active == null) return;

            active.m_name = template.m_name;
            active.m_ttl = left;
            // Setting m_ttl to left and resetting m_time restarts the countdown at left on every
            // call.
            active.m_time = 0f;
        }

        public static void Hide(Player player)
        {
            player?.GetSEMan()?.RemoveStatusEffect(EffectName.GetStableHashCode(), true);
        }
    }
}
