namespace Obverio.Tests;

[Collection("server")]
public class WarTests(ServerFixture server)
{
    /// <summary>A player of founding level with gold, standing at the guild guard of the town.</summary>
    private static ServerPlayer AtGuard(TestWorld test, GameWorld world, string name)
    {
        var player = test.Join(world, name, x: GuildFounding.GuardX, z: GuildFounding.GuardZ);
        var stats = player.Sheet.Stats.Export();
        stats.Level = GuildConfig.FoundMinLevel;
        player.Sheet.Stats.Import(player.Sheet.Class, stats);
        player.Sheet.Inventory.AddGold(GuildConfig.FoundCost);
        return player;
    }

    /// <summary>A guild founded by the first player, the others joined through invite and answer.</summary>
    private static ServerPlayer[] Founded(TestWorld test, GameWorld world, string guild, params string[] names)
    {
        var players = names.Select(name => AtGuard(test, world, name)).ToArray();
        world.Handle(players[0], new GuildCreateMsg { Name = guild });
        foreach (var member in players.Skip(1))
        {
            world.Handle(players[0], new GuildInviteMsg { Name = member.Sheet.Name });
            world.Handle(member, new GuildAnswerMsg { Accept = true });
        }
        foreach (var player in players) TestWorld.Drain(player);
        return players;
    }

    /// <summary>Puts the guilds (and their wars) on a clock of their own; the action moves it on.</summary>
    private static Action<long> Clock(TestWorld test)
    {
        long now = 1_000_000;
        test.Host.Guilds.Clock = () => now;
        return seconds => now += seconds;
    }

    /// <summary>The error code the message answers with, null when none.</summary>
    private static string? Error(GameWorld world, ServerPlayer player, ClientMsg message)
    {
        TestWorld.Drain(player);
        world.Handle(player, message);
        return TestWorld.Drain(player).OfType<ErrorMsg>().LastOrDefault()?.Code;
    }

    /// <summary>A war challenged by a's leader and accepted by b's; answers its id.</summary>
    private static long Accepted(GameWorld world, ServerPlayer a, ServerPlayer b, string guildB, WarKind kind, int minutes = 0, int limit = 0)
    {
        world.Handle(a, new WarChallengeMsg { GuildName = guildB, Kind = kind, Minutes = minutes, PointLimit = limit });
        long id = TestWorld.Drain(b).OfType<WarInviteMsg>().Single().Id;
        world.Handle(b, new WarAnswerMsg { Id = id, Accept = true });
        return id;
    }

    /// <summary>Runs the war on from its announcement through sign-up (the fighters given) into battle.</summary>
    private static void Started(TestWorld test, Action<long> advance, GameWorld world, long id, params ServerPlayer[] fighters)
    {
        advance(GuildWarConfig.AnnounceSeconds);
        test.Run(0.1f);
        foreach (var fighter in fighters) world.Handle(fighter, new WarJoinMsg { Id = id, Join = true });
        advance(GuildWarConfig.JoinSeconds);
        test.Run(0.1f);
    }

    /// <summary>The character entering again after a travel, as the client does with a new hello.</summary>
    private static (GameWorld World, ServerPlayer Player) Reenter(TestWorld test, ServerPlayer player, int channel = 1)
    {
        Assert.Null(test.Host.Enter(new object(), player.AccountId, new HelloMsg { Slot = player.Slot, Channel = channel }, out var world, out var again));
        TestWorld.Drain(again);
        return (world, again);
    }

    [Fact]
    public void FlagWarTakesTheFightersIntoTheArenaAndBack()
    {
        var test = new TestWorld();
        var advance = Clock(test);
        var town = test.World();
        var a = Founded(test, town, "Falcons", "Fenja");
        var b = Founded(test, town, "Ferrets", "Fritz");
        long id = Accepted(town, a[0], b[0], "Ferrets", WarKind.Flags);
        Started(test, advance, town, id, a[0], b[0]);
        var msgs = TestWorld.Drain(a[0]);
        var travel = msgs.OfType<TravelMsg>().Single();
        Assert.Equal(GuildWarMaps.LevelOf(WarKind.Flags), travel.Level);
        var (arena, fenja) = Reenter(test, a[0]);
        var (_, fritz) = Reenter(test, b[0]);
        Assert.Equal((GuildWarMaps.LevelOf(WarKind.Flags), GuildWarMaps.RoomChannel(id)), (arena.Level, arena.Channel));
        advance(2);
        test.Run(0.1f);
        var objectives = TestWorld.Drain(fenja).OfType<WarObjectivesMsg>().Last();
        Assert.Equal(2, objectives.Items.Count(o => o.Type == WarObjectiveType.Flag));

        int level = arena.Level;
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
        Assert.Equal((1, a[0].X, a[0].Z, 0), (home.Level, home.X, home.Z, home.Channel));
        Assert.Equal("lost", TestWorld.Drain(fritz).OfType<WarEndMsg>().Single().Result);
        var (back, again) = Reenter(test, fenja);
        Assert.Same(town, back);
        back.Handle(again, new WarOpenMsg());
        var history = TestWorld.Drain(again).OfType<WarOverviewMsg>().Single().History.Single();
        Assert.Equal(("Ferrets", "won", GuildWarConfig.RankWin), (history.Opponent, history.Result, history.RankDelta));
    }
}
