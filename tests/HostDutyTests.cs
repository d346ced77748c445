/*
 * End-to-end checks of the running server's session duties through the shared ServerFixture, plus
 * in-process restart checks that build WorldHost objects directly. Most server tests enter a fresh
 * character with EnterNewAsync, send messages, wait for typed replies with ExpectAsync, close,
 * then log in again with a new HelloMsg to read back what the server kept. HTTP endpoints are read
 * through CallAsync, whose Body is parsed JSON. RestartTests starts two WorldHost instances over
 * one temporary save folder, so anything the second one sees must have come from disk.
 */
namespace Obverio.Tests;

/// <summary>
/// Joining the xUnit "server" collection keeps these tests from running in parallel with each other
/// against the one ServerFixture.
/// </summary>
[Collection("server")]
public class HostDutyTests(ServerFixture server)
{
    [Fact]
    public async Task PortalTravelLandsInTheOtherWorld()
    {
        // The welcome reply is discarded; only the open client is needed here.
        var (client, _) = await server.EnterNewAsync("Portia");
        // Portal index 0 is expected to lead to level 2, and the TravelMsg carries the landing X
        // and Z compared after reconnecting.
        await client.SendAsync(new PortalMsg { Index = 0 });
        var travel = await client.ExpectAsync<TravelMsg>();
        Assert.Equal(2, travel.Level);
        await client.CloseAsync();

        // A fresh login token with no Create request resumes the saved character, whose welcome
        // must put it on the level and at the spot it travelled to.
        var again = await server.ConnectAsync(new HelloMsg { Token = await server.LoginAsync("Portia") });
        var welcome = await again.ExpectAsync<WelcomeMsg>();
        Assert.Equal(2, welcome.MapLevel);
        Assert.Equal((travel.X, travel.Z), (welcome.X, welcome.Z));
        await again.CloseAsync();
    }

    [Fact]
    public async Task LogoutOutOfCombatEndsTheSessionAndSaves()
    {
        var (client, _) = await server.EnterNewAsync("Lou");
        // Moves to X 1, which the saved Position is checked against later, so the logout save must
        // include this move.
        await client.SendAsync(new MoveMsg { Seq = 1, X = 1f, Z = 22f });
        await client.SendAsync(new LeaveRequestMsg { Kind = SessionRules.Logout });
        // Waits up to ten seconds for LeaveDoneMsg, whose Kind must echo the logout request.
        Assert.Equal(SessionRules.Logout, (await client.ExpectAsync<LeaveDoneMsg>(seconds: 10)).Kind);
        await client.CloseAsync();

        // Slot 0's save is read over HTTP after the socket closes; Position[0] holds the X sent in
        // the move.
        var save = (await server.CallAsync(HttpMethod.Get, "/api/characters/0", await server.LoginAsync("Lou"))).Body;
        Assert.Equal("Lou", save.GetProperty("CharacterName").GetString());
        Assert.Equal(1f, save.GetProperty("Position")[0].GetSingle());
    }

