/*
 * Checks guild wars from the challenge through announcement, sign-up and battle to the result,
 * rank points and history. The battles cover both the open field and arenas of their own. Wars are
 * kept by the host's guild registry and timed by the clock from GuildTests.Clock. Tests advance
 * that clock by a phase's length, then run one short host tick so the phase change takes effect.
 * The helpers chain in order: Accepted yields a war id, Started carries that war into battle, and
 * Reenter brings a traveller back into the world it was sent to. InArena chains all three for the
 * kinds that take place in an arena.
 */
namespace Obverio.Tests;

[Collection("server")]
public class WarTests(ServerFixture server)
{
    /// <summary>A war challenged by a's leader and accepted by b's; answers its id.</summary>
    private static long Accepted(GameWorld world, ServerPlayer a, ServerPlayer b, string guildB, WarKind kind, int minutes = 0, int limit = 0)
    {
        // Minutes and PointLimit of 0 let the war use its kind's defaults; the challenge test
        // shows this for minutes.
        world.Handle(a, new WarChallengeMsg { GuildName = guildB, Kind = kind, Minutes = minutes, PointLimit = limit });
        // Exactly one invite must reach the rival leader.
        long id = TestWorld.Drain(b).OfType<WarInviteMsg>().Single().Id;
        world.Handle(b, new WarAnswerMsg { Id = id, Accept = true });
        return id;
    }

    /// <summary>Runs the war on from its announcement through sign-up (the fighters given) into battle.</summary>
    private static void Started(TestWorld test, Action<long> advance, GameWorld world, long id, params ServerPlayer[] fighters)
    {
        // Each clock step plus a 0.1 s tick moves the war on: after AnnounceSeconds the sign-up
        // opens, and after JoinSeconds the battle starts.
        advance(GuildWarConfig.AnnounceSeconds);
        test.Run(0.1f);
        foreach (var fighter in fighters) world.Handle(fighter, new WarJoinMsg { Id = id, Join = true });
        advance(GuildWarConfig.JoinSeconds);
        test.Run(0.1f);
    }

    /// <summary>The character entering again after a travel, as the client does with a new hello.</summary>
    private static (GameWorld World, ServerPlayer Player) Reenter(TestWorld test, ServerPlayer player)
    {
        // Enter returns null on success and hands back the world and a new ServerPlayer for the
        // same account and slot. Its entry messages are drained.
        Assert.Null(test.Host.Enter(new object(), player.AccountId, new HelloMsg { Slot = player.Slot }, out var world, out var again));
        TestWorld.Drain(again);
        return (world, again);
    }

    /// <summary>Fighters of a war with its own map, once they have entered the arena again.</summary>
    private static (GameWorld Arena, ServerPlayer A, ServerPlayer B, long Id) InArena(TestWorld test, Action<long> advance, WarKind kind, string guildA, string nameA, string guildB, string nameB)
    {
        var town = test.World();
        // Founded returns the guild's players with the leader first, which is why [0] issues
        // challenges.
        var a = GuildTests.Founded(test, town, guildA, nameA)[0];
        var b = GuildTests.Founded(test, town, guildB, nameB)[0];
        long id = Accepted(town, a, b, guildB, kind);
        Started(test, advance, town, id, a, b);
        var (arena, inA) = Reenter(test, a);
        var (_, inB) = Reenter(test, b);
        return (arena, inA, inB, id);
    }

    /// <summary>The killer strikes the victim, left with 1 HP and past its arrival protection, until it falls.</summary>
    private static void Kill(GameWorld world, ServerPlayer killer, ServerPlayer victim)
    {
        // Clearing AttackReadyIn before each Handle means every pass tries a blow. The 50 tries
        // bound the loop before the assert.
        victim.Stealth = 0;
        victim.Sheet.Stats.TakeDamage(victim.Sheet.Stats.Hp - 1);
        for (int i = 0; i < 50 && !victim.Dead; i++)
        {
            killer.AttackReadyIn = 0;
            world.Handle(killer, new AttackMsg { Target = victim.Id });
        }
        Assert.True(victim.Dead);
    }

    /// <summary>The war objectives as the player's side sees them.</summary>
    private static List<WarObjectiveView> Objectives(GameWorld world, ServerPlayer player)
        => world.Wars.ObjectivesFor(player)?.Items ?? [];

    /// <summary>The player stands beside the objective and strikes it until it falls (or the war ends).</summary>
    private static void Destroy(GameWorld world, ServerPlayer player, int objective)
    {
        // Puts the player 1 unit from the objective on x. The loop stops once the objective is
        // missing or inactive, or after 2000 blows.
        var target = Objectives(world, player).Single(o => o.Id == objective);
        (player.X, player.Z) = (target.X - 1f, target.Z);
        for (int i = 0; i < 2000 && Objectives(world, player).Find(o => o.Id == objective) is { Active: true }; i++)
        {
            player.AttackReadyIn = 0;
            world.Handle(player, new AttackMsg { Target = objective });
        }
    }

