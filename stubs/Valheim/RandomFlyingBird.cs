// Stand-in for the game's RandomFlyingBird: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RandomFlyingBird : MonoBehaviour, IMonoUpdater
{
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public float m_flyRange = 20f;
    public float m_minAlt = 5f;
    public float m_maxAlt = 20f;
    public float m_speed = 10f;
    public float m_turnRate = 90f;
    public float m_wpDuration = 4f;
    public float m_flapDuration = 2f;
    public float m_sailDuration = 4f;
    public float m_landChance = 0.5f;
    public float m_landDuration = 2f;
    public float m_avoidDangerDistance = 4f;
    public float m_randomNoiseIntervalMin = 3f;
    public float m_randomNoiseIntervalMax = 6f;
    public bool m_singleModel;
    public GameObject m_flyingModel;
    public GameObject m_landedModel;
    public EffectList m_randomNoise = new EffectList();
    public ZNetView m_nview;
    public Vector3 m_spawnPoint;
    public Vector3 m_waypoint;
    public bool m_landing;
    public bool m_landed;
    public bool m_flapping = true;
    public float m_timer;
    public float m_flapTimer;
    public float m_randomNoiseTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        m_randomNoiseTimer = Random.Range(m_randomNoiseIntervalMin, m_randomNoiseIntervalMax);
        m_waypoint = transform.position;
        if (m_nview != null && m_nview.IsValid()) m_landed = m_nview.GetZDO().GetBool(ZDOVars.s_landed, false);
        UpdateVisual(m_landed);
    }

    public void OnEnable() => Instances.Add(this);
    public void OnDisable() => Instances.Remove(this);

    public void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    // Flies from point to point around its home, now and then lands for a while; a player near makes it take off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner())
        {
            UpdateVisual(zdo.GetBool(ZDOVars.s_landed, false));
            return;
        }
        // The landed flag on the ZDO is the bird's state: set there by others, the owner follows it.
        bool landed = zdo.GetBool(ZDOVars.s_landed, false);
        if (landed != m_landed)
        {
            m_landed = landed;
            m_landing = false;
            m_timer = 0f;
            UpdateVisual(landed);
            if (!landed) NextWaypoint(false);
        }
        m_randomNoiseTimer -= dt;
        if (m_randomNoiseTimer <= 0f)
        {
            m_randomNoise.Create(transform.position, Quaternion.identity, transform);
            m_randomNoiseTimer = Random.Range(m_randomNoiseIntervalMin, m_randomNoiseIntervalMax);
        }
        m_timer += dt;
        if (m_landed)
        {
            if (m_timer > m_landDuration || DangerNearby()) TakeOff(zdo);
            return;
        }
        m_flapTimer += dt;
        if (m_flapTimer > (m_flapping ? m_flapDuration : m_sailDuration))
        {
            m_flapTimer = 0f;
            m_flapping = !m_flapping;
        }
        Vector3 to = m_waypoint - transform.position;
        float distance = to.magnitude;
        if (m_landing && distance < Mathf.Max(0.3f, m_speed * dt))
        {
            transform.position = m_waypoint;
            m_landed = true;
            m_landing = false;
            m_timer = 0f;
            zdo.Set(ZDOVars.s_landed, true);
            UpdateVisual(true);
            return;
        }
        if (!m_landing && (distance < 1f || m_timer > m_wpDuration)) NextWaypoint();
        if (distance > 0.001f)
        {
            Vector3 forward = Vector3.Lerp(transform.forward, to / distance, Mathf.Clamp01(m_turnRate * Mathf.Deg2Rad * dt)).normalized;
            if (forward.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(forward);
            Vector3 next = transform.position + forward * Mathf.Min(m_speed * dt, distance);
            float ground = GroundHeight(next);
            // Never into the ground: half a metre above it in flight, on it when coming down to land.
            float floor = ground + (m_landing ? 0f : 0.5f);
            if (next.y < floor) next.y = floor;
            transform.position = next;
        }
    }

    private bool DangerNearby() => Player.GetClosestPlayer(transform.position, m_avoidDangerDistance) != null;

    private void TakeOff(ZDO zdo)
    {
        m_landed = false;
        m_timer = 0f;
        zdo.Set(ZDOVars.s_landed, false);
        UpdateVisual(false);
        NextWaypoint(false);
    }

    private void NextWaypoint(bool mayLand = true)
    {
        m_timer = 0f;
        Vector2 around = Random.insideUnitCircle * m_flyRange;
        Vector3 point = m_spawnPoint + new Vector3(around.x, 0f, around.y);
        float ground = GroundHeight(point);
        m_landing = mayLand && Random.value < m_landChance;
        point.y = m_landing ? ground : ground + Random.Range(m_minAlt, m_maxAlt);
        m_waypoint = point;
    }

    private float GroundHeight(Vector3 point)
    {
        // The terrain (or the water over it): the bird's own body and the other birds are no ground.
        if (ZoneSystem.instance == null) return 0f;
        return Mathf.Max(ZoneSystem.instance.GetGroundHeight(point), ZoneSystem.instance.m_waterLevel);
    }

    private void UpdateVisual(bool landed)
    {
        if (m_singleModel)
        {
            if (m_flyingModel != null) m_flyingModel.SetActive(true);
            return;
        }
        if (m_flyingModel != null) m_flyingModel.SetActive(!landed);
        if (m_landedModel != null) m_landedModel.SetActive(landed);
    }
}
