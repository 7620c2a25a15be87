// Stand-in for the game's EnvMan: a plain stand-in (time of day from the game clock, and the weather picked per period for the biome under the reference position).
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public static bool s_isCold;
    public static bool s_isFreezing;
    public static bool s_isWet;
    public static bool s_isDaylight;
    public static bool s_canSleep;

    public long m_dayLengthSec = 1800;
    public long m_environmentDuration = 666;
    public double m_totalSeconds;
    public float m_smoothDayFraction;
    public string m_forceEnv = "";
    public string m_environmentOverride = "";
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public EnvSetup m_currentEnv;
    public EnvSetup m_nextEnv;
    public long m_environmentPeriod = -1;
    Heightmap.Biome m_environmentBiome;
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity;

    public void Awake()
    {
        instance = this;
        if (m_environments.Count == 0)
        {
            m_environments.Add(new EnvSetup { m_name = "Clear", m_default = true });
            m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true });
            m_environments.Add(new EnvSetup { m_name = "Misty" });
            m_environments.Add(new EnvSetup { m_name = "Snow", m_isCold = true, m_isFreezing = true });
        }
        if (m_biomes.Count == 0)
        {
            m_biomes.Add(Biome(Heightmap.Biome.Meadows, ("Clear", 5f), ("Rain", 1f), ("Misty", 1f)));
            m_biomes.Add(Biome(Heightmap.Biome.BlackForest, ("Clear", 3f), ("Rain", 2f), ("Misty", 2f)));
            m_biomes.Add(Biome(Heightmap.Biome.Plains, ("Clear", 5f), ("Misty", 1f)));
            m_biomes.Add(Biome(Heightmap.Biome.Mountain, ("Snow", 1f)));
        }
        foreach (BiomeEnvSetup biome in m_biomes)
            foreach (EnvEntry entry in biome.m_environments)
                entry.m_env = GetEnv(entry.m_environment);
    }

    private static BiomeEnvSetup Biome(Heightmap.Biome biome, params (string name, float weight)[] entries)
    {
        BiomeEnvSetup setup = new BiomeEnvSetup { m_name = biome.ToString(), m_biome = biome };
        foreach ((string name, float weight) in entries) setup.m_environments.Add(new EnvEntry { m_environment = name, m_weight = weight });
        return setup;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        m_totalSeconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : m_totalSeconds + Time.deltaTime;
        m_smoothDayFraction = GetDayFraction();
        s_isDaylight = IsDaylight();
        UpdateEnvironment();
        EnvSetup current = GetCurrentEnvironment();
        bool night = IsNight();
        s_isCold = current != null && (current.m_isCold || current.m_isColdAtNight && night);
        s_isFreezing = current != null && (current.m_isFreezing || current.m_isFreezingAtNight && night);
        s_isWet = current != null && current.m_isWet;
    }

    // Each period the weather is drawn again, seeded by the period, for the biome under the reference position.
    private void UpdateEnvironment()
    {
        string forced = !string.IsNullOrEmpty(m_forceEnv) ? m_forceEnv : GetEnvironmentOverride();
        if (!string.IsNullOrEmpty(forced))
        {
            EnvSetup env = GetEnv(forced);
            if (env != null) m_currentEnv = env;
            m_nextEnv = null;
            return;
        }
        long period = m_environmentDuration > 0 ? (long)m_totalSeconds / m_environmentDuration : 0;
        Vector3 at = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        BiomeSector sector = WorldGenerator.instance.GetBiomeSector(at);
        // Drawn again in a new period, or under another biome.
        if (period == m_environmentPeriod && sector.Biome == m_environmentBiome && m_currentEnv != null) return;
        m_environmentPeriod = period;
        m_environmentBiome = sector.Biome;
        Random.State kept = Random.state;
        Random.InitState((int)period);
        List<EnvEntry> available = GetAvailableEnvironments(sector);
        EnvSetup picked = available != null && available.Count > 0 ? SelectWeightedEnvironment(available) : GetDefaultEnv();
        Random.state = kept;
        m_currentEnv = picked;
        // m_nextEnv is always cleared, so the weather switches at once, while the game blends from
        // one weather into the next over a transition.
        m_nextEnv = null;
        // The wind turns and changes strength with each period, within what the weather allows.
        System.Random wind = new System.Random((int)period);
        float angle = (float)(wind.NextDouble() * Mathf.PI * 2.0);
        m_windDir = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
        m_windIntensity = picked != null ? Mathf.Lerp(picked.m_windMin, picked.m_windMax, (float)wind.NextDouble()) : 0f;
    }

    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;
    public Vector4 GetWindForce() => new Vector4(m_windDir.x, m_windDir.y, m_windDir.z, m_windIntensity);

    // --- time of day: fraction 0 is midnight, 0.5 noon
    public float GetDayFraction() => (float)(m_totalSeconds % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => (int)(m_totalSeconds / m_dayLengthSec);
    public bool IsDaylight() => GetDayFraction() is > 0.25f and < 0.75f;
    public static bool IsDay() => instance == null || instance.IsDaylight();
    public static bool IsNight() => instance != null && !instance.IsDaylight();
    public static bool IsAfternoon() => instance != null && instance.GetDayFraction() is > 0.5f and < 0.75f;

    // --- weather
    public EnvSetup GetEnv(string name) => m_environments.Find(env => env.m_name == name);
    public EnvSetup GetDefaultEnv() => m_environments.Find(env => env.m_default) ?? (m_environments.Count > 0 ? m_environments[0] : null);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv ?? GetDefaultEnv();
    public string GetEnvironmentOverride() => m_environmentOverride;
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector)
    {
        if (sector == null) return null;
        foreach (BiomeEnvSetup biome in m_biomes)
            if (biome.m_biome == sector.Biome) return biome.m_environments;
        return null;
    }

    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (EnvEntry entry in environments) total += entry.m_weight;
        float pick = Random.Range(0f, total);
        float sum = 0f;
        foreach (EnvEntry entry in environments)
        {
            sum += entry.m_weight;
            if (sum >= pick) return entry.m_env;
        }
        return environments[environments.Count - 1].m_env;
    }
}
