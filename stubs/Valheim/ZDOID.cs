// Stand-in for the game's ZDOID: a plain replacement written for the Birdheim example and tests.
public struct ZDOID
{
}
