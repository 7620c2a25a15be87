// Stand-in for the game's MonsterAI: a plain replacement written for the Birdheim example and tests.
public class MonsterAI : BaseAI
{
}
