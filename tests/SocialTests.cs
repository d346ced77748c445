/*
 * Tests players talking, whispering, messaging, blocking, befriending, mailing and grouping,
 * mostly by feeding client messages into GameWorld.Handle and reading what each ServerPlayer was
 * queued in reply. TestWorld supplies worlds and joined players, advances time with Run, and
 * empties a player's queue with Drain. Most tests Clear their players first so that later drains
 * hold only the replies to the step under test. Where a rate limit or timer matters, _test.Run
 * moves the clock before the next send. SocialServerTests repeats a few of these flows through
 * real clients connected to the running server.
 */
using ER.Shared.Mail;

namespace Obverio.Tests;

/// <summary>Chat, whispers, direct messages, block lists, friends, mail and parties between players,
/// in worlds built as the server builds them and through the running server.</summary>
public class SocialTests
{
    /// <summary>
    /// xUnit builds a new instance for every Fact, so each test gets its own TestWorld and no
    /// players, parties or mail carry over between tests.
    /// </summary>
    private readonly TestWorld _test = new();

    /// <summary>Hands the message to the player's world and returns what the player got back.</summary>
    private static List<ServerMsg> Send(GameWorld world, ServerPlayer player, ClientMsg message)
    {
        // Whatever the player already had queued comes back too, so callers that assert on a
        // single reply clear the player first.
        world.Handle(player, message);
        return TestWorld.Drain(player);
    }

    /// <summary>
    /// Drains and discards every listed player's queue so later assertions see only what happens
    /// after this point.
    /// </summary>
    private static void Clear(params ServerPlayer[] players)
    {
        foreach (var player in players) TestWorld.Drain(player);
    }

    /// <summary>
    /// Drains the player's entire queue to find one chat line, so a second call for the same player
    /// sees only what arrived in between; it returns null when no line with exactly that text came
    /// in.
    /// </summary>
    private static ChatMsg? Heard(ServerPlayer player, string text)
        => TestWorld.Drain(player).OfType<ChatMsg>().FirstOrDefault(m => m.Text == text);

    /// <summary>
    /// Takes the code of the last ErrorMsg in the replies, or null when the step raised none, which
    /// lets tests compare against a plain string.
    /// </summary>
    private static string? Error(List<ServerMsg> messages) => messages.OfType<ErrorMsg>().LastOrDefault()?.Code;

    /// <summary>
    /// Forms a party one member at a time: the leader invites by sheet name and the member accepts
    /// at once. PartyAnswerMsg names no one, so each accept answers the single invite that member
    /// is holding.
    /// </summary>
    private static void Party(GameWorld world, ServerPlayer leader, params ServerPlayer[] members)
    {
        foreach (var member in members)
        {
            world.Handle(leader, new PartyInviteMsg { Name = member.Sheet.Name });
            world.Handle(member, new PartyAnswerMsg { Accept = true });
        }
        // The spread collection expression puts the leader first and then every member, so the
        // invite and join notices are cleared for all of them.
        Clear([leader, .. members]);
    }

    // ---------------------------------------------------------------- chat

    [Fact]
    public void MapChatReachesThePlayersNearby()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        // Bert stands 5 units away and Fern 200, so one line checks the receiving side and the
        // other checks the limit of map chat.
        var bert = _test.Join(town, "Bert", x: 5f);
        var fern = _test.Join(town, "Fern", x: 200f);
        Clear(ada, bert, fern);

        town.Handle(ada, new ChatSendMsg { Text = "hello there" });

