using UnityEngine;

namespace Birdheim;

/// <summary>
/// A tamed bird's glow: a copy of the game's FireFlies particles and light on the bird, its strength read from the bird's ZDO and eased,
/// dimmed while she sits on a shoulder.
/// </summary>
sealed class BirdLight : MonoBehaviour
{
    public const string StrengthKey = "Birdheim_strength";

    private const string ChildName = "Birdheim_Light";

    /// <summary>
    /// The light's intensity at full strength.
    /// </summary>
    private const float Brightest = 1.4f;

    private const float Range = 3.5f;

    private ZNetView m_nview;
    private ParticleSystem m_motes;
    private Light m_light;
    private float m_strength = 1f;
    private float m_readTimer;
    private float m_shown = -1f;

    // Dimmed to nothing while she sits on the shoulder.
    private float m_lit = 1f;
    private float m_shownLit = -1f;

    public static void Attach(GameObject bird)
    {
        if (!Settings.BirdLight.Value || bird.GetComponent<BirdLight>() != null) return;
        bird.AddComponent<BirdLight>();
    }

    /// <summary>
    /// Removes every light from the bird.
    /// </summary>
    public static void Detach(GameObject bird)
    {
        foreach (var light in bird.GetComponents<BirdLight>()) Object.Destroy(light);
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();

        var firefly = ZNetScene.instance ? ZNetScene.instance.GetPrefab("FireFlies") : null;
        var src = firefly ? firefly.GetComponentInChildren<ParticleSystem>(true) : null;
        if (src == null)
        {
            enabled = false;
            return;
        }
        var go = Object.Instantiate(src.gameObject, transform, false);
        go.name = ChildName;

        var size = Mathf.Max((Species.Of(gameObject) ?? Species.Crow).Size, 0.5f);
        go.transform.localPosition = new Vector3(0f, 0.25f * size, 0f);
        go.transform.localRotation = Quaternion.identity;
        go.layer = src.gameObject.layer;
        m_motes = go.GetComponent<ParticleSystem>();
        m_light = go.GetComponent<Light>();

        var main = m_motes.main;
        main.startSize = new ParticleSystem.MinMaxCurve(0.12f * size, 0.19f * size);
        main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
        main.startSpeed = 0f;
        main.maxParticles = 14;
        main.simulationSpace = ParticleSystemSimulationSpace.World; // motes stay where they left the bird

        var shape = m_motes.shape;
        shape.radius = 0.35f * size;
        var sizeBySpeed = m_motes.sizeBySpeed;
        sizeBySpeed.enabled = false;
        var noise = m_motes.noise;
        noise.strength = 0.25f;
        noise.frequency = 0.5f;

        if (m_light)
        {
            m_light.range = Range;
            var lod = go.GetComponent<LightLod>();
            if (lod)
            {
                lod.m_baseRange = m_light.range;
                lod.m_lightDistance *= 1.5f;
            }
        }
        Apply(1f);
    }

    private void OnDestroy()
    {
        if (m_motes) Object.Destroy(m_motes.gameObject);
    }

    private void Update()
    {
        if (m_motes == null) return;
        m_readTimer -= Time.deltaTime;
        if (m_readTimer <= 0f)
        {
            m_readTimer = 0.5f;

            if (m_nview == null || !m_nview.IsValid()) return;
            var zdo = m_nview.GetZDO();
            if (zdo.GetLong("Birdheim_owner", 0L) == 0L || !Settings.BirdLight.Value)
            {
                Object.Destroy(this);
                return;
            }
            m_strength = zdo.GetFloat(StrengthKey, 1f);
        }

        var shoulder = m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("Birdheim_shoulder", false);
        m_lit = Mathf.MoveTowards(m_lit, shoulder ? 0f : 1f, Time.deltaTime * 2f);
        Apply(Mathf.MoveTowards(m_shown, m_strength, Time.deltaTime * 0.5f), m_lit);
    }

    /// <summary>
    /// Sets emission and light intensity from strength and lit; passing the same values back is a no-op.
    /// </summary>
    private void Apply(float strength, float lit = 1f)
    {
        if (strength == m_shown && lit == m_shownLit) return;
        m_shown = strength;
        m_shownLit = lit;
        var emission = m_motes.emission;
        emission.rateOverTime = Mathf.Lerp(0.15f, 2.5f, strength) * lit;
        emission.rateOverDistance = Mathf.Lerp(0.05f, 0.3f, strength) * lit;
        if (m_light) m_light.intensity = Mathf.Lerp(0.1f, Brightest, strength) * lit;
    }

    /// <summary>
    /// Attaches a light to every owned bird already in the world.
    /// </summary>
    public static void Refresh()
    {
        foreach (var instance in RandomFlyingBird.Instances)
        {
            if (instance is RandomFlyingBird bird && bird.m_nview != null && bird.m_nview.IsValid() && bird.m_nview.GetZDO().GetLong("Birdheim_owner", 0L) != 0L) Attach(bird.gameObject);
        }
    }

    /// <summary>
    /// Writes the strength to the bird's ZDO, by the owner only and only on a real change.
    /// </summary>
    public static void Publish(Companion bird, float strength)
    {
        if (bird == null || bird.NView == null || !bird.NView.IsValid() || !bird.NView.IsOwner()) return;
        var zdo = bird.NView.GetZDO();
        if (Mathf.Abs(zdo.GetFloat(StrengthKey, 1f) - strength) >= 0.02f || (strength >= 1f && zdo.GetFloat(StrengthKey, 1f) < 1f)) zdo.Set(StrengthKey, strength);
    }
}
