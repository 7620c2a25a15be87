// Stand-in for the game's Attack: a plain replacement written for the Birdheim example and tests.
public class Attack
{
}