        // No channel is set on the send, and the line Bert hears is on the Normal channel.
        Assert.Equal(ChatChannel.Normal, Heard(bert, "hello there")?.Channel);
        // The sender gets back her own line as well.
        Assert.NotNull(Heard(ada, "hello there"));
        Assert.Null(Heard(fern, "hello there"));
    }

    [Fact]
    public void EachChannelReachesItsOwnAudience()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var bert = _test.Join(town, "Bert", x: 5f);
        var fern = _test.Join(town, "Fern", x: 200f);
        // Kim is on a different map, and Blau is in a world of the Blue kingdom; between them they
        // test whether a channel reaches past the map and past the kingdom.
        var kim = _test.Join(_test.World(level: 2), "Kim");
        var blue = _test.Join(_test.World(kingdom: KingdomId.Blue), "Blau");
        var everyone = new[] { ada, bert, fern, kim, blue };
        Party(town, ada, bert);
        // Ada founds the guild alone, so guild chat should reach only her.
        Assert.Equal(GuildResult.Ok, _test.Host.Guilds.Create(ada, "Wolves"));
        Clear(everyone);

        // Waits 2.1 seconds, clears everyone, sends one line from Ada and returns, in the order of
        // the everyone array, the names of those who heard the expected text. The assertions
        // compare ordered arrays, so that order matters.
        string[] Hearing(string line, string heard, ChatChannel channel = ChatChannel.Normal)
        {
            // Each line waits for a fresh token so the bucket never refuses one here.
            _test.Run(2.1f);
            Clear(everyone);
            town.Handle(ada, new ChatSendMsg { Text = line, Channel = channel });
            return everyone.Where(p => Heard(p, heard) != null).Select(p => p.Sheet.Name).ToArray();
        }

        // A leading "!" picks kingdom chat and is stripped from the text: every map of Ada's
        // kingdom hears it, and Blau's kingdom does not.
        Assert.Equal(new[] { "Ada", "Bert", "Fern", "Kim" }, Hearing("!kingdom wide", "kingdom wide"));
        // Setting the Kingdom channel directly reaches the same four players as the prefix does.
        Assert.Equal(new[] { "Ada", "Bert", "Fern", "Kim" }, Hearing("again", "again", ChatChannel.Kingdom));
        // "/g" goes to the party formed above, which is Ada and Bert.
        Assert.Equal(new[] { "Ada", "Bert" }, Hearing("/g party only", "party only"));
        // "%" goes to the guild, and Ada is its only member.
        Assert.Equal(new[] { "Ada" }, Hearing("%guild only", "guild only"));
        // These two refusals use Send instead of Hearing, so they happen with no wait, and each
        // comes back only as an error code.
        Assert.Equal("chat_not_staff", Error(Send(town, ada, new ChatSendMsg { Text = "/gm staff line" })));
        Assert.Equal("chat_no_king", Error(Send(town, ada, new ChatSendMsg { Text = "/king big news" })));
        // Neither refused line put a chat message in anyone's queue.
        Assert.All(everyone, p => Assert.Empty(TestWorld.Drain(p).OfType<ChatMsg>()));

        // Once Ada holds the king item, "/king" reaches every player in both kingdoms.
        ada.Sheet.Inventory.Add(ChatHub.KingItem, 1);
        Assert.Equal(new[] { "Ada", "Bert", "Fern", "Kim", "Blau" }, Hearing("/king big news", "big news"));
        // Sending the royal line uses up the item: Find returns a negative slot once it is gone.
        Assert.True(ada.Sheet.Inventory.Find(ChatHub.KingItem) < 0);
        // Staff status alone lets "/gm" reach every map and kingdom.
        ada.IsStaff = true;
        Assert.Equal(new[] { "Ada", "Bert", "Fern", "Kim", "Blau" }, Hearing("/gm staff line", "staff line"));
    }

    [Fact]
    public void ChatTokensRunOutAndRefill()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var bert = _test.Join(town, "Bert", x: 5f);
        Clear(ada, bert);

        // A refused line gives its token back.
        Assert.Equal("chat_no_party", Error(Send(town, ada, new ChatSendMsg { Text = "/g nobody" })));
        // Right after the refused party line, three map lines go through and Bert hears each,
        // which shows the refusal cost Ada nothing.
        for (int i = 0; i < 3; i++) town.Handle(ada, new ChatSendMsg { Text = "line " + i });
        Assert.Equal(3, TestWorld.Drain(bert).OfType<ChatMsg>().Count());
        // The fourth line in a row is refused with chat_rate.
        Assert.Equal("chat_rate", Error(Send(town, ada, new ChatSendMsg { Text = "one too many" })));
        // A direct message draws on the same exhausted allowance and is refused too; Bert receives
        // nothing from either attempt.
        Assert.Equal("chat_rate", Error(Send(town, ada, new DmSendMsg { To = "Bert", Text = "too" })));
        Assert.Empty(TestWorld.Drain(bert).OfType<ChatMsg>());

        // After 2.1 seconds Ada can send again.
        _test.Run(2.1f);
        Clear(bert);
        town.Handle(ada, new ChatSendMsg { Text = "back again" });
        Assert.NotNull(Heard(bert, "back again"));
    }

    [Fact]
    public void WhisperReachesTheNamedPlayer()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        // Bert stands 100 units away on the same map, and the whisper still reaches him.
        var bert = _test.Join(town, "Bert", x: -100f);
        Clear(ada, bert);

        // The name is typed in lower case. The sender gets a WhisperMsg echo in which the
        // recipient carries the spelling of his sheet name.
        var echo = Send(town, ada, new ChatSendMsg { Text = "/w bert meet me at the gate" }).OfType<WhisperMsg>().Single();

        var got = TestWorld.Drain(bert).OfType<WhisperMsg>().Single();
        Assert.Equal(("Ada", "Bert", "meet me at the gate"), (got.From, got.To, got.Text));
        Assert.Equal("Bert", echo.To);
    }

    [Fact]
    public void DirectMessageReachesAPlayerOnAnotherMap()
    {
        var ada = _test.Join(_test.World(), "Ada");
        // Kim is on another level and channel and belongs to the Yellow kingdom, so the message
        // has to cross maps.
        var kim = _test.Join(_test.World(level: 2, channel: 2), "Kim", kingdom: KingdomId.Yellow);
        Clear(ada, kim);

        // _test.World() with no arguments is called again to reach Ada's world; the lower-case
        // "kim" resolves to the player Kim.
        var sent = Send(_test.World(), ada, new DmSendMsg { To = "kim", Text = "where are you?" }).OfType<DmSentMsg>().Single();

        Assert.Equal(("Kim", true), (sent.To, sent.Delivered));
        var dm = TestWorld.Drain(kim).OfType<DmMsg>().Single();
        // The received DM carries the sender's name, the text, and a Kingdom of Yellow with
        // HasKingdom set.
        Assert.Equal(("Ada", "where are you?", KingdomId.Yellow, true), (dm.From, dm.Text, dm.Kingdom, dm.HasKingdom));
    }

    [Fact]
    public void DirectMessageQueryTellsWhoIsOnline()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var elsewhere = _test.World(level: 2);
        var kim = _test.Join(elsewhere, "Kim");
        Clear(ada, kim);

        // The query name is padded and upper-cased, and still finds Kim, reported under her sheet
        // name.
        var status = Send(town, ada, new DmQueryMsg { Name = " KIM " }).OfType<DmStatusMsg>().Single();
        Assert.Equal(("Kim", true, true), (status.Name, status.Online, status.HasKingdom));

        // Before the next query Ada waits 2.1 seconds, as she does between rate-limited chat
        // lines, and her queue is cleared.
        elsewhere.Leave(kim);
        _test.Run(2.1f);
        Clear(ada);
        status = Send(town, ada, new DmQueryMsg { Name = "Kim" }).OfType<DmStatusMsg>().Single();
        // Once Kim is gone she shows offline, and no kingdom is reported.
        Assert.Equal(("Kim", false, false), (status.Name, status.Online, status.HasKingdom));
        var sent = Send(town, ada, new DmSendMsg { To = "Kim", Text = "still there?" }).OfType<DmSentMsg>().Single();
        // A DM to an offline name is still acknowledged, but with Delivered false.
        Assert.False(sent.Delivered);
        // Asking about oneself shows oneself offline.
        _test.Run(2.1f);
        Clear(ada);
        Assert.False(Send(town, ada, new DmQueryMsg { Name = "Ada" }).OfType<DmStatusMsg>().Single().Online);
    }

    [Fact]
    public void BlockListSilencesTheBlockedSender()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var bert = _test.Join(town, "Bert", x: 5f);
        Clear(ada, bert);

        // Bert's block entry is padded and upper-cased, yet it still matches Ada.
        town.Handle(bert, new BlockListMsg { Names = [" ADA "] });
        // Both queues are cleared so any reply to the block list does not mix into the chat checks
        // below.
        Clear(ada, bert);

        town.Handle(ada, new ChatSendMsg { Text = "can you hear me" });
        // Bert is 5 units away, inside map chat range, so he hears nothing here only because of
        // the block.
        Assert.Null(Heard(bert, "can you hear me"));
        // The blocked sender is told nothing: the whisper and the DM echo as if they arrived.
        Assert.Single(Send(town, ada, new ChatSendMsg { Text = "/w Bert hello?" }).OfType<WhisperMsg>());
        Assert.True(Send(town, ada, new DmSendMsg { To = "Bert", Text = "hello?" }).OfType<DmSentMsg>().Single().Delivered);
        Assert.Empty(TestWorld.Drain(bert).Where(m => m is WhisperMsg or DmMsg));
        _test.Run(2.1f);
        Clear(ada);
        // To the blocked sender, the blocker looks offline in a query.
        Assert.False(Send(town, ada, new DmQueryMsg { Name = "Bert" }).OfType<DmStatusMsg>().Single().Online);
        // A party invite from the blocked sender never arrives.
        town.Handle(ada, new PartyInviteMsg { Name = "Bert" });
        Assert.Empty(TestWorld.Drain(bert).OfType<PartyInviteRecvMsg>());

        // A new list replaces the old one.
        town.Handle(bert, new BlockListMsg { Names = [] });
        // Ada has used several sends since the last wait, so time moves on before she talks again.
        _test.Run(2.1f);
        Clear(bert);
        town.Handle(ada, new ChatSendMsg { Text = "and now?" });
        Assert.NotNull(Heard(bert, "and now?"));
    }

    [Fact]
    public void WhisperErrorsAndLimits()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var bert = _test.Join(town, "Bert", x: 5f);
        // A whisper reaches only this map.
        _test.Join(_test.World(level: 2), "Kim");
        Clear(ada, bert);

        // An unknown name, the sender herself and a player on another map all give the same error
        // code.
        Assert.Equal("party_not_found", Error(Send(town, ada, new ChatSendMsg { Text = "/w Nobody hi" })));
        Assert.Equal("party_not_found", Error(Send(town, ada, new ChatSendMsg { Text = "/w Ada hi" })));
        Assert.Equal("party_not_found", Error(Send(town, ada, new ChatSendMsg { Text = "/w Kim hi" })));
        // Without a text nothing goes out.
        Assert.Empty(Send(town, ada, new ChatSendMsg { Text = "/w Bert" }));
        // A 300-character text reaches Bert cut down to 200 characters.
        town.Handle(ada, new ChatSendMsg { Text = "/w Bert " + new string('x', 300) });
        Assert.Equal(200, TestWorld.Drain(bert).OfType<WhisperMsg>().Single().Text.Length);
    }

    // ---------------------------------------------------------------- friends

    [Fact]
    public void FriendRequestAcceptedMakesFriendsAcrossMaps()
    {
        var town = _test.World();
        var elsewhere = _test.World(level: 2);
        var ada = _test.Join(town, "Ada");
        var kim = _test.Join(elsewhere, "Kim");
        Clear(ada, kim);

        // The asker gets a "sent" notice, and the lower-case name still finds Kim on the other
        // map.
        Assert.Equal("sent", Send(town, ada, new FriendAddMsg { Name = "kim" }).OfType<FriendNoticeMsg>().Single().Code);
        Assert.Equal("Ada", TestWorld.Drain(kim).OfType<FriendRequestRecvMsg>().Single().From);
        // Kim answers by naming the asker; the request belongs to that pair of players.
        elsewhere.Handle(kim, new FriendAnswerMsg { Name = "Ada", Accept = true });

        // On acceptance Ada is told "added", with Kim's name as spelled on her sheet.
        Assert.Contains(TestWorld.Drain(ada), m => m is FriendNoticeMsg { Code: "added", Name: "Kim" });
        // Opening the friend list shows Kim, and shows her online even though she is on another
        // map.
        var list = Send(town, ada, new FriendOpenMsg()).OfType<FriendListMsg>().Single();
        Assert.Equal(("Kim", true), (list.Friends.Single().Name, list.Friends.Single().Online));
    }

    [Fact]
    public void FriendsSeeEachOtherComeAndGo()
    {
        var town = _test.World();
        var elsewhere = _test.World(level: 2);
        var ada = _test.Join(town, "Ada");
        var kim = _test.Join(elsewhere, "Kim");
        town.Handle(ada, new FriendAddMsg { Name = "Kim" });
        elsewhere.Handle(kim, new FriendAnswerMsg { Name = "Ada", Accept = true });
        Clear(ada, kim);

        // When a friend leaves, Ada is pushed a fresh FriendListMsg showing Kim offline.
        elsewhere.Leave(kim);
        Assert.False(TestWorld.Drain(ada).OfType<FriendListMsg>().Single().Friends.Single().Online);
        // Kim joining again on a third map pushes the list again, now showing her online.
        kim = _test.Join(_test.World(level: 3), "Kim");
        Assert.True(TestWorld.Drain(ada).OfType<FriendListMsg>().Single().Friends.Single().Online);
        // Someone who blocks you shows as offline to you.
        _test.World(level: 3).Handle(kim, new BlockListMsg { Names = ["ada"] });
        Assert.False(TestWorld.Drain(ada).OfType<FriendListMsg>().Single().Friends.Single().Online);
    }

    [Fact]
    public void FriendRemovedLeavesBothLists()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var bert = _test.Join(town, "Bert", x: 5f);
        town.Handle(ada, new FriendAddMsg { Name = "Bert" });
        town.Handle(bert, new FriendAnswerMsg { Name = "Ada", Accept = true });
        Clear(ada, bert);

        // Bert removes the friend with a lower-case name.
        var answer = Send(town, bert, new FriendRemoveMsg { Name = "ada" });

        Assert.Contains(answer, m => m is FriendNoticeMsg { Code: "removed", Name: "Ada" });
        // The remover's latest list is empty.
        Assert.Empty(answer.OfType<FriendListMsg>().Last().Friends);
        // The removed friend's list is pushed and empty as well.
        Assert.Empty(TestWorld.Drain(ada).OfType<FriendListMsg>().Last().Friends);
        // Removing someone who is no longer a friend gives not_found.
        Assert.Equal("not_found", Send(town, bert, new FriendRemoveMsg { Name = "Ada" }).OfType<FriendNoticeMsg>().Single().Code);
    }

    [Fact]
    public void FriendRequestOutcomes()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var bert = _test.Join(town, "Bert", x: 5f);
        var cleo = _test.Join(town, "Cleo", x: -5f);
        Clear(ada, bert, cleo);
        // Returns the code of the last friend notice sent back to the asker.
        string Add(ServerPlayer from, string name) => Send(town, from, new FriendAddMsg { Name = name }).OfType<FriendNoticeMsg>().Last().Code;

        // Adding oneself is detected whatever the letter case.
        Assert.Equal("self", Add(ada, "ADA"));
        // A name with no player online behind it gives not_online.
        Assert.Equal("not_online", Add(ada, "Nobody"));
        // A name of only whitespace is invalid.
        Assert.Equal("invalid", Add(ada, " "));
        Assert.Equal("sent", Add(ada, "Bert"));
        // Asking Bert a second time while the first request is open gives pending.
        Assert.Equal("pending", Add(ada, "Bert"));
        // Asking back someone who asked you is agreeing.
        Assert.Equal("added", Add(bert, "Ada"));
        // Once the two are friends, asking again gives already.
        Assert.Equal("already", Add(ada, "Bert"));

        // A declined request tells the asker; an answer to no request is not found.
        Assert.Equal("sent", Add(ada, "Cleo"));
        // The decliner gets a "declined" notice too.
        Assert.Equal("declined", Send(town, cleo, new FriendAnswerMsg { Name = "Ada", Accept = false }).OfType<FriendNoticeMsg>().Single().Code);
        Assert.Contains(TestWorld.Drain(ada), m => m is FriendNoticeMsg { Code: "declined", Name: "Cleo" });
        // The declined request is gone, so a late accept finds nothing.
        Assert.Equal("not_found", Send(town, cleo, new FriendAnswerMsg { Name = "Ada", Accept = true }).OfType<FriendNoticeMsg>().Single().Code);
        // Asking the same person again within half a minute is too soon.
        Assert.Equal("rate", Add(ada, "Cleo"));

        // A request from someone you block looks sent but never arrives.
        town.Handle(ada, new BlockListMsg { Names = ["cleo"] });
        // Asking someone you block is refused as you_blocked.
        Assert.Equal("you_blocked", Add(ada, "Cleo"));
        Clear(ada);
        // Cleo's request looks sent from her side, even though Ada blocks her.
        Assert.Equal("sent", Add(cleo, "Ada"));
        Assert.Empty(TestWorld.Drain(ada).OfType<FriendRequestRecvMsg>());
    }

    [Fact]
    public void FriendRequestLapsesAfterAMinute()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var bert = _test.Join(town, "Bert", x: 5f);
        town.Handle(ada, new FriendAddMsg { Name = "Bert" });
        Clear(ada, bert);

        // Half a second past RequestSeconds gives the world a tick after the deadline.
        _test.Run(FriendRules.RequestSeconds + 0.5f);

        // The asked player is told the request ended, and the asker is told it expired.
        Assert.Contains(TestWorld.Drain(bert), m => m is FriendRequestEndMsg { From: "Ada" });
        Assert.Contains(TestWorld.Drain(ada), m => m is FriendNoticeMsg { Code: "expired", Name: "Bert" });
        // After it lapses, the request can no longer be accepted.
        Assert.Equal("not_found", Send(town, bert, new FriendAnswerMsg { Name = "Ada", Accept = true }).OfType<FriendNoticeMsg>().Single().Code);
    }

    [Fact]
    public void FriendRequestEndsWhenTheAskerLeaves()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var bert = _test.Join(town, "Bert", x: 5f);
        town.Handle(ada, new FriendAddMsg { Name = "Bert" });
        Clear(ada, bert);

        // The asker leaving the world ends her open request at once, before any timeout.
        town.Leave(ada);

        Assert.Contains(TestWorld.Drain(bert), m => m is FriendRequestEndMsg { From: "Ada" });
        Assert.Equal("not_found", Send(town, bert, new FriendAnswerMsg { Name = "Ada", Accept = true }).OfType<FriendNoticeMsg>().Single().Code);
    }

    // ---------------------------------------------------------------- mail

    private ServerPlayer Sender(GameWorld town, long gold = 1000)
    {
        // The extra gold, 1000 by default, covers postage and gold attachments in the mail tests.
        var ada = _test.Join(town, "Ada");
        ada.Sheet.Inventory.AddGold(gold);
        return ada;
    }

    /// <summary>
    /// Fills in a fixed subject and two-line body, and turns each item id into its slot in the
    /// sender's inventory; an item she lacks yields whatever Find returns for a missing item.
    /// </summary>
    private static MailSendMsg Letter(ServerPlayer from, string to, long gold = 0, params string[] items) => new()
    {
        To = to, Subject = "Hello", Text = "Line one\nLine two", Gold = gold,
        Slots = items.Select(from.Sheet.Inventory.Find).ToList(),
    };

    [Fact]
    public void MailWithItemsAndGoldReachesAPlayerOnAnotherMap()
    {
        var town = _test.World();
        var ada = Sender(town);
        var elsewhere = _test.World(level: 2);
        var kim = _test.Join(elsewhere, "Kim");
        Clear(ada, kim);
        long gold = ada.Sheet.Inventory.Gold;

        // Kim is on another map and is named in lower case; the letter carries 300 gold and one
        // potion stack.
        var sent = Send(town, ada, Letter(ada, "kim", 300, "potion_hp"));

        Assert.Contains(sent, m => m is MailResultMsg { Code: "sent" });
        // The sender pays the attached 300 plus the postage for one item.
        Assert.Equal(gold - 300 - MailConfig.Postage(1), ada.Sheet.Inventory.Gold);
        // The whole potion stack leaves with the letter, not a single potion.
        Assert.True(ada.Sheet.Inventory.Find("potion_hp") < 0);
        // A receiver who is online gets an unread count of 1 and the Arrived flag, even on another
        // map.
        Assert.Contains(TestWorld.Drain(kim), m => m is MailNoticeMsg { Unread: 1, Arrived: true });
    }

    [Fact]
    public void MailIsOpenedReadTakenAndDeleted()
    {
        var town = _test.World();
        var ada = Sender(town);
        var kim = _test.Join(town, "Kim", x: 5f);
        town.Handle(ada, Letter(ada, "Kim", 250, "potion_hp", "potion_sp"));
        Clear(ada, kim);
        // The receiver's gold and potion counts are recorded before taking, so the attachment can
        // be checked as a difference.
        var (gold, hp, sp) = (kim.Sheet.Inventory.Gold, kim.Sheet.Inventory.CountOf("potion_hp"), kim.Sheet.Inventory.CountOf("potion_sp"));

        var header = Send(town, kim, new MailOpenMsg()).OfType<MailListMsg>().Single().Letters.Single();
        // The header shows sender, subject, 250 gold and two attached items, and shows the letter
        // as unread.
        Assert.Equal(("Ada", "Hello", 250L, 2, false), (header.From, header.Subject, header.Gold, header.Items.Count, header.Read));

        var read = Send(town, kim, new MailReadMsg { Id = header.Id });
        Assert.Equal("Line one\nLine two", read.OfType<MailBodyMsg>().Single().Text);
        // Reading the body brings the unread count down to 0.
        Assert.Equal(0, read.OfType<MailNoticeMsg>().Single().Unread);

        // A letter that still holds an attachment cannot be deleted without Force.
        Assert.Equal("mail_has_attachment", Error(Send(town, kim, new MailDeleteMsg { Id = header.Id })));
        Assert.Contains(Send(town, kim, new MailTakeMsg { Id = header.Id }), m => m is MailResultMsg { Code: "taken" });
        // Taking pays out the 250 gold and both whole stacks; the sender had 5 health potions and,
        // going by the counts, 3 of the other kind.
        Assert.Equal((gold + 250, hp + 5, sp + 3),
            (kim.Sheet.Inventory.Gold, kim.Sheet.Inventory.CountOf("potion_hp"), kim.Sheet.Inventory.CountOf("potion_sp")));
        // A second take finds nothing left to take.
        Assert.Equal("mail_no_attachment", Error(Send(town, kim, new MailTakeMsg { Id = header.Id })));

        var deleted = Send(town, kim, new MailDeleteMsg { Id = header.Id });
        Assert.Contains(deleted, m => m is MailResultMsg { Code: "deleted" });
        // The delete reply includes a fresh list, which is now empty.
        Assert.Empty(deleted.OfType<MailListMsg>().Single().Letters);
    }

    [Fact]
    public void MailSendRefusals()
    {
        var town = _test.World();
        var ada = Sender(town);
        var kim = _test.Join(town, "Kim", x: 5f);
        Clear(ada, kim);
        long gold = ada.Sheet.Inventory.Gold;
        string? Refusal(MailSendMsg letter) => Error(Send(town, ada, letter));

        // Each refusal below fails on one rule and charges nothing, as checked after the list.
        Assert.Equal("mail_no_recipient", Refusal(Letter(ada, "Nobody")));
        Assert.Equal("mail_self", Refusal(Letter(ada, "ada")));
        Assert.Equal("mail_subject", Refusal(new MailSendMsg { To = "Kim", Subject = "  " }));
        Assert.Equal("mail_too_long", Refusal(new MailSendMsg { To = "Kim", Subject = new string('s', MailConfig.SubjectMax + 1) }));
        // Attaching the whole purse is refused, and so is a negative amount.
        Assert.Equal("mail_no_gold", Refusal(Letter(ada, "Kim", gold: gold)));
        Assert.Equal("mail_no_gold", Refusal(Letter(ada, "Kim", gold: -5)));
        // Naming the same slot twice is refused as a bad item.
        Assert.Equal("mail_bad_item", Refusal(new MailSendMsg { To = "Kim", Subject = "x", Slots = [ada.Sheet.Inventory.Find("potion_hp"), ada.Sheet.Inventory.Find("potion_hp")] }));
        // One slot more than MaxItems is refused before the slots themselves are checked.
        Assert.Equal("mail_too_many_items", Refusal(new MailSendMsg { To = "Kim", Subject = "x", Slots = Enumerable.Range(0, MailConfig.MaxItems + 1).ToList() }));
        // Nothing was taken by the refusals.
        Assert.Equal((gold, 5), (ada.Sheet.Inventory.Gold, ada.Sheet.Inventory.CountOf("potion_hp")));

        // A sender blocked by the receiver lights no badge; the letter stays hidden from the list.
        town.Handle(kim, new BlockListMsg { Names = ["Ada"] });
        Clear(kim);
        // From the blocked sender's side the letter looks sent.
        Assert.Contains(Send(town, ada, Letter(ada, "Kim")), m => m is MailResultMsg { Code: "sent" });
        Assert.Empty(TestWorld.Drain(kim).OfType<MailNoticeMsg>());
        Assert.Empty(Send(town, kim, new MailOpenMsg()).OfType<MailListMsg>().Single().Letters);
    }

    [Fact]
    public void MailRateAndForcedDelete()
    {
        var town = _test.World();
        var ada = Sender(town);
        var kim = _test.Join(town, "Kim", x: 5f);
        Clear(ada, kim);

        // Each letter carries 10 gold, so every one has an attachment; this is why deleting one
        // below needs Force.
        for (int i = 0; i < MailConfig.RatePerMinute; i++)
            Assert.Contains(Send(town, ada, Letter(ada, "Kim", gold: 10)), m => m is MailResultMsg { Code: "sent" });
        // Once the allowance is used up, the next letter is refused with mail_rate.
        Assert.Equal("mail_rate", Error(Send(town, ada, Letter(ada, "Kim"))));

        var letters = Send(town, kim, new MailOpenMsg()).OfType<MailListMsg>().Single().Letters;
        Assert.Equal(MailConfig.RatePerMinute, letters.Count);
        // Force deletes the letter even though its gold has not been taken.
        Assert.Contains(Send(town, kim, new MailDeleteMsg { Id = letters[0].Id, Force = true }), m => m is MailResultMsg { Code: "deleted" });
        Assert.Equal("mail_not_found", Error(Send(town, kim, new MailReadMsg { Id = letters[0].Id })));
        // Someone else's letter looks missing.
        Assert.Equal("mail_not_found", Error(Send(town, ada, new MailReadMsg { Id = letters[1].Id })));
    }

    [Fact]
    public void MailWaitsForAnOfflineReceiver()
    {
        var town = _test.World();
        var ada = Sender(town);
        var kim = _test.Join(town, "Kim", x: 5f);
        // Kim leaves before the letter is sent, so it has to be stored for her.
        town.Leave(kim);
        Clear(ada);

        Assert.Contains(Send(town, ada, Letter(ada, "Kim", 0, "potion_hp")), m => m is MailResultMsg { Code: "sent" });

        // Joining again on another map brings the waiting letter's unread count of 1 with it.
        kim = _test.Join(_test.World(level: 2), "Kim");
        Assert.Contains(TestWorld.Drain(kim), m => m is MailNoticeMsg { Unread: 1 });
    }

    [Fact]
    public void MailNeedsTheTown()
    {
        var town = _test.World();
        // Ada stands 150 units out, and the mailbox refuses her there.
        var ada = _test.Join(town, "Ada", x: 150f);
        Clear(ada);

        // Even opening the mailbox is refused at that distance, with too_far.
        Assert.Equal("too_far", Error(Send(town, ada, new MailOpenMsg())));
    }

    // ---------------------------------------------------------------- parties

    [Fact]
    public void InviteAcceptedMakesAParty()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var bert = _test.Join(town, "Bert", x: 5f);
        Clear(ada, bert);

        // The invite is addressed in lower case and arrives carrying both the leader's name and
        // id.
        town.Handle(ada, new PartyInviteMsg { Name = "bert" });
        Assert.Equal(("Ada", ada.Id), TestWorld.Drain(bert).OfType<PartyInviteRecvMsg>().Select(m => (m.From, m.FromId)).Single());
        town.Handle(bert, new PartyAnswerMsg { Accept = true });

        // The latest roster names Ada as leader and lists the members in join order.
        var state = TestWorld.Drain(ada).OfType<PartyStateMsg>().Last();
        Assert.Equal(ada.Id, state.LeaderId);
        Assert.Equal(new[] { "Ada", "Bert" }, state.Members.Select(m => m.Name));
        // The new member is told "joined", with her own name.
        Assert.Contains(TestWorld.Drain(bert), m => m is PartyNoticeMsg { Code: "joined", Name: "Bert" });
    }

    [Fact]
    public void PartySharesPingsAndHealth()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var bert = _test.Join(town, "Bert", x: 5f);
        var cleo = _test.Join(town, "Cleo", x: -5f);
        Party(town, ada, bert);

        // Party members receive the ping's coordinates; Cleo is nearby but not in the party, and
        // gets nothing.
        town.Handle(bert, new PartyPingMsg { X = 30f, Z = 40f });
        Assert.Equal(("Bert", 30f, 40f), TestWorld.Drain(ada).OfType<PartyPingRecvMsg>().Select(m => (m.From, m.X, m.Z)).Single());
        Assert.Empty(TestWorld.Drain(cleo).OfType<PartyPingRecvMsg>());
        // A second ping within two seconds is dropped.
        town.Handle(bert, new PartyPingMsg { X = 1f, Z = 1f });
        Assert.Empty(TestWorld.Drain(ada).OfType<PartyPingRecvMsg>());

        // Members' health is shared in the roster each second.
        bert.Sheet.Stats.TakeDamage(bert.Sheet.Stats.MaxHp / 2);
        // After 1.1 seconds a roster update carries Bert's exact current health.
        _test.Run(1.1f);
        var shown = TestWorld.Drain(ada).OfType<PartyStateMsg>().Last().Members.Single(m => m.Name == "Bert");
        Assert.True(shown.Hp < shown.MaxHp);
        Assert.Equal(bert.Sheet.Stats.Hp, shown.Hp);
        // By now 2.1 seconds have passed since the first ping, more than the two-second window, so
        // the next ping gets through.
        _test.Run(1f);
        town.Handle(bert, new PartyPingMsg { X = 1f, Z = 1f });
        Assert.Single(TestWorld.Drain(ada).OfType<PartyPingRecvMsg>());
    }

    [Fact]
    public void PartySharesTheKillWithMembersInReach()
    {
        var town = _test.World();
        // The target is the first living monster that was not summoned, and the players are placed
        // around it.
        var monster = town.Monsters.First(m => m.Brain.IsAlive && !m.Summoned);
        var (x, z) = (monster.Brain.X, monster.Brain.Z);
        var ada = _test.Join(town, "Ada", x: x + 1f, z: z);
        var bert = _test.Join(town, "Bert", x: x - 1f, z: z);
        var cleo = _test.Join(town, "Cleo", x: x, z: z + 1f);
        // Dora is in the party but stands at the mirrored point, which the test expects to be out
        // of reach; Cleo stands close but is not in the party.
        var dora = _test.Join(town, "Dora", x: -x, z: -z);
        Party(town, ada, bert, dora);

        // Ada keeps attacking in quarter-second steps, up to 200 times, that is at most 50 seconds
        // of game time.
        for (int i = 0; i < 200 && monster.Brain.IsAlive; i++)
        {
            town.Handle(ada, new AttackMsg { Target = monster.Id });
            _test.Run(0.25f);
        }

        Assert.False(monster.Brain.IsAlive);
        Assert.True(ada.Sheet.Stats.Exp > 0);
        // Bert, a party member in reach, gains exactly as much experience as Ada; Cleo and Dora
        // gain none.
        Assert.Equal(ada.Sheet.Stats.Exp, bert.Sheet.Stats.Exp);
        Assert.Equal(0, cleo.Sheet.Stats.Exp);
        Assert.Equal(0, dora.Sheet.Stats.Exp);
    }

    [Fact]
    public void KickAndLeaveShrinkAndEndTheParty()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var bert = _test.Join(town, "Bert", x: 5f);
        var cleo = _test.Join(town, "Cleo", x: -5f);
        Party(town, ada, bert, cleo);

        // Only the leader may kick.
        Assert.Equal("party_leader_only", Error(Send(town, bert, new PartyKickMsg { Name = "Cleo" })));
        // The kicked player is named in lower case.
        town.Handle(ada, new PartyKickMsg { Name = "cleo" });
        Assert.Contains(TestWorld.Drain(cleo), m => m is PartyNoticeMsg { Code: "kicked", Name: "Cleo" });
        // The kicked player is told, and has no party left.
        Assert.Null(cleo.Party);
        // The remaining members receive a roster without her.
        Assert.Equal(new[] { "Ada", "Bert" }, TestWorld.Drain(bert).OfType<PartyStateMsg>().Last().Members.Select(m => m.Name));

        // The leader leaves a party of two: it ends for both.
        town.Handle(ada, new PartyLeaveMsg());
        Assert.Null(bert.Party);
        // The final roster has a LeaderId of 0, which marks that the party is gone.
        Assert.Equal(0, TestWorld.Drain(bert).OfType<PartyStateMsg>().Last().LeaderId);
    }

    [Fact]
    public void LeaderLeavingHandsTheLeadOn()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var bert = _test.Join(town, "Bert", x: 5f);
        var cleo = _test.Join(town, "Cleo", x: -5f);
        Party(town, ada, bert, cleo);

        // When the leader leaves the world, the lead passes to Bert, the next member in join
        // order.
        town.Leave(ada);

        var state = TestWorld.Drain(cleo).OfType<PartyStateMsg>().Last();
        Assert.Equal(bert.Id, state.LeaderId);
        Assert.Equal(new[] { "Bert", "Cleo" }, state.Members.Select(m => m.Name));
    }

    [Fact]
    public void InviteRefusalsAndExpiry()
    {
        var town = _test.World();
        var ada = _test.Join(town, "Ada");
        var bert = _test.Join(town, "Bert", x: 5f);
        var cleo = _test.Join(town, "Cleo", x: -5f);
        var dora = _test.Join(town, "Dora", x: 10f);
        _test.Join(_test.World(level: 2), "Kim");
        Clear(ada, bert, cleo, dora);

        // Players on another map cannot be invited.
        Assert.Equal("party_not_found", Error(Send(town, ada, new PartyInviteMsg { Name = "Kim" })));
        town.Handle(ada, new PartyInviteMsg { Name = "Bert" });
        // While Bert holds Ada's open invite, Cleo's invite to him is refused as busy.
        Assert.Equal("party_busy", Error(Send(town, cleo, new PartyInviteMsg { Name = "Bert" })));
        town.Handle(bert, new PartyAnswerMsg { Accept = false });
        Assert.Contains(TestWorld.Drain(ada), m => m is PartyNoticeMsg { Code: "declined", Name: "Bert" });
        // A declined invite leaves Ada without a party.
        Assert.Null(ada.Party);

        Party(town, ada, bert);
        // A player already in a party is busy too.
        Assert.Equal("party_busy", Error(Send(town, cleo, new PartyInviteMsg { Name = "Bert" })));
        // Only the leader may invite.
        Assert.Equal("party_leader_only", Error(Send(town, bert, new PartyInviteMsg { Name = "Cleo" })));

        town.Handle(ada, new PartyInviteMsg { Name = "Dora" });
        // After 30.5 seconds Dora's invite has expired: she is told it ended, and Ada is told it
        // expired.
        _test.Run(30.5f);
        Assert.Contains(TestWorld.Drain(dora), m => m is PartyInviteEndMsg);
        Assert.Contains(TestWorld.Drain(ada), m => m is PartyNoticeMsg { Code: "expired", Name: "Dora" });
        // An accept that comes after the expiry does not make Dora a member.
        town.Handle(dora, new PartyAnswerMsg { Accept = true });
        Assert.Null(dora.Party);
    }
}

