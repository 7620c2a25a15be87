// Stand-in for the game's ZDOMan: a plain replacement written for the Birdheim example and tests.
public class ZDOMan
{
}
