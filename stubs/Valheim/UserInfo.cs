// Stand-in for the game's UserInfo: a plain stand-in (who sent a chat line: a display name and a user id).
public class UserInfo
{
    public string Name = "";
    public string UserId = "";

    public static UserInfo GetLocalUser()
    {
        Game game = Game.instance;
        PlayerProfile profile = game != null ? game.GetPlayerProfile() : null;
        return new UserInfo
        {
            Name = profile != null ? profile.GetName() : "",
            UserId = ZDOMan.GetSessionID().ToString(),
        };
    }

    public void Serialize(ZPackage pkg)
    {
        pkg.Write(Name);
        pkg.Write(UserId);
    }

    public static UserInfo Deserialize(ZPackage pkg) => new UserInfo { Name = pkg.ReadString(), UserId = pkg.ReadString() };

    public override string ToString() => Name;
}
