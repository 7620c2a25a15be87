// Stand-in for the game's Localization: a plain replacement written for the Birdheim example and tests.
public class Localization
{
}
