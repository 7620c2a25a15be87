// Stand-in for the game's Player: a plain replacement written for the Birdheim example and tests.
public class Player : Humanoid
{
}
