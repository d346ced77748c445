/*
 * Tests the progress jobs: quests, class branches, rebirth, prestige tasks, bestiary, rank points,
 * skill levels, professions, languages, leadership and their saving. ProgressTests drives the real
 * server through the shared "server" collection fixture and a client that sends messages and waits
 * for matching replies. ProgressWorldTests builds a fresh GameWorld per test through TestWorld,
 * hands each message straight to _world.Handle, advances simulated time with _test.Run and
 * collects the replies with TestWorld.Drain. Its helpers Join, Send, Codes, LastSheet, Kill, Put
 * and Slot are the shared steps, and because every Send drains, each returned list holds only what
 * arrived since the previous drain.
 */
using Obverio.Shared.Catalog;
using Obverio.Shared.Monster;

namespace Obverio.Tests;

/// <summary>The progress jobs through the real server: quests.</summary>
[Collection("server")]
public class ProgressTests(ServerFixture server)
{
    /// <summary>
    /// Walks one delivery quest through accept, talk and turn-in; each step waits on a SheetMsg
    /// that shows the new state (progress 0, then 1, then done) instead of on whatever message
    /// comes next.
    /// </summary>
    [Fact]
    public async Task ADeliveryQuestIsTakenCarriedAndPaidOut()
    {
        var (client, welcome) = await server.EnterNewAsync("Courier");
        await client.SendAsync(new QuestAcceptMsg { Id = "q_message" });
        await client.ExpectAsync<SheetMsg>(s => s.Sheet.Quests.Any(q => q.Id == "q_message" && q.Progress == 0));
        await client.SendAsync(new QuestTalkMsg { Npc = "Blacksmith" });
        await client.ExpectAsync<SheetMsg>(s => s.Sheet.Quests.Any(q => q.Id == "q_message" && q.Progress == 1));
        await client.SendAsync(new QuestTurnInMsg { Id = "q_message" });
        // The sheet that lists the quest as done is the one after payout, so its gold and
        // experience already hold the reward.
        var paid = (await client.ExpectAsync<SheetMsg>(s => s.Sheet.DoneQuests.Contains("q_message"))).Sheet;
        Assert.Empty(paid.Quests);
        // Gold is compared against the welcome sheet, so the payout must equal the quest's reward
        // gold exactly; experience is compared against the reward alone, which holds only while a
        // new character starts with no experience.
        Assert.Equal(welcome.Sheet.Gold + QuestDatabase.Get("q_message")!.Reward.Gold, paid.Gold);
        Assert.Equal(QuestDatabase.Get("q_message")!.Reward.Exp, paid.Stats.Exp);
        await client.CloseAsync();
    }
}

/// <summary>The progress jobs and the rules they rest on, in worlds built as the server builds them.</summary>
public class ProgressWorldTests
{
    // A corner of level 1 away from the town, the spawn zones and the pioneers.
    private const float Wild = -150f;

    /// <summary>
    /// xUnit builds a new instance for every fact, so each test gets its own TestWorld and world
    /// and no state leaks between tests.
    /// </summary>
    private readonly TestWorld _test = new();
    private readonly GameWorld _world;

    public ProgressWorldTests() => _world = _test.World();

    /// <summary>
    /// Defaults place the character at (0, 22), the spot these tests use for the town; turn-ins and
    /// teacher calls work there and fail at Wild.
    /// </summary>
    private ServerPlayer Join(string name, ClassId classId = ClassId.Warrior, float x = 0f, float z = 22f, int level = 0)
    {
        var player = _test.Join(_world, name, classId, null, x, z);
        // Adds the experience of every step below the wanted level, e.g. level 2 adds ToNext(0) +
        // ToNext(1); the join messages are then drained so the first Send sees only its own
        // replies.
        if (level > 0) player.Sheet.Stats.AddExp(Enumerable.Range(0, level).Sum(l => ExpTable.ToNext(l)));
        TestWorld.Drain(player);
        return player;
    }

    /// <summary>Level 20 with most of its bar filled, enough experience for many reads.</summary>
    private static void Seasoned(ServerPlayer player)
        => player.Sheet.Stats.Import(player.Sheet.Class, new StatsSnapshot { Level = 20, Exp = 20_000, Hp = 1000, Quarters = 3 });

    /// <summary>
    /// Hands the message to the world, lets the given simulated time pass so the world's ticks can
    /// answer, then returns everything queued for the player; callers pass 0f when no world time
    /// may pass between the message and the read.
    /// </summary>
    private List<ServerMsg> Send(ServerPlayer player, ClientMsg message, float seconds = 0.6f)
    {
        _world.Handle(player, message);
        _test.Run(seconds);
        return TestWorld.Drain(player);
    }

    /// <summary>
    /// Success results such as "rebirth_ok" also travel as ErrorMsg codes, so the list can hold a
    /// success code as well as refusals.
    /// </summary>
    private static List<string> Codes(IEnumerable<ServerMsg> messages) => messages.OfType<ErrorMsg>().Select(e => e.Code).ToList();

    /// <summary>
    /// Last throws when no SheetMsg arrived, which fails the test rather than reading an old sheet.
    /// </summary>
    private static SaveData LastSheet(IEnumerable<ServerMsg> messages) => messages.OfType<SheetMsg>().Last().Sheet;

