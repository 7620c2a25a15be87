// Stand-in for the game's HitData: a plain replacement written for the Birdheim example and tests.
public class HitData
{
}
