/*
 * Keeps the client's copy of the friend list and of incoming friend requests, filled from server
 * messages through Handle. Add, Answer, Remove and Refresh only send requests while Online.Active
 * is set; apart from Reset and Demo, the list itself changes only when a FriendListMsg arrives.
 * Requests queue in arrival order and Tick counts them down, while the server ends them with a
 * FriendRequestEndMsg. Changed asks views to redraw, and Reported plus chat lines carry notices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obverio.Shared;

/// Your char list — kingdom and whether someone is playing it right now.
///
/// Friends are characters, not accounts. Incoming requests ride alongside,
/// each with a countdown — and after a while the server decides for you.
public static class FriendClient
{
    /// <summary>
    /// Replaced whole by each snapshot, Reset or Demo, never edited in place.
    /// </summary>
    static List<FriendView> _friends = new();
    /// <summary>
    /// A snapshot carrying zero or less falls back to 50.
    /// </summary>
    public static int Max { get; private set; } = 50;

    public sealed class Request
    {
        public string From = "";
        public KingdomId Kingdom;
        /// <summary>
        /// Seconds before the server decides; Tick only lowers this, it never removes the request.
        /// </summary>
        public float Left;
    }

    static readonly List<Request> Requests = new();

    /// The list or the requests changed.
    public static event Action Changed;

    /// Something worth a line for the open window.
    public static event Action<string> Reported;

    public static IReadOnlyList<FriendView> Friends => _friends;
    public static int OnlineCount => _friends.Count(f => f.Online);

    /// The next one to answer — the bar shows one at a time.
    public static Request PendingRequest => Requests.FirstOrDefault();

    /// <summary>
    /// Compared case-insensitively, like request senders, so "carla" matches friend "Carla".
    /// </summary>
    public static bool IsFriend(string name)
        => _friends.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    public static void Refresh()
    {
        if (Online.Active) Online.Send(new FriendOpenMsg());
    }

    public static void Add(string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return;
        // Blank names are dropped silently; offline, the player gets a notice instead of a
        // request.
        if (!Online.Active) { Reported?.Invoke(TKeys.Tr("COMMUNITY_ONLY_ONLINE")); return; }
        Online.Send(new FriendAddMsg { Name = name });
    }

    public static void Answer(string name, bool accept)
    {
        // The request leaves the queue and Changed fires before sending, so the bar moves on to
        // the next request even offline, when nothing is sent.
        Requests.RemoveAll(r => string.Equals(r.From, name, StringComparison.OrdinalIgnoreCase));
        Changed?.Invoke();
        if (Online.Active) Online.Send(new FriendAnswerMsg { Name = name, Accept = accept });
    }

    public static void Remove(string name)
    {
        if (Online.Active) Online.Send(new FriendRemoveMsg { Name = name });
    }

    public static void Tick(float dt)
    {
        // Clamped at zero: Left 0.5 with dt 0.8 gives 0, not -0.3.
        foreach (var r in Requests) r.Left = Math.Max(0, r.Left - dt);
    }

    public static void Reset()
    {
        _friends = new List<FriendView>();
        Requests.Clear();
        Changed?.Invoke();
    }

    public static void Handle(ServerMsg message)
    {
        switch (message)
        {
            case FriendListMsg list:
                // A null list becomes empty, so Friends and OnlineCount never see null.
                _friends = list.Friends ?? new List<FriendView>();
                Max = list.Max > 0 ? list.Max : 50;
                Changed?.Invoke();
                break;

            case FriendRequestRecvMsg request:
                // A repeated request from the same sender replaces the old one at the end of the
                // queue with a fresh countdown, so each sender appears once.
                Requests.RemoveAll(r => string.Equals(r.From, request.From, StringComparison.OrdinalIgnoreCase));
                Requests.Add(new Request { From = request.From, Kingdom = request.Kingdom, Left = request.Seconds });
                GameSession.Chat.AddSystem(string.Format(TKeys.Tr("FRIEND_REQUEST_TEXT"), request.From));
                Sfx.Play("click", 1.0f, 0.06f);
                Changed?.Invoke();
                break;

            case FriendRequestEndMsg end:
                Requests.RemoveAll(r => string.Equals(r.From, end.From, StringComparison.OrdinalIgnoreCase));
                Changed?.Invoke();
                break;

            case FriendNoticeMsg notice:
                // Unknown codes fall to FRIEND_INVALID; the name fills the text's first
                // placeholder.
                var text = string.Format(TKeys.Tr(NoticeKey(notice.Code)), notice.Name);
                GameSession.Chat.AddSystem(text);
                Reported?.Invoke(text);
                break;
        }
    }

    public static string NoticeKey(string code) => code switch
    {
        "sent" => "FRIEND_SENT",
        "added" => "FRIEND_ADDED",
        "removed" => "FRIEND_REMOVED",
        "declined" => "FRIEND_DECLINED",
        "expired" => "FRIEND_EXPIRED",
        "not_online" => "FRIEND_NOT_ONLINE",
        "self" => "FRIEND_SELF",
        "already" => "FRIEND_ALREADY",
        "pending" => "FRIEND_PENDING",
        "full" => "FRIEND_FULL",
        "their_full" => "FRIEND_THEIR_FULL",
        "busy" => "FRIEND_BUSY",
        "rate" => "FRIEND_RATE",
        "you_blocked" => "FRIEND_YOU_BLOCKED",
        "not_found" => "FRIEND_NOT_FOUND",
        _ => "FRIEND_INVALID",
    };

    /// Test hook — the window opened, nobody logged in.
    public static void Demo(bool withRequest)
    {
        // Overwrites the local list and queue only; nothing is sent to the server.
        _friends = new List<FriendView>
        {
            new() { Name = "Carla",    Kingdom = KingdomId.Yellow, Online = true },
            new() { Name = "Rotfuchs", Kingdom = KingdomId.Red,   Online = true },
            new() { Name = "Dirk",     Kingdom = KingdomId.Blue,  Online = false },
            new() { Name = "Mira",     Kingdom = KingdomId.Yellow, Online = false },
        };
        Requests.Clear();
        if (withRequest) Requests.Add(new Request { From = "Azurwolf", Kingdom = KingdomId.Blue, Left = 60 });
        Changed?.Invoke();
    }
}
