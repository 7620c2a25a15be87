// Stand-in for the game's EnvSetup: a plain replacement written for the Birdheim example and tests.
public class EnvSetup
{
}
