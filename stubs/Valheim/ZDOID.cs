// Stand-in for the game's ZDOID: a plain stand-in (the id of a networked object: creating session and a counter).
using System;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}
