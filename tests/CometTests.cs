/*
 * Tests comets end to end through TestWorld: each test builds a world, joins players, sends client
 * messages with world.Handle, advances time with test.Run, then reads world.Comets, player sheets
 * and the drained messages. Field builds a level's comets by joining a scout and running one short
 * tick, and Beside puts a fighter two units from a comet so it can strike straight away. The first
 * group drives whole jobs: snapshots, waves, skills, rewards and calling items. The second checks
 * the rules under them: wave counts and caps, range and cooldown refusals, healing and respawn,
 * call refusals and the loot factor.
 */
namespace Obverio.Tests;

/// <summary>Comets: on the maps that have them, their waves, striking them, the reward and calling one.</summary>
public class CometTests
{
    /// <summary>A fighter joined right beside the comet, its login protection gone.</summary>
    private static ServerPlayer Beside(TestWorld test, GameWorld world, CometInstance comet, string name,
        ClassId classId = ClassId.Warrior)
    {
        // Two units along z from the comet's centre, which the range test shows is accepted (4.5
        // passes, 8 is refused).
        var player = test.Join(world, name, classId, null, comet.X, comet.Z + 2f);
        // Done before returning so every caller can attack on the next line without any extra
        // step.
        player.BreakProtection();
        return player;
    }

    /// <summary>The level's comets, built on the first tick with a player present.</summary>
    private static CometField Field(TestWorld test, GameWorld world)
    {
        // The level is part of the name, so scouts joined for several levels in one TestWorld get
        // different names, as in the first test, which asks for levels 1, 2 and 3.
        test.Join(world, "Scout" + world.Level);
        test.Run(0.1f);
        return world.Comets;
    }

    // --- the jobs ---

    [Fact]
    public void CometsStandOnTheMapsThatHaveThemAndShowInSnapshots()
    {
        var test = new TestWorld();
        var field = Field(test, test.World(1));
        // Level 1 holds exactly two comets, both of the blue kind.
        Assert.Equal(new[] { "comet_blue", "comet_blue" }, field.All.Select(c => c.Info.Id));
        var comet = field.All[0];
        var player = Beside(test, test.World(1), comet, "Gazer");
        test.Run(0.2f);

        // Only the newest snapshot is read, and Single also fails if the comet is listed twice or
        // not at all.
        var state = TestWorld.Drain(player).OfType<SnapMsg>().Last().Comets.Single(c => c.Id == comet.Id);
        Assert.Equal(("comet_blue", comet.Info.MaxHp), (state.Kind, state.Hp));
        // Level 2 carries two kinds, a map without rows none.
        Assert.Equal(new[] { "comet_blue", "comet_red" }, Field(test, test.World(2)).All.Select(c => c.Info.Id));
        // A level without comet rows has a null field, not an empty one, so code reading
        // world.Comets must check for null.
        Assert.Null(Field(test, test.World(3)));
    }

    [Fact]
    public void StrikingACometCallsAWaveOfItsMonsters()
    {
        var test = new TestWorld();
        var world = test.World(1);
        var comet = Field(test, world).All[0];
        var player = Beside(test, world, comet, "Waker");

        // No tick runs between the strike and the check, so the wave is summoned inside Handle
        // itself.
        world.Handle(player, new AttackMsg { Target = comet.Id });

        var wave = world.Monsters.Where(m => m.Summoned).ToList();
        Assert.Equal(2, wave.Count);
        // Each shard of the wave starts out chasing the player who struck.
        Assert.All(wave, m => Assert.Equal(("comet_shard", player.Id), (m.Brain.Info.Id, m.TargetPlayer)));
        // Flat distance on the x and z plane from the comet's centre; every shard must land
        // between 3 and 7.5 units out.
        Assert.All(wave, m => Assert.InRange(MathF.Sqrt(MathF.Pow(m.Brain.X - comet.X, 2) + MathF.Pow(m.Brain.Z - comet.Z, 2)), 3f, 7.5f));
    }

