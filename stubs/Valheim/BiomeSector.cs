// Stand-in for the game's BiomeSector: a plain stand-in (which biome a point of the world lies in).
public class BiomeSector
{
    public Heightmap.Biome Biome { get; }
    public Heightmap.BiomeArea Area { get; }

    public BiomeSector(Heightmap.Biome biome, Heightmap.BiomeArea area)
    {
        Biome = biome;
        Area = area;
    }

    // The localisation token of a biome's name, e.g. "$biome_meadows".
    public static string GetBiomeName(Heightmap.Biome biome) => "$biome_" + biome.ToString().ToLowerInvariant();

    public override string ToString() => Biome.ToString();
}
