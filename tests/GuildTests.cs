/*
 * Exercises the guild system against in-process worlds from TestWorld, plus one test over a real
 * socket client from the shared server fixture. The static helpers build founder-level players at
 * the guild guard, found guilds through create, invite and answer messages, and read the last
 * state, bank or error message out of a player's drained outbox. Tests drain outboxes before the
 * step under test so assertions see only its replies. Tests with timeouts first swap the guild
 * clock for a local counter, then advance it and run the world briefly so timers fire. Covered are
 * founding, invites, ranks, notices, leader handover, disbanding, persistence across a restart,
 * the bank, skills and guild lands.
 */
namespace Obverio.Tests;

/// <summary>
/// The xUnit "server" collection supplies the ServerFixture taken by the primary constructor; only
/// the socket test below uses it.
/// </summary>
[Collection("server")]
public class GuildTests(ServerFixture server)
{
    /// <summary>A player of founding level with the gold given, standing at the guild guard of the town.</summary>
    internal static ServerPlayer AtGuard(TestWorld test, GameWorld world, string name, long gold = 2_000_000)
    {
        // Joining at the guard coordinates is what lets founding, disbanding, bank and level-up
        // requests pass their distance checks.
        var player = test.Join(world, name, x: GuildFounding.GuardX, z: GuildFounding.GuardZ);
        // The level is raised by exporting the stats, editing Level and importing them back with
        // the player's class, leaving the rest of the sheet as joined.
        var stats = player.Sheet.Stats.Export();
        stats.Level = GuildConfig.FoundMinLevel;
        player.Sheet.Stats.Import(player.Sheet.Class, stats);
        // The gold comes on top of the starting gold, which is why the founding test expects
        // 2_000_000 plus CharacterSheet.StartGold before the cost.
        player.Sheet.Inventory.AddGold(gold);
        return player;
    }

    /// <summary>A guild founded by the first player, the others joined through invite and answer.</summary>
    internal static ServerPlayer[] Founded(TestWorld test, GameWorld world, string guild, params string[] names)
    {
        // Every name becomes a founder-level player at the guard, so any of them could found a
        // guild, which later tests rely on for "guild_already" and "guild_busy".
        var players = names.Select(name => AtGuard(test, world, name)).ToArray();
        // The first name founds the guild and becomes its leader, so index 0 of the returned array
        // is the leader everywhere below.
        world.Handle(players[0], new GuildCreateMsg { Name = guild });
        foreach (var member in players.Skip(1))
        {
            // Each member is invited and answers at once, before the next invite, so the guild's
            // member list ends up in the order of the names given.
            world.Handle(players[0], new GuildInviteMsg { Name = member.Sheet.Name });
            world.Handle(member, new GuildAnswerMsg { Accept = true });
        }
        // All founding notices and states are thrown away here, leaving every outbox empty for the
        // caller's own assertions.
        foreach (var player in players) TestWorld.Drain(player);
        return players;
    }

    /// <summary>
    /// Drains the player and returns the view from the last GuildStateMsg; Last throws when no
    /// state was sent, and the view itself is null for a player without a guild.
    /// </summary>
    private static GuildView? View(ServerPlayer player)
        => TestWorld.Drain(player).OfType<GuildStateMsg>().Last().View;

    /// <summary>
    /// Like View, but for the last GuildBankStateMsg; a player whose bank is not open gets no such
    /// message and Last throws.
    /// </summary>
    private static GuildBankView Bank(ServerPlayer player)
        => TestWorld.Drain(player).OfType<GuildBankStateMsg>().Last().View;

    /// <summary>The error code the message answers with, null when none.</summary>
    internal static string? Error(GameWorld world, ServerPlayer player, ClientMsg message)
    {
        // Draining first keeps an earlier ErrorMsg from being mistaken for this message's answer;
        // LastOrDefault yields null when the message produced no error.
        TestWorld.Drain(player);
        world.Handle(player, message);
        return TestWorld.Drain(player).OfType<ErrorMsg>().LastOrDefault()?.Code;
    }

    /// <summary>Puts the guilds on a clock of their own; the action moves it on.</summary>
    internal static Action<long> Clock(TestWorld test)
    {
        // The lambdas close over this one local, so the clock and the returned action share it:
        // after advance(60) the guild clock reads 1_000_060.
        long now = 1_000_000;
        // Callers install the clock before creating their world.
        test.Host.Guilds.Clock = () => now;
        return seconds => now += seconds;
    }

    // ---------- guilds ----------

    [Fact]
    public void FoundingAGuildMakesTheFounderItsLeader()
    {
        var test = new TestWorld();
        var world = test.World();
        var founder = AtGuard(test, world, "Gunhild");
        // Handle is processed right away, so the founder's replies can be drained on the next line
        // without running the world.
        world.Handle(founder, new GuildCreateMsg { Name = "Wolfpack" });
        var messages = TestWorld.Drain(founder);
        Assert.Contains(messages, m => m is GuildNoticeEventMsg { Code: "created", Name: "Wolfpack" });
        var view = messages.OfType<GuildStateMsg>().Last().View;
        // The guild takes the founder's kingdom, Yellow here, where Join is given no kingdom.
        Assert.Equal(("Wolfpack", KingdomId.Yellow), (view.Name, view.Kingdom));
        Assert.True(Assert.Single(view.Members).Leader);
        // Worked gold: 2_000_000 from AtGuard plus the starting gold, minus GuildConfig.FoundCost
        // taken on success.
        Assert.Equal(2_000_000 + CharacterSheet.StartGold - GuildConfig.FoundCost, founder.Sheet.Inventory.Gold);
        var bystander = test.Join(world, "Bystander");
        // The world runs slightly longer than GameWorld.StealthSeconds before the bystander's
        // snapshots are read, and the founder's entry in them carries the guild name.
        test.Run(GameWorld.StealthSeconds + 0.2f);
        Assert.Equal("Wolfpack", TestWorld.Drain(bystander).OfType<SnapMsg>().Last().Players.Single(s => s.Name == "Gunhild").Guild);
    }