    /// <summary>Strikes the monster until it falls.</summary>
    private void Kill(ServerPlayer player, ServerMonster monster)
    {
        player.BreakProtection();
        // At most 100 strikes of one simulated second each, so a monster that never falls ends in
        // the assertion below instead of a hang.
        for (int i = 0; i < 100 && monster.Brain.IsAlive; i++)
        {
            _world.Handle(player, new AttackMsg { Target = monster.Id });
            _test.Run(1f);
        }
        Assert.False(monster.Brain.IsAlive);
    }

    /// <summary>
    /// Places a monster of the given data kind at an exact spot; the kind must exist, as Get's
    /// result is taken as non-null.
    /// </summary>
    private ServerMonster Put(string kind, float x, float z) => _world.AddMonsterForTest(MonsterData.Get(kind)!, x, z);

    // --- quests ---

    [Fact]
    public void AKillQuestCountsKillsAndPaysAtItsGiver()
    {
        // Five dogs placed one unit from the player at the Wild corner, each struck down, must
        // complete the kill quest.
        var player = Join("Hunter");
        Assert.Empty(Codes(Send(player, new QuestAcceptMsg { Id = "q_dogs" })));
        player.X = Wild; player.Z = Wild;
        for (int i = 0; i < 5; i++) Kill(player, Put("dog", Wild + 1f, Wild));
        var quest = player.Sheet.Quests.Find("q_dogs")!;
        Assert.True(quest.IsComplete);

        // The first turn-in at Wild is refused with "too_far" and pays nothing; back at the town
        // spot the same quest pays 300 gold and five HP potions.
        Assert.Equal(["too_far"], Codes(Send(player, new QuestTurnInMsg { Id = "q_dogs" })));
        player.X = 0f; player.Z = 22f;
        // Gold and potion counts are read just before the turn-in so the asserts see only the
        // reward.
        long gold = player.Sheet.Inventory.Gold;
        int potions = player.Sheet.Inventory.CountOf("potion_hp");
        var sheet = LastSheet(Send(player, new QuestTurnInMsg { Id = "q_dogs" }));
        Assert.Contains("q_dogs", sheet.DoneQuests);
        Assert.Equal(gold + 300, sheet.Gold);
        Assert.Equal(potions + 5, player.Sheet.Inventory.CountOf("potion_hp"));
    }

    [Fact]
    public void ExploreAndCollectQuestsNeedTheSpotAndTheGoods()
    {
        var player = Join("Scout");
        Send(player, new QuestAcceptMsg { Id = "q_river" });
        Send(player, new QuestAcceptMsg { Id = "q_ore" });
        // Claiming the river from the town square is a strike, not an arrival.
        float strikes = player.Strikes;
        // Sent with no time passing so the strike count is read right after the false claim.
        Send(player, new QuestReachedMsg { Id = "q_river" }, 0f);
        Assert.True(player.Strikes > strikes);
        Assert.False(player.Sheet.Quests.Find("q_river")!.IsComplete);
        // The river spot depends on the character's kingdom; the third value of the tuple is not
        // used here, and standing three units off it on x still counts as arrival.
        var (x, z, _) = QuestDatabase.SpotFor("q_river", player.Sheet.Kingdom)!.Value;
        player.X = x + 3f; player.Z = z;
        Send(player, new QuestReachedMsg { Id = "q_river" });
        Assert.True(player.Sheet.Quests.Find("q_river")!.IsComplete);

        // Too few ores are refused and kept; enough are taken with the turn-in.
        player.X = 0f; player.Z = 22f;
        // Three ores fail with "no_material" and stay in the bag; with six the turn-in succeeds
        // and one is left, so the quest takes five (3 + 3 − 5 = 1) and pays two upgrade stones.
        player.Sheet.Inventory.Add("ore_copper", 3);
        Assert.Equal(["no_material"], Codes(Send(player, new QuestTurnInMsg { Id = "q_ore" })));
        player.Sheet.Inventory.Add("ore_copper", 3);
        var sheet = LastSheet(Send(player, new QuestTurnInMsg { Id = "q_ore" }));
        Assert.Contains("q_ore", sheet.DoneQuests);
        Assert.Equal(1, player.Sheet.Inventory.CountOf("ore_copper"));
        Assert.Equal(2, player.Sheet.Inventory.CountOf("upgrade_stone"));
    }

