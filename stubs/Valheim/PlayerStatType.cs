// Stand-in for the game's PlayerStatType: a plain stand-in (the kinds of counted player statistics).
public enum PlayerStatType
{
    Deaths,
    CraftsOrUpgrades,
    Builds,
    Crafts,
    Upgrades,
}