    // ---------- the jobs ----------

    [Fact]
    public async Task AClientOpensTheWarWindowWithTheKindsOfTheFile()
    {
        var (client, _) = await server.EnterNewAsync("Warden");
        await client.SendAsync(new WarOpenMsg());
        var overview = await client.ExpectAsync<WarOverviewMsg>();
        // Every WarKind is offered in enum order, all of them enabled. The first kind defaults to
        // 30 minutes within 10 to 120, the minimum is 1 fighter, and this character sees no
        // fighters and no rank points.
        Assert.Equal(Enum.GetValues<WarKind>(), overview.Kinds.Select(k => k.Kind));
        Assert.All(overview.Kinds, k => Assert.True(k.Enabled));
        Assert.Equal((30, 10, 120), (overview.Kinds[0].DefaultMinutes, overview.Kinds[0].MinMinutes, overview.Kinds[0].MaxMinutes));
        Assert.Equal((1, 0, 0L), (overview.MinFighters, overview.FighterCount, overview.RankPoints));
        await client.CloseAsync();
    }

    [Fact]
    public void AChallengeReachesTheRivalLeaderWithItsTerms()
    {
        var test = new TestWorld();
        GuildTests.Clock(test);
        var town = test.World();
        var a = GuildTests.Founded(test, town, "Otters", "Olga");
        var b = GuildTests.Founded(test, town, "Owls", "Oskar");
        // The rival guild is named in lower case and still found, so names match without regard to
        // case ("ants" is likewise caught as the own guild).
        town.Handle(a[0], new WarChallengeMsg { GuildName = "owls", Kind = WarKind.Arena, PointLimit = 50 });
        var invite = TestWorld.Drain(b[0]).OfType<WarInviteMsg>().Single();
        // Minutes left at 0 become the kind's default, and the invite carries the answer window
        // GuildWarConfig.RequestSeconds. The challenger's own overview then lists the outgoing
        // request under the same id.
        Assert.Equal(("Otters", WarKind.Arena, GuildWarConfig.DefaultMinutes(WarKind.Arena), 50, (float)GuildWarConfig.RequestSeconds),
            (invite.From, invite.Kind, invite.Minutes, invite.PointLimit, invite.Seconds));
        var overview = TestWorld.Drain(a[0]).OfType<WarOverviewMsg>().Single();
        Assert.Equal(("Owls", invite.Id), (overview.OutgoingTo, overview.Outgoing!.Id));
    }

    [Fact]
    public void AnAcceptedChallengeIsAnnouncedToBothGuilds()
    {
        var test = new TestWorld();
        GuildTests.Clock(test);
        var town = test.World();
        var a = GuildTests.Founded(test, town, "Hawks", "Hanna", "Henrik");
        var b = GuildTests.Founded(test, town, "Hares", "Harald");
        long id = Accepted(town, a[0], b[0], "Hares", WarKind.Field);
        // Accepting closes the rival leader's invite prompt; this is read from the outbox before
        // it is drained below.
        Assert.Contains(b[0].Outbox, m => m is WarInviteEndMsg);
        // A plain member of the challenging guild and the accepting leader both get the
        // announcement with the full AnnounceSeconds left, and their latest WarStateMsg is in the
        // announce phase.
        foreach (var player in new[] { a[1], b[0] })
        {
            var messages = TestWorld.Drain(player);
            var announce = messages.OfType<WarAnnounceMsg>().Single();
            Assert.Equal((id, "Hawks", "Hares", GuildWarConfig.AnnounceSeconds), (announce.Id, announce.GuildA, announce.GuildB, announce.SecondsLeft));
            Assert.Equal("announce", messages.OfType<WarStateMsg>().Last().Phase);
        }
    }

