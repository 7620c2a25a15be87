// Stand-in for the game's ZDO: a plain replacement written for the Birdheim example and tests.
public class ZDO
{
}