/// <summary>The same jobs through the running server's /ws.</summary>
[Collection("server")]
public class SocialServerTests(ServerFixture server)
{
    [Fact]
    public async Task ChatAndDirectMessagesGoBetweenTwoClients()
    {
        // EnterNewAsync gives a connected client as the first element of its tuple; the second is
        // not used here.
        var (ann, _) = await server.EnterNewAsync("Annika");
        var (bo, _) = await server.EnterNewAsync("Bodil");

        // Over the wire, too, the "!" prefix sends to the kingdom and is stripped from the text
        // the other client sees.
        await ann.SendAsync(new ChatSendMsg { Text = "!hello kingdom" });
        Assert.Equal("Annika", (await bo.ExpectAsync<ChatMsg>(m => m.Text == "hello kingdom")).From);
        // The DM names its recipient in lower case.
        await bo.SendAsync(new DmSendMsg { To = "annika", Text = "hi back" });
        Assert.Equal("Bodil", (await ann.ExpectAsync<DmMsg>()).From);

        await ann.CloseAsync();
        await bo.CloseAsync();
    }

    [Fact]
    public async Task FriendsAndMailGoBetweenTwoClients()
    {
        var (cara, _) = await server.EnterNewAsync("Cara");
        var (dag, _) = await server.EnterNewAsync("Dagny");

        // Dagny waits for the request to arrive before answering, so the answer finds it open.
        await cara.SendAsync(new FriendAddMsg { Name = "Dagny" });
        await dag.ExpectAsync<FriendRequestRecvMsg>();
        await dag.SendAsync(new FriendAnswerMsg { Name = "Cara", Accept = true });
        // The asker's next friend list shows Dagny online.
        Assert.True((await cara.ExpectAsync<FriendListMsg>()).Friends.Single().Online);

        // A letter with no gold and no items is enough to light the receiver's badge.
        await cara.SendAsync(new MailSendMsg { To = "Dagny", Subject = "Welcome", Text = "See you" });
        Assert.True((await dag.ExpectAsync<MailNoticeMsg>(m => m.Arrived)).Unread == 1);
        await dag.SendAsync(new MailOpenMsg());
        Assert.Equal("Welcome", (await dag.ExpectAsync<MailListMsg>()).Letters.Single().Subject);

        // Closing Cara's connection pushes Dagny a list that shows Cara offline.
        await cara.CloseAsync();
        Assert.False((await dag.ExpectAsync<FriendListMsg>()).Friends.Single().Online);
        await dag.CloseAsync();
    }
}
