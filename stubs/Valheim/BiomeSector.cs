// Stand-in for the game's BiomeSector: a plain replacement written for the Birdheim example and tests.
public class BiomeSector
{
}