    [Fact]
    public async Task AClientOnTheServerOpensItsGuildAndIsToldWhyItCannotFoundOne()
    {
        var (client, _) = await server.EnterNewAsync("Sockel");
        await client.SendAsync(new GuildOpenMsg());
        // A character that never joined a guild gets a state message whose view is null.
        Assert.Null((await client.ExpectAsync<GuildStateMsg>()).View);
        await client.SendAsync(new GuildCreateMsg { Name = "Sockets" });
        // The predicate skips errors whose codes do not start with "guild", so only the guild
        // answer is matched.
        Assert.Equal("guild_not_at_guard", (await client.ExpectAsync<ErrorMsg>(e => e.Code.StartsWith("guild"))).Code);
        await client.CloseAsync();
    }

    [Fact]
    public void FoundingIsRefusedWithItsReasonAndCostsNothing()
    {
        var test = new TestWorld();
        var world = test.World();
        Founded(test, world, "Taken", "Tamsin");
        var founder = AtGuard(test, world, "Torben");
        long gold = founder.Sheet.Inventory.Gold;
        // "TAKEN" clashes with the existing "Taken", so the name check ignores case.
        Assert.Equal("guild_name_taken", Error(world, founder, new GuildCreateMsg { Name = "TAKEN" }));
        Assert.Equal("guild_name_bad", Error(world, founder, new GuildCreateMsg { Name = "ab" }));
        // Neither refused request took any gold.
        Assert.Equal(gold, founder.Sheet.Inventory.Gold);

        // With no extra gold Penny holds only the starting gold, which is refused as too little
        // for founding.
        var poor = AtGuard(test, world, "Penny", gold: 0);
        Assert.Equal("guild_no_gold", Error(world, poor, new GuildCreateMsg { Name = "Paupers" }));
        // Yannick stands at the guard and gets exactly the founding cost, but his level is not
        // raised, so the level check is the one that fails.
        var young = test.Join(world, "Yannick", x: GuildFounding.GuardX, z: GuildFounding.GuardZ);
        young.Sheet.Inventory.AddGold(GuildConfig.FoundCost);
        Assert.Equal("guild_level", Error(world, young, new GuildCreateMsg { Name = "Youngs" }));
        // A spot at x 0, z 40 is outside the guard's range.
        var far = test.Join(world, "Farah", x: 0f, z: 40f);
        Assert.Equal("guild_not_at_guard", Error(world, far, new GuildCreateMsg { Name = "Faraway" }));
        // Otto founds "Others" and then tries a second guild while still its leader.
        var member = Founded(test, world, "Others", "Otto")[0];
        Assert.Equal("guild_already", Error(world, member, new GuildCreateMsg { Name = "Second" }));
    }

    [Fact]
    public void InviteAndAnswerBringAMemberIn()
    {
        var test = new TestWorld();
        var world = test.World();
        var (leader, rolf) = (Founded(test, world, "Ravens", "Ragna")[0], AtGuard(test, world, "Rolf"));
        world.Handle(leader, new GuildInviteMsg { Name = "Rolf" });
        Assert.Contains(TestWorld.Drain(leader), m => m is GuildNoticeEventMsg { Code: "invited", Name: "Rolf" });
        var invite = TestWorld.Drain(rolf).OfType<GuildInviteRecvMsg>().Single();
        // The invite carries the guild, the inviter and GuildConfig.InviteSeconds as a float.
        Assert.Equal(("Ravens", "Ragna", (float)GuildConfig.InviteSeconds), (invite.Guild, invite.From, invite.Seconds));

        world.Handle(rolf, new GuildAnswerMsg { Accept = true });
        var messages = TestWorld.Drain(leader);
        Assert.Contains(messages, m => m is GuildNoticeEventMsg { Code: "joined", Name: "Rolf" });
        var view = messages.OfType<GuildStateMsg>().Last().View;
        Assert.Equal(["Ragna", "Rolf"], view.Members.Select(m => m.Name));
        // A new member starts on GuildRules.DefaultRank.
        Assert.Equal(GuildRules.DefaultRank, view.Members[1].Rank);
        Assert.Equal("Ravens", View(rolf)!.Name);
    }

    [Fact]
    public void InvitesAreRefusedDeclinedAndRunOut()
    {
        var test = new TestWorld();
        // The clock is installed before the world is created, so the expiry below can be forced.
        var advance = Clock(test);
        var world = test.World();
        var p = Founded(test, world, "Herons", "Hedda", "Hugo");
        var (leader, member) = (p[0], p[1]);
        var guest = AtGuard(test, world, "Hilde");
        // Rotraut stands at the guard but belongs to the Red kingdom.
        var stranger = test.Join(world, "Rotraut", kingdom: KingdomId.Red, x: GuildFounding.GuardX, z: GuildFounding.GuardZ);

        // Hugo is on the default rank, which lacks the invite right.
        Assert.Equal("guild_no_right", Error(world, member, new GuildInviteMsg { Name = "Hilde" }));
        Assert.Equal("guild_kingdom", Error(world, leader, new GuildInviteMsg { Name = "Rotraut" }));
        // Hugo is already in the guild, which answers as busy.
        Assert.Equal("guild_busy", Error(world, leader, new GuildInviteMsg { Name = "Hugo" }));
        Assert.Equal("guild_not_found", Error(world, leader, new GuildInviteMsg { Name = "Nobody" }));
        // Answering without a pending invite is refused.
        Assert.Equal("guild_no_invite", Error(world, stranger, new GuildAnswerMsg { Accept = true }));

        world.Handle(leader, new GuildInviteMsg { Name = "Hilde" });
        world.Handle(guest, new GuildAnswerMsg { Accept = false });
        Assert.Contains(TestWorld.Drain(leader), m => m is GuildNoticeEventMsg { Code: "declined", Name: "Hilde" });
        // A declined invite leaves Hilde outside any guild.
        Assert.False(test.Host.Guilds.InGuild("Hilde"));

        world.Handle(leader, new GuildInviteMsg { Name = "Hilde" });
        // The invite just received is drained so the check below finds only its end.
        TestWorld.Drain(guest);
        // Moving the clock by exactly InviteSeconds is enough to expire the invite once the world
        // runs for 0.1 seconds.
        advance(GuildConfig.InviteSeconds);
        test.Run(0.1f);
        Assert.Contains(TestWorld.Drain(guest), m => m is GuildInviteEndMsg);
        Assert.Contains(TestWorld.Drain(leader), m => m is GuildNoticeEventMsg { Code: "expired", Name: "Hilde" });
        // The expired invite can no longer be accepted.
        Assert.Equal("guild_no_invite", Error(world, guest, new GuildAnswerMsg { Accept = true }));
    }

