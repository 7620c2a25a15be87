// Stand-in for the game's ZDOVars: a plain stand-in (hashes of the ZDO keys the game uses).
public static class ZDOVars
{
    public static readonly int s_landed = "landed".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_type = "type".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_orientation = "orientation".GetStableHashCode();
    public static readonly int s_bodyVelocity = "body_vel".GetStableHashCode();
    public static readonly int s_bodyAVelocity = "body_avel".GetStableHashCode();
}
