// Stand-in for the game's Humanoid: a plain replacement written for the Birdheim example and tests.
public class Humanoid : Character
{
}
