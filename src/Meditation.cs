/*
 * Poses every player that carries this component toward a fixed set of humanoid muscle targets
 * while flight is on. The static Update does three things. On the owning client, it writes two
 * flags into the local player's ZDO. It installs the cloth hook once. About once a second, it adds
 * a component to any player that has none. Each component polls those flags every 0.2 seconds,
 * eases a weight over SitTime, and runs the firefly motes. ApplyPose is called from the
 * MagicaCloth pre-update hook and again from the CustomLateUpdate postfix, and only the first call
 * in a frame blends. Uninstall removes the hook and destroys every component.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Birdheim
{
    /// <summary>
    ///     Rebuilds the flying pose, for the bird and for spectators.
    ///     The owning client says in the player's ZDO whether the pose is on and whether the player is seated; every
    ///     player's copy reads that back, blends its weight in and out, and writes the muscle targets over the animator's
    ///     pose just before the cloth simulation reads the bones, and again at
    ///     <see cref="CharacterAnimEvent.CustomLateUpdate" />.
    ///     Muscle targets, in degrees.  Slightly forward arms, legs together, head up.
    /// </summary>
    internal sealed class Meditation : MonoBehaviour
    {
        /// <summary>
        /// Every client reads these ZDO keys from every player, so the names must be the same on
        /// all clients.
        /// </summary>
        public const string Key = "Birdheim_mind";
        public const string SeatedKey = "Birdheim_mindSeated";
        /// <summary>
        /// Seconds for the weight to travel between 0 and 1. At 60 frames a second, each step is
        /// 0.0167 / 0.8 ≈ 0.021, so a full fade takes about 48 frames.
        /// </summary>
        private const float SitTime = 0.8f;

        /// <summary>
        ///     Keeps the pose on for the local player even when <see cref="BirdFlight.Active" /> is not.
        /// </summary>
        public static bool Forced;

        /// <summary>
        /// A countdown to the next scan for players without a component; it is shared by every
        /// instance.
        /// </summary>
        static float s_scan;
        Player m_player;
        ZNetView m_nview;
        CharacterAnimEvent m_animEvent;
        Animator m_animator;
        HumanPoseHandler m_handler;
        HumanPose m_pose;
        /// <summary>
        /// The animator's own pose for the current blend. m_haveBase says whether it holds one.
        /// </summary>
        HumanPose m_base;
        bool m_haveBase;
        /// <summary>
        /// Indices into HumanPose.muscles, paired with m_values by position. An entry is -1 where a
        /// name was not found, and the array is null while Resolve has yet to run.
        /// </summary>
        int[] m_muscles;
        float[] m_values;

        /// <summary>
        ///     "Muscle Name" => target, in degrees.  Slightly forward arms, legs together, head up.
        /// </summary>
        public static readonly Dictionary<string, float> Targets = new Dictionary<string, float>
        {
            ["Spine Front-Back"] = 0.05f,
            ["Spine Left-Right"] = 0,
            ["Spine Twist Left-Right"] = 0,
            ["Chest Front-Back"] = 0,
            ["Chest Left-Right"] = 0,
            ["Chest Twist Left-Right"] = 0,
            ["UpperChest Front-Back"] = 0,
            ["UpperChest Left-Right"] = 0,
            ["UpperChest Twist Left-Right"] = 0,
            ["Neck Nod Down-Up"] = -0.05f,
            ["Neck Tilt Left-Right"] = 0,
            ["Neck Turn Left-Right"] = 0,
            ["Head Nod Down-Up"] = -0.1f,
            ["Head Tilt Left-Right"] = 0,
            ["Head Turn Left-Right"] = 0,

            // Wings folded, legs together.
            ["Left Hand In-Out"] = 0,
            ["Right Hand In-Out"] = 0,
            ["Left Upper Leg Front-Back"] = -1,
            ["Left Upper Leg In-Out"] = 0.3f,
            ["Left Upper Leg Twist In-Out"] = 1, // bind pose is at 1
            ["Left Lower Leg Stretch"] = -1,
            ["Left Foot Up-Down"] = 0.3f,
            ["Right Upper Leg Front-Back"] = -1,
            ["Right Upper Leg In-Out"] = 0.3f,
            ["Right Upper Leg Twist In-Out"] = 1, // bind pose is at 1
            ["Right Lower Leg Stretch"] = -1,
            ["Right Foot Up-Down"] = 0.3f,

            // tucked in.
            ["Left Shoulder Down-Up"] = 0,
            ["Left Arm Down-Up"] = -0.35f,
            ["Left Arm Front-Back"] = -0.1f,
            ["Left Arm Twist In-Out"] = 0,
            ["Left Forearm Stretch"] = 0.85f,
            ["Left Hand Down-Up"] = 0,
            ["Right Shoulder Down-Up"] = 0,
            ["Right Arm Down-Up"] = -0.35f,
            ["Right Arm Front-Back"] = -0.1f,
            ["Right Arm Twist In-Out"] = 0,
            ["Right Forearm Stretch"] = 0.85f,
            ["Right Hand Down-Up"] = 0,
            ["Left Forearm Twist In-Out"] = 1, // bind pose is at 1
            ["Right Forearm Twist In-Out"] = 1, // bind pose is at 1
            ["Left Shoulder Front-Back"] = 0,
            ["Right Shoulder Front-Back"] = 0
        };

        /// <summary>
        ///     Where the body's centre is put while the pose is on, blended in with the same weight as the muscles.
        /// </summary>
        public static Vector3 Body = new Vector3(0, 0.3f, 0);

        /// <summary>
        /// The linear weight from 0 to 1, before ApplyPose eases it with SmoothStep.
        /// </summary>
        public float Weight
        {
            get { return m_weight; }
        }

        /// <summary>
        /// The pose written by the last blend. It stays a default HumanPose until the first one.
        /// </summary>
        public HumanPose LastPose
        {
            get { return m_pose; }
        }

        /// <summary>
        ///     Sets what the watchers and the local player all read, from the client that owns the local player, and picks
        ///     up any player brought in after the bird was.
        /// </summary>
        public static void Update(float dt)
        {
            // Returns at once after the first install, so calling it every time costs nothing
            // more.
            HookCloth();

            Player local = Player.m_localPlayer;
            // Only the owner writes these flags, and only when a value differs, so the ZDO does
            // not change while nothing does.
            if (local != null && local.m_nview != null && local.m_nview.IsValid() && local.m_nview.IsOwner())
            {
                bool mind = BirdFlight.Active || Forced;
                ZDO zdo = local.m_nview.GetZDO();
                if (zdo.GetBool(Key) != mind) zdo.Set(Key, mind);

                // Seated only while the pose is on, so an attached player outside flight does not count.
                bool seated = mind && local.IsAttached();
                if (zdo.GetBool(SeatedKey) != seated) zdo.Set(SeatedKey, seated);
            }

            // Scans once a second. AddComponent runs Awake, which adds the new component to s_all.
            s_scan -= dt;
            if (s_scan > 0) return;
            s_scan = 1f;
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && player.gameObject.GetComponent<Meditation>() == null)
                    player.gameObject.AddComponent<Meditation>();
        }

        public static void Uninstall()
        {
            // Unsubscribing with the same delegate instance that HookCloth added removes exactly
            // that hook.
            if (s_beforeCloth != null) MagicaCloth2.MagicaManager.beforeLateUpdateDelegate -= s_beforeCloth;
            s_beforeCloth = null;
            Forced = false;
            // Destroy takes effect later in the frame, so the list is cleared here rather than
            // left to OnDestroy. ToArray gives a stable copy to loop over.
            foreach (Meditation meditation in s_all.ToArray()) Destroy(meditation);
            s_all.Clear();
        }

        public static Meditation Of(Player player)
        {
            // Returns null both for a null player and for a player without the component.
            return player != null ? player.GetComponent<Meditation>() : null;
        }

        void Awake()
        {
            m_player = GetComponent<Player>();
            m_nview = GetComponent<ZNetView>();
            m_animator = m_player != null ? m_player.m_animator : null;
            // m_animEvent lives on the animator's object; the postfix uses it to find which
            // component belongs to the event that ran.
            m_animEvent = m_animator != null ? m_animator.GetComponent<CharacterAnimEvent>() : null;

            // Being in s_all is what lets BeforeCloth and the postfix reach this component.
            s_all.Add(this);
        }

        void OnDestroy()
        {
            s_all.Remove(this);
            // The motes are a child made by MakeMotes and are removed with it. The pose handler
            // holds native resources and is disposed here.
            if (m_motes != null) Destroy(m_motes.gameObject);
            m_handler?.Dispose();
        }

        void Update()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            // m_readTimer starts at 0, so the flags are read on the first frame. After that, a
            // change can take up to 0.2 seconds to appear.
            m_readTimer -= Time.deltaTime;
            if (m_readTimer <= 0f)
            {
                m_readTimer = 0.2f;
                m_on = m_nview.GetZDO().GetBool(Key);
                m_seated = m_nview.GetZDO().GetBool(SeatedKey);
            }

            // The target is 1 only when the pose is on and the player is not seated. So sitting
            // down fades the pose out over SitTime while the flag stays on.
            m_weight = Mathf.MoveTowards(m_weight, m_on && !m_seated ? 1f : 0f, Time.deltaTime / SitTime);
            UpdateMotes();
        }

        /// <summary>
        ///     Motes around the head while the pose is on and the setting allows them.  Made on demand, the first time
        ///     they are wanted.
        /// </summary>
        private void UpdateMotes()
        {
            // Built the first time it is wanted. If the prefab cannot be found, MakeMotes makes
            // nothing and is tried again on each frame while the pose is on.
            if (m_motes == null)
            {
                if (m_on && Settings.BirdLight.Value) MakeMotes();
                if (m_motes == null) return;
            }

            Transform head = m_player.m_head;
            // The motes simulate in world space, so moving this object moves only where new motes
            // appear.
            if (head != null) m_motes.transform.position = head.position + Vector3.up * 0.12f;

            ParticleSystem.EmissionModule emission = m_motes.emission;
            // Three motes a second while on. When off, the ones already there live out their 2 to
            // 3.5 seconds. The light follows the weight, so it fades to 0 while seated even though
            // motes still appear.
            emission.rateOverTime = m_on && Settings.BirdLight.Value ? 3f : 0f;
            if (m_light != null) m_light.intensity = Mathf.Lerp(0f, 0.6f, m_weight);
        }

        private void MakeMotes()
        {
            // From the scene rather than a field: the vanilla effects live in Valheim's own assets.
            GameObject template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("FireFlies") : null;
            // Copies the first ParticleSystem under the FireFlies prefab, inactive ones included.
            // Without a prefab or a system, nothing is made.
            ParticleSystem source = template != null ? template.GetComponentInChildren<ParticleSystem>(true) : null;
            if (source == null) return;

            // Parented to this player, keeping its local placement, so it is destroyed along with
            // the player.
            GameObject motes = Instantiate(source.gameObject, transform, false);
            motes.name = "Birdheim_MindLight";
            motes.layer = source.gameObject.layer;
            m_motes = motes.GetComponent<ParticleSystem>();
            m_light = motes.GetComponent<Light>();

            ParticleSystem.MainModule main = m_motes.main;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.5f);
            main.startSpeed = 0f;
            // At 3 a second with lifetimes up to 3.5 seconds, about 10.5 motes are alive at most,
            // which stays under this cap of 12.
            main.maxParticles = 12;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.ShapeModule shape = m_motes.shape;
            shape.radius = 0.28f;

            ParticleSystem.SizeBySpeedModule sizeBySpeed = m_motes.sizeBySpeed;
            sizeBySpeed.enabled = false;
            ParticleSystem.NoiseModule noise = m_motes.noise;
            noise.strength = 0.15f;
            noise.frequency = 0.6f;
            // They wander around the head rather than streaming off it.
            ParticleSystem.EmissionModule emission = m_motes.emission;
            emission.rateOverDistance = 0f;

            if (m_light != null)
            {
                m_light.range = 2f;
                m_light.intensity = 0f;
                LightLod lod = motes.GetComponent<LightLod>();
                // The LightLod's base range is set to match the new range of 2.
                if (lod != null) lod.m_baseRange = m_light.range;
            }
        }

        /// <summary>
        ///     Blends the targets into the animator's pose and writes the result for this frame.  Called before the cloth
        ///     simulation runs and at CharacterAnimEvent.CustomLateUpdate (see
        ///     <see cref="CharacterAnimEvent_CustomLateUpdate" />); a second call in the same frame only writes the pose
        ///     again.
        /// </summary>
        private void ApplyPose()
        {
            // Below this weight, the animator's pose is left alone and the base is forgotten, so
            // the next blend captures a fresh one.
            if (m_weight <= 0.001f || m_animator == null || !m_animator.isHuman || m_animator.avatar == null)
            {
                m_haveBase = false;
                return;
            }

            // Created the first time a blend is needed; it is tied to this animator's avatar and
            // transform.
            if (m_handler == null)
            {
                m_handler = new HumanPoseHandler(m_animator.avatar, m_animator.transform);
                m_pose = new HumanPose();
                m_base = new HumanPose();
            }

            // Resolve runs again after Changed has cleared m_muscles.
            if (m_muscles == null) Resolve();

            // Never twice on one frame, or the second would blend from what we just wrote rather than from Valheim's
            // pose.
            if (m_poseFrame == Time.frameCount)
            {
                m_handler.SetHumanPose(ref m_pose);
                return;
            }

            m_poseFrame = Time.frameCount;
            // This reads the bones as they stand now: the animator's result, or what was written
            // earlier if nothing has moved them since.
            m_handler.GetHumanPose(ref m_pose);

            // A pose that is still the one we wrote last time is not a new base to blend from.
            if (!m_haveBase || !Same(m_pose, m_last))
            {
                Copy(m_pose, ref m_base);
                m_haveBase = true;
            }

            // Each blend starts again from the base, so the targets never build up frame after
            // frame.
            Copy(m_base, ref m_pose);
            // SmoothStep eases the linear weight. For example, 0.25 becomes 0.156, while 0.5 stays
            // 0.5.
            float weight = Mathf.SmoothStep(0, 1, m_weight);
            for (int i = 0; i < m_muscles.Length; i++)
                if (m_muscles[i] >= 0 && m_muscles[i] < m_pose.muscles.Length)
                {
                    // The range check skips the -1 entries left by names that were not found.
                    m_pose.muscles[m_muscles[i]] =
                        Mathf.Lerp(m_pose.muscles[m_muscles[i]], m_values[i], weight);
                }

            // The body's centre moves toward Body and its rotation toward identity, with the same
            // eased weight as the muscles.
            m_pose.bodyPosition = Vector3.Lerp(m_pose.bodyPosition, Body, weight);
            m_pose.bodyRotation = Quaternion.Slerp(m_pose.bodyRotation, Quaternion.identity, weight);
            m_handler.SetHumanPose(ref m_pose);
            // The result is read back from the bones, so Same compares against what the solver
            // produced rather than what was asked for.
            m_handler.GetHumanPose(ref m_last);
        }

        private static void Copy(HumanPose from, ref HumanPose to)
        {
            // Copies into the destination's own array, so the base never shares an array with the
            // working pose.
            if (to.muscles == null || to.muscles.Length != from.muscles.Length)
                to.muscles = new float[from.muscles.Length];
            System.Array.Copy(from.muscles, to.muscles, from.muscles.Length);
            to.bodyPosition = from.bodyPosition;
            to.bodyRotation = from.bodyRotation;
        }

        private static bool Same(HumanPose a, HumanPose b)
        {
            // Both position and muscles must match to within 0.0001. Rotation is not compared.
            if (a.muscles == null || b.muscles == null || a.muscles.Length != b.muscles.Length) return false;
            if ((a.bodyPosition - b.bodyPosition).sqrMagnitude > 0.00000001f) return false;
            for (int i = 0; i < a.muscles.Length; i++)
                if (Mathf.Abs(a.muscles[i] - b.muscles[i]) > 0.0001f) return false;
            return true;
        }

        /// <summary>
        ///     The targets changed: every character resolves its muscle indices and values again on its next write.
        /// </summary>
        public static void Changed()
        {
            // Clearing m_muscles is enough; each component rebuilds its indices on its next blend.
            foreach (Meditation meditation in s_all) meditation.m_muscles = null;
        }

        private void Resolve()
        {
            // Walks Targets in its enumeration order and fills both arrays at the same position.
            // Array.IndexOf gives -1 for a name missing from HumanTrait.MuscleName.
            string[] names = HumanTrait.MuscleName;
            m_muscles = new int[Targets.Count];
            m_values = new float[Targets.Count];
            int fill = 0;
            foreach (KeyValuePair<string, float> pair in Targets)
            {
                m_muscles[fill] = System.Array.IndexOf(names, pair.Key);
                m_values[fill] = pair.Value;
                fill++;
            }
        }

        private static void HookCloth()
        {
            if (s_beforeCloth != null) return;
            s_beforeCloth = BeforeCloth;
            // s_beforeCloth goes first in the combination, so it runs before any handlers that
            // were already attached.
            MagicaCloth2.MagicaManager.beforeLateUpdateDelegate = s_beforeCloth + MagicaCloth2.MagicaManager.beforeLateUpdateDelegate;
        }

        /// <summary>
        ///     Puts the pose in before the cloth reads the transforms, so the cloth follows where the bones actually ended
        ///     up.  One hook for the whole scene rather than one per character.
        /// </summary>
        private static void BeforeCloth()
        {
            // Skips disabled components and any entry that has already been destroyed.
            foreach (Meditation meditation in s_all)
                if (meditation != null && meditation.isActiveAndEnabled) meditation.ApplyPose();
        }

        /// <summary>
        ///     The frame the pose was last blended on, so it is not blended twice.
        /// </summary>
        private int m_poseFrame = -1;

        private bool m_on;
        private bool m_seated;
        private float m_weight;
        /// <summary>
        /// Counts down to the next ZDO read in Update.
        /// </summary>
        private float m_readTimer;
        private ParticleSystem m_motes;
        private Light m_light;
        private HumanPose m_last;
        private static readonly List<Meditation> s_all = new List<Meditation>();
        /// <summary>
        /// Non-null once the hook is installed; HookCloth checks it to install only once.
        /// </summary>
        private static MagicaCloth2.MagicaManager.UpdateMethod s_beforeCloth;

        /// <summary>
        ///     Re-serves the pose after the animation events' late update.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomLateUpdate))]
        private static class CharacterAnimEvent_CustomLateUpdate
        {
            private static void Postfix(CharacterAnimEvent __instance)
            {
                // Only players have a component. The search is linear over s_all, and it stops at
                // the first component whose animation event is this one.
                if (s_all.Count == 0 || !(__instance.m_character is Player)) return;
                foreach (Meditation meditation in s_all)
                    if (meditation.m_animEvent == __instance)
                    {
                        meditation.ApplyPose();
                        return;
                    }
            }
        }
    }
}