    [Fact]
    public void OpeningShowsTheOwnGuildOrNone()
    {
        var test = new TestWorld();
        var world = test.World();
        // Index 1 is Oda, an ordinary member, whose view must still show the guild.
        var member = Founded(test, world, "Owls", "Olaf", "Oda")[1];
        var loner = AtGuard(test, world, "Lone");
        world.Handle(member, new GuildOpenMsg());
        var view = View(member)!;
        Assert.Equal("Owls", view.Name);
        // Both members are reported online.
        Assert.Equal([true, true], view.Members.Select(m => m.Online));
        world.Handle(loner, new GuildOpenMsg());
        // A guildless player opening the guild gets a null view.
        Assert.Null(View(loner));
    }

    [Fact]
    public void LeavingEmptiesTheMembersGuildAndLocksFoundingForAWhile()
    {
        var test = new TestWorld();
        var world = test.World();
        var p = Founded(test, world, "Larks", "Lara", "Lutz");
        world.Handle(p[1], new GuildLeaveMsg());
        var messages = TestWorld.Drain(p[1]);
        // The leaver receives the "left" notice about himself and a null view.
        Assert.Contains(messages, m => m is GuildNoticeEventMsg { Code: "left", Name: "Lutz" });
        Assert.Null(messages.OfType<GuildStateMsg>().Last().View);
        Assert.Equal(["Lara"], View(p[0])!.Members.Select(m => m.Name));

        // Lutz still has AtGuard's level and gold and stands at the guard, so only the lock from
        // leaving refuses him.
        Assert.Equal("guild_locked", Error(world, p[1], new GuildCreateMsg { Name = "Lutzens" }));
        // The leader cannot leave.
        Assert.Equal("guild_leader_leave", Error(world, p[0], new GuildLeaveMsg()));
        // Leaving twice reports not being in a guild.
        Assert.Equal("guild_not_in", Error(world, p[1], new GuildLeaveMsg()));
    }

    [Fact]
    public void KickingRemovesTheMemberByRank()
    {
        var test = new TestWorld();
        var world = test.World();
        var p = Founded(test, world, "Kites", "Kai", "Kim", "Kurt");
        // Rank 1 gets only the kick right and Kim is put on it.
        world.Handle(p[0], new GuildRankPermMsg { Rank = 1, Permissions = (int)GuildPermission.Kick });
        world.Handle(p[0], new GuildMemberRankMsg { Name = "Kim", Rank = 1 });
        // Kim holds the kick right yet may not kick Kai, the leader.
        Assert.Equal("guild_no_right", Error(world, p[1], new GuildKickMsg { Name = "Kai" }));
        // Kurt on the default rank has no kick right at all.
        Assert.Equal("guild_no_right", Error(world, p[2], new GuildKickMsg { Name = "Kim" }));
        // An unknown name is reported by a member who has the right.
        Assert.Equal("guild_not_found", Error(world, p[1], new GuildKickMsg { Name = "Nobody" }));

        world.Handle(p[1], new GuildKickMsg { Name = "Kurt" });
        // Kurt's own outbox holds the "kicked" notice and a null view.
        var messages = TestWorld.Drain(p[2]);
        Assert.Contains(messages, m => m is GuildNoticeEventMsg { Code: "kicked", Name: "Kurt" });
        Assert.Null(messages.OfType<GuildStateMsg>().Last().View);
        Assert.Equal(["Kai", "Kim"], View(p[0])!.Members.Select(m => m.Name));
    }

    [Fact]
    public void TheLeaderNamesRanksGivesThemRightsAndPutsMembersOnThem()
    {
        var test = new TestWorld();
        var world = test.World();
        var p = Founded(test, world, "Rooks", "Rune", "Rita");
        world.Handle(p[0], new GuildRankNameMsg { Rank = 1, Name = "Officer" });
        // The 192 ORed in is not kept: the view below reports only Invite and Bank.
        world.Handle(p[0], new GuildRankPermMsg { Rank = 1, Permissions = (int)(GuildPermission.Invite | GuildPermission.Bank) | 192 });
        world.Handle(p[0], new GuildMemberRankMsg { Name = "Rita", Rank = 1 });
        var view = View(p[1])!;
        Assert.Equal(("Officer", (int)(GuildPermission.Invite | GuildPermission.Bank)), (view.Ranks[1].Name, view.Ranks[1].Permissions));
        Assert.Equal(1, view.Members.Single(m => m.Name == "Rita").Rank);
        // The default rank carries the Fighter permission.
        Assert.Equal((int)GuildPermission.Fighter, view.Ranks[GuildRules.DefaultRank].Permissions);

        // Rita now holds a rank with rights, but naming ranks stays with the leader.
        Assert.Equal("guild_not_leader", Error(world, p[1], new GuildRankNameMsg { Rank = 2, Name = "Guard" }));
        // GuildRules.RankCount itself is out of range as a rank index.
        Assert.Equal("guild_invalid", Error(world, p[0], new GuildRankPermMsg { Rank = GuildRules.RankCount, Permissions = 1 }));
        // A rank name with a double space is refused.
        Assert.Equal("guild_invalid", Error(world, p[0], new GuildRankNameMsg { Rank = 2, Name = "Bad  Name" }));
        // Moving Rune, the leader, to rank 3 is refused as invalid, while the same rank for an
        // unknown name below reports not found.
        Assert.Equal("guild_invalid", Error(world, p[0], new GuildMemberRankMsg { Name = "Rune", Rank = 3 }));
        Assert.Equal("guild_not_found", Error(world, p[0], new GuildMemberRankMsg { Name = "Nobody", Rank = 3 }));
    }