    [Fact]
    public void SignedUpFightersScoreKillsUntilTheLimitDecidesTheWar()
    {
        var test = new TestWorld();
        var advance = GuildTests.Clock(test);
        var town = test.World();
        var a = GuildTests.Founded(test, town, "Lynxes", "Lars", "Lene");
        var b = GuildTests.Founded(test, town, "Moles", "Mads");
        // The point limit is 2 × GuildConfig.FoundMinLevel. The first kill below scores
        // FoundMinLevel, so the second kill reaches the limit.
        long id = Accepted(town, a[0], b[0], "Moles", WarKind.Field, 30, 2 * GuildConfig.FoundMinLevel);
        advance(GuildWarConfig.AnnounceSeconds);
        test.Run(0.1f);
        // Once the announcement ends, the plain member a[1] is called to sign up.
        Assert.Equal(id, TestWorld.Drain(a[1]).OfType<WarJoinCallMsg>().Single().Id);
        town.Handle(a[0], new WarJoinMsg { Id = id, Join = true });
        town.Handle(b[0], new WarJoinMsg { Id = id, Join = true });
        var state = TestWorld.Drain(a[0]).OfType<WarStateMsg>().Last();
        // One fighter is signed per side, and a[1] stays out.
        Assert.Equal(("join", true, 1, 1), (state.Phase, state.Participating, state.OwnCount, state.OppCount));
        advance(GuildWarConfig.JoinSeconds);
        test.Run(0.1f);
        Assert.Equal("running", TestWorld.Drain(a[0]).OfType<WarStateMsg>().Last().Phase);

        (a[0].X, a[0].Z, b[0].X, b[0].Z) = (0f, 90f, 1f, 90f);
        Kill(town, a[0], b[0]);
        Assert.Equal(GuildConfig.FoundMinLevel, TestWorld.Drain(a[0]).OfType<WarStateMsg>().Last().ScoreOwn);
        // ReviveWith(1f) brings b's leader back for the second kill.
        b[0].Sheet.Stats.ReviveWith(1f);
        Kill(town, a[0], b[0]);
        var end = TestWorld.Drain(a[0]).OfType<WarEndMsg>().Single();
        // The winner gains GuildWarConfig.RankWin, and since the guild started at zero, that is
        // its whole total.
        Assert.Equal(("won", 2 * GuildConfig.FoundMinLevel, GuildWarConfig.RankWin, (long)GuildWarConfig.RankWin),
            (end.Result, end.ScoreOwn, end.RankDelta, end.RankPoints));
        Assert.Equal("lost", TestWorld.Drain(b[0]).OfType<WarEndMsg>().Single().Result);
    }

    [Fact]
    public void ALeaderCancelsTheAnnouncedWarAndBothGuildsAreFreeAgain()
    {
        var test = new TestWorld();
        GuildTests.Clock(test);
        var town = test.World();
        var a = GuildTests.Founded(test, town, "Crows", "Carla");
        var b = GuildTests.Founded(test, town, "Cranes", "Conrad");
        long id = Accepted(town, a[0], b[0], "Cranes", WarKind.Field);
        TestWorld.Drain(a[0]);
        // The accepting leader may cancel while the war is announced.
        town.Handle(b[0], new WarCancelMsg { Id = id });
        Assert.Equal("cancelled", TestWorld.Drain(a[0]).OfType<WarEndMsg>().Single().Result);
        // Guild a may challenge again at once, and a cancelled war leaves no history.
        Assert.Null(GuildTests.Error(town, a[0], new WarChallengeMsg { GuildName = "Cranes", Kind = WarKind.Field }));
        Assert.Empty(test.Host.Guilds.Wars.HistoryOf(test.Host.Guilds.GuildIdOf(a[0])));
    }

    [Fact]
    public void FlagWarTakesTheFightersIntoTheArenaAndBack()
    {
        var test = new TestWorld();
        var advance = GuildTests.Clock(test);
        var town = test.World();
        var a = GuildTests.Founded(test, town, "Falcons", "Fenja");
        var b = GuildTests.Founded(test, town, "Ferrets", "Fritz");
        long id = Accepted(town, a[0], b[0], "Ferrets", WarKind.Flags);
        // Flags takes place on a map of its own, so the start sends each fighter a single
        // TravelMsg to that level.
        Started(test, advance, town, id, a[0], b[0]);
        var msgs = TestWorld.Drain(a[0]);
        var travel = msgs.OfType<TravelMsg>().Single();
        Assert.Equal(GuildWarMaps.LevelOf(WarKind.Flags), travel.Level);
        var (arena, fenja) = Reenter(test, a[0]);
        var (_, fritz) = Reenter(test, b[0]);
        // The arena's channel comes from the war id, so each war gets its own room.
        Assert.Equal((GuildWarMaps.LevelOf(WarKind.Flags), GuildWarMaps.RoomChannel(id)), (arena.Level, arena.Channel));
        // Two more seconds and a tick bring the objectives list, which holds two flags.
        advance(2);
        test.Run(0.1f);
        var objectives = TestWorld.Drain(fenja).OfType<WarObjectivesMsg>().Last();
        Assert.Equal(2, objectives.Items.Count(o => o.Type == WarObjectiveType.Flag));

        int level = arena.Level;
        // Each pass stands in start zone 1 to pick up the rival flag, then returns to start zone 0
        // to score it. FlagsDefaultLimit passes end the war, and the final 3 to 0 matches that
        // limit.
        for (int capture = 0; capture < WarArenaConfig.FlagsDefaultLimit; capture++)
        {
            (fenja.X, fenja.Z) = GuildArenaSite.StartPoint(level, 1);
            test.Run(0.1f);
            (fenja.X, fenja.Z) = GuildArenaSite.StartPoint(level, 0);
            test.Run(0.1f);
        }
        var messages = TestWorld.Drain(fenja);
        Assert.Contains(messages, m => m is WarNoticeMsg { Code: "flag_captured", Value: 3, Own: true });
        var end = messages.OfType<WarEndMsg>().Single();
        Assert.Equal(("won", 3, 0), (end.Result, end.ScoreOwn, end.ScoreOpp));
        var home = messages.OfType<TravelMsg>().Single();
        // The trip home goes to level 1, channel 0, at the town spot the leader held before
        // traveling. Re-entering lands in the same town world.
        Assert.Equal((1, a[0].X, a[0].Z, 0), (home.Level, home.X, home.Z, home.Channel));
        Assert.Equal("lost", TestWorld.Drain(fritz).OfType<WarEndMsg>().Single().Result);
        var (back, again) = Reenter(test, fenja);
        Assert.Same(town, back);
        back.Handle(again, new WarOpenMsg());
        // The finished war is listed in the history with the opponent, the result and the rank
        // gained.
        var history = TestWorld.Drain(again).OfType<WarOverviewMsg>().Single().History.Single();
        Assert.Equal(("Ferrets", "won", GuildWarConfig.RankWin), (history.Opponent, history.Result, history.RankDelta));
    }
    // ---------- the rules ----------

