// Stand-in for the game's ZInput: a plain replacement written for the Birdheim example and tests.
public class ZInput
{
}