    [Fact]
    public void QuestsOpenByLevelAndChainAndAreTakenOnce()
    {
        // At level 2 the dog quest is open but the wolf quest is locked until the dog quest is
        // done.
        var player = Join("Climber", level: 2);
        var wolves = QuestDatabase.Get("q_wolves")!;
        Assert.Equal(QuestStatus.Locked, player.Sheet.Quests.StatusOf(wolves, player.Sheet.Stats.Level));
        // Accepting a locked quest leaves nothing in the quest log.
        Send(player, new QuestAcceptMsg { Id = "q_wolves" });
        Assert.Null(player.Sheet.Quests.Find("q_wolves"));

        // Two accepts of the same quest still leave a single entry.
        Send(player, new QuestAcceptMsg { Id = "q_dogs" });
        Send(player, new QuestAcceptMsg { Id = "q_dogs" });
        Assert.Single(player.Sheet.Quests.Items);
        // A turn-in of an unfinished quest pays nothing.
        long gold = player.Sheet.Inventory.Gold;
        Send(player, new QuestTurnInMsg { Id = "q_dogs" });
        Assert.Equal(gold, player.Sheet.Inventory.Gold);
        Assert.False(player.Sheet.Quests.IsDone("q_dogs"));

        // Done, the chain opens at level 2 but not below it.
        for (int i = 0; i < 5; i++) player.Sheet.Quests.OnKill("MONSTER_DOG");
        Send(player, new QuestTurnInMsg { Id = "q_dogs" });
        // StatusOf takes the level as an argument, so passing 1 checks the same finished chain for
        // a character below level 2.
        Assert.Equal(QuestStatus.Available, player.Sheet.Quests.StatusOf(wolves, player.Sheet.Stats.Level));
        Assert.Equal(QuestStatus.Locked, player.Sheet.Quests.StatusOf(wolves, 1));
        Send(player, new QuestAcceptMsg { Id = "q_wolves" });
        Assert.NotNull(player.Sheet.Quests.Find("q_wolves"));
    }

    // --- class choice ---

    [Fact]
    public void TheTeacherGivesABranchAtLevelFive()
    {
        // At level 5 a warrior can choose a warrior branch; the reply reports the new branch and
        // the skill points raised by ClassBranches.SkillPoints.
        var player = Join("Pupil", level: 5);
        int points = player.Sheet.Stats.SkillPoints;
        var chosen = Assert.Single(Send(player, new ClassChooseMsg { BranchId = "warrior_body" }).OfType<ClassChosenMsg>());
        Assert.Equal(("warrior_body", points + ClassBranches.SkillPoints), (chosen.BranchId, chosen.SkillPoints));
        Assert.Equal("warrior_body", player.Sheet.ClassBranch);
    }

    [Fact]
    public void ClassChoiceRefusesLowLevelOtherClassesUnknownAndSecondBranches()
    {
        // Each refusal gets its own character: one level short, another class, out at Wild, and a
        // ninja who then picks twice.
        var young = Join("Young", level: ClassBranches.MinLevel - 1);
        var ninja = Join("Sneaky", ClassId.Ninja, level: 5);
        var far = Join("Faraway", x: Wild, z: Wild, level: 5);
        Assert.Equal(["class_low_level"], Codes(Send(young, new ClassChooseMsg { BranchId = "warrior_mind" })));
        Assert.Equal(["class_wrong_base"], Codes(Send(ninja, new ClassChooseMsg { BranchId = "warrior_mind" })));
        // "ninja_sword" is not a known branch, so even a ninja gets "class_unknown" for it.
        Assert.Equal(["class_unknown"], Codes(Send(ninja, new ClassChooseMsg { BranchId = "ninja_sword" })));
        Assert.Equal(["too_far"], Codes(Send(far, new ClassChooseMsg { BranchId = "warrior_mind" })));
        Send(ninja, new ClassChooseMsg { BranchId = "ninja_ranged" });
        // A second choice is refused and the first branch stays; the refused young warrior keeps
        // an empty branch.
        Assert.Equal(["class_already"], Codes(Send(ninja, new ClassChooseMsg { BranchId = "ninja_melee" })));
        Assert.Equal("ninja_ranged", ninja.Sheet.ClassBranch);
        Assert.Equal("", young.Sheet.ClassBranch);
    }

    // --- rebirth ---

    [Fact]
    public void RebirthAtTheTopLevelStartsOverWithItsBonusesAndRank()
    {
        // Reaching RebirthConfig.MinLevel is enough; the reborn sheet drops to ResetLevel, is
        // flagged Reborn and shows the "rebirth" rank.
        var player = Join("Phoenix", level: RebirthConfig.MinLevel);
        var got = Send(player, new RebirthDoMsg());
        Assert.Contains("rebirth_ok", Codes(got));
        var stats = LastSheet(got).Stats;
        Assert.True(stats.Reborn);
        Assert.Equal(RebirthConfig.ResetLevel, stats.Level);
        Assert.Equal("rebirth", GameWorld.RankShownFor(player));
    }