    [Fact]
    public void TheNoticeIsSetWithTheRightAndClearedByItsAuthor()
    {
        var test = new TestWorld();
        var world = test.World();
        var p = Founded(test, world, "Notes", "Nora", "Nils", "Nina");
        // Nils on the default rank may not post a notice until that rank gets the right.
        Assert.Equal("guild_no_right", Error(world, p[1], new GuildNoticeMsg { Text = "Hello" }));
        world.Handle(p[0], new GuildRankPermMsg { Rank = GuildRules.DefaultRank, Permissions = (int)GuildPermission.Notice });
        // Surrounding spaces are trimmed, and Nils is recorded as the notice's author.
        world.Handle(p[1], new GuildNoticeMsg { Text = "  Meet at the well  " });
        var view = View(p[2])!;
        Assert.Equal(("Meet at the well", "Nils"), (view.Notice, view.NoticeBy));

        // Nina's rank now has the notice right, yet clearing with empty text is refused for her
        // since she did not write it.
        Assert.Equal("guild_no_right", Error(world, p[2], new GuildNoticeMsg { Text = "" }));
        world.Handle(p[1], new GuildNoticeMsg { Text = "" });
        // A cleared notice reads as an empty string.
        Assert.Equal("", View(p[0])!.Notice);
    }

    [Fact]
    public void TheSuccessorItemHandsTheLeadOver()
    {
        var test = new TestWorld();
        var world = test.World();
        var p = Founded(test, world, "Crowns", "Cora", "Carl");
        p[0].Sheet.Inventory.Add(GuildConfig.SuccessorItem);
        // Find returns the slot index of the item; that index goes into the handover request.
        int item = p[0].Sheet.Inventory.Find(GuildConfig.SuccessorItem);
        world.Handle(p[0], new GuildSuccessorMsg { Index = item, Name = "Carl" });
        var offer = TestWorld.Drain(p[1]).OfType<GuildSuccessorRecvMsg>().Single();
        Assert.Equal(("Crowns", "Cora"), (offer.Guild, offer.From));
        // The item leaves the leader's inventory as soon as the offer is made.
        Assert.Equal(-1, p[0].Sheet.Inventory.Find(GuildConfig.SuccessorItem));

        world.Handle(p[1], new GuildSuccessorAnswerMsg { Accept = true });
        var messages = TestWorld.Drain(p[0]);
        Assert.Contains(messages, m => m is GuildNoticeEventMsg { Code: "leader", Name: "Carl" });
        // Exactly one member is leader afterwards, and it is Carl.
        Assert.Equal(["Carl"], messages.OfType<GuildStateMsg>().Last().View.Members.Where(m => m.Leader).Select(m => m.Name));
    }

    [Fact]
    public void AHandoverIsRefusedOrDeclinedAndTheItemComesBack()
    {
        var test = new TestWorld();
        var world = test.World();
        var p = Founded(test, world, "Scepter", "Sara", "Sven", "Sina");
        var stats = p[2].Sheet.Stats.Export();
        // Sina is put one level below GuildConfig.SuccessorMinLevel.
        stats.Level = GuildConfig.SuccessorMinLevel - 1;
        p[2].Sheet.Stats.Import(p[2].Sheet.Class, stats);
        // Slot 0 does not hold the successor item, so the request is refused before the target is
        // checked.
        Assert.Equal("guild_no_item", Error(world, p[0], new GuildSuccessorMsg { Index = 0, Name = "Sven" }));
        p[0].Sheet.Inventory.Add(GuildConfig.SuccessorItem);
        int item = p[0].Sheet.Inventory.Find(GuildConfig.SuccessorItem);
        Assert.Equal("guild_successor_level", Error(world, p[0], new GuildSuccessorMsg { Index = item, Name = "Sina" }));
        // Sven has no offer yet, so answering is refused.
        Assert.Equal("guild_no_invite", Error(world, p[1], new GuildSuccessorAnswerMsg { Accept = true }));

        world.Handle(p[0], new GuildSuccessorMsg { Index = item, Name = "Sven" });
        // The item is taken when the offer is made.
        Assert.Equal(-1, p[0].Sheet.Inventory.Find(GuildConfig.SuccessorItem));
        world.Handle(p[1], new GuildSuccessorAnswerMsg { Accept = false });
        Assert.Contains(TestWorld.Drain(p[0]), m => m is GuildNoticeEventMsg { Code: "declined", Name: "Sven" });
        // After the decline, the item is back in the inventory once the world has run.
        test.Run(0.1f);
        Assert.NotEqual(-1, p[0].Sheet.Inventory.Find(GuildConfig.SuccessorItem));
        // Sara keeps the lead; the guilds are looked up by the lower-case key here.
        Assert.True(test.Host.Guilds.IsLeaderKey("sara"));
    }