    [Fact]
    public async Task AFloodOfForgedMessagesKicksThePlayer()
    {
        var (client, _) = await server.EnterNewAsync("Flo");
        // Forty-five portal requests with index 99 go out back to back; this burst is what is
        // expected to get the connection dropped.
        for (int i = 0; i < 45; i++) await client.SendAsync(new PortalMsg { Index = 99 });
        // Gives the server time to act on the burst before the connection is probed.
        await Task.Delay(300);
        // Either the send or the wait for a pong must throw once the server has closed the socket.
        await Assert.ThrowsAnyAsync<Exception>(async () =>
        {
            await client.SendAsync(new PingMsg { T = 1 });
            await client.ExpectAsync<PongMsg>();
        });
        // The account still lists the character afterwards, so being kicked did not remove it.
        var status = (await server.CallAsync(HttpMethod.Get, "/api/characters", await server.LoginAsync("Flo"))).Body;
        Assert.Equal("Flo", status[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task ChannelSwitchMovesThePlayer()
    {
        var (client, _) = await server.EnterNewAsync("Chan");
        // Switching to channel 2 is answered with a TravelMsg naming that channel.
        await client.SendAsync(new ChannelSwitchMsg { Channel = 2 });
        Assert.Equal(2, (await client.ExpectAsync<TravelMsg>()).Channel);
        await client.CloseAsync();

        // The hello names channel 2, so the character re-enters on that channel.
        var again = await server.ConnectAsync(new HelloMsg { Token = await server.LoginAsync("Chan"), Channel = 2 });
        await again.ExpectAsync<WelcomeMsg>();
        var status = (await server.CallAsync(HttpMethod.Get, "/api/status", "")).Body;
        // Channel counts are listed in order with channel 2 at index 1, so at least this connected
        // player must be counted there.
        Assert.True(status.GetProperty("channels")[1].GetInt32() >= 1);
        await again.CloseAsync();
    }

    [Fact]
    public async Task ItemShopIsAnsweredUnpaid()
    {
        var (client, _) = await server.EnterNewAsync("Shoppy");
        await client.SendAsync(new ItemShopOpenMsg());
        // A new character's shop state has a zero balance and a catalog of two entries.
        var state = await client.ExpectAsync<ItemShopStateMsg>();
        Assert.Equal(0, state.Balance);
        Assert.Equal(2, state.Catalog.Entries.Count);

        await client.SendAsync(new ItemShopBuyMsg { EntryId = 1, PurchaseId = "p0123456789abcdef01234567" });
        var result = await client.ExpectAsync<ItemShopResultMsg>();
        // With a zero balance, buying entry 1 is refused with itemshop_not_enough.
        Assert.Equal("itemshop_not_enough", result.Code);
        await client.CloseAsync();
    }

    [Fact]
    public async Task TeleporterTravelsToAListedLevelForItsPrice()
    {
        // Keeps the welcome sheet so the gold after travelling can be compared with the starting
        // amount.
        var (client, welcome) = await server.EnterNewAsync("Tilda");
        await client.SendAsync(new TeleporterTravelMsg { Level = 2 });
        Assert.Equal(2, (await client.ExpectAsync<TravelMsg>()).Level);
        await client.CloseAsync();

        var again = await server.ConnectAsync(new HelloMsg { Token = await server.LoginAsync("Tilda") });
        var arrived = await again.ExpectAsync<WelcomeMsg>();
        // After reconnecting, the saved level is 2 and the gold is 1000 less than at creation.
        Assert.Equal((2, welcome.Sheet.Gold - 1000), (arrived.MapLevel, arrived.Sheet.Gold));
        await again.CloseAsync();
    }

    [Fact]
    public async Task ApplyingAPotionAsAToolKeepsTheConnection()
    {
        var (client, welcome) = await server.EnterNewAsync("Pottu");
        // Finds the bag cell holding the starting health potion; First throws if there is none.
        int potion = welcome.Sheet.Inventory.First(s => s.ItemId == "potion_hp").Slot;
        // The potion is applied as a tool onto the next cell, and the ping that follows must still
        // be answered, proving the connection stayed open.
        await client.SendAsync(new ApplyItemMsg { Tool = potion, Target = potion + 1 });
        await client.SendAsync(new PingMsg { T = 5 });
        Assert.Equal(5, (await client.ExpectAsync<PongMsg>()).T);
        await client.CloseAsync();
    }

    [Fact]
    public async Task ACharacterWithALetterWaitingIsWelcomedFirst()
    {
        var (otto, _) = await server.EnterNewAsync("Otto");
        // Otto is created and then closed, so the letter goes to a character that is offline.
        await otto.CloseAsync();
        var (wendy, _) = await server.EnterNewAsync("Wendy");
        await wendy.SendAsync(new MailSendMsg { To = "Otto", Subject = "Hi", Text = "Hello" });
        // The send is confirmed with code sent before Otto logs back in.
        Assert.Equal("sent", (await wendy.ExpectAsync<MailResultMsg>()).Code);

        var again = await server.ConnectAsync(new HelloMsg { Token = await server.LoginAsync("Otto") });
        // ExpectAsync<ServerMsg> takes the very first message, which must be the welcome; the mail
        // notice counting one unread letter comes after it.
        Assert.IsType<WelcomeMsg>(await again.ExpectAsync<ServerMsg>());
        Assert.Equal(1, (await again.ExpectAsync<MailNoticeMsg>()).Unread);
        await again.CloseAsync();
        await wendy.CloseAsync();
    }

    [Fact]
    public async Task AStaffAccountsItemCommandGivesTheItemAndAPlayersIsRefused()
    {
        // The login response for Gamma carries role gm, the account whose chat command is expected
        // to work.
        Assert.Equal("gm", (await server.LoginJsonAsync("Gamma")).GetProperty("role").GetString());
        // The character is created in the same hello that opens the connection.
        var gm = await server.ConnectAsync(new HelloMsg { Token = await server.LoginAsync("Gamma"), Create = new CreateRequest { Name = "Gamma" } });
        await gm.ExpectAsync<WelcomeMsg>();
        await gm.SendAsync(new ChatSendMsg { Text = "/item chest_key 3" });
        // Waits for a sheet update whose bag holds exactly three chest keys.
        await gm.ExpectAsync<SheetMsg>(s => s.Sheet.Inventory.Any(i => i.ItemId == "chest_key" && i.Count == 3));
        await gm.CloseAsync();

        var (player, _) = await server.EnterNewAsync("Pia");
        await player.SendAsync(new ChatSendMsg { Text = "/item chest_key 3" });
        // The same command from an ordinary player's character is refused with admin_only.
        Assert.Equal("admin_only", (await player.ExpectAsync<ErrorMsg>()).Code);
        await player.CloseAsync();
    }

    [Fact]
    public async Task StatusCharactersDeleteAndDataAnswerAsTheClientReadsThem()
    {
        var status = (await server.CallAsync(HttpMethod.Get, "/api/status", "")).Body;
        // Status reports six channels, the capacity constant from Net and a time field that parses
        // as a date.
        Assert.Equal(6, status.GetProperty("channels").GetArrayLength());
        Assert.Equal(Net.ChannelCapacity, status.GetProperty("channelCapacity").GetInt32());
        Assert.True(status.GetProperty("time").TryGetDateTime(out _));

        // Gets both the login token and the account's delete code, which every delete request must
        // carry.
        string token = await server.LoginAsync("Delia"), code = await server.DeleteCodeAsync("Delia");
        var client = await server.ConnectAsync(new HelloMsg
        {
            Token = token, Create = new CreateRequest { Name = "Delia", Class = ClassId.Ninja, Kingdom = KingdomId.Blue },
        });
        await client.ExpectAsync<WelcomeMsg>();
        // Deleting is refused with char_in_world while the character is connected.
        Assert.Equal("char_in_world", (await server.CallAsync(HttpMethod.Post, "/api/characters/0/delete", token, new { code })).Body.GetProperty("error").GetString());
        await client.CloseAsync();
        // A short pause lets the server finish the disconnect before the list is read.
        await Task.Delay(200);

        var list = (await server.CallAsync(HttpMethod.Get, "/api/characters", token)).Body;
        var entry = Assert.Single(list.EnumerateArray());
        Assert.Equal((0, "Delia", (int)ClassId.Ninja, (int)KingdomId.Blue),
            (entry.GetProperty("slot").GetInt32(), entry.GetProperty("name").GetString(), entry.GetProperty("class").GetInt32(), entry.GetProperty("kingdom").GetInt32()));
        // deleteAt is null until a delete has been requested.
        Assert.Equal(JsonValueKind.Null, entry.GetProperty("deleteAt").ValueKind);

        // A wrong code is refused with delete_code_wrong, then the right one is accepted with 200.
        Assert.Equal("delete_code_wrong", (await server.CallAsync(HttpMethod.Post, "/api/characters/0/delete", token, new { code = "AAAAAAAA" })).Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.OK, (await server.CallAsync(HttpMethod.Post, "/api/characters/0/delete", token, new { code })).Status);
        var deleteAt = (await server.CallAsync(HttpMethod.Get, "/api/characters", token)).Body[0].GetProperty("deleteAt").GetDateTime();
        // The delete is scheduled rather than done at once: deleteAt lies between 23 and 24 hours
        // ahead.
        Assert.InRange(deleteAt - DateTime.UtcNow, TimeSpan.FromHours(23), TimeSpan.FromHours(24));
        // Cancelling clears deleteAt back to null.
        await server.CallAsync(HttpMethod.Post, "/api/characters/0/delete/cancel", token);
        Assert.Equal(JsonValueKind.Null, (await server.CallAsync(HttpMethod.Get, "/api/characters", token)).Body[0].GetProperty("deleteAt").ValueKind);

        var index = (await server.CallAsync(HttpMethod.Get, "/data/index", "")).Body;
        var items = index.EnumerateArray().Single(e => e.GetProperty("name").GetString() == "items.json");
        // The data index lists every served file by name with a version; items.json must have a
        // positive one.
        Assert.True(items.GetProperty("version").GetInt32() > 0);
        var body = await server.Http.GetStringAsync(server.Url + "/data/items.json");
        // The served items.json must match the shipped file's text exactly.
        Assert.Equal(File.ReadAllText(Path.Combine(ServerFixture.Root, "002_GalbeTec", "data", "items.json")), body);
    }
}

/// <summary>
/// Runs without the server fixture, driving WorldHost objects in process.
/// </summary>
public class RestartTests
{
    [Fact]
    public void MailFriendsAndStorageSurviveARestart()
    {
        _ = new TestWorld();   // points the data source at the shipped data
        // One temporary folder holds both the character saves and the social data, so the two
        // hosts share state only through disk.
        var saves = Directory.CreateTempSubdirectory("obverio-restart").FullName;
        // Each start builds a new host over the same folders and loads social data, which is how
        // mail, friends and storage can come back.
        WorldHost Start()
        {
            var host = new WorldHost(new CharacterStore(Path.Combine(saves, "characters")), new Billing());
            host.LoadSocial(Path.Combine(saves, "social"));
            return host;
        }
        var before = Start();
        // The second argument picks who re-enters later: the host below brings back Nils with 2
        // and Mara with 1.
        before.Enter(this, 1, new HelloMsg { Create = new CreateRequest { Name = "Mara" } }, out var world, out var mara);
        before.Enter(this, 2, new HelloMsg { Create = new CreateRequest { Name = "Nils" } }, out _, out var nils);
        world.Handle(mara, new FriendAddMsg { Name = "Nils" });
        // Nils accepts Mara's request, so Nils's friend list should hold Mara after the restart.
        world.Handle(nils, new FriendAnswerMsg { Name = "Mara", Accept = true });
        // The letter carries 100 gold besides its subject and text.
        world.Handle(mara, new MailSendMsg { To = "Nils", Subject = "Hi", Text = "See you", Gold = 100 });
        // Storage is created with a pin that the second host must accept.
        world.Handle(mara, new StorageCreateMsg { Pin = "1357" });
        world.Handle(mara, new StorageDepositMsg { From = mara.Sheet.Inventory.Find("potion_hp") });
        // Ticks the first host twenty times before disconnecting, so its per-tick work has run
        // before the state is read back.
        for (int i = 0; i < 20; i++) before.Tick();
        before.Disconnect(this, world, mara);
        before.Disconnect(this, world, nils);

        // A second host over the same folders acts as the restarted server.
        var after = Start();
        after.Enter(this, 2, new HelloMsg(), out var town, out nils);
        // Clears the entry messages so only the replies to the two open requests are read.
        TestWorld.Drain(nils);
        town.Handle(nils, new MailOpenMsg());
        town.Handle(nils, new FriendOpenMsg());
        var sent = TestWorld.Drain(nils);
        // Only the last mail list counts, and it must hold exactly one letter.
        Assert.Equal("Hi", Assert.Single(sent.OfType<MailListMsg>().Last().Letters).Subject);
        Assert.Equal("Mara", Assert.Single(sent.OfType<FriendListMsg>().Last().Friends).Name);
        // Mara re-enters so her storage can be unlocked with the same pin.
        after.Enter(this, 1, new HelloMsg(), out _, out mara);
        town.Handle(mara, new StorageUnlockMsg { Pin = "1357" });
        var view = TestWorld.Drain(mara).OfType<StorageStateMsg>().Last().View;
        Assert.Equal("potion_hp", Assert.Single(view.Items).ItemId);
    }

    [Fact]
    public void ACharacterSavedWhereItMayNotComeBackStartsInTown()
    {
        _ = new TestWorld();
        var host = new WorldHost(new CharacterStore(Directory.CreateTempSubdirectory("obverio-resume").FullName), new Billing());
        host.Enter(this, 1, new HelloMsg { Create = new CreateRequest { Name = "Ari" } }, out var world, out var ari);
        // Moves the saved level to the guild arena's first level, a place the character is not to
        // resume in.
        ari.Sheet.MapLevel = GuildArenaSite.FirstLevel;
        host.Disconnect(this, world, ari);

        host.Enter(this, 1, new HelloMsg(), out world, out ari);
        // Both the world joined and the welcome report level 1 instead of the arena level.
        Assert.Equal((1, 1), (world.Level, TestWorld.Drain(ari).OfType<WelcomeMsg>().Single().MapLevel));
    }
}