    [Fact]
    public void AttacksAndSkillsStrikeAComet()
    {
        var test = new TestWorld();
        var world = test.World(1);
        var comet = Field(test, world).All[0];
        var warrior = Beside(test, world, comet, "Striker");

        world.Handle(warrior, new AttackMsg { Target = comet.Id });
        var hit = Assert.Single(TestWorld.Drain(warrior).OfType<HitMsg>(), h => h.Target == comet.Id);
        // The first hit starts from full health, so health left equals MaxHp minus exactly that
        // hit's damage.
        Assert.Equal(comet.Info.MaxHp - hit.Damage, comet.Hp);

        // SetLevel hands out the skill directly. The whirl is sent with no target and must still
        // hit the comet in reach, credited to the warrior.
        warrior.Sheet.Skills.SetLevel("whirl", 1);
        world.Handle(warrior, new SkillMsg { Id = "whirl" });
        Assert.Single(TestWorld.Drain(warrior).OfType<HitMsg>(), h => h.Target == comet.Id && h.Attacker == warrior.Id);

        // A projectile skill strikes the comet it is aimed at.
        var mage = Beside(test, world, comet, "Caster", ClassId.Mage);
        // The mage joins beside the comet like the warrior, and the fireball names the comet as
        // its target.
        mage.Sheet.Skills.SetLevel("fireball", 1);
        world.Handle(mage, new SkillMsg { Id = "fireball", Target = comet.Id });
        Assert.Single(TestWorld.Drain(mage).OfType<HitMsg>(), h => h.Target == comet.Id && h.Attacker == mage.Id);
    }

    [Fact]
    public void KillingACometRewardsEveryPartyMemberInReach()
    {
        var test = new TestWorld();
        var world = test.World(1);
        var comet = Field(test, world).All[0];
        var killer = Beside(test, world, comet, "Leader");
        var near = Beside(test, world, comet, "Near");
        // Far stands 80 units away, in the party but out of reward reach.
        var far = test.Join(world, "Far", x: comet.X, z: comet.Z + 80f);
        foreach (var mate in new[] { near, far })
        {
            // Each invite is answered at once. Assert.Same below checks that all three share one
            // party object.
            world.Handle(killer, new PartyInviteMsg { Name = mate.Sheet.Name });
            world.Handle(mate, new PartyAnswerMsg { Accept = true });
        }
        Assert.Same(killer.Party, far.Party);
        // Health 1 lets a single basic attack be the killing blow.
        comet.Hp = 1;

        world.Handle(killer, new AttackMsg { Target = comet.Id });

        Assert.True(Assert.Single(TestWorld.Drain(killer).OfType<HitMsg>(), h => h.Target == comet.Id).Killed);
        Assert.False(comet.Alive);
        Assert.True(killer.Sheet.Stats.Exp > 0 && near.Sheet.Stats.Exp > 0);
        // Party membership alone pays nothing; Far's experience stays at exactly zero.
        Assert.Equal(0L, far.Sheet.Stats.Exp);
        // Gold is checked only for the killer.
        Assert.True(killer.Sheet.Inventory.Gold > 0);
    }

    [Fact]
    public void ACallItemCallsACometAheadOfTheCaller()
    {
        var test = new TestWorld();
        var world = test.World(2);
        // Level 2 at (0, -225); the called comet is expected at x 0 and z -230, five units further
        // along -z.
        var caller = test.Join(world, "Caller", x: 0f, z: -225f);
        // One tick builds the level's comet field before the call, in place of the Field helper.
        test.Run(0.1f);
        caller.Sheet.Inventory.Add("comet_call_easy");
        // The medium item stays in the bag; only the easy one is used and must be gone afterwards.
        caller.Sheet.Inventory.Add("comet_call_medium");

        world.Handle(caller, new UseItemMsg { Index = caller.Sheet.Inventory.Find("comet_call_easy") });

        var called = Assert.Single(world.Comets.All, c => c.Called);
        Assert.Equal(("comet_blue", "Caller", 0f), (called.Info.Id, called.CalledBy, called.X));
        // Compared within 0.01, since the position comes from float arithmetic.
        Assert.Equal(-230f, called.Z, 0.01f);
        Assert.Equal(0, caller.Sheet.Inventory.CountOf("comet_call_easy"));
        test.Run(0.2f);
        // The called comet must reach the caller's snapshots like the map's own comets.
        Assert.Contains(TestWorld.Drain(caller).OfType<SnapMsg>().Last().Comets, c => c.Id == called.Id);

        // A second caller with the other item calls the other kind.
        var other = test.Join(world, "Other", x: 0f, z: 225f);
        other.Sheet.Inventory.Add("comet_call_medium");
        world.Handle(other, new UseItemMsg { Index = other.Sheet.Inventory.Find("comet_call_medium") });
        Assert.Contains(world.Comets.All, c => c.Called && c.CalledBy == "Other" && c.Info.Id == "comet_red");
    }

    // --- the rules they rest on ---

