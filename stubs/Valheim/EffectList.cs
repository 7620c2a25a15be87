// Stand-in for the game's EffectList: a plain replacement written for the Birdheim example and tests.
public class EffectList
{
}
