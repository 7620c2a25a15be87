namespace Birdheim
{
    /// <summary>
    /// The piece a bird wears in its gear slot. None is 0: it is what the bird's ZDO holds when nothing is worn.
    /// </summary>
    internal enum GearKind
    {
        None = 0,
        Shield,
        Talon,
        Leaf,
    }
}