    [Fact]
    public void WavesFollowTheShareLostAndAreCappedPerHit()
    {
        var test = new TestWorld();
        var world = test.World(1);
        var comet = Field(test, world).All[0];
        var player = Beside(test, world, comet, "Tamer");
        // Counts every summoned monster in the world, so it includes shards from all earlier
        // waves.
        int Summoned() => world.Monsters.Count(m => m.Summoned);

        // The first hit calls wave 1: one group of two shards.
        world.Handle(player, new AttackMsg { Target = comet.Id });
        // One hit from full health: wave 1, one group of two shards.
        Assert.Equal(2, Summoned());
        // A hit with four steps of ten percent lost calls no more than three waves (2, 3 and 4),
        // bringing 1, 2 and 2 groups of two.
        // (The swing is made ready at once, before the wave can bring the fighter down.)
        comet.Hp = comet.Info.MaxHp * 55 / 100;
        // Zeroing AttackReadyIn skips the swing cooldown, which would otherwise answer "cooldown"
        // as in the range test.
        player.AttackReadyIn = 0f;
        world.Handle(player, new AttackMsg { Target = comet.Id });
        Assert.Equal(12, Summoned());
        // WavesDone counts wave 1 plus the three capped waves.
        Assert.Equal(4, comet.WavesDone);
        // No new step, no new wave; the killing blow calls none either.
        player.AttackReadyIn = 0f;
        world.Handle(player, new AttackMsg { Target = comet.Id });
        comet.Hp = 1;
        player.AttackReadyIn = 0f;
        world.Handle(player, new AttackMsg { Target = comet.Id });
        Assert.False(comet.Alive);
        Assert.Equal(12, Summoned());
        // A wave does not outlive its lifetime.
        test.Run(CometData.Settings.WaveLifetimeSeconds);
        Assert.Equal(0, Summoned());
    }

    [Fact]
    public void CometAttacksFromAfarOrTooSoonAreRefused()
    {
        var test = new TestWorld();
        var world = test.World(1);
        var comet = Field(test, world).All[0];
        // Eight units out is beyond reach and must be refused with "range".
        var player = test.Join(world, "Eager", x: comet.X, z: comet.Z + 8f);
        player.BreakProtection();

        world.Handle(player, new AttackMsg { Target = comet.Id });
        Assert.Equal("range", Assert.Single(TestWorld.Drain(player).OfType<ErrorMsg>()).Code);
        player.Z = comet.Z + 4.5f;   // within melee reach plus the comet's radius
        world.Handle(player, new AttackMsg { Target = comet.Id });
        // The second swing comes with no time passed, so it meets the cooldown.
        world.Handle(player, new AttackMsg { Target = comet.Id });
        var answers = TestWorld.Drain(player);
        // Of the two swings at 4.5 units, one hits and one is refused: a single error and a single
        // hit.
        Assert.Equal("cooldown", Assert.Single(answers.OfType<ErrorMsg>()).Code);
        Assert.Single(answers.OfType<HitMsg>(), h => h.Target == comet.Id);
    }

    [Fact]
    public void CometsHealWhenLeftAloneAndRiseAgainAfterDeath()
    {
        var test = new TestWorld();
        var world = test.World(1);
        var comet = Field(test, world).All[0];
        var player = Beside(test, world, comet, "Patient");
        world.Handle(player, new AttackMsg { Target = comet.Id });
        int hurt = comet.Hp;
        player.X = comet.X + 100f;   // away from the wave; a player on the spot would also keep it down
        // One second short of the regen delay, health must not have moved; two more seconds cross
        // the delay.
        test.Run(CometData.Settings.RegenDelaySeconds - 1f);
        Assert.Equal(hurt, comet.Hp);
        test.Run(2f);
        Assert.True(comet.Hp > hurt);

        comet.Hp = 1;
        // Back on the spot for the killing blow, then moved away again for the respawn wait, as
        // for the healing wait.
        player.X = comet.X;
        world.Handle(player, new AttackMsg { Target = comet.Id });
        Assert.False(comet.Alive);
        player.X = comet.X + 100f;
        test.Run(comet.Info.RespawnSeconds + 1f);
        Assert.True(comet.Alive);
        // A respawned comet has full health and its wave count reset to zero.
        Assert.Equal((comet.Info.MaxHp, 0), (comet.Hp, comet.WavesDone));
    }

