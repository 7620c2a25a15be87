// Stand-in for the game's Console: a plain replacement written for the Birdheim example and tests.
public class Console : Terminal
{
}
