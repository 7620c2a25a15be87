// Stand-in for the game's WorldGenerator: a plain stand-in (a flat world: ground at height 0, biomes in rings around the start).
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();

    public const float GroundHeight = 0f;
    public const float MeadowsRadius = 2000f;
    public const float BlackForestRadius = 4000f;
    public const float PlainsRadius = 6000f;
    public const float WorldRadius = 10000f;

    public float GetHeight(float wx, float wy) => GroundHeight;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        if (IsAshlands(wx, wy)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(wx, wy)) return Heightmap.Biome.DeepNorth;
        float distance = Mathf.Sqrt(wx * wx + wy * wy);
        if (distance < MeadowsRadius) return Heightmap.Biome.Meadows;
        if (distance < BlackForestRadius) return Heightmap.Biome.BlackForest;
        if (distance < PlainsRadius) return Heightmap.Biome.Plains;
        if (distance < WorldRadius) return Heightmap.Biome.Mountain;
        return Heightmap.Biome.Ocean;
    }

    // Near the edge of a ring is its edge area, the rest its median.
    public Heightmap.BiomeArea GetBiomeArea(Vector3 point)
    {
        float distance = Mathf.Sqrt(point.x * point.x + point.z * point.z);
        foreach (float ring in new[] { MeadowsRadius, BlackForestRadius, PlainsRadius, WorldRadius })
            if (Mathf.Abs(distance - ring) < 100f) return Heightmap.BiomeArea.Edge;
        return Heightmap.BiomeArea.Median;
    }

    public BiomeSector GetBiomeSector(Vector3 point, bool precise = false) => new BiomeSector(GetBiome(point), GetBiomeArea(point));

    // The far south and the far north.
    public static bool IsAshlands(float x, float y) => y < -WorldRadius * 0.8f;
    public static bool IsDeepnorth(float x, float y) => y > WorldRadius * 0.8f;
}
