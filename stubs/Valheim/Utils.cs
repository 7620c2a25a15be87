// Stand-in for the game's Utils: a plain replacement written for the Birdheim example and tests.
public static class Utils
{
}