    [Fact]
    public void CometCallsAreRefusedWithTheirReasonAndKeepTheItem()
    {
        var test = new TestWorld();
        // Draining first means only this call's answer is read. A call with no error counts as
        // "ok", and two errors would make SingleOrDefault throw.
        string Use(GameWorld world, ServerPlayer player)
        {
            TestWorld.Drain(player);
            world.Handle(player, new UseItemMsg { Index = player.Sheet.Inventory.Find("comet_call_easy") });
            return TestWorld.Drain(player).OfType<ErrorMsg>().SingleOrDefault()?.Code ?? "ok";
        }

        // No comets on the map, or safe ground under the caller.
        var plain = test.World(3);
        var lost = test.Join(plain, "Lost", x: 0f, z: -225f);
        lost.Sheet.Inventory.Add("comet_call_easy");
        // Level 3 has no comet field at all, so the call is refused before anything else is
        // checked.
        Assert.Equal("comet_call_map", Use(plain, lost));
        var world = test.World(1);
        // Joined at the default position, which this test expects to be safe ground.
        var townie = test.Join(world, "Townie");
        townie.Sheet.Inventory.Add("comet_call_easy");
        Assert.Equal("comet_call_safe", Use(world, townie));
        // Too close to a standing comet: no room ahead.
        var crowd = Beside(test, world, world.Comets.All[0], "Crowded");
        crowd.Sheet.Inventory.Add("comet_call_easy");
        Assert.Equal("comet_call_room", Use(world, crowd));
        // None of the three refusals uses up the item.
        Assert.All(new[] { lost, townie, crowd }, p => Assert.Equal(1, p.Sheet.Inventory.CountOf("comet_call_easy")));

        // After a call the caller waits, and once the wait is over their comet still counts.
        var caller = test.Join(world, "Caller", x: 0f, z: -225f);
        // Two items, so the second and third tries are not refused for an empty bag.
        caller.Sheet.Inventory.Add("comet_call_easy", 2);
        Assert.Equal("ok", Use(world, caller));
        Assert.Equal("comet_call_wait", Use(world, caller));
        test.Run(CometData.Settings.CallCooldownSeconds + 1f);
        // After the cooldown the refusal changes to "comet_call_own", because the caller's first
        // comet still stands; one item is left.
        Assert.Equal("comet_call_own", Use(world, caller));
        Assert.Equal(1, caller.Sheet.Inventory.CountOf("comet_call_easy"));
    }

    [Fact]
    public void AKilledCalledCometIsGoneAndPaysItsKiller()
    {
        var test = new TestWorld();
        var world = test.World(1);
        var caller = test.Join(world, "Hunter", x: 0f, z: -225f);
        // Broken before the call, since the caller strikes the called comet later.
        caller.BreakProtection();
        // One tick builds the level's field so there is somewhere to call into.
        test.Run(0.1f);
        caller.Sheet.Inventory.Add("comet_call_easy");
        world.Handle(caller, new UseItemMsg { Index = caller.Sheet.Inventory.Find("comet_call_easy") });
        var called = Assert.Single(world.Comets.All, c => c.Called);
        called.Hp = 1;
        // Moved to two units from the called comet, inside melee reach.
        caller.Z = called.Z + 2f;

        world.Handle(caller, new AttackMsg { Target = called.Id });
        // A tick runs after the kill before the comet's removal is checked.
        test.Run(0.1f);

        Assert.True(caller.Sheet.Stats.Exp > 0);
        Assert.DoesNotContain(called, world.Comets.All);
        // Only the level's two own comets remain.
        Assert.Equal(2, world.Comets.All.Count);
    }

    [Fact]
    public void TheLootShareFallsForHeroesFarAboveTheComet()
    {
        int full = CometData.Settings.LootFullLevels;
        float step = CometData.Settings.LootDropPercentPerLevel / 100f;
        // A level gap of exactly LootFullLevels still gives the full share.
        Assert.Equal(1f, CometRules.LootFactor(3 + full, 3));
        // Two levels past the full range lose two steps: 1 - 2 × step, checked to three places.
        Assert.Equal(1f - 2 * step, CometRules.LootFactor(5 + full, 3), 3);
        // A large gap floors the share at zero rather than going negative.
        Assert.Equal(0f, CometRules.LootFactor(60, 3));
        // The wave table: calls past its end keep its last value, a table without numbers one group.
        Assert.Equal((1, 2, 3, 0), (CometRules.GroupsFor(CometRules.DefaultWaveGroups, 1),
            CometRules.GroupsFor(CometRules.DefaultWaveGroups, 3), CometRules.GroupsFor(CometRules.DefaultWaveGroups, 14),
            CometRules.GroupsFor(CometRules.DefaultWaveGroups, 0)));
        // A table with no numbers gives one group for any wave.
        Assert.Equal(1, CometRules.GroupsFor("x", 5));
    }
}