    [Fact]
    public void OffersEndWithTheirTimeOrTheirPeopleAndALongAbsentLeaderIsReplaced()
    {
        var test = new TestWorld();
        var advance = Clock(test);
        var world = test.World();
        var p = Founded(test, world, "Ages", "Alma", "Arno", "Anke");
        p[0].Sheet.Inventory.Add(GuildConfig.SuccessorItem);
        int item = p[0].Sheet.Inventory.Find(GuildConfig.SuccessorItem);
        world.Handle(p[0], new GuildSuccessorMsg { Index = item, Name = "Arno" });
        // Letting the full SuccessorSeconds pass ends the offer on the next run.
        advance(GuildConfig.SuccessorSeconds);
        test.Run(0.1f);
        Assert.Contains(TestWorld.Drain(p[1]), m => m is GuildSuccessorEndMsg);
        Assert.Contains(TestWorld.Drain(p[0]), m => m is GuildNoticeEventMsg { Code: "expired" });
        // The returned item sits again at the same slot index.
        Assert.Equal(item, p[0].Sheet.Inventory.Find(GuildConfig.SuccessorItem));

        world.Handle(p[0], new GuildSuccessorMsg { Index = item, Name = "Arno" });
        // An offer also ends when its target leaves the world, and the item comes back.
        world.Leave(p[1]);
        test.Run(0.1f);
        Assert.Equal(item, p[0].Sheet.Inventory.Find(GuildConfig.SuccessorItem));

        // With the leader gone and the clock past InactiveSeconds, a run of 1.1 seconds lets the
        // guild hand the lead to Anke, the member still online.
        world.Leave(p[0]);
        advance(GuildConfig.InactiveSeconds + 1);
        test.Run(1.1f);
        Assert.Contains(TestWorld.Drain(p[2]), m => m is GuildNoticeEventMsg { Code: "leader", Name: "Anke" });
        Assert.True(test.Host.Guilds.IsLeaderKey("anke"));
    }

    [Fact]
    public void DisbandingAtTheGuardEndsTheGuildForEveryone()
    {
        var test = new TestWorld();
        var world = test.World();
        var p = Founded(test, world, "Dusk", "Dora", "Dirk");
        world.Handle(p[0], new GuildBankGoldInMsg { Amount = 10 });
        // Ten gold left in the bank is enough to block disbanding.
        Assert.Equal("guild_bank_not_empty", Error(world, p[0], new GuildDisbandMsg()));
        world.Handle(p[0], new GuildBankGoldOutMsg { Amount = 10 });
        Assert.Equal("guild_not_leader", Error(world, p[1], new GuildDisbandMsg()));
        // The position is set directly to move the leader out of the guard's range, then set back.
        p[0].X = 0f; p[0].Z = 40f;
        Assert.Equal("guild_not_at_guard", Error(world, p[0], new GuildDisbandMsg()));
        p[0].X = GuildFounding.GuardX; p[0].Z = GuildFounding.GuardZ;

        world.Handle(p[0], new GuildDisbandMsg());
        var messages = TestWorld.Drain(p[1]);
        Assert.Contains(messages, m => m is GuildNoticeEventMsg { Code: "disbanded", Name: "Dusk" });
        Assert.Null(messages.OfType<GuildStateMsg>().Last().View);
        Assert.False(test.Host.Guilds.InGuild("Dora"));
        // After disbanding neither the member nor the name can be found.
        Assert.False(test.Host.Guilds.TryFindByName("Dusk", out _, out _, out _));
    }

    [Fact]
    public void GuildsTheirBanksAndSkillsSurviveARestart()
    {
        var test = new TestWorld();
        // The guild folder is shared by both hosts, while each host gets its own temporary
        // character store.
        var folder = Directory.CreateTempSubdirectory("obverio-guilds").FullName;
        var before = new WorldHost(new CharacterStore(Directory.CreateTempSubdirectory("obverio-test").FullName), new Billing());
        before.LoadGuilds(folder);
        var world = before.WorldFor(1, KingdomId.Yellow, 1);
        var p = Founded(test, world, "Keepers", "Petra", "Paul", "Quentin");
        // Quentin leaves, so his founding lock should survive too.
        world.Handle(p[2], new GuildLeaveMsg());
        world.Handle(p[0], new GuildNoticeMsg { Text = "Kept" });
        // The leader deposits his first stack of potions into the bank.
        world.Handle(p[0], new GuildBankDepositMsg { From = p[0].Sheet.Inventory.Find("potion_hp") });
        world.Handle(p[0], new GuildBankGoldInMsg { Amount = 1_500_000 });
        // Level-up is paid from the bank gold; the skill point then goes into g_defense.
        world.Handle(p[0], new GuildLevelUpMsg());
        world.Handle(p[0], new GuildSkillPointMsg { Skill = "g_defense" });
        // A second guild is founded and disbanded, and must not come back after the restart.
        var gone = Founded(test, world, "Gone", "Greta")[0];
        world.Handle(gone, new GuildDisbandMsg());
        // The old host is ticked twenty times before the new host loads the folder.
        for (int i = 0; i < 20; i++) before.Tick();

        var after = new WorldHost(new CharacterStore(Directory.CreateTempSubdirectory("obverio-test").FullName), new Billing());
        after.LoadGuilds(folder);
        var town = after.WorldFor(1, KingdomId.Yellow, 1);
        // Petra joins the new host as a fresh player; her guild comes from the loaded data.
        var petra = test.Join(town, "Petra", x: GuildFounding.GuardX, z: GuildFounding.GuardZ);
        town.Handle(petra, new GuildOpenMsg());
        var view = View(petra)!;
        Assert.Equal(("Keepers", "Kept"), (view.Name, view.Notice));
        Assert.Equal(["Petra", "Paul"], view.Members.Select(m => m.Name));
        Assert.Equal((1, 1), (view.Skills.Level, view.Skills.Points["g_defense"]));
        town.Handle(petra, new GuildBankOpenMsg());
        var bank = Bank(petra);
        // Worked gold: 1_500_000 paid in minus GuildSkillConfig.LevelCost(1) for the level-up.
        Assert.Equal(1_500_000 - GuildSkillConfig.LevelCost(1), bank.Gold);
        Assert.Equal("potion_hp", Assert.Single(bank.Items).ItemId);
        // The log lists the newest entry first, the reverse of the order the actions were taken.
        Assert.Equal(["skill_level", "gold_in", "deposit"], bank.Log.Select(l => l.Kind));
        Assert.False(after.Guilds.TryFindByName("Gone", out _, out _, out _));
        // The lock from leaving is still in force after loading.
        Assert.True(after.Guilds.LockedUntil("Quentin") > 0);
    }