    [Fact]
    public void ChallengesAreRefusedWithTheirReason()
    {
        var test = new TestWorld();
        GuildTests.Clock(test);
        var town = test.World();
        var a = GuildTests.Founded(test, town, "Ants", "Anke", "Arne");
        GuildTests.Founded(test, town, "Bees", "Berta");
        // This leader leaves the world, so the guild has no leader online.
        var away = GuildTests.Founded(test, town, "Beetles", "Bela")[0];
        town.Leave(away);
        var loner = GuildTests.AtGuard(test, town, "Lothar");
        ClientMsg To(string guild, WarKind kind = WarKind.Field, int minutes = 0, int limit = 0)
            => new WarChallengeMsg { GuildName = guild, Kind = kind, Minutes = minutes, PointLimit = limit };

        Assert.Equal("war_not_in_guild", GuildTests.Error(town, loner, To("Bees")));
        Assert.Equal("war_not_leader", GuildTests.Error(town, a[1], To("Bees")));
        // 5 minutes falls outside the Field range, 30 falls outside the Shield range, and a limit
        // of 11 is refused for Flags.
        Assert.Equal("war_minutes", GuildTests.Error(town, a[0], To("Bees", minutes: 5)));
        Assert.Equal("war_minutes", GuildTests.Error(town, a[0], To("Bees", WarKind.Shield, minutes: 30)));
        Assert.Equal("war_points", GuildTests.Error(town, a[0], To("Bees", WarKind.Flags, limit: 11)));
        Assert.Equal("war_guild_not_found", GuildTests.Error(town, a[0], To("Wasps")));
        Assert.Equal("war_self", GuildTests.Error(town, a[0], To("ants")));
        Assert.Equal("war_leader_offline", GuildTests.Error(town, a[0], To("Beetles")));
        // Once the challenge to Bees is pending, both guilds count as busy: a newcomer cannot
        // challenge Bees, and Ants cannot challenge anyone else.
        Assert.Null(GuildTests.Error(town, a[0], To("Bees")));
        var rival = GuildTests.Founded(test, town, "Bugs", "Bruno")[0];
        Assert.Equal("war_busy", GuildTests.Error(town, rival, To("Bees")));
        Assert.Equal("war_busy", GuildTests.Error(town, a[0], To("Bugs")));
    }

