/*
 * Tests the game server's movement, combat, monster behaviour, death and revival, PvP rules and
 * snapshots, mostly by driving a GameWorld in-process and a few times over a real socket through
 * the shared ServerFixture. Each in-process test builds its own TestWorld, places characters with
 * Join or Fighter and monsters with Put, feeds client messages to Handle and advances time with
 * Run. It then reads what a character was sent through TestWorld.Drain. Drain is called before a
 * checked step so that earlier messages stay out of the assertion. The [Collection("server")]
 * attribute makes xUnit share one fixture among the socket tests and keep them from running in
 * parallel with each other.
 */
using Obverio.Shared.Catalog;
using Obverio.Shared.Monster;

namespace Obverio.Tests;

/// <summary>Moving, fighting and the living world: moves, monsters, skills, death, PvP and snapshots.</summary>
[Collection("server")]
public class CombatTests(ServerFixture server)
{
    // A corner of level 1 far from the spawn zones, the town and the pioneers.
    private const float Wild = -150f;

    /// <summary>
    /// The ! only silences the nullable warning, so if MonsterData.Get returns null for the kind,
    /// that null is passed on to AddMonsterForTest unchecked.
    /// </summary>
    private static ServerMonster Put(GameWorld world, string kind, float x, float z)
        => world.AddMonsterForTest(MonsterData.Get(kind)!, x, z);

    /// <summary>A character at the spot, its login protection gone as after its first blow.</summary>
    private static ServerPlayer Fighter(TestWorld test, GameWorld world, string name, float x = Wild, float z = Wild,
        ClassId classId = ClassId.Warrior, KingdomId? kingdom = null)
    {
        var player = test.Join(world, name, classId, kingdom, x, z);
        // Fighter is used wherever monsters must engage or players must be hit from the first
        // tick; plain Join keeps the protection, as for Sneaky in the snapshot test, whom the
        // other viewer does not see.
        player.BreakProtection();
        return player;
    }

    // --- moving ---

    [Fact]
    public async Task MovesOverTheSocketAreTakenOrCorrected()
    {
        // The character must enter close to (0, 22): a move to (1, 22) is then a short step that
        // is taken, and the snapshot showing the player at x 1 confirms it.
        var (client, welcome) = await server.EnterNewAsync("Mover");
        await client.SendAsync(new MoveMsg { Seq = 1, X = 1f, Z = 22f });
        await client.ExpectAsync<SnapMsg>(s => s.Players.Any(p => p.Id == welcome.PlayerId && p.X == 1f));

        // Going from x 1 to x 60 in one message is far beyond a single step, so the server answers
        // with a CorrectMsg holding the last accepted spot, (1, 22), rather than moving the
        // player.
        await client.SendAsync(new MoveMsg { Seq = 2, X = 60f, Z = 22f });
        var correct = await client.ExpectAsync<CorrectMsg>();
        Assert.Equal((1f, 22f), (correct.X, correct.Z));
        await client.CloseAsync();
    }

    [Fact]
    public void MoveRejectsAreCorrectedThrottledAndLogged()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Edgy", x: 259f, z: 0f);
        var rejects = new List<MoveRejectReason>();
        world.MoveRejected += (who, reason, _, _) => { if (who == player) rejects.Add(reason); };
        // The half second of ticks and the Drain clear the join traffic, so only corrections
        // caused by the moves below are counted.
        test.Run(0.5f);
        TestWorld.Drain(player);

        // Off the map: corrected once, a second push straight after is not corrected again.
        world.Handle(player, new MoveMsg { X = 261f, Z = 0f });
        // The first push to x 261 is Outside and corrected back to 259; this second push, coming
        // straight after, is rejected without a second correction, so exactly one CorrectMsg with
        // x 259 is drained.
        world.Handle(player, new MoveMsg { X = 261.5f, Z = 0f });
        Assert.Equal(259f, Assert.Single(TestWorld.Drain(player).OfType<CorrectMsg>()).X);
        // Too fast: always corrected, the log stays quiet within its interval.
        world.Handle(player, new MoveMsg { X = 250f, Z = 0f });
        // The move from 259 to 250 in no time is too fast and is corrected, yet rejects still
        // holds a single Outside: the repeated off-map push and the speed reject both fall inside
        // the log's quiet interval, so MoveRejected fired once.
        Assert.Single(TestWorld.Drain(player).OfType<CorrectMsg>());
        Assert.Equal(new[] { MoveRejectReason.Outside }, rejects);