    // ---------- the guild bank ----------

    [Fact]
    public void TheBankTakesAndGivesItemsAndGold()
    {
        var test = new TestWorld();
        var world = test.World();
        var leader = Founded(test, world, "Misers", "Mina")[0];
        world.Handle(leader, new GuildBankOpenMsg());
        Assert.Empty(Bank(leader).Items);
        int potions = leader.Sheet.Inventory.Find("potion_hp");
        // The inventory indexer returns a nullable stack, so its count is read with the
        // null-forgiving operator.
        int count = leader.Sheet.Inventory[potions]!.Count;
        long gold = leader.Sheet.Inventory.Gold;
        // The whole stack goes to bank slot 5 and is then moved to slot 9.
        world.Handle(leader, new GuildBankDepositMsg { From = potions, To = 5 });
        world.Handle(leader, new GuildBankMoveMsg { From = 5, To = 9 });
        world.Handle(leader, new GuildBankGoldInMsg { Amount = 5000 });
        var bank = Bank(leader);
        Assert.Equal(5000, bank.Gold);
        var stack = Assert.Single(bank.Items);
        Assert.Equal(("potion_hp", count, 9), (stack.ItemId, stack.Count, stack.Slot));
        // Moving within the bank writes no log entry; only gold and deposit are listed, newest
        // first.
        Assert.Equal(["gold_in", "deposit"], bank.Log.Select(l => l.Kind));
        // No potion is left in the inventory after the deposit.
        Assert.Equal(-1, leader.Sheet.Inventory.Find("potion_hp"));

        world.Handle(leader, new GuildBankWithdrawMsg { From = 9 });
        world.Handle(leader, new GuildBankGoldOutMsg { Amount = 2000 });
        bank = Bank(leader);
        Assert.Equal((3000, 0), (bank.Gold, bank.Items.Count));
        // Net effect: 5000 in and 2000 out leaves the leader 3000 poorer.
        Assert.Equal(gold - 3000, leader.Sheet.Inventory.Gold);
        // The withdrawn stack comes back with its full count.
        Assert.Equal(count, leader.Sheet.Inventory[leader.Sheet.Inventory.Find("potion_hp")]!.Count);
        Assert.Equal(("gold_out", 2000L, "Mina"), (bank.Log[0].Kind, bank.Log[0].Gold, bank.Log[0].Who));
    }

    [Fact]
    public void OpenBanksOfMembersWithTheRightFollowChangesUntilClosed()
    {
        var test = new TestWorld();
        var world = test.World();
        var p = Founded(test, world, "Watch", "Walt", "Wera", "Wido");
        world.Handle(p[0], new GuildRankPermMsg { Rank = 1, Permissions = (int)GuildPermission.Bank });
        world.Handle(p[0], new GuildMemberRankMsg { Name = "Wera", Rank = 1 });
        foreach (var player in p) world.Handle(player, new GuildBankOpenMsg());
        // Wido, without the bank right, is refused, while Walt and Wera get a bank state.
        Assert.Equal("guild_bank_no_right", TestWorld.Drain(p[2]).OfType<ErrorMsg>().Single().Code);
        TestWorld.Drain(p[1]);

        world.Handle(p[0], new GuildBankGoldInMsg { Amount = 700 });
        // Wera's open bank receives the change made by Walt.
        Assert.Equal(700, Bank(p[1]).Gold);
        Assert.Empty(TestWorld.Drain(p[2]).OfType<GuildBankStateMsg>());
        world.Handle(p[1], new GuildBankCloseMsg());
        world.Handle(p[0], new GuildBankGoldInMsg { Amount = 300 });
        // After closing, Wera stops receiving bank states.
        Assert.Empty(TestWorld.Drain(p[1]).OfType<GuildBankStateMsg>());

        world.Handle(p[1], new GuildBankOpenMsg());
        TestWorld.Drain(p[1]);
        // Moving away and running the world drops Wera from the open banks, so no further state
        // reaches her.
        p[1].X = 0f; p[1].Z = 40f;
        test.Run(0.1f);
        world.Handle(p[0], new GuildBankGoldInMsg { Amount = 300 });
        Assert.Empty(TestWorld.Drain(p[1]).OfType<GuildBankStateMsg>());
    }

