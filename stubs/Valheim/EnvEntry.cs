// Stand-in for the game's EnvEntry and BiomeEnvSetup: a plain stand-in (a weather with its weight in a biome's list).
using System;
using System.Collections.Generic;

[Serializable]
public class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
    [NonSerialized] public EnvSetup m_env;
}

[Serializable]
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}
