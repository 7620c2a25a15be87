// Stand-in for the game's ZPackage: a plain replacement written for the Birdheim example and tests.
public class ZPackage
{
}
