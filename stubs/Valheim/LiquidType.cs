// Stand-in for the game's LiquidType: a plain replacement written for the Birdheim example and tests.
public enum LiquidType
{
    Water,
    Tar,
    All = 10
}