    [Fact]
    public void AnswersSignUpsAndCancelsKeepToTheirSideAndPhase()
    {
        var test = new TestWorld();
        var advance = GuildTests.Clock(test);
        var town = test.World();
        var a = GuildTests.Founded(test, town, "Pikes", "Paula", "Piet");
        var b = GuildTests.Founded(test, town, "Perches", "Peer");
        var loner = GuildTests.AtGuard(test, town, "Lotte");
        town.Handle(a[0], new WarChallengeMsg { GuildName = "Perches", Kind = WarKind.Field });
        long id = TestWorld.Drain(b[0]).OfType<WarInviteMsg>().Single().Id;

        // Only the challenged leader can answer, and only with the right id. While the war is
        // pending, the challenged leader cannot cancel, and neither can a plain member.
        Assert.Equal("war_no_request", GuildTests.Error(town, a[0], new WarAnswerMsg { Id = id, Accept = true }));
        Assert.Equal("war_no_request", GuildTests.Error(town, b[0], new WarAnswerMsg { Id = id + 1, Accept = true }));
        Assert.Equal("war_not_leader", GuildTests.Error(town, b[0], new WarCancelMsg { Id = id }));
        Assert.Equal("war_not_leader", GuildTests.Error(town, a[1], new WarCancelMsg { Id = id }));
        town.Handle(b[0], new WarAnswerMsg { Id = id, Accept = false });
        Assert.Equal("declined", TestWorld.Drain(a[0]).OfType<WarEndMsg>().Single().Result);
        // A declined request is gone, so a second answer finds nothing.
        Assert.Equal("war_no_request", GuildTests.Error(town, b[0], new WarAnswerMsg { Id = id, Accept = true }));

        id = Accepted(town, a[0], b[0], "Perches", WarKind.Field);
        advance(GuildWarConfig.AnnounceSeconds);
        test.Run(0.1f);
        Assert.Equal("war_not_in_guild", GuildTests.Error(town, loner, new WarJoinMsg { Id = id, Join = true }));
        // a[1] is killed to show that a dead member cannot sign up.
        a[1].Sheet.Stats.TakeDamage(a[1].Sheet.Stats.Hp);
        Assert.Equal("war_dead", GuildTests.Error(town, a[1], new WarJoinMsg { Id = id, Join = true }));
        town.Handle(a[0], new WarJoinMsg { Id = id, Join = true });
        town.Handle(b[0], new WarJoinMsg { Id = id, Join = true });
        advance(GuildWarConfig.JoinSeconds);
        test.Run(0.1f);
        // A running war cannot be cancelled, but a signed fighter can still withdraw with Join set
        // to false. The fighter then gets WarLeftMsg "left" and an overview with Participating
        // false.
        Assert.Equal("war_running", GuildTests.Error(town, a[0], new WarCancelMsg { Id = id }));
        TestWorld.Drain(a[0]);
        town.Handle(a[0], new WarJoinMsg { Id = id, Join = false });
        var messages = TestWorld.Drain(a[0]);
        Assert.Equal("left", messages.OfType<WarLeftMsg>().Single().Reason);
        Assert.False(messages.OfType<WarOverviewMsg>().Single().State!.Participating);
    }

    [Fact]
    public void AnUnansweredChallengeRunsOut()
    {
        var test = new TestWorld();
        var advance = GuildTests.Clock(test);
        var town = test.World();
        var a = GuildTests.Founded(test, town, "Seals", "Selma");
        var b = GuildTests.Founded(test, town, "Swans", "Sören");
        town.Handle(a[0], new WarChallengeMsg { GuildName = "Swans", Kind = WarKind.Field });
        // Once RequestSeconds pass and a tick runs, the request expires for both sides, and a new
        // challenge is accepted.
        advance(GuildWarConfig.RequestSeconds);
        test.Run(0.1f);
        Assert.Equal("expired", TestWorld.Drain(a[0]).OfType<WarEndMsg>().Single().Result);
        Assert.Contains(TestWorld.Drain(b[0]), m => m is WarInviteEndMsg);
        Assert.Null(GuildTests.Error(town, a[0], new WarChallengeMsg { GuildName = "Swans", Kind = WarKind.Field }));
    }

    [Fact]
    public void EmptySidesCancelOrForfeitAndTimeEndsInADraw()
    {
        var test = new TestWorld();
        var advance = GuildTests.Clock(test);
        var town = test.World();
        var a = GuildTests.Founded(test, town, "Geese", "Gesa");
        var b = GuildTests.Founded(test, town, "Gulls", "Gustav");
        int idA = test.Host.Guilds.GuildIdOf(a[0]), idB = test.Host.Guilds.GuildIdOf(b[0]);

        long id = Accepted(town, a[0], b[0], "Gulls", WarKind.Field);
        // With nobody signed up, the war is cancelled once the sign-up ends.
        Started(test, advance, town, id);
        Assert.Equal("cancelled", TestWorld.Drain(a[0]).OfType<WarEndMsg>().Single().Result);

        id = Accepted(town, a[0], b[0], "Gulls", WarKind.Field);
        // Only a's leader signs up. After ForfeitSeconds of battle with b's side empty, a wins by
        // forfeit, while the loser gains 0 and its total stays 0.
        Started(test, advance, town, id, a[0]);
        advance(GuildWarConfig.ForfeitSeconds);
        test.Run(0.1f);
        var won = TestWorld.Drain(a[0]).OfType<WarEndMsg>().Single();
        var lost = TestWorld.Drain(b[0]).OfType<WarEndMsg>().Single();
        Assert.Equal(("won", true, GuildWarConfig.RankWin), (won.Result, won.Forfeit, won.RankDelta));
        Assert.Equal(("lost", true, 0, 0L), (lost.Result, lost.Forfeit, lost.RankDelta, lost.RankPoints));

        // A 10-minute war with both sides present and no kills ends in a draw after 10 × 60 s.
        id = Accepted(town, a[0], b[0], "Gulls", WarKind.Field, minutes: 10);
        Started(test, advance, town, id, a[0], b[0]);
        advance(10 * 60);
        test.Run(0.1f);
        Assert.Equal(("draw", GuildWarConfig.RankDraw), TestWorld.Drain(b[0]).OfType<WarEndMsg>().Select(e => (e.Result, e.RankDelta)).Single());
        // a's total is RankWin + RankDraw. History lists the newest war first: the draw, then the
        // forfeit won by side A. The cancelled war is absent.
        Assert.Equal(GuildWarConfig.RankWin + GuildWarConfig.RankDraw, test.Host.Guilds.RankPointsOf(idA));
        Assert.Equal([WarOutcome.Draw, WarOutcome.A], test.Host.Guilds.Wars.HistoryOf(idB).Select(r => r.Outcome));
    }