    [Fact]
    public void RebirthIsRefusedBelowTheLevelTwiceAndWhileBusyAndItsMalusHalvesExp()
    {
        var low = Join("Lowly", level: RebirthConfig.MinLevel - 1);
        Assert.Equal(["rebirth_level"], Codes(Send(low, new RebirthDoMsg())));
        var dead = Join("Ghost", level: RebirthConfig.MinLevel);
        // Taking damage equal to current Hp leaves the character dead, and rebirth is refused as
        // busy with no time passing first.
        dead.Sheet.Stats.TakeDamage(dead.Sheet.Stats.Hp);
        Assert.Contains("rebirth_busy", Codes(Send(dead, new RebirthDoMsg(), 0f)));

        var player = Join("Again", level: RebirthConfig.MinLevel);
        var stats = player.Sheet.Stats;
        int hp = stats.MaxHp;
        Send(player, new RebirthDoMsg());
        Assert.Equal(["rebirth_done"], Codes(Send(player, new RebirthDoMsg())));
        // Each level given up between MinLevel and ResetLevel costs 30 max HP, and BonusHp is
        // added once; e.g. ten levels lost take 300 HP before the bonus.
        Assert.Equal(hp - (RebirthConfig.MinLevel - RebirthConfig.ResetLevel) * 30 + RebirthConfig.BonusHp, stats.MaxHp);
        // Below the malus level experience is halved and levels pay rebirth points, not regular ones.
        stats.AddExp(ExpTable.ToNext(1) - 1);
        Assert.Equal((ExpTable.ToNext(1) - 1) / 2, stats.Exp);
        int statPoints = stats.StatPoints;
        // The sum covers levels 1 through ExtraPointEveryLevels − 1 and is doubled to offset the
        // halving, so the character climbs exactly to ExtraPointEveryLevels.
        stats.AddExp(2 * Enumerable.Range(1, RebirthConfig.ExtraPointEveryLevels - 1).Sum(l => ExpTable.ToNext(l)));
        Assert.Equal(RebirthConfig.ExtraPointEveryLevels, stats.Level);
        // Those levels add only the rebirth step's ExtraPointsPerStep, not the regular stat points
        // per level.
        Assert.Equal(statPoints + RebirthConfig.ExtraPointsPerStep, stats.StatPoints);
    }

    // --- prestige ---

    [Fact]
    public void ADoneTaskIsClaimedForItsGoldAndRankWhichCanBeShown()
    {
        var player = Join("Claimer");
        // Twenty-five dog kills on the prestige counter make the "hunt_dogs" task claimable
        // without any fight.
        player.Sheet.Prestige.Add("kills:dog", 25);
        long gold = player.Sheet.Inventory.Gold;
        var got = Send(player, new PrestigeClaimMsg { Task = "hunt_dogs" });
        Assert.Equal("dog_hunter", Assert.Single(got.OfType<PrestigeGrantedMsg>()).RankId);
        Assert.Contains("ptask_claim_ok:hunt_dogs", Codes(got));
        var stats = LastSheet(got).Stats;
        // The claim pays 500 gold and grants the "dog_hunter" rank in the same reply.
        Assert.Equal(gold + 500, LastSheet(got).Gold);
        Assert.Equal(["dog_hunter"], stats.PrestigeRanks);
        // Granting the rank again reports AlreadyHas, so a claim cannot add it twice.
        Assert.Equal(PrestigeGrantResult.AlreadyHas, PrestigeRankRules.Grant(player.Sheet.Stats, "dog_hunter"));

        // An empty rank id clears the shown rank, an unowned rank is refused, and an owned one
        // becomes the shown rank.
        Assert.Equal("", LastSheet(Send(player, new PrestigeShowMsg { RankId = "" })).Stats.PrestigeShown);
        Assert.Equal(["prestige_not_owned"], Codes(Send(player, new PrestigeShowMsg { RankId = "wolf_hunter" })));
        Assert.Equal("dog_hunter", LastSheet(Send(player, new PrestigeShowMsg { RankId = "dog_hunter" })).Stats.PrestigeShown);
    }

    [Fact]
    public void PrestigeClaimsWantADoneKnownUnclaimedTask()
    {
        var player = Join("Eager");
        // Forty-nine wolf kills leave the task undone; one more makes 50 and the claim pays ten
        // potions.
        player.Sheet.Prestige.Add("kills:wolf", 49);
        Assert.Equal(["ptask_not_done"], Codes(Send(player, new PrestigeClaimMsg { Task = "hunt_wolves" })));
        Assert.Equal(["ptask_unknown"], Codes(Send(player, new PrestigeClaimMsg { Task = "hunt_bears" })));
        player.Sheet.Prestige.Add("kills:wolf", 1);
        int potions = player.Sheet.Inventory.CountOf("potion_hp");
        Send(player, new PrestigeClaimMsg { Task = "hunt_wolves" });
        Assert.Equal(potions + 10, player.Sheet.Inventory.CountOf("potion_hp"));
        // A second claim is refused with "ptask_claimed" and the potion count does not change.
        Assert.Equal(["ptask_claimed"], Codes(Send(player, new PrestigeClaimMsg { Task = "hunt_wolves" })));
        Assert.Equal(potions + 10, player.Sheet.Inventory.CountOf("potion_hp"));
    }

    // --- bestiary and ranks ---

    [Fact]
    public void KillsAreCountedInTheBestiaryThePrestigeAndTheRank()
    {
        // One dog kill raises the bestiary count, the prestige counter and the rank points by
        // RankConfig.KillPoints.
        var player = Join("Tracker", x: Wild, z: Wild);
        Kill(player, Put("dog", Wild + 1f, Wild));
        Assert.Equal(1, player.Sheet.Bestiary.Kills("dog"));
        Assert.Equal(1, player.Sheet.Prestige.Counter("kills:dog"));
        Assert.Equal(RankConfig.KillPoints, player.Sheet.Stats.RankPoints);
    }

