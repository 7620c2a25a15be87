// Stand-in for the game's WorldGenerator: a plain replacement written for the Birdheim example and tests.
public class WorldGenerator
{
}