    [Fact]
    public void BankRequestsAreRefusedWithTheirReason()
    {
        var test = new TestWorld();
        var world = test.World();
        var leader = Founded(test, world, "Vaults", "Vera")[0];
        var loner = AtGuard(test, world, "Viktor");
        long gold = leader.Sheet.Inventory.Gold;
        // The kingdom_change item is added only to test a deposit that the bank refuses.
        leader.Sheet.Inventory.Add("kingdom_change");
        Assert.Equal("guild_not_in", Error(world, loner, new GuildBankOpenMsg()));
        // The empty bank cannot pay out even one gold.
        Assert.Equal("no_gold", Error(world, leader, new GuildBankGoldOutMsg { Amount = 1 }));
        // Paying in more than the leader carries fails the same way.
        Assert.Equal("no_gold", Error(world, leader, new GuildBankGoldInMsg { Amount = gold + 1 }));
        Assert.Equal("guild_bank_bad_amount", Error(world, leader, new GuildBankGoldInMsg { Amount = 0 }));
        // None of the refused requests changed the leader's gold.
        Assert.Equal(gold, leader.Sheet.Inventory.Gold);
        Assert.Equal("guild_bank_not_allowed", Error(world, leader, new GuildBankDepositMsg { From = leader.Sheet.Inventory.Find("kingdom_change") }));
        // Slot 0 of the empty bank holds nothing to withdraw or move.
        Assert.Equal("guild_bank_no_item", Error(world, leader, new GuildBankWithdrawMsg { From = 0 }));
        Assert.Equal("guild_bank_no_item", Error(world, leader, new GuildBankMoveMsg { From = 0, To = 1 }));
        // The bank is filled to GuildBankConfig.MaxGold, so one more gold is refused as full.
        leader.Sheet.Inventory.AddGold(GuildBankConfig.MaxGold);
        world.Handle(leader, new GuildBankGoldInMsg { Amount = GuildBankConfig.MaxGold });
        Assert.Equal("guild_bank_gold_full", Error(world, leader, new GuildBankGoldInMsg { Amount = 1 }));
        leader.X = 0f; leader.Z = 40f;
        // Out of the guard's range the bank answers as too far.
        Assert.Equal("guild_bank_far", Error(world, leader, new GuildBankGoldOutMsg { Amount = 1 }));
    }

    // ---------- guild skills ----------

    [Fact]
    public void BankGoldRaisesTheGuildLevelWhosePointsGoIntoSkillsAndFillsMana()
    {
        var test = new TestWorld();
        var world = test.World();
        var leader = Founded(test, world, "Mages", "Magda")[0];
        world.Handle(leader, new GuildBankGoldInMsg { Amount = 1_500_000 });
        // Opening the bank first means the later changes also send bank states.
        world.Handle(leader, new GuildBankOpenMsg());
        world.Handle(leader, new GuildLevelUpMsg());
        world.Handle(leader, new GuildSkillPointMsg { Skill = "g_attack" });
        world.Handle(leader, new GuildManaFillMsg { Amount = 100 });
        var messages = TestWorld.Drain(leader);
        Assert.Empty(messages.OfType<ErrorMsg>());
        var skills = messages.OfType<GuildStateMsg>().Last().View.Skills;
        Assert.Equal((1, 1, 100L), (skills.Level, skills.Points["g_attack"], skills.Mana));
        var bank = messages.OfType<GuildBankStateMsg>().Last().View;
        // Worked gold: 1_500_000 minus LevelCost(1) for the level minus 100 times
        // GuildSkillConfig.GoldPerMana for the mana.
        Assert.Equal(1_500_000 - GuildSkillConfig.LevelCost(1) - 100 * GuildSkillConfig.GoldPerMana, bank.Gold);
        // Newest first: the mana fill, then the level-up, then the deposit.
        Assert.Equal(["mana_fill", "skill_level", "gold_in"], bank.Log.Select(l => l.Kind));
    }

    [Fact]
    public void SkillRequestsAreRefusedWithTheirReason()
    {
        var test = new TestWorld();
        var world = test.World();
        var p = Founded(test, world, "Sages", "Saskia", "Sepp");
        // The bank is empty, so level-up fails for lack of gold.
        Assert.Equal("guild_skill_no_gold", Error(world, p[0], new GuildLevelUpMsg()));
        Assert.Equal("guild_not_leader", Error(world, p[1], new GuildLevelUpMsg()));
        Assert.Equal("guild_skill_bad_amount", Error(world, p[0], new GuildManaFillMsg { Amount = 0 }));
        // Even one mana cannot be paid from the empty bank.
        Assert.Equal("guild_skill_no_gold", Error(world, p[0], new GuildManaFillMsg { Amount = 1 }));
        // Sepp on the default rank has no right to spend skill points.
        Assert.Equal("guild_no_right", Error(world, p[1], new GuildSkillPointMsg { Skill = "g_attack" }));
        Assert.Equal("guild_skill_unknown", Error(world, p[0], new GuildSkillPointMsg { Skill = "g_nothing" }));
        // At level zero the leader has no points to spend on a known skill.
        Assert.Equal("guild_skill_no_points", Error(world, p[0], new GuildSkillPointMsg { Skill = "g_attack" }));
        Assert.Equal("guild_skill_not_learned", Error(world, p[0], new GuildSkillUseMsg { Skill = "g_attack" }));

        // The bank gets gold for twice the mana cap and a fill of twice the cap is asked, yet mana
        // stops at ManaMax.
        world.Handle(p[0], new GuildBankGoldInMsg { Amount = 2 * GuildSkillConfig.ManaMax * GuildSkillConfig.GoldPerMana });
        world.Handle(p[0], new GuildManaFillMsg { Amount = 2 * GuildSkillConfig.ManaMax });
        Assert.Equal(GuildSkillConfig.ManaMax, View(p[0])!.Skills.Mana);
        Assert.Equal("guild_skill_mana_full", Error(world, p[0], new GuildManaFillMsg { Amount = 1 }));
        p[0].X = 0f; p[0].Z = 40f;
        // Level-up is also refused away from the guard.
        Assert.Equal("guild_not_at_guard", Error(world, p[0], new GuildLevelUpMsg()));
    }