    [Fact]
    public void TheBestiaryTeleportsToAMonsterOnceADayWhenUnlocked()
    {
        var player = Join("Jumper", x: Wild, z: Wild);
        // The dog stands 40 units away, and 5.5 simulated seconds pass before the requests.
        var dog = Put("dog", Wild + 40f, Wild);
        _test.Run(5.5f);
        TestWorld.Drain(player);
        Assert.Equal(["bestiary_locked"], Codes(Send(player, new BestiaryTeleportMsg { Monster = "dog" }, 0f)));
        // Bonus kills up to the row's TeleportKills unlock the teleport without killing more dogs.
        player.Sheet.Bestiary.AddBonus("dog", BestiaryRules.RowFor(MonsterData.Get("dog")).TeleportKills);
        var got = Send(player, new BestiaryTeleportMsg { Monster = "dog" }, 0f);
        Assert.Contains("bestiary_teleport_ok", Codes(got));
        var to = Assert.Single(got.OfType<CorrectMsg>());
        // The CorrectMsg moves the player to between one and three units from the dog, and a
        // second use that day is refused.
        Assert.InRange(MathF.Sqrt(MathF.Pow(to.X - dog.Brain.X, 2) + MathF.Pow(to.Z - dog.Brain.Z, 2)), 1f, 3f);
        Assert.Equal(["bestiary_used_up"], Codes(Send(player, new BestiaryTeleportMsg { Monster = "dog" }, 0f)));
        Assert.Equal(["bestiary_unknown"], Codes(Send(player, new BestiaryTeleportMsg { Monster = "dragon" }, 0f)));
    }

    [Fact]
    public void RankPointsComeWithTimeOutsideTheTownAndShowTheirTier()
    {
        // After PositiveSecondsPerPoint plus one second, only the character outside the town earns
        // a rank point.
        var townie = Join("Townie");
        var roamer = Join("Roamer", x: Wild, z: Wild);
        _test.Run(RankConfig.PositiveSecondsPerPoint + 1f);
        Assert.Equal(0, townie.Sheet.Stats.RankPoints);
        Assert.Equal(1, roamer.Sheet.Stats.RankPoints);

        // The roamer gets the "brave" tier's minimum and the townie −600; moving the roamer next
        // to the town puts both in the townie's snapshot after 0.2 seconds.
        roamer.Sheet.Stats.AddRankPoints(RankConfig.PointTiers.First(t => t.Id == "brave").MinPoints);
        townie.Sheet.Stats.AddRankPoints(-600);
        roamer.X = 2f; roamer.Z = 22f;
        _test.Run(0.2f);
        var seen = TestWorld.Drain(townie).OfType<SnapMsg>().Last().Players;
        Assert.Equal("brave", seen.Single(p => p.Id == roamer.Id).Rank);
        Assert.Equal("aggressive", seen.Single(p => p.Id == townie.Id).Rank);
    }

    // --- skill levels, professions and languages ---

    private int Slot(ServerPlayer player, string itemId)
    {
        // Adds one copy only when the item is missing, then returns its inventory index; tests
        // that spend the item call it again before each use.
        if (player.Sheet.Inventory.Find(itemId) < 0) player.Sheet.Inventory.Add(itemId, 1);
        return player.Sheet.Inventory.Find(itemId);
    }

    [Fact]
    public void SkillPointsRaiseASkillOfTheOwnBranch()
    {
        // Two learns of "whirl" in the own branch succeed; the other branch's skill and another
        // class's skill are refused, so exactly two points are spent.
        var player = Join("Learner", level: 5);
        player.Sheet.ClassBranch = "warrior_body";
        int points = player.Sheet.Stats.SkillPoints;
        Send(player, new SkillLearnMsg { Skill = "whirl" });
        Send(player, new SkillLearnMsg { Skill = "whirl" });
        Send(player, new SkillLearnMsg { Skill = "quake" });      // the other branch
        Send(player, new SkillLearnMsg { Skill = "fireball" });   // another class
        Assert.Equal(2, player.Sheet.Skills.Level("whirl"));
        Assert.Equal(0, player.Sheet.Skills.Level("quake"));
        Assert.Equal(points - 2, player.Sheet.Stats.SkillPoints);
    }

    /// <summary>
    /// Uses the item on the given skill and expects exactly one SkillResultMsg, whose code it
    /// returns.
    /// </summary>
    private string SkillItem(ServerPlayer player, string itemId, string skill = "")
        => Assert.Single(Send(player, new SkillItemMsg { Index = Slot(player, itemId), Skill = skill }).OfType<SkillResultMsg>()).Code;