    [Fact]
    public void GuildSkillBoostsLastOnlyAsLongAsTheWar()
    {
        var test = new TestWorld();
        var advance = GuildTests.Clock(test);
        var town = test.World();
        var a = GuildTests.Founded(test, town, "Stags", "Stella");
        var b = GuildTests.Founded(test, town, "Boars", "Bernd");
        // Funds the bank, levels the guild, spends a point on g_attack and fills guild mana so the
        // skill can be used. Outside a war it is still refused.
        town.Handle(a[0], new GuildBankGoldInMsg { Amount = 1_500_000 });
        town.Handle(a[0], new GuildLevelUpMsg());
        town.Handle(a[0], new GuildSkillPointMsg { Skill = "g_attack" });
        town.Handle(a[0], new GuildManaFillMsg { Amount = 500 });
        int attack = a[0].Sheet.Stats.Attack;
        Assert.Equal("guild_skill_no_war", GuildTests.Error(town, a[0], new GuildSkillUseMsg { Skill = "g_attack" }));

        long id = Accepted(town, a[0], b[0], "Boars", WarKind.Field, 10);
        Started(test, advance, town, id, a[0], b[0]);
        // During the war the skill raises Attack. When the 10-minute war runs out, Attack is back
        // at its earlier value.
        town.Handle(a[0], new GuildSkillUseMsg { Skill = "g_attack" });
        Assert.True(a[0].Sheet.Stats.Attack > attack);
        advance(10 * 60);
        test.Run(0.1f);
        Assert.Equal(attack, a[0].Sheet.Stats.Attack);
    }

    [Fact]
    public void FlagsDropWithTheirCarrierAndCountOnlyWhileTheOwnFlagIsHome()
    {
        var test = new TestWorld();
        var advance = GuildTests.Clock(test);
        var (arena, fenja, fritz, _) = InArena(test, advance, WarKind.Flags, "Foxes", "Frida", "Finches", "Falk");
        int level = arena.Level;
        (fenja.X, fenja.Z) = GuildArenaSite.StartPoint(level, 1);
        (fritz.X, fritz.Z) = GuildArenaSite.StartPoint(level, 0);
        test.Run(0.1f);
        Assert.Equal(0.6f, arena.Wars.MoveFactor(fenja));
        (fenja.X, fenja.Z) = GuildArenaSite.StartPoint(level, 0);
        test.Run(0.1f);
        Assert.DoesNotContain(TestWorld.Drain(fenja), m => m is WarNoticeMsg { Code: "flag_captured" });

        (fenja.X, fenja.Z, fritz.X, fritz.Z) = (0f, 0f, 1f, 0f);
        test.Run(0.1f);
        // Killing fritz drops the flag he carries, and fenja's score stays 0.
        Kill(arena, fenja, fritz);
        Assert.Contains(TestWorld.Drain(fenja), m => m is WarNoticeMsg { Code: "flag_dropped" });
        Assert.Equal(0, arena.Wars.StateFor(fenja)!.ScoreOwn);
        // Reviving in place puts fritz in his own start zone 1, not where he fell.
        arena.Handle(fritz, new ReviveMsg { Here = true });
        Assert.False(fritz.Dead);
        Assert.True(GuildArenaSite.IsStartZone(level, 1, fritz.X, fritz.Z));

        // After FlagReturnSeconds the dropped flag goes home, so the flag fenja still carries
        // scores 1 when she reaches zone 0.
        advance(WarArenaConfig.FlagReturnSeconds);
        test.Run(0.1f);
        Assert.Contains(TestWorld.Drain(fenja), m => m is WarNoticeMsg { Code: "flag_returned" });
        (fenja.X, fenja.Z) = GuildArenaSite.StartPoint(level, 0);
        test.Run(0.1f);
        Assert.Equal(1, arena.Wars.StateFor(fenja)!.ScoreOwn);
    }

