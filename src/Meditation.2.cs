using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Birdheim
{
    /// <summary>
    /// Sit cross-legged, hands on the knees, with a very small orb of light for company.
    ///
    /// "On" is a weight, not a flag. The local player publishes on its ZDO whether the bird power is
    /// on and whether the character is attached to something. Every client reads those values for every
    /// player and fades the weight towards the sitting pose while the power is on and the player is
    /// not attached.
    ///
    /// The pose is blended into the humanoid pose after the animator has had its turn, in
    /// `CharacterAnimEvent.CustomLateUpdate` and again before MagicaCloth reads the bones. That way the
    /// cloth follows the seated body.
    /// </summary>
    internal sealed class Meditation : MonoBehaviour
    {
        public const string Key = "Birdheim_mind";
        public const string SeatedKey = "Birdheim_mindSeated";
        private const float SitTime = 0.8f;

        /// <summary>Poses the local player even while the bird power is off.</summary>
        public static bool Forced;

        private static float s_scan;

        /// <summary>Target values of the sitting pose, by Unity muscle name.</summary>
        public static readonly Dictionary<string, float> Targets = new Dictionary<string, float>
        {
            ["Spine Front-Back"]          =  0.05f,
            ["Spine Left-Right"]          =  0f,
            ["Spine Twist Left-Right"]    =  0f,
            ["Chest Front-Back"]          =  0f,
            ["Chest Left-Right"]          =  0f,
            ["Chest Twist Left-Right"]    =  0f,
            ["UpperChest Front-Back"]     =  0f,
            ["UpperChest Left-Right"]     =  0f,
            ["UpperChest Twist Left-Right"] = 0f,

            ["Neck Nod Down-Up"]          = -0.05f,
            ["Neck Tilt Left-Right"]      =  0f,
            ["Neck Turn Left-Right"]      =  0f,
            ["Head Nod Down-Up"]          = -0.10f,
            ["Head Tilt Left-Right"]      =  0f,
            ["Head Turn Left-Right"]      =  0f,

            ["Left Hand In-Out"]          =  0f,
            ["Right Hand In-Out"]         =  0f,

            ["Left Upper Leg Front-Back"]   = -1.00f,
            ["Left Upper Leg In-Out"]       =  0.30f,
            ["Left Upper Leg Twist In-Out"] =  1f,
            ["Left Lower Leg Stretch"]      = -1.00f,
            ["Left Foot Up-Down"]           =  0.30f,

            ["Right Upper Leg Front-Back"]   = -1.00f,
            ["Right Upper Leg In-Out"]       =  0.30f,
            ["Right Upper Leg Twist In-Out"] =  1f,
            ["Right Lower Leg Stretch"]      = -1.00f,
            ["Right Foot Up-Down"]           =  0.30f,

            ["Left Shoulder Down-Up"]     =  0f,
            ["Left Arm Down-Up"]          = -0.35f,
            ["Left Arm Front-Back"]       = -0.10f,
            ["Left Arm Twist In-Out"]     =  0f,
            ["Left Forearm Stretch"]      =  0.85f,
            ["Left Hand Down-Up"]         =  0f,

            ["Right Shoulder Down-Up"]    =  0f,
            ["Right Arm Down-Up"]         = -0.35f,
            ["Right Arm Front-Back"]      = -0.10f,
            ["Right Arm Twist In-Out"]    =  0f,
            ["Right Forearm Stretch"]     =  0.85f,
            ["Right Hand Down-Up"]        =  0f,

            ["Left Forearm Twist In-Out"] =  1f,
            ["Right Forearm Twist In-Out"]=  1f,

            ["Left Shoulder Front-Back"]  =  0f,
            ["Right Shoulder Front-Back"] =  0f,
        };

        /// <summary>Body position of the sitting pose.</summary>
        public static Vector3 Body = new Vector3(0f, 0.3f, 0f);

        private Player m_player;
        private ZNetView m_nview;
        private CharacterAnimEvent m_animEvent;
        private Animator m_animator;
        private HumanPoseHandler m_handler;
        private HumanPose m_pose;
        private HumanPose m_base;            // the clip's own pose, untouched by everything written before
        private bool m_haveBase;
        private int[] m_muscles;
        private float[] m_values;

        private bool m_on;
        private bool m_seated;
        private float m_weight;
        private float m_readTimer;

        private ParticleSystem m_motes;
        private Light m_light;
        private int m_poseFrame = -1;
        private HumanPose m_last;

        public float Weight { get { return m_weight; } }
        public HumanPose LastPose { get { return m_pose; } }      // what was written

        /// <summary>
        /// Called once per frame. It publishes the local player's state and, once a second, gives
        /// every player the component.
        /// </summary>
        public static void Update(float dt)
        {
            HookCloth();

            var mine = Player.m_localPlayer;
            if (mine != null && mine.m_nview != null && mine.m_nview.IsValid() && mine.m_nview.IsOwner())
            {
                var want = BirdFlight.Active || Forced;
                var zdo = mine.m_nview.GetZDO();
                if (zdo.GetBool(Key, false) != want) zdo.Set(Key, want);

                // a player attached to a seat or a ship is not posed
                var seated = want && mine.IsAttached();
                if (zdo.GetBool(SeatedKey, false) != seated) zdo.Set(SeatedKey, seated);
            }

            s_scan -= dt;
            if (s_scan <= 0f)
            {
                s_scan = 1f;
                foreach (var player in Player.GetAllPlayers())
                    if (player != null && player.GetComponent<Meditation>() == null)
                        player.gameObject.AddComponent<Meditation>();
            }
        }

        /// <summary>
        /// Take the cloth hook off and remove every instance.
        /// </summary>
        public static void Uninstall()
        {
            if (s_beforeCloth != null)
                MagicaCloth2.MagicaManager.beforeLateUpdateDelegate = (MagicaCloth2.MagicaManager.UpdateMethod)System.Delegate.Remove(MagicaCloth2.MagicaManager.beforeLateUpdateDelegate, s_beforeCloth);
            s_beforeCloth = null;

            Forced = false;
            foreach (var instance in s_all.ToArray()) Destroy(instance);
            s_all.Clear();
        }

        public static Meditation Of(Player player)
        {
            return player == null ? null : player.GetComponent<Meditation>();
        }

        private void Awake()
        {
            m_player = GetComponent<Player>();
            m_nview = GetComponent<ZNetView>();
            m_animator = m_player != null ? m_player.m_animator : null;
            m_animEvent = m_animator != null ? m_animator.GetComponent<CharacterAnimEvent>() : null;
            s_all.Add(this);
        }

        private void OnDestroy()
        {
            s_all.Remove(this);
            if (m_motes != null) Destroy(m_motes.gameObject);
            if (m_handler != null) m_handler.Dispose();
        }

        private void Update()
        {
            if (m_nview == null || !m_nview.IsValid()) return;

            m_readTimer -= Time.deltaTime;
            if (m_readTimer <= 0f)
            {
                m_readTimer = 0.2f;
                m_on = m_nview.GetZDO().GetBool(Key, false);
                m_seated = m_nview.GetZDO().GetBool(SeatedKey, false);
            }

            var wanted = m_on && !m_seated ? 1f : 0f;
            m_weight = Mathf.MoveTowards(m_weight, wanted, Time.deltaTime / SitTime);

            UpdateMotes();
        }

        private void UpdateMotes()
        {
            if (m_motes == null)
            {
                // The light is only made while the power is on and the setting allows it.
                if (!m_on || !Settings.BirdLight.Value) return;
                MakeMotes();
                if (m_motes == null) return;
            }

            var head = m_player.m_head;
            if (head != null) m_motes.transform.position = head.position + Vector3.up * 0.12f;

            var emit = m_motes.emission;
            emit.rateOverTime = (m_on && Settings.BirdLight.Value ? 3f : 0f);
            if (m_light != null) m_light.intensity = Mathf.Lerp(0f, 0.6f, m_weight);
        }

        /// <summary>
        /// A small, close copy of the game's own FireFlies effect. It is simulated in local space and
        /// kept at the head, so it stays with the player.
        /// </summary>
        private void MakeMotes()
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("FireFlies") : null;
            var ps = prefab != null ? prefab.GetComponentInChildren<ParticleSystem>(true) : null;
            if (ps == null) return;

            var go = Instantiate(ps.gameObject, transform, false);
            go.name = "Birdheim_MindLight";
            go.layer = ps.gameObject.layer;
            m_motes = go.GetComponent<ParticleSystem>();
            m_light = go.GetComponent<Light>();

            var main = m_motes.main;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.5f);
            main.startSpeed = 0f;
            main.maxParticles = 12;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;    // particles stay with the emitter
            var shape = m_motes.shape;
            shape.radius = 0.28f;
            var sizeBySpeed = m_motes.sizeBySpeed;
            sizeBySpeed.enabled = false;
            var noise = m_motes.noise;
            noise.strength = 0.15f;
            noise.frequency = 0.6f;
            var emit = m_motes.emission;
            emit.rateOverDistance = 0f;

            if (m_light != null)
            {
                m_light.range = 2f;
                m_light.intensity = 0f;
                var lod = go.GetComponent<LightLod>();
                if (lod != null) lod.m_baseRange = m_light.range;       // LightLod syncs range to this
            }
        }

        /// <summary>
        /// The pose is written to the humanoid through a HumanPoseHandler rather than as bone rotations,
        /// so Unity keeps the pose coherent and retargets it onto any skeleton.
        /// </summary>
        private void ApplyPose()
        {
            if (m_weight <= 0.001f || m_animator == null || !m_animator.isHuman || m_animator.avatar == null)
            {
                m_haveBase = false;            // the next sit starts from whatever the clip is then
                return;
            }

            if (m_handler == null)
            {
                m_handler = new HumanPoseHandler(m_animator.avatar, m_animator.transform);
                m_pose = default(HumanPose);
                m_base = default(HumanPose);
                // Finger muscles are not in the targets, so the hands keep what the animator wrote.
            }
            if (m_muscles == null) Resolve();

            if (m_poseFrame == Time.frameCount)
            {
                m_handler.SetHumanPose(ref m_pose);
                return;
            }
            m_poseFrame = Time.frameCount;

            // Take the animator's pose as the base, unless it is still the pose written last frame.
            m_handler.GetHumanPose(ref m_pose);
            if (!m_haveBase || !Same(m_pose, m_last))
            {
                Copy(m_pose, ref m_base);
                m_haveBase = true;
            }
            Copy(m_base, ref m_pose);
            var weight = Mathf.SmoothStep(0f, 1f, m_weight);
            for (var i = 0; i < m_muscles.Length; i++)
            {
                if (m_muscles[i] < 0 || m_muscles[i] >= m_pose.muscles.Length) continue;
                m_pose.muscles[m_muscles[i]] = Mathf.Lerp(m_pose.muscles[m_muscles[i]], m_values[i], weight);
            }

            m_pose.bodyPosition = Vector3.Lerp(m_pose.bodyPosition, Body, weight);
            m_pose.bodyRotation = Quaternion.Slerp(m_pose.bodyRotation, Quaternion.identity, weight);

            m_handler.SetHumanPose(ref m_pose);
            m_handler.GetHumanPose(ref m_last);
        }

        private static void Copy(HumanPose from, ref HumanPose to)
        {
            if (to.muscles == null || to.muscles.Length != from.muscles.Length) to.muscles = new float[from.muscles.Length];
            System.Array.Copy(from.muscles, to.muscles, from.muscles.Length);
            to.bodyPosition = from.bodyPosition;
            to.bodyRotation = from.bodyRotation;
        }

        private static bool Same(HumanPose a, HumanPose b)
        {
            if (a.muscles == null || b.muscles == null || a.muscles.Length != b.muscles.Length) return false;
            if ((a.bodyPosition - b.bodyPosition).sqrMagnitude > 1e-8f) return false;
            for (var i = 0; i < a.muscles.Length; i++)
                if (Mathf.Abs(a.muscles[i] - b.muscles[i]) > 1e-4f) return false;
            return true;
        }

        public static void Changed()
        {
            foreach (var m in s_all) m.m_muscles = null;
        }

        private void Resolve()
        {
            var names = HumanTrait.MuscleName;
            m_muscles = new int[Targets.Count];
            m_values = new float[Targets.Count];
            var i = 0;
            foreach (var target in Targets)
            {
                m_muscles[i] = System.Array.IndexOf(names, target.Key);
                m_values[i] = target.Value;
                i++;
            }
        }

        // ----- after the animator has had its turn -----

        private static void HookCloth()
        {
            if (s_beforeCloth != null) return;
            // Pose before MagicaCloth reads the bone transforms in its before-late-update step.
            s_beforeCloth = BeforeCloth;
            MagicaCloth2.MagicaManager.beforeLateUpdateDelegate =
                (MagicaCloth2.MagicaManager.UpdateMethod)System.Delegate.Combine(s_beforeCloth, MagicaCloth2.MagicaManager.beforeLateUpdateDelegate);
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomLateUpdate))]
        private static class CharacterAnimEvent_CustomLateUpdate
        {
            private static void Postfix(CharacterAnimEvent __instance)
            {
                if (s_all.Count == 0 || !(__instance.m_character is Player)) return;
                foreach (var m in s_all)
                {
                    if (m.m_animEvent == __instance) { m.ApplyPose(); break; }
                }
            }
        }

        private static MagicaCloth2.MagicaManager.UpdateMethod s_beforeCloth;

        private static void BeforeCloth()
        {
            foreach (var m in s_all)
            {
                if (m != null && m.isActiveAndEnabled) m.ApplyPose();
            }
        }
        private static readonly List<Meditation> s_all = new List<Meditation>();
    }
}