    [Fact]
    public void SkillBooksTrainAMasteredSkillOfABranchedCharacter()
    {
        var player = Join("Reader");
        Seasoned(player);
        var skills = player.Sheet.Skills;
        // NormalMax is not yet mastered; one above it is, and only that level takes skillbooks.
        int mastered = SkillLevels.NormalMax + 1;
        // Pins the skill clock at 1000 so the reading waits are computed against a fixed time.
        _world.SkillNow = () => 1000;
        skills.SetLevel("whirl", SkillLevels.NormalMax);
        Assert.Equal("skill_not_mastered", SkillItem(player, "skillbook_whirl"));

        // Without a branch the book is spent for nothing.
        skills.SetLevel("whirl", mastered);
        long exp = player.Sheet.Stats.Exp;
        // Without a branch the book is spent and no experience is taken.
        Assert.Equal("skill_no_branch", SkillItem(player, "skillbook_whirl"));
        Assert.Equal((0, exp), (player.Sheet.Inventory.CountOf("skillbook_whirl"), player.Sheet.Stats.Exp));

        player.Sheet.ClassBranch = "warrior_body";
        var codes = new List<string>();
        // Reads until the level moves, clearing waits between reads, with a cap of 30; every read
        // but the last fails, and each one costs the stage's ExpCost, e.g. four reads take four
        // times that cost.
        for (int i = 0; i < 30 && skills.Level("whirl") == mastered; i++)
        {
            skills.ClearWaits();
            codes.Add(SkillItem(player, "skillbook_whirl"));
        }
        Assert.Equal("skill_advanced", codes[^1]);
        Assert.All(codes[..^1], code => Assert.Equal("skill_failed", code));
        Assert.Equal(exp - codes.Count * SkillLevels.TrainingFor(mastered).ExpCost, player.Sheet.Stats.Exp);
        // Right after an advance the next read answers "skill_waiting", since the waits are no
        // longer cleared.
        Assert.Equal("skill_waiting", SkillItem(player, "skillbook_whirl"));
    }

    [Fact]
    public void SkillItemsKeepToTheirStageTheClassAndUnmasteredRanks()
    {
        var player = Join("Forgetful");
        Seasoned(player);
        var skills = player.Sheet.Skills;
        player.Sheet.ClassBranch = "warrior_body";
        // A level past NormalMax plus the first tier's count is beyond the basic skillbook's
        // stage.
        skills.SetLevel("whirl", SkillLevels.NormalMax + SkillLevels.Tiers[1].Count + 1);
        Assert.Equal("skill_wrong_stage", SkillItem(player, "skillbook_whirl"));
        // Soul stones need a learned skill, forgetting refuses mastered ranks and other classes'
        // skills.
        Assert.Equal("skill_not_learned", SkillItem(player, "soul_stone", "aura"));
        Assert.Equal("skill_forget_mastered", SkillItem(player, "skill_forget", "whirl"));
        Assert.Equal("skill_wrong_class", SkillItem(player, "skill_forget", "fireball"));
        skills.SetLevel("aura", 4);
        int points = player.Sheet.Stats.SkillPoints;
        // Forgetting takes one rank from level 4 to 3, returns one skill point and spends the
        // item.
        Assert.Equal("skill_forgotten", SkillItem(player, "skill_forget", "aura"));
        Assert.Equal((3, points + 1), (skills.Level("aura"), player.Sheet.Stats.SkillPoints));
        Assert.Equal(0, player.Sheet.Inventory.CountOf("skill_forget"));
    }

    [Fact]
    public void TheTeacherTakesBackPaidRanksForGoldBelowItsLevelCap()
    {
        // At level 12 with no paid ranks the teacher has nothing to reset; with three whirl ranks
        // but no gold it refuses.
        var player = Join("Resetter", level: 12);
        var skills = player.Sheet.Skills;
        string Reset() => Assert.Single(Send(player, new SkillTeacherResetMsg()).OfType<SkillResultMsg>()).Code;
        Assert.Equal("skill_nothing_to_reset", Reset());
        skills.SetLevel("whirl", 3);
        Assert.Equal("skill_teacher_no_gold", Reset());

        // Exactly TeacherResetGold(12) is added, so the reset leaves the earlier gold, returns
        // three points and empties whirl.
        player.Sheet.Inventory.AddGold(SkillLevels.TeacherResetGold(12));
        int points = player.Sheet.Stats.SkillPoints;
        long gold = player.Sheet.Inventory.Gold;
        var reset = Assert.Single(Send(player, new SkillTeacherResetMsg()).OfType<SkillResultMsg>());
        Assert.Equal(("skill_teacher_done", 3), (reset.Code, reset.Points));
        Assert.Equal((0, points + 3), (skills.Level("whirl"), player.Sheet.Stats.SkillPoints));
        Assert.Equal(gold - SkillLevels.TeacherResetGold(12), player.Sheet.Inventory.Gold);

        // One level above TeacherResetMaxLevel the teacher refuses even with ranks to reset.
        var veteran = Join("Veteran", level: SkillLevels.TeacherResetMaxLevel + 1);
        veteran.Sheet.Skills.SetLevel("whirl", 3);
        Assert.Equal("skill_teacher_too_high", Assert.Single(Send(veteran, new SkillTeacherResetMsg()).OfType<SkillResultMsg>()).Code);
    }

    [Fact]
    public void ProfessionBooksRaiseTheirProfessionInOrder()
    {
        var player = Join("Miner");
        Seasoned(player);
        // A mining master book at the first rank answers "mine_wrong_book" and names mining.
        var mine = Assert.Single(Send(player, new UseItemMsg { Index = Slot(player, "mining_book_master") }).OfType<MineReadMsg>());
        Assert.Equal(("mine_wrong_book", "mining"), (mine.Code, mine.Profession));
        var codes = new List<string>();
        // Each riding read clears its wait and reports riding with the current rank; reads
        // continue until the rank leaves 1, while mining stays at rank 1.
        for (int i = 0; i < 30 && player.Sheet.Riding.Rank == 1; i++)
        {
            player.Sheet.Riding.SetNextRead(0);
            var read = Assert.Single(Send(player, new UseItemMsg { Index = Slot(player, "riding_book") }).OfType<MineReadMsg>());
            codes.Add(read.Code);
            Assert.Equal(("riding", player.Sheet.Riding.Rank), (read.Profession, read.Rank));
        }
        Assert.Equal("prof_advanced", codes[^1]);
        Assert.All(codes[..^1], code => Assert.Equal("prof_read_failed", code));
        Assert.Equal(1, player.Sheet.Mining.Rank);
    }