    [Fact]
    public void ALearnedSkillIsUsedOnlyInAWar()
    {
        var test = new TestWorld();
        var advance = Clock(test);
        var world = test.World();
        var a = Founded(test, world, "Lions", "Leon", "Lea");
        var b = Founded(test, world, "Bears", "Bodo");
        // The Lions fund a level, learn g_attack and fill 500 mana before any war.
        world.Handle(a[0], new GuildBankGoldInMsg { Amount = 1_500_000 });
        world.Handle(a[0], new GuildLevelUpMsg());
        world.Handle(a[0], new GuildSkillPointMsg { Skill = "g_attack" });
        world.Handle(a[0], new GuildManaFillMsg { Amount = 500 });
        Assert.Equal("guild_skill_no_war", Error(world, a[0], new GuildSkillUseMsg { Skill = "g_attack" }));

        // A field war is challenged and accepted, the clock is moved through the announce phase,
        // both leaders join and the join phase is passed, leaving the war running.
        world.Handle(a[0], new WarChallengeMsg { GuildName = "Bears", Kind = WarKind.Field, Minutes = 30, PointLimit = 100 });
        long war = TestWorld.Drain(b[0]).OfType<WarInviteMsg>().Single().Id;
        world.Handle(b[0], new WarAnswerMsg { Id = war, Accept = true });
        advance(GuildWarConfig.AnnounceSeconds);
        test.Run(0.1f);
        foreach (var player in new[] { a[0], b[0] }) world.Handle(player, new WarJoinMsg { Id = war, Join = true });
        advance(GuildWarConfig.JoinSeconds);
        test.Run(0.1f);
        // Earlier war messages are drained so only the skill's replies are checked.
        TestWorld.Drain(a[0]);

        world.Handle(a[0], new GuildSkillUseMsg { Skill = "g_attack" });
        var messages = TestWorld.Drain(a[0]);
        Assert.Empty(messages.OfType<ErrorMsg>());
        var buff = messages.OfType<WarBuffMsg>().Single();
        // The buff reports skill, kind and a percent of 2.0.
        Assert.Equal(("g_attack", "Attack", 2.0), (buff.Skill, buff.Kind, buff.Percent));
        // The mana cost is taken from the guild pool, as seen in another member's view.
        Assert.Equal(500 - GuildSkillConfig.Find("g_attack")!.ManaCost, View(a[1])!.Skills.Mana);
        // A second use right away is refused by the cooldown.
        Assert.Equal("guild_skill_cooldown", Error(world, a[0], new GuildSkillUseMsg { Skill = "g_attack" }));
    }

    // ---------- guild lands ----------

    [Fact]
    public void TheMarketPortalLeadsIntoTheKingdomsOwnGuildLandAndBack()
    {
        var test = new TestWorld();
        var market = MapPortals.MarketSpotOf(GuildLandSite.Level);
        var town = test.World(1, KingdomId.Blue);
        // The player stands 2 units in z from the market spot of the guild-land level.
        var player = test.Join(town, "Gisela", kingdom: KingdomId.Blue, x: market.X, z: market.Z + 2f);
        // PortalData.IndexTo picks the portal from the Blue town on level 1 to the guild land.
        town.Handle(player, new PortalMsg { Index = PortalData.IndexTo(KingdomId.Blue, 1, GuildLandSite.Level) });
        test.Run(0.1f);
        var travel = TestWorld.Drain(player).OfType<TravelMsg>().Single();
        var (px, pz) = GuildLandSite.Portal(KingdomId.Blue);
        Assert.Equal(GuildLandSite.Level, travel.Level);
        // The landing lies between 7 and 9 units from the guild-land portal of the Blue kingdom.
        Assert.InRange(MathF.Sqrt((travel.X - px) * (travel.X - px) + (travel.Z - pz) * (travel.Z - pz)), 7f, 9f);

        var land = test.World(GuildLandSite.Level, KingdomId.Blue);
        // Each kingdom has its own guild-land world.
        Assert.NotSame(test.World(GuildLandSite.Level, KingdomId.Red), land);
        var there = land.Join(player.AccountId, player.Sheet, travel.X, travel.Z);
        Assert.Equal((travel.X, travel.Z), (there.X, there.Z));
        // Portal 0 in the guild land leads back to the town start on level 1.
        land.Handle(there, new PortalMsg { Index = 0 });
        test.Run(0.1f);
        var home = TestWorld.Drain(there).OfType<TravelMsg>().Single();
        Assert.Equal((1, MapLevels.TownStart.X, MapLevels.TownStart.Z), (home.Level, home.X, home.Z));
    }

    [Fact]
    public void EveryPlotOfEachGuildLandIsLevelAndReachedOnFootFromTheLanding()
    {
        // The same checks run for all three kingdoms.
        foreach (var kingdom in new[] { KingdomId.Yellow, KingdomId.Red, KingdomId.Blue })
        {
            var plots = GuildLandSite.Plots(kingdom);
            // Plots are numbered 1 to PlotCount in order.
            Assert.Equal(Enumerable.Range(1, GuildLandSite.PlotCount), plots.Select(p => p.Number));
            // The landing is the arrival point of portal 0 on the guild-land level.
            var (x, z) = MapPortals.Arrival(kingdom, GuildLandSite.Level, 0);
            var reachable = GuildLandSite.Reachable(kingdom, (x, z));
            foreach (var plot in plots)
            {
                Assert.Equal(plot, GuildLandSite.PlotAt(kingdom, plot.X, plot.Z));
                // Each plot's height matches the ground height at its centre to two decimal
                // places.
                Assert.Equal(plot.Height, GuildLandSite.Height(kingdom, plot.X, plot.Z), 2);
                // Each plot's centre cell must be in the set reachable on foot from the landing.
                Assert.Contains(GuildLandSite.Cell((plot.X, plot.Z)), reachable);
            }
        }
    }
}