    [Fact]
    public void AFlagCarrierWhoLeavesHisGuildDropsTheFlag()
    {
        var test = new TestWorld();
        var advance = GuildTests.Clock(test);
        var town = test.World();
        var a = GuildTests.Founded(test, town, "Hares", "Hanna", "Hugo");
        var b = GuildTests.Founded(test, town, "Herons", "Heide")[0];
        long id = Accepted(town, a[0], b, "Herons", WarKind.Flags);
        // The plain member signs up too and later picks up the rival flag at start point 1.
        Started(test, advance, town, id, a[0], a[1], b);
        var (arena, hugo) = Reenter(test, a[1]);
        var (_, hanna) = Reenter(test, a[0]);
        Reenter(test, b);
        (hugo.X, hugo.Z) = GuildArenaSite.StartPoint(arena.Level, 1);
        test.Run(0.1f);
        Assert.Equal(0.6f, arena.Wars.MoveFactor(hugo));

        // Leaving the guild inside the arena makes the carrier drop the flag. One clock second and
        // a tick later, the leader is told.
        arena.Handle(hugo, new GuildLeaveMsg());
        advance(1);
        test.Run(0.1f);
        Assert.Contains(TestWorld.Drain(hanna), m => m is WarNoticeMsg { Code: "flag_dropped" });
    }

    [Fact]
    public void ArenaFightersStrikeOnlyOpponentsOutsideTheirStartZone()
    {
        var test = new TestWorld();
        var advance = GuildTests.Clock(test);
        var (arena, anna, bert, _) = InArena(test, advance, WarKind.Arena, "Adders", "Anna", "Bisons", "Bert");
        // A player outside the war, joined straight into the arena next to the fight.
        var stranger = test.Join(arena, "Stranger", x: 1f, z: 5f);
        (anna.X, anna.Z) = (0f, 5f);
        (bert.X, bert.Z) = GuildArenaSite.StartPoint(arena.Level, 1);
        anna.Stealth = bert.Stealth = stranger.Stealth = 0;
        // An opponent inside his own start zone cannot be struck, and a player outside the war is
        // no opponent.
        Assert.Equal("pvp_safe_zone", GuildTests.Error(arena, anna, new AttackMsg { Target = bert.Id }));
        Assert.Equal("pvp_not_opponent", GuildTests.Error(arena, anna, new AttackMsg { Target = stranger.Id }));
        (bert.X, bert.Z) = (1f, 5f);
        anna.AttackReadyIn = 0;
        Kill(arena, anna, bert);
        Assert.Equal(1, arena.Wars.StateFor(anna)!.ScoreOwn);
    }

    [Fact]
    public void TheShieldFallsToTheAttackersOrHoldsForTheDefendersUntilTheRoundEnds()
    {
        var test = new TestWorld();
        var advance = GuildTests.Clock(test);
        var (arena, sina, sven, _) = InArena(test, advance, WarKind.Shield, "Sharks", "Sina", "Snakes", "Sven");
        var shield = Objectives(arena, sina).Single();
        // sina's start zone is 0, as the later zone check shows, so a shield on side 1 means sina
        // attacks. The shield thus stands on the defenders' side.
        var (attacker, defender) = shield.Side == 1 ? (sina, sven) : (sven, sina);
        Assert.Equal(("attack", "defend"), (arena.Wars.StateFor(attacker)!.Role, arena.Wars.StateFor(defender)!.Role));
        (defender.X, defender.Z) = (shield.X - 1f, shield.Z);
        // Defenders may not strike their own shield.
        Assert.Equal("war_not_yours", GuildTests.Error(arena, defender, new AttackMsg { Target = shield.Id }));

        // Destroying the shield ends round 1. The attacker scores 1 and defends in round 2, and
        // the shield moves to the other side at full HP.
        Destroy(arena, attacker, shield.Id);
        var messages = TestWorld.Drain(attacker);
        Assert.Contains(messages, m => m is WarNoticeMsg { Code: "round_end", Own: true });
        Assert.Equal((2, "defend", 1), arena.Wars.StateFor(attacker) is { } s ? (s.Round, s.Role, s.ScoreOwn) : default);
        var moved = Objectives(arena, sina).Single();
        Assert.Equal((1 - shield.Side, moved.MaxHp), (moved.Side, moved.Hp));
        // After a tick, the former attacker is back in its own start zone.
        test.Run(0.1f);
        Assert.True(GuildArenaSite.IsStartZone(arena.Level, attacker == sina ? 0 : 1, attacker.X, attacker.Z));

        // The shield holds through round 2, which scores the new defenders a second point, so the
        // original defender loses 0 to 2.
        advance(WarArenaConfig.ShieldRoundSeconds);
        test.Run(0.1f);
        Assert.Equal(("lost", 0, 2), TestWorld.Drain(defender).OfType<WarEndMsg>().Select(e => (e.Result, e.ScoreOwn, e.ScoreOpp)).Single());
    }