    [Fact]
    public void LanguageBooksTeachForeignLanguagesRankByRank()
    {
        var player = Join("Polyglot");
        // The character's own language cannot be read, and the pro book wants a rank first.
        Assert.Equal("lang_own", Assert.Single(Send(player, new UseItemMsg { Index = Slot(player, "lang_book_yellow") }).OfType<LangReadMsg>()).Code);
        Assert.Equal("lang_need_rank", Assert.Single(Send(player, new UseItemMsg { Index = Slot(player, "lang_pro_book_red") }).OfType<LangReadMsg>()).Code);
        // Pins the clock used for the reading wait so the wait after an advance falls in a known
        // range.
        _world.LeadNow = () => 1000;
        var codes = new List<string>();
        // Reads red until its rank leaves 1; all reads but the last fail, and the next read waits
        // between one and two hours.
        for (int i = 0; i < 30 && player.Sheet.Languages.Rank("red") == 1; i++)
        {
            player.Sheet.Languages.SetNextRead("red", 0);
            var read = Assert.Single(Send(player, new UseItemMsg { Index = Slot(player, "lang_book_red") }).OfType<LangReadMsg>());
            codes.Add(read.Code);
            Assert.Equal(("red", player.Sheet.Languages.Rank("red")), (read.Language, read.Rank));
        }
        Assert.Equal("lang_advanced", codes[^1]);
        Assert.All(codes[..^1], code => Assert.Equal("lang_failed", code));
        var wait = Assert.Single(Send(player, new UseItemMsg { Index = Slot(player, "lang_book_red") }).OfType<LangReadMsg>());
        Assert.Equal("lang_waiting", wait.Code);
        Assert.InRange(wait.WaitSeconds, 3600, 7200);
        // The advanced ranks want the pro book.
        player.Sheet.Languages.Set("red", Languages.ProFromRank, 0, 0);
        Assert.Equal("lang_need_pro", Assert.Single(Send(player, new UseItemMsg { Index = Slot(player, "lang_book_red") }).OfType<LangReadMsg>()).Code);
    }

    // --- leadership ---

    private (ServerPlayer Leader, ServerPlayer Member) Party(string leader, string member)
    {
        // The member gets a branch before joining, since leadership roles need one; the leader's
        // invite replies are drained.
        var a = Join(leader);
        var b = Join(member);
        b.Sheet.ClassBranch = "warrior_mind";
        Send(a, new PartyInviteMsg { Name = member });
        Send(b, new PartyAnswerMsg { Accept = true });
        TestWorld.Drain(a);
        return (a, b);
    }

    [Fact]
    public void ALeaderGivesARoleAndTheMemberGetsItsBonus()
    {
        var (leader, member) = Party("Captain", "Soldier");
        int attack = member.Sheet.Stats.Attack;
        // Giving "attacker" reports 0.5 in the leader's bonus message and 5 in the member's, and
        // the member's attack rises by 5.
        var got = Send(leader, new LeadRoleMsg { MemberId = member.Id, Role = "attacker" });
        Assert.Equal(["lead_role_set"], Codes(got));
        Assert.Equal(0.5f, Assert.Single(got.OfType<LeadBonusMsg>()).Attack);
        Assert.Equal(5f, Assert.Single(TestWorld.Drain(member).OfType<LeadBonusMsg>()).Attack);
        Assert.Equal(attack + 5, member.Sheet.Stats.Attack);
    }

    [Fact]
    public void LeadershipRolesFollowRankBranchLimitAndRange()
    {
        var (leader, member) = Party("Chief", "Grunt");
        var third = Join("Third");
        Send(leader, new PartyInviteMsg { Name = "Third" });
        Send(third, new PartyAnswerMsg { Accept = true });
        TestWorld.Drain(leader);
        List<string> Role(ServerPlayer from, int id, string role) => Codes(Send(from, new LeadRoleMsg { MemberId = id, Role = role }));

        // Only the leader gives roles, not to itself, only to party members, only known and
        // unlocked roles, and only to branched members.
        Assert.Equal(["party_leader_only"], Role(member, third.Id, "attacker"));
        Assert.Equal(["lead_role_self"], Role(leader, leader.Id, "attacker"));
        Assert.Equal(["lead_role_not_member"], Role(leader, 9999, "attacker"));
        Assert.Equal(["lead_role_unknown"], Role(leader, member.Id, "bard"));
        Assert.Equal(["lead_role_locked"], Role(leader, member.Id, "healer"));
        Assert.Equal(["lead_role_no_branch"], Role(leader, third.Id, "tank"));
        third.Sheet.ClassBranch = "warrior_body";
        // "tank" goes to the member, then a second tank is refused, so each role is held once; the
        // third member takes "attacker" instead.
        Assert.Equal(["lead_role_set"], Role(leader, member.Id, "tank"));
        Assert.Equal(["lead_role_taken"], Role(leader, third.Id, "tank"));
        Assert.Equal(["lead_role_set"], Role(leader, third.Id, "attacker"));
        Assert.Equal(100, member.Sheet.Stats.LeadMaxHp);

        // A member out of the leader's reach loses the bonus until back; a removed role ends it.
        member.X = leader.X + Leadership.Range + 1f;
        _test.Run(1.1f);
        Assert.Equal(0, member.Sheet.Stats.LeadMaxHp);
        member.X = leader.X;
        _test.Run(1.1f);
        Assert.Equal(100, member.Sheet.Stats.LeadMaxHp);
        // An empty role removes the member's role and its bonus, while the third member keeps its
        // attack bonus.
        Assert.Equal(["lead_role_removed"], Role(leader, member.Id, ""));
        Assert.Equal(0, member.Sheet.Stats.LeadMaxHp);
        Assert.Equal(5, third.Sheet.Stats.LeadAttack);
    }

