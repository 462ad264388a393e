// Stand-in for the game's UserInfo (chat sender: display name + platform id) (Valheim is not available here).
using Splatform;

public partial class UserInfo
{
    public string Name;
    public PlatformUserID UserId;

    /// Host-settable platform id of the local user (derived from ZNet's uid when unset).
    public static string s_localUserId;

    public static UserInfo GetLocalUser()
    {
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : ZNet.s_localPlayerName;
        return new UserInfo { Name = name, UserId = new PlatformUserID(s_localUserId ?? ("Steam_" + ZNet.GetUID())) };
    }

    public string GetDisplayName() => Name;

    /// Name, then the platform id as a string.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(Name ?? string.Empty);
        pkg.Write(UserId.ToString());
    }

    public static UserInfo Deserialize(ZPackage pkg)
    {
        string name = pkg.ReadString();
        return new UserInfo { Name = name, UserId = new PlatformUserID(pkg.ReadString()) };
    }
}