        // A rejected move leaves the budget: a step within it is taken.
        world.Handle(player, new MoveMsg { X = 257f, Z = 0f });
        // A 2-unit step from 259 to 257 is accepted right after three rejects, which shows
        // rejected moves did not use up the movement budget.
        Assert.Equal(257f, player.X);
        // Standing still banks no long jump.
        test.Run(3f);
        // After 3 s standing still, a 4-unit jump to 253 is still refused, so idle time adds
        // nothing to the budget; a NaN coordinate is corrected to the same 257 and the player
        // stays there.
        TestWorld.Drain(player);
        world.Handle(player, new MoveMsg { X = 253f, Z = 0f });
        world.Handle(player, new MoveMsg { X = float.NaN, Z = 0f });
        Assert.Equal(new[] { 257f, 257f }, TestWorld.Drain(player).OfType<CorrectMsg>().Select(c => c.X));
        Assert.Equal(257f, player.X);
    }

    // --- fighting monsters ---

    [Fact]
    public void AttacksKillAMonsterForItsExperience()
    {
        var test = new TestWorld();
        var world = test.World();
        var dog = Put(world, "dog", Wild, Wild);
        var player = test.Join(world, "Slayer", x: Wild, z: Wild + 1.5f);

        // At most 20 swings 0.8 s apart; the loop stops once the dog is dead so no swing is aimed
        // at a corpse, and the bound keeps a broken attack from hanging the test.
        for (int i = 0; i < 20 && dog.Brain.IsAlive; i++)
        {
            world.Handle(player, new AttackMsg { Target = dog.Id });
            test.Run(0.8f);
        }

        Assert.Contains(TestWorld.Drain(player), m => m is HitMsg { Killed: true } hit && hit.Target == dog.Id && hit.Attacker == player.Id);
        // A level 0 player is paid 20, the figure CombatRules.KillExp(20, 1, 0, 1, false) gives in
        // the experience test below.
        Assert.Equal(20L, player.Sheet.Stats.Exp);
    }

    [Fact]
    public void ASwingHitsItsBoxAndRefusesFarOrHastyBlows()
    {
        var test = new TestWorld();
        var world = test.World();
        var target = Put(world, "dog", Wild, Wild - 1.5f);
        var behindTarget = Put(world, "dog", Wild, Wild - 3f);
        var behindPlayer = Put(world, "dog", Wild, Wild + 2f);
        var far = Put(world, "dog", Wild + 10f, Wild);
        var player = test.Join(world, "Cleaver", x: Wild, z: Wild);

        // The far dog is 10 units away and draws a range error, and that refused swing starts no
        // cooldown, since the next swing at the target goes through; the third swing, sent at
        // once, draws the cooldown error.
        world.Handle(player, new AttackMsg { Target = far.Id });
        world.Handle(player, new AttackMsg { Target = target.Id });
        world.Handle(player, new AttackMsg { Target = target.Id });

        var got = TestWorld.Drain(player);
        Assert.Equal(new[] { "range", "cooldown" }, got.OfType<ErrorMsg>().Select(e => e.Code));
        // The hit box runs from the player toward the target, so the dog 3 units out on the same
        // line is struck as well, while the dog 2 units behind the player keeps its full Hp.
        Assert.Equal(new[] { target.Id, behindTarget.Id }.Order(), got.OfType<HitMsg>().Select(h => h.Target).Order());
        Assert.Equal(behindPlayer.Brain.Info.MaxHp, behindPlayer.Brain.Hp);
    }

    [Fact]
    public void ALearnedClassSkillHitsWhatItsShapeCovers()
    {
        var test = new TestWorld();
        var world = test.World();
        var near = Put(world, "dog", Wild, Wild - 2f);
        var beyond = Put(world, "dog", Wild - 4.5f, Wild);
        var player = test.Join(world, "Whirler", x: Wild, z: Wild);
        // Exactly the experience from level 0 to 1, which pays the skill point that SkillLearnMsg
        // spends on whirl.
        player.Sheet.Stats.AddExp(ExpTable.ToNext(0));

        world.Handle(player, new SkillLearnMsg { Skill = "whirl" });
        world.Handle(player, new SkillMsg { Id = "whirl" });

        // Whirl reaches the dog 2 units away but not the one 4.5 units away, so its reach lies
        // between those distances.
        Assert.Equal(near.Id, Assert.Single(TestWorld.Drain(player).OfType<HitMsg>()).Target);
        Assert.Equal(beyond.Brain.Info.MaxHp, beyond.Brain.Hp);
        // The fresh character starts at full Sp, so after one cast Sp is MaxSp less whirl's
        // SpCost.
        Assert.Equal(player.Sheet.Stats.MaxSp - SkillDatabase.Get("whirl").SpCost, player.Sheet.Stats.Sp);
    }

    [Fact]
    public void SkillsKeepToClassCooldownManaAndTarget()
    {
        var test = new TestWorld();
        var world = test.World();
        var warrior = Fighter(test, world, "Skiller");
        warrior.Sheet.Skills.SetLevel("whirl", 1);
        warrior.Sheet.Skills.SetLevel("aura", 1);
        TestWorld.Drain(warrior);

        // Casting an unlearned skill or another class's skill is dropped without even an error
        // message, which is why the drain that follows is empty.
        world.Handle(warrior, new SkillMsg { Id = "quake" });      // not learned
        world.Handle(warrior, new SkillMsg { Id = "fireball" });   // another class's
        Assert.Empty(TestWorld.Drain(warrior));
        // SetLevel grants whirl and aura without spending skill points; the second whirl, sent at
        // once, gets the single cooldown error.
        world.Handle(warrior, new SkillMsg { Id = "whirl" });
        world.Handle(warrior, new SkillMsg { Id = "whirl" });
        Assert.Equal("cooldown", Assert.Single(TestWorld.Drain(warrior).OfType<ErrorMsg>()).Code);
        world.Handle(warrior, new SkillMsg { Id = "aura" });
        Assert.Equal("aura", Assert.Single(Assert.Single(TestWorld.Drain(warrior).OfType<BuffStateMsg>()).Buffs).Skill);
        // All Sp is spent first and the run then outlasts whirl's cooldown by 0.1 s, so the only
        // reason left to refuse the cast is no_mana, not cooldown.
        warrior.Sheet.Stats.TrySpendSp(warrior.Sheet.Stats.Sp);
        test.Run(SkillDatabase.Get("whirl").Cooldown + 0.1f);
        TestWorld.Drain(warrior);
        world.Handle(warrior, new SkillMsg { Id = "whirl" });
        Assert.Equal("no_mana", Assert.Single(TestWorld.Drain(warrior).OfType<ErrorMsg>()).Code);

        // A draining skill heals by a share of the damage it dealt.
        var necro = Fighter(test, world, "Drainer", Wild + 40f, Wild, ClassId.Necromancer);
        // The dog is placed 2 units from the necromancer, the same distance whirl reached above.
        var prey = Put(world, "dog", Wild + 40f, Wild - 2f);
        necro.Sheet.Skills.SetLevel("life_drain", 1);
        // The necromancer is wounded by 100 first so the heal is not cut off at MaxHp and can be
        // measured.
        necro.Sheet.Stats.TakeDamage(100);
        world.Handle(necro, new SkillMsg { Id = "life_drain", Yaw = 0f });
        int drained = TestWorld.Drain(necro).OfType<HitMsg>().Single(h => h.Target == prey.Id).Damage;
        // The expected Hp is MaxHp - 100 plus the rounded share, e.g. 30 damage with a Drain of
        // 0.5 heals 15; MathF.Round rounds halves to even, so 12.5 gives 12, and the server must
        // round the same way for this to pass.
        Assert.Equal(necro.Sheet.Stats.MaxHp - 100 + (int)MathF.Round(drained * SkillDatabase.Get("life_drain").Drain), necro.Sheet.Stats.Hp);

        // A shot flies at the chosen monster wherever the caster faces.
        var dog = Put(world, "dog", Wild + 20f, Wild + 8f);
        // The dog is 8 units toward +z of the mage, and a Target is given with the shot, so the
        // hit depends on the chosen monster rather than on Yaw.
        var mage = Fighter(test, world, "Shooter", Wild + 20f, Wild, ClassId.Mage);
        mage.Sheet.Skills.SetLevel("fireball", 1);
        world.Handle(mage, new SkillMsg { Id = "fireball", Target = dog.Id, Yaw = 0f });
        Assert.Contains(TestWorld.Drain(mage), m => m is HitMsg hit && hit.Target == dog.Id && hit.Attacker == mage.Id);
    }

    [Fact]
    public void ExperienceFollowsTheLevelGapTheCapAndTheCurve()
    {
        var stats = CharacterSheet.CreateNew("Fresh", ClassId.Warrior, KingdomId.Yellow).Stats;
        // A new sheet starts at level 0 with ExpToNext equal to ExpTable.Level0Exp.
        Assert.Equal((0, ExpTable.Level0Exp), (stats.Level, stats.ExpToNext));

        // Taking the first case as the base of 20: with the second argument 11 below the third, 20
        // drops to 1; with it 6 above, 20 rises to 26; a base of 500 is held to KillCap(0); a
        // fourth argument of 2 turns 40 into 22; and the last flag set gives 40 at a gap of 1.
        Assert.Equal(20L, CombatRules.KillExp(20, 1, 0, 1, false));
        Assert.Equal(1L, CombatRules.KillExp(20, 1, 12, 1, false));
        Assert.Equal(26L, CombatRules.KillExp(20, 9, 3, 1, false));
        Assert.Equal(ExpTable.KillCap(0), CombatRules.KillExp(500, 8, 0, 1, false));
        Assert.Equal(22L, CombatRules.KillExp(40, 1, 0, 2, false));
        Assert.Equal(40L, CombatRules.KillExp(20, 2, 1, 1, true));

        // One gain can pass two levels; each pays a skill point and fills the bars.
        stats.TakeDamage(100);
        // The 100 damage taken just before lets the test see that levelling restores Hp to MaxHp;
        // the gain crosses two levels and leaves 10 over.
        var gain = stats.AddExp(ExpTable.ToNext(0) + ExpTable.ToNext(1) + 10);
        Assert.True(gain.HasFlag(ExpGain.LevelUp));
        // Level 2 with 10 left in Exp, full Hp and 2 skill points: one point for each level
        // passed.
        Assert.Equal((2, 10L, stats.MaxHp, 2), (stats.Level, stats.Exp, stats.Hp, stats.SkillPoints));
        Assert.Equal(ExpTable.ToNext(2), stats.ExpToNext);
    }

    [Fact]
    public void AggressiveMonstersHuntAndPeacefulOnesWait()
    {
        var test = new TestWorld();
        var world = test.World();
        var wolf = Put(world, "wolf", Wild, Wild - 6f);
        var dog = Put(world, "dog", Wild + 2f, Wild);
        var player = Fighter(test, world, "Hunted");

        // The wolf starts 6 units away and the dog 2; after 3 s the wolf has closed in and struck,
        // while the closer dog still wanders with no target.
        test.Run(3f);

        Assert.Equal((MonsterBrain.Mode.Chase, player.Id), (wolf.Brain.State, wolf.TargetPlayer));
        Assert.Contains(TestWorld.Drain(player), m => m is HurtMsg hurt && hurt.From == wolf.Id);
        Assert.Equal((MonsterBrain.Mode.Wander, 0), (dog.Brain.State, dog.TargetPlayer));
    }

    [Fact]
    public void AMonsterGivesUpAtTheSafeZoneGoesHomeAndHeals()
    {
        var test = new TestWorld();
        var world = test.World();
        var wolf = Put(world, "wolf", 62f, 0f);
        var player = Fighter(test, world, "Runner", 59f, 0f);
        // One blow from 3 units away wounds the wolf, so the later full Hp shows it healed rather
        // than never being hurt.
        world.Handle(player, new AttackMsg { Target = wolf.Id });
        Assert.True(wolf.Brain.Hp < wolf.Brain.Info.MaxHp);

        // Nine 1-unit steps 0.15 s apart bring the player from x 58 to x 50, inside the 56-unit
        // circle round the origin that the spawn test below counts as town.
        for (float x = 58f; x >= 50f; x -= 1f)
        {
            world.Handle(player, new MoveMsg { X = x, Z = 0f });
            test.Run(0.15f);
        }
        // Five more seconds give the wolf time to drop its target, leave the chase and heal back
        // to MaxHp.
        test.Run(5f);

        Assert.Equal(0, wolf.TargetPlayer);
        Assert.NotEqual(MonsterBrain.Mode.Chase, wolf.Brain.State);
        Assert.Equal(wolf.Brain.Info.MaxHp, wolf.Brain.Hp);
    }

    [Fact]
    public void DefeatedMonstersLieDownVanishAndComeBackHome()
    {
        var test = new TestWorld();
        var world = test.World();
        var dog = Put(world, "dog", Wild, Wild - 1.5f);
        var player = Fighter(test, world, "Watcher");
        // A 600 s poison ticking 5 is still running when the dog dies, so any status HitMsg in the
        // next second would come from a corpse; the assertion below shows the ticks stop.
        dog.Brain.ApplyStatus(MonsterStatus.Poison, 600f, 5f);   // still running when it dies
        dog.Brain.TakeDamage(dog.Brain.Hp);

        test.Run(1f);
        var dying = TestWorld.Drain(player);
        // Snapshots carry the monster mode as an int, hence the cast of MonsterBrain.Mode.Dead.
        Assert.DoesNotContain(dying.OfType<HitMsg>(), hit => hit.Status);
        Assert.Equal((int)MonsterBrain.Mode.Dead, dying.OfType<SnapMsg>().Last().Monsters.Single(m => m.Id == dog.Id).Mode);
        // After DeathLinger the dead dog leaves the snapshot, and after RespawnSeconds more it is
        // back at its placed spot with full Hp and mode 0.
        test.Run(MonsterBrain.DeathLinger);
        Assert.DoesNotContain(TestWorld.Drain(player).OfType<SnapMsg>().Last().Monsters, m => m.Id == dog.Id);
        test.Run(dog.Brain.Info.RespawnSeconds);

        var back = TestWorld.Drain(player).OfType<SnapMsg>().Last().Monsters.Single(m => m.Id == dog.Id);
        Assert.Equal((Wild, Wild - 1.5f, dog.Brain.Info.MaxHp, 0), (back.X, back.Z, back.Hp, back.Mode));
    }

    [Fact]
    public void ABossSlamIsTelegraphedThenHurtsAndThrowsBack()
    {
        var test = new TestWorld();
        var world = test.World();
        var alpha = Put(world, "wolf_alpha", Wild, Wild - 3f);
        var player = Fighter(test, world, "Slammed");

        // The slam windup plus 0.3 s is enough for the telegraph and the blow to both land within
        // one run.
        test.Run(alpha.Brain.Info.SlamWindup + 0.3f);

        var got = TestWorld.Drain(player);
        var slam = Assert.Single(got.OfType<MonsterSkillMsg>());
        Assert.Equal((alpha.Id, "slam", alpha.Brain.Info.SlamRange), (slam.Id, slam.Skill, slam.Range));
        Assert.Contains(got, m => m is HurtMsg hurt && hurt.From == alpha.Id);
        // The alpha stands at z Wild - 3, so a correction with z above Wild shows the player was
        // thrown away from it, with the server moving the player and telling the client through
        // CorrectMsg.
        Assert.Contains(got, m => m is CorrectMsg correct && correct.Z > Wild);
    }

    [Fact]
    public void EachLevelSpawnsItsZonesPacksEscortsAndRoamers()
    {
        var test = new TestWorld();
        var one = test.World(1);
        var two = test.World(2);
        var kinds = (one.Monsters.Select(m => m.Brain.Info.Id).ToHashSet(), two.Monsters.Select(m => m.Brain.Info.Id).ToHashSet());
        Assert.True(kinds.Item1.IsSupersetOf(["dog", "wolf"]) && !kinds.Item1.Overlaps(["boar", "golem"]));
        Assert.True(kinds.Item2.IsSupersetOf(["boar", "wolf_alpha", "golem"]) && !kinds.Item2.Contains("dog"));
        // Level 4 spawns no monsters at all.
        Assert.Empty(test.World(4).Monsters);
        // No level 1 monster starts within 56 units of the origin, the town as InTown measures it.
        Assert.All(one.Monsters, m => Assert.False(InTown(m)));
        Assert.Contains(one.Monsters, m => m.PackId != 0);
        var alpha = two.Monsters.Single(m => m.Brain.Info.Id == "wolf_alpha");
        // The level 2 alpha has exactly two escorts, each sharing its PackId.
        Assert.Equal(2, two.Monsters.Count(m => m.EscortOf == alpha && m.PackId == alpha.PackId));

        static bool InTown(ServerMonster m) => m.Brain.X * m.Brain.X + m.Brain.Z * m.Brain.Z <= 56f * 56f;
    }

    [Fact]
    public void APackFightsTogetherAndEscortsWaitForTheirLeader()
    {
        var test = new TestWorld();
        var one = test.World(1);
        // The first pack with more than one member is picked; one blow on its first member should
        // set every member chasing the attacker within 0.1 s.
        var pack = one.Monsters.GroupBy(m => m.PackId).First(g => g.Key != 0 && g.Count() > 1).ToList();
        var player = Fighter(test, one, "Packed", pack[0].Brain.X + 1.5f, pack[0].Brain.Z);
        one.Handle(player, new AttackMsg { Target = pack[0].Id });
        test.Run(0.1f);
        Assert.All(pack, m => Assert.Equal((MonsterBrain.Mode.Chase, player.Id), (m.Brain.State, m.TargetPlayer)));

        var two = test.World(2);
        var alpha = two.Monsters.Single(m => m.Brain.Info.Id == "wolf_alpha");
        var escort = two.Monsters.First(m => m.EscortOf == alpha);
        test.Join(two, "Witness", x: Wild, z: Wild);
        // Alpha and escort die together; with DeathLinger L, escort respawn E and alpha respawn A,
        // the checks run at L+E+1, L+A+1 and 2L+A+E+1, which requires A to be at least E.
        alpha.Brain.TakeDamage(alpha.Brain.Hp);
        escort.Brain.TakeDamage(escort.Brain.Hp);
        // The escort's own time has passed, yet it is still dead because its leader has not come
        // back.
        test.Run(MonsterBrain.DeathLinger + escort.Brain.Info.RespawnSeconds + 1f);
        Assert.False(escort.Brain.IsAlive);
        // By L+A+1 the alpha is back.
        test.Run(alpha.Brain.Info.RespawnSeconds - escort.Brain.Info.RespawnSeconds);
        Assert.True(alpha.Brain.IsAlive);
        // The escort returns only after a further DeathLinger plus its own respawn time, counted
        // from around the leader's return.
        test.Run(MonsterBrain.DeathLinger + escort.Brain.Info.RespawnSeconds);
        Assert.True(escort.Brain.IsAlive);
    }

    [Fact]
    public void ARoamerComesBackSomewhereElse()
    {
        var test = new TestWorld();
        var two = test.World(2);
        var golem = two.Monsters.Single(m => m.Brain.Info.Id == "golem");
        var (x, z) = (golem.Brain.X, golem.Brain.Z);
        golem.Brain.TakeDamage(golem.Brain.Hp);

        // The golem comes back more than 50 units from where it died, and its home is moved to the
        // new spot.
        test.Run(MonsterBrain.DeathLinger + golem.Brain.Info.RespawnSeconds + 1f);

        Assert.True(golem.Brain.IsAlive);
        Assert.True(MathF.Sqrt((golem.Brain.X - x) * (golem.Brain.X - x) + (golem.Brain.Z - z) * (golem.Brain.Z - z)) > 50f);
        Assert.Equal((golem.Brain.HomeX, golem.Brain.HomeZ), (golem.Brain.X, golem.Brain.Z));
    }

    [Fact]
    public void PioneersPatrolHelpInAFightAndGuardTheGate()
    {
        var test = new TestWorld();
        var world = test.World();
        var runners = world.Pioneers.Where(p => !p.Post).ToList();
        var post = world.Pioneers.Single(p => p.Post);
        // The world starts with three patrolling pioneers and one at a post.
        Assert.Equal(3, runners.Count);

        // A monster fighting a player near the patrol is taken on; the kill pays the player.
        var dog = Put(world, "dog", 20f, 62f);
        // The player lands one blow and then only time passes, so the kill comes from a pioneer
        // joining in; the player still earns the dog's 20 experience.
        var player = Fighter(test, world, "Helped", 21.5f, 62f);
        world.Handle(player, new AttackMsg { Target = dog.Id });
        for (int i = 0; i < 20 && dog.Brain.IsAlive; i++) test.Run(0.5f);
        Assert.Contains(TestWorld.Drain(player), m => m is HitMsg hit && hit.Target == dog.Id && PioneerRules.IsId(hit.Attacker));
        Assert.False(dog.Brain.IsAlive);
        Assert.Equal(20L, player.Sheet.Stats.Exp);

        // The gate post strikes a foreigner in reach, not its own people.
        var local = Fighter(test, world, "Local", post.X + 3f, post.Z + 3f);
        // Local and Visitor stand at (+3, +3) and (-3, +3) from the post, the same distance of
        // about 4.24 units, so only the kingdom decides which of them is struck.
        var visitor = Fighter(test, world, "Visitor", post.X - 3f, post.Z + 3f, kingdom: KingdomId.Red);
        test.Run(2f);
        Assert.Contains(TestWorld.Drain(visitor), m => m is HurtMsg hurt && hurt.From == post.Id);
        Assert.DoesNotContain(TestWorld.Drain(local), m => m is HurtMsg);
    }

    // --- death and back ---

    [Fact]
    public void AFallenPlayerRevivesInTown()
    {
        var test = new TestWorld();
        var world = test.World();
        var wolf = Put(world, "wolf", Wild, Wild - 1.5f);
        var player = Fighter(test, world, "Fallen");
        // The player is left at 1 Hp so that the wolf 1.5 units away finishes it within the loop's
        // 10 s.
        player.Sheet.Stats.TakeDamage(player.Sheet.Stats.Hp - 1);

        for (int i = 0; i < 20 && !player.Dead; i++) test.Run(0.5f);
        Assert.True(player.Dead);
        Assert.Contains(TestWorld.Drain(player), m => m is SheetMsg sheet && sheet.Sheet.Stats.Hp == 0);
        // A dead player is no longer the wolf's target.
        Assert.Equal(0, wolf.TargetPlayer);

        // Waiting out CityDelay plus a margin before a town revive; the revive restores full Hp
        // and sends a single correction to the new spot, which lies in the safe zone.
        test.Run(ReviveRules.CityDelay + 0.2f);
        world.Handle(player, new ReviveMsg { Here = false });

        Assert.False(player.Dead);
        Assert.Equal(player.Sheet.Stats.MaxHp, player.Sheet.Stats.Hp);
        var correct = Assert.Single(TestWorld.Drain(player).OfType<CorrectMsg>());
        Assert.Equal((player.X, player.Z), (correct.X, correct.Z));
        Assert.True(world.Map.InSafeZone(player.X, player.Z));
    }

    [Fact]
    public void ReviveWaitsAndCostsAndRescueNeedsCalm()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = Fighter(test, world, "Phoenix");
        // The 50 experience makes the revive's cost visible.
        player.Sheet.Stats.AddExp(50);
        player.Sheet.Stats.TakeDamage(player.Sheet.Stats.Hp);
        test.Run(1f);
        TestWorld.Drain(player);

        // The revive 1 s after death comes before HereDelay and is refused with "wait"; after
        // HereDelay more it succeeds at half of MaxHp.
        world.Handle(player, new ReviveMsg { Here = true });
        Assert.Equal("wait", Assert.Single(TestWorld.Drain(player).OfType<ErrorMsg>()).Code);
        test.Run(ReviveRules.HereDelay);
        world.Handle(player, new ReviveMsg { Here = true });
        Assert.Equal(player.Sheet.Stats.MaxHp / 2, player.Sheet.Stats.Hp);
        // Reviving on the spot costs between 1 and 3 of the 50 experience; the range leaves room
        // for rounding.
        Assert.InRange(player.Sheet.Stats.Exp, 47L, 49L);
        // A second revive while alive changes nothing, so Hp stays at half.
        world.Handle(player, new ReviveMsg { Here = true });
        Assert.Equal(player.Sheet.Stats.MaxHp / 2, player.Sheet.Stats.Hp);

        // Rescue: refused in a fight, otherwise a free way back to town.
        Put(world, "wolf", Wild, Wild - 1.5f);
        // Protection is broken again before the run so the wolf placed just beside the revived
        // player engages.
        player.BreakProtection();
        test.Run(2f);
        TestWorld.Drain(player);
        world.Handle(player, new RescueMsg());
        Assert.Equal("rescue_combat", Assert.Single(TestWorld.Drain(player).OfType<ErrorMsg>()).Code);
        // Calm stands far from any fight at (150, 150); its rescue counts as a death, and the
        // later on-the-spot revive keeps all 50 experience, unlike Phoenix's.
        var calm = Fighter(test, world, "Calm", 150f, 150f);
        calm.Sheet.Stats.AddExp(50);
        world.Handle(calm, new RescueMsg());
        Assert.True(calm.Dead);
        test.Run(ReviveRules.HereDelay + 0.2f);
        world.Handle(calm, new ReviveMsg { Here = true });
        Assert.False(calm.Dead);
        Assert.Equal(50L, calm.Sheet.Stats.Exp);
    }

    // --- player against player ---

    [Fact]
    public void PlayersOfOtherKingdomsFightOnASharedMap()
    {
        var test = new TestWorld();
        var world = test.World(3);
        var red = Fighter(test, world, "Redblade", 100f, 0f, kingdom: KingdomId.Red);
        var blue = Fighter(test, world, "Bluebell", 101f, 0f, kingdom: KingdomId.Blue);

        world.Handle(red, new AttackMsg { Target = blue.Id });

        // On the level 3 map a Red and a Blue character 1 unit apart can fight, and the single
        // hurt message matches the Hp lost.
        var hurt = Assert.Single(TestWorld.Drain(blue).OfType<HurtMsg>());
        Assert.Equal(red.Id, hurt.From);
        Assert.Equal(blue.Sheet.Stats.MaxHp - hurt.Damage, blue.Sheet.Stats.Hp);
    }

    [Fact]
    public void PvpRulesRefuseAlliesTheSafeAndProtectNewcomersAtHome()
    {
        // Local helpers: F builds a fighter at a level and kingdom, and Check calls
        // PvpRules.CanAttack with the attacker first.
        PvpFighter F(int level, KingdomId kingdom, bool dead = false, bool safe = false) => new(level, kingdom, dead, safe);
        PvpVerdict Check(PvpFighter a, PvpFighter t, PvpContext c) => PvpRules.CanAttack(in a, in t, in c);
        // An open context has no room kingdom, no shared party, no war and no duel; redHome only
        // makes the room Red's land.
        var open = new PvpContext(null, false, false, DuelRelation.None);
        var redHome = open with { RoomKingdom = KingdomId.Red };
        var (red, blue) = (F(20, KingdomId.Red), F(20, KingdomId.Blue));

        Assert.Equal(PvpReason.Kingdom, Check(red, blue, open).Reason);
        Assert.Equal("pvp_dead", Check(red, F(20, KingdomId.Blue, dead: true), open).Code);
        Assert.Equal("pvp_safe_zone", Check(red, F(20, KingdomId.Blue, safe: true), open).Code);
        Assert.Equal("pvp_ally", Check(red, blue, open with { SameParty = true }).Code);
        Assert.Equal("pvp_same_kingdom", Check(red, F(20, KingdomId.Red), open).Code);
        Assert.Equal(PvpReason.War, Check(red, F(20, KingdomId.Red), open with { WarOpponents = true }).Reason);
        Assert.Equal(PvpReason.Duel, Check(red, F(20, KingdomId.Red), open with { Duel = DuelRelation.Fighting }).Reason);
        // A duel state overrides the kingdom rule: Red may hit Blue on open ground, yet a duel
        // countdown or a duel with someone else refuses it.
        Assert.Equal("pvp_duel_wait", Check(red, blue, open with { Duel = DuelRelation.Countdown }).Code);
        Assert.Equal("pvp_duel_other", Check(red, blue, open with { Duel = DuelRelation.Other }).Code);
        // Below the PvP level a character is safe on its own kingdom's land, and may not start there.
        Assert.Equal("pvp_newbie_target", Check(blue, F(PvpConfig.MinPvpLevel - 1, KingdomId.Red), redHome).Code);
        // Level 3 is below the PvP level, since a level 3 Red attacker gets pvp_newbie_self; even
        // so, a level 3 Blue visitor may hit a level 3 Red on Red land, while a level 20 Blue
        // visitor could not hit a low-level Red there.
        Assert.True(Check(F(3, KingdomId.Blue), F(3, KingdomId.Red), redHome).Allowed);
        Assert.Equal("pvp_newbie_self", Check(F(3, KingdomId.Red), blue, redHome).Code);
        // Off its own kingdom's land, a low-level Red is an open target.
        Assert.True(Check(blue, F(3, KingdomId.Red), open).Allowed);
    }

    [Fact]
    public void InTheWorldPvpAnswersWithCodesAndAKillIsAnnounced()
    {
        var test = new TestWorld();
        var home = test.World(1);
        var local = Fighter(test, home, "Homer");
        var visitor = Fighter(test, home, "Raider", Wild + 1f, Wild, kingdom: KingdomId.Red);
        visitor.Sheet.Stats.AddExp(1_000_000);
        var neighbour = Fighter(test, home, "Neighbour", Wild - 1f, Wild);
        var townsman = Fighter(test, home, "Townsman", 1f, 20f);
        var redInTown = Fighter(test, home, "Redtown", 0f, 20f, kingdom: KingdomId.Red);
        // On level 1 the raider is high level and the local is fresh, so each side's attack is
        // refused for the newcomer protection.
        home.Handle(visitor, new AttackMsg { Target = local.Id });
        home.Handle(local, new AttackMsg { Target = visitor.Id });
        // Both characters in town are fresh; by the level 3 case above that pair could fight
        // elsewhere, so the refusal here comes from the safe zone.
        home.Handle(redInTown, new AttackMsg { Target = townsman.Id });
        home.Handle(local, new AttackMsg { Target = neighbour.Id });
        Assert.Equal("pvp_newbie_target", Assert.Single(TestWorld.Drain(visitor).OfType<ErrorMsg>()).Code);
        // The local's errors arrive in the order the attacks were sent: first against the visitor,
        // then against a neighbour of its own kingdom.
        Assert.Equal(new[] { "pvp_newbie_self", "pvp_same_kingdom" }, TestWorld.Drain(local).OfType<ErrorMsg>().Select(e => e.Code));
        Assert.Equal("pvp_safe_zone", Assert.Single(TestWorld.Drain(redInTown).OfType<ErrorMsg>()).Code);

        var shared = test.World(3);
        var killer = Fighter(test, shared, "Killer", 100f, 0f, kingdom: KingdomId.Red);
        killer.Sheet.Stats.AddExp(1_000_000);
        var victim = Fighter(test, shared, "Victim", 101f, 0f, kingdom: KingdomId.Blue);
        victim.Sheet.Stats.AddExp(50);
        for (int i = 0; i < 40 && !victim.Dead; i++)
        {
            shared.Handle(killer, new AttackMsg { Target = victim.Id });
            test.Run(0.8f);
        }
        // Up to 40 blows 0.8 s apart; the killer is told "killed" with the victim's name and the
        // victim "killed_by" with the killer's.
        Assert.Contains(TestWorld.Drain(killer), m => m is PvpNoticeMsg { Code: "killed", Name: "Victim" });
        Assert.Contains(TestWorld.Drain(victim), m => m is PvpNoticeMsg { Code: "killed_by", Name: "Killer" });
        test.Run(ReviveRules.HereDelay + 0.2f);
        shared.Handle(victim, new ReviveMsg { Here = true });
        // Reviving on the spot after a PvP death keeps all 50 experience.
        Assert.Equal(50L, victim.Sheet.Stats.Exp);
    }

    [Fact]
    public void APoisonFromAPlayerTicksUntilItsSourceIsGone()
    {
        var test = new TestWorld();
        var world = test.World(3);
        var red = Fighter(test, world, "Poisoner", 100f, 0f, kingdom: KingdomId.Red);
        var blue = Fighter(test, world, "Poisoned", 101f, 0f, kingdom: KingdomId.Blue);
        // The poison is tagged with Red's id as its source, at 10 a tick.
        blue.Effects.Apply(MonsterStatus.Poison, PvpConfig.PoisonSeconds, 10f, red.Id);

        test.Run(2f);
        int hp = blue.Sheet.Stats.Hp;
        // Two seconds take 19 to 21 Hp, which allows for one tick more or less, and the ticks are
        // reported as status hits from Red.
        Assert.InRange(hp, blue.Sheet.Stats.MaxHp - 21, blue.Sheet.Stats.MaxHp - 19);
        Assert.Contains(TestWorld.Drain(blue), m => m is HitMsg { Status: true } hit && hit.Attacker == red.Id);

        // Once Red leaves, the poison is gone within 1.1 s and Hp does not fall further.
        world.Leave(red);
        test.Run(1.1f);
        Assert.False(blue.Effects.Has(MonsterStatus.Poison));
        Assert.Equal(hp, blue.Sheet.Stats.Hp);
    }

    // --- snapshots ---

    [Fact]
    public async Task TheSnapshotShowsTheWorldAroundTheNewcomer()
    {
        var (client, welcome) = await server.EnterNewAsync("Looker");
        // The wait is for the first snapshot that lists monsters, since earlier ones may not have
        // any.
        var snap = await client.ExpectAsync<SnapMsg>(s => s.Monsters.Count > 0);
        await client.CloseAsync();

        Assert.Contains(snap.Players, p => p.Id == welcome.PlayerId && p.Name == "Looker" && p.Hp == p.MaxHp);
        Assert.Contains(snap.Monsters, m => m.Type == "dog" && m.Hp == MonsterData.Get("dog")!.MaxHp);
        // Every monster listed lies within 140 units of (0, 22), the bound the in-process test
        // below brackets between 139 and 141 units.
        Assert.All(snap.Monsters, m => Assert.True(MathF.Sqrt(m.X * m.X + (m.Z - 22f) * (m.Z - 22f)) <= 140f));
        Assert.Contains(snap.Pioneers, p => p.Post && PioneerRules.IsId(p.Id));
    }

    [Fact]
    public void SnapshotsShowWhatIsNearAndVisible()
    {
        var test = new TestWorld();
        var world = test.World();
        var viewer = Fighter(test, world, "Viewer");
        var friend = Fighter(test, world, "Friend", Wild + 5f, Wild);
        Fighter(test, world, "Distant", Wild + 145f, Wild);
        // Sneaky joins without breaking protection, 5 units away like Friend, yet it is missing
        // from the viewer's snapshot while its own snapshot lists it.
        var sneaky = test.Join(world, "Sneaky", x: Wild, z: Wild + 5f);
        var dog = Put(world, "dog", Wild + 139f, Wild);
        // The dog at 139 units is shown and the one at 141 is not, as is Distant at 145.
        var farDog = Put(world, "dog", Wild, Wild + 141f);
        world.DropLoot(new LootDrop("potion_hp", 2), Wild + 1f, Wild, viewer);

        test.Run(0.2f);

        var snap = TestWorld.Drain(viewer).OfType<SnapMsg>().Last();
        // Only the viewer and Friend appear; loot dropped for the viewer shows its item, count and
        // owner's name.
        Assert.Equal(new[] { viewer.Id, friend.Id }.Order(), snap.Players.Select(p => p.Id).Order());
        Assert.Contains(snap.Monsters, m => m.Id == dog.Id);
        Assert.DoesNotContain(snap.Monsters, m => m.Id == farDog.Id);
        var loot = Assert.Single(snap.Loot);
        Assert.Equal(("potion_hp", 2, "Viewer"), (loot.Item, loot.Count, loot.Owner));
        Assert.Contains(TestWorld.Drain(sneaky).OfType<SnapMsg>().Last().Players, p => p.Id == sneaky.Id);
    }

    // --- a cut link in a fight ---

    [Fact]
    public void ACutLinkInAFightLingersThenLeavesSaved()
    {
        var test = new TestWorld();
        var world = test.World();
        Put(world, "wolf", Wild, Wild - 1.5f);
        var player = Fighter(test, world, "Lingerer");
        test.Run(2f);
        Assert.Contains(TestWorld.Drain(player), m => m is HurtMsg);

        // The wolf has already struck, so the cut link lingers: after 1 s the player is still in
        // the world, with nothing queued in its outbox.
        Assert.True(world.TryBeginLinger(player));
        test.Run(1f);
        Assert.Contains(player, world.Players);
        Assert.Empty(player.Outbox);

        // Up to 30 s of one-second runs until the lingering player is removed.
        for (int i = 0; i < 30 && world.Players.Contains(player); i++) test.Run(1f);
        Assert.DoesNotContain(player, world.Players);
        var save = test.Host.Store.Load(player.AccountId, player.Slot);
        Assert.NotNull(save);
        // The saved record holds the character's name and the Hp it had when it left.
        Assert.Equal((player.Sheet.Name, player.Sheet.Stats.Hp), (save.CharacterName, save.Stats.Hp));
    }
}