    [Fact]
    public void ALeadershipBookRaisesTheRankAndWithItTheBonuses()
    {
        var (leader, member) = Party("Marshal", "Private");
        Send(leader, new LeadRoleMsg { MemberId = member.Id, Role = "attacker" });
        // One point short of the first level's experience, the book refuses with "lead_no_exp".
        leader.Sheet.Stats.AddExp(ExpTable.ToNext(0) - 1);
        Assert.Equal("lead_no_exp", Assert.Single(Send(leader, new UseItemMsg { Index = Slot(leader, "lead_book") }).OfType<LeadReadMsg>()).Code);
        leader.Sheet.ClassBranch = "warrior_body";
        Seasoned(leader);
        var codes = new List<string>();
        // Once branched and seasoned, reads clear their wait until leadership reaches rank 1; the
        // member's attack bonus then follows the rank-1 attacker value.
        for (int i = 0; i < 30 && leader.Sheet.Leadership.Rank == 0; i++)
        {
            leader.Sheet.Leadership.SetNextRead(0);
            codes.Add(Assert.Single(Send(leader, new UseItemMsg { Index = Slot(leader, "lead_book") }).OfType<LeadReadMsg>()).Code);
        }
        Assert.Equal("lead_advanced", codes[^1]);
        Assert.All(codes[..^1], code => Assert.Equal("lead_failed", code));
        Assert.Equal(Leadership.Value("attacker", 1), member.Sheet.Stats.LeadAttack);
    }

    // --- saving ---

    [Fact]
    public void ProgressOutlivesASaveAndALoad()
    {
        // Starts at the rebirth level so the same character can be reborn before the save.
        var player = Join("Keeper", level: RebirthConfig.MinLevel);
        var sheet = player.Sheet;
        Send(player, new QuestAcceptMsg { Id = "q_dogs" });
        // One kill leaves the dog quest at progress 1, which the loaded sheet must keep.
        sheet.Quests.OnKill("MONSTER_DOG");
        Send(player, new QuestAcceptMsg { Id = "q_message" });
        Send(player, new QuestTalkMsg { Npc = "Blacksmith" });
        Send(player, new QuestTurnInMsg { Id = "q_message" });
        Send(player, new RebirthDoMsg());
        sheet.ClassBranch = "warrior_body";
        sheet.Bestiary.AddKill("wolf");
        sheet.Prestige.Add("kills:dog", 25);
        Send(player, new PrestigeClaimMsg { Task = "hunt_dogs" });
        // The Set arguments differ in order: language and leadership take rank, done, next read,
        // while riding takes rank, next read, done, as the asserts below read them.
        sheet.Languages.Set("blue", 4, 1, 99);
        sheet.Leadership.Set(2, 1, 77);
        sheet.Riding.Set(3, 55, 2);
        sheet.Stats.AddRankPoints(600);
        // Saves through the host, then loads the stored account and slot back into a new sheet
        // that the asserts compare.
        _test.Host.Save(player);

        var loaded = CharacterSheet.FromSave(_test.Host.Store.Load(player.AccountId, player.Slot)!);
        Assert.Equal(1, loaded.Quests.Find("q_dogs")!.Progress);
        Assert.True(loaded.Quests.IsDone("q_message"));
        Assert.True(loaded.Stats.Reborn);
        Assert.Equal("warrior_body", loaded.ClassBranch);
        Assert.Equal(1, loaded.Bestiary.Kills("wolf"));
        Assert.True(loaded.Prestige.IsClaimed("hunt_dogs"));
        // The claimed prestige rank comes back as the shown one.
        Assert.Equal("dog_hunter", loaded.Stats.ShownPrestigeRank);
        Assert.Equal((4, 1, 99L), (loaded.Languages.Rank("blue"), loaded.Languages.Done("blue"), loaded.Languages.NextRead("blue")));
        Assert.Equal((2, 1, 77L), (loaded.Leadership.Rank, loaded.Leadership.Done, loaded.Leadership.NextRead));
        Assert.Equal((3, 2, 55L), (loaded.Riding.Rank, loaded.Riding.Done, loaded.Riding.NextRead));
        Assert.Equal(600, loaded.Stats.RankPoints);
    }
}