    [Fact]
    public void DestroyedCannonsScoreTheirPointsAndComeBackElsewhere()
    {
        var test = new TestWorld();
        var advance = GuildTests.Clock(test);
        var (arena, ada, _, _) = InArena(test, advance, WarKind.Annihilation, "Apes", "Ada", "Asps", "Arno");
        var cannons = Objectives(arena, ada);
        // AnnihilationActive cannons are active together, and destroying one scores its Points.
        Assert.Equal(WarArenaConfig.AnnihilationActive, cannons.Count(c => c.Active));
        var cannon = cannons[0];
        Destroy(arena, ada, cannon.Id);
        Assert.Equal(cannon.Points, arena.Wars.StateFor(ada)!.ScoreOwn);
        Assert.Contains(TestWorld.Drain(ada), m => m is WarNoticeMsg { Code: "target_destroyed", Own: true });
        // After AnnihilationRespawnSeconds the cannon is active again at a different spot.
        advance(WarArenaConfig.AnnihilationRespawnSeconds);
        test.Run(0.1f);
        var again = Objectives(arena, ada).Single(c => c.Id == cannon.Id);
        Assert.True(again.Active);
        Assert.NotEqual((cannon.X, cannon.Z), (again.X, again.Z));
    }

    [Fact]
    public void TheSideThatFellsItsThreeTowersWinsTheTimeAttack()
    {
        var test = new TestWorld();
        var advance = GuildTests.Clock(test);
        var (arena, tim, tom, _) = InArena(test, advance, WarKind.TimeAttack, "Terns", "Tim", "Toads", "Tom");
        var towers = Objectives(arena, tim);
        // Six towers in all. tim may not strike those marked Side 1 and may fell only those marked
        // Side 0.
        Assert.Equal(6, towers.Count);
        var enemy = towers.First(t => t.Side == 1);
        (tim.X, tim.Z) = (enemy.X - 1f, enemy.Z);
        Assert.Equal("war_not_yours", GuildTests.Error(arena, tim, new AttackMsg { Target = enemy.Id }));
        // Felling every Side 0 tower wins with a score of 3, and the loser is also sent home to
        // level 1.
        foreach (var tower in towers.Where(t => t.Side == 0)) Destroy(arena, tim, tower.Id);
        test.Run(0.1f);
        Assert.Equal(("won", 3), TestWorld.Drain(tim).OfType<WarEndMsg>().Select(e => (e.Result, e.ScoreOwn)).Single());
        Assert.Equal(1, TestWorld.Drain(tom).OfType<TravelMsg>().Single().Level);
    }

    [Fact]
    public void LeavingTheWarSendsAFighterHomeAndLeavingTheWorldDropsHim()
    {
        var test = new TestWorld();
        var advance = GuildTests.Clock(test);
        var town = test.World();
        var a = GuildTests.Founded(test, town, "Mice", "Mia", "Max");
        var b = GuildTests.Founded(test, town, "Rats", "Rolf");
        long id = Accepted(town, a[0], b[0], "Rats", WarKind.Arena);
        // Both of a's members and b's leader sign up.
        Started(test, advance, town, id, a[0], a[1], b[0]);
        var (arena, mia) = Reenter(test, a[0]);
        var (_, max) = Reenter(test, a[1]);
        // Withdrawing inside the arena sends the fighter home to its town spot with reason "left".
        arena.Handle(mia, new WarJoinMsg { Id = id, Join = false });
        test.Run(0.1f);
        var messages = TestWorld.Drain(mia);
        Assert.Equal("left", messages.OfType<WarLeftMsg>().Single().Reason);
        Assert.Equal((1, a[0].X, a[0].Z), messages.OfType<TravelMsg>().Select(t => (t.Level, t.X, t.Z)).Single());
        // Leaving the world drops the fighter with reason "world", leaving b's leader as the only
        // participant.
        arena.Leave(max);
        Assert.Equal("world", TestWorld.Drain(max).OfType<WarLeftMsg>().Single().Reason);
        Assert.Equal(1, test.Host.Guilds.Wars.ParticipantCount);
    }

    [Fact]
    public void TheWarHistorySurvivesARestart()
    {
        // Both hosts load their guilds from this one temporary folder, so the second host reads
        // what the first one wrote.
        var folder = Directory.CreateTempSubdirectory("obverio-wars").FullName;
        var test = new TestWorld();
        test.Host.LoadGuilds(folder);
        var advance = GuildTests.Clock(test);
        var town = test.World();
        var a = GuildTests.Founded(test, town, "Moths", "Malte");
        var b = GuildTests.Founded(test, town, "Mules", "Mara");
        long id = Accepted(town, a[0], b[0], "Mules", WarKind.Field);
        Started(test, advance, town, id, a[0]);
        advance(GuildWarConfig.ForfeitSeconds);
        test.Run(1f);

        var restarted = new TestWorld();
        restarted.Host.LoadGuilds(folder);
        var world = restarted.World();
        // A character with the leader's name, joined to the restarted host, sees the forfeit win
        // and its rank points.
        var malte = restarted.Join(world, "Malte");
        world.Handle(malte, new WarOpenMsg());
        var overview = TestWorld.Drain(malte).OfType<WarOverviewMsg>().Last();
        Assert.Equal((long)GuildWarConfig.RankWin, overview.RankPoints);
        Assert.Equal(("Mules", "won"), overview.History.Select(h => (h.Opponent, h.Result)).Single());
    }
}
