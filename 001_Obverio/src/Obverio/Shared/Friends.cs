/*
 * Friend-list messages. Client requests share the abstract FriendMsg base. The server replies with
 * the list, an incoming request, the end of a request and named notices.
 */
namespace Obverio.Shared;
public abstract class FriendMsg : ClientMsg { }
public sealed class FriendOpenMsg : FriendMsg { }
public sealed class FriendAddMsg : FriendMsg { public string Name { get; set; } = ""; }
public sealed class FriendAnswerMsg : FriendMsg { public bool Accept { get; set; } public string Name { get; set; } = ""; }
public sealed class FriendRemoveMsg : FriendMsg { public string Name { get; set; } = ""; }

public sealed class FriendView
{
    public string Name { get; set; } = "";
    public bool Online { get; set; }
    public KingdomId Kingdom { get; set; }
}
public sealed class FriendListMsg : ServerMsg
{
    public List<FriendView> Friends { get; set; } = new();
    /// <summary>
    /// Max starts at FriendRules.MaxFriends, so a list message built without setting it still
    /// reports that limit.
    /// </summary>
    public int Max { get; set; } = FriendRules.MaxFriends;
}
/// <summary>Incoming friend request.</summary>
public sealed class FriendRequestRecvMsg : ServerMsg
{
    public string From { get; set; } = "";
    public KingdomId Kingdom { get; set; }
    public float Seconds { get; set; }
}
/// <summary>
/// The ended request is identified only by the sender's name in From, the same name given in
/// FriendRequestRecvMsg.From.
/// </summary>
public sealed class FriendRequestEndMsg : ServerMsg { public string From { get; set; } = ""; }

public sealed class FriendNoticeMsg : ServerMsg
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}
