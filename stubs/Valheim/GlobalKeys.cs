// Stand-in for the game's GlobalKeys: a plain stand-in (world-wide switches, kept by ZoneSystem).
public enum GlobalKeys
{
    NoCraftCost,
    NoBuildCost,
    NoMap,
    NoPortals,
}
