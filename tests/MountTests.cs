/*
 * Tests for mounts, transformations, the doctor and boosts, run two ways. The async tests go
 * through the shared server fixture: a client sends messages and awaits the typed replies. The
 * synchronous tests build a private TestWorld per test through Enter, call GameWorld.Handle
 * directly, and read the player's queued messages by draining them. Messages that only appear
 * after time passes are collected by calling TestWorld.Run and then draining again. Codes turns a
 * drain into its ErrorMsg codes, and the assertions compare those codes.
 */
namespace Obverio.Tests;

/// <summary>Mounts, transformations, the doctor and boosts: through /ws, and through worlds built
/// as the server builds them.</summary>
[Collection("server")]
public class MountTests(ServerFixture server)
{
    /// <summary>
    /// Keeps only ErrorMsg codes, in arrival order. Success codes such as "mount_call_ok" also
    /// arrive as ErrorMsg, so comparing against a one-element list checks that the expected code
    /// came and that no other code came with it.
    /// </summary>
    private static List<string> Codes(List<ServerMsg> messages)
        => messages.OfType<ErrorMsg>().Select(e => e.Code).ToList();

    /// <summary>A new character in the world, its join messages drained.</summary>
    private static (TestWorld T, GameWorld World, ServerPlayer Player) Enter(string name, int level = 1,
        float x = 0f, float z = 22f)
    {
        // A fresh TestWorld per call keeps one test's players, gold and timers out of every other
        // test.
        var t = new TestWorld();
        var world = t.World(level);
        var player = t.Join(world, name, x: x, z: z);
        // Advancing 0.1 seconds and then discarding the drained messages leaves the queue empty,
        // so the first Send sees only its own replies.
        t.Run(0.1f);
        TestWorld.Drain(player);
        return (t, world, player);
    }

    /// <summary>
    /// Returns only what Handle queued at once; anything produced by later ticks needs
    /// TestWorld.Run followed by another drain.
    /// </summary>
    private static List<ServerMsg> Send(GameWorld world, ServerPlayer player, ClientMsg message)
    {
        world.Handle(player, message);
        return TestWorld.Drain(player);
    }

    // ---- mounts ----

    [Fact]
    public async Task MountSelectChoosesTheMount()
    {
        var (client, welcome) = await server.EnterNewAsync("Selma");
        Assert.Contains("mount_wolf", welcome.Sheet.Mounts!.Keys);
        await client.SendAsync(new MountSelectMsg { Id = "mount_wolf" });
        var state = await client.ExpectAsync<MountStateMsg>();
        // Selecting sets Selected but leaves Riding as the empty string, which these tests read as
        // "not riding".
        Assert.Equal(("mount_wolf", ""), (state.Selected, state.Riding));
        await client.CloseAsync();
    }

    [Fact]
    public async Task MountRideMountsAndDismounts()
    {
        var (client, _) = await server.EnterNewAsync("Rudi");
        await client.SendAsync(new MountRideMsg { Id = "mount_horse" });
        Assert.Equal("mount_horse", (await client.ExpectAsync<MountStateMsg>()).Riding);
        // An empty Id dismounts, answered by a state whose Riding is empty.
        await client.SendAsync(new MountRideMsg { Id = "" });
        Assert.Equal("", (await client.ExpectAsync<MountStateMsg>()).Riding);
        await client.CloseAsync();
    }

    [Fact]
    public async Task MountCagePutsTheMountBackInTheBag()
    {
        var (client, _) = await server.EnterNewAsync("Cagey");
        await client.SendAsync(new MountCageMsg { Id = "mount_horse" });
        // A new character owns both the horse and the wolf; caging the horse removes only that key
        // from the mount list.
        Assert.Equal("mount_caged", (await client.ExpectAsync<ErrorMsg>()).Code);
        var state = await client.ExpectAsync<MountStateMsg>();
        Assert.DoesNotContain("mount_horse", state.Mounts.Keys);
        Assert.Contains("mount_wolf", state.Mounts.Keys);
        await client.CloseAsync();
    }

    [Fact]
    public void MountCallBringsTheSelectedMountForItsGold()
    {
        var (_, world, p) = Enter("Caller");
        // Gold and a maximum Riding rank are the same setup MountCallRefusals needs before it gets
        // "mount_call_ok".
        p.Sheet.Inventory.AddGold(5000);
        p.Sheet.Riding.Set(Professions.MaxRank);
        // The snapshot is taken after AddGold, so the expected balance is exactly this value minus
        // GoldCost.
        long gold = p.Sheet.Inventory.Gold;
        Send(world, p, new MountSelectMsg { Id = "mount_horse" });
        var answer = Send(world, p, new MountCallMsg());
        Assert.Equal(["mount_call_ok"], Codes(answer));
        Assert.Equal("mount_horse", answer.OfType<MountStateMsg>().Single().Selected);
        Assert.Equal(gold - MountCallRules.GoldCost, p.Sheet.Inventory.Gold);
    }

    [Fact]
    public void RidingRefusalsAndTheRideRunningOut()
    {
        var (t, world, p) = Enter("Tired");
        // The dictionary maps a mount id to the seconds it has left: the horse has none and the
        // wolf has half a second.
        p.Sheet.Mounts.Import(new() { ["mount_horse"] = 0d, ["mount_wolf"] = 0.5d }, "");
        Assert.Equal(["mount_no_time"], Codes(Send(world, p, new MountRideMsg { Id = "mount_horse" })));
        Assert.Equal("", p.RidingMount);
        // An unknown mount id is ignored without any reply at all.
        Assert.Empty(Send(world, p, new MountRideMsg { Id = "mount_missing" }));

        Assert.Equal("mount_wolf", Send(world, p, new MountRideMsg { Id = "mount_wolf" }).OfType<MountStateMsg>().Single().Riding);
        // A mount can't be caged while it is being ridden.
        Assert.Equal(["mount_riding"], Codes(Send(world, p, new MountCageMsg { Id = "mount_wolf" })));
        // One second outruns the wolf's 0.5 seconds, so the tick ends the ride and sends
        // "mount_time_over" with an empty Riding.
        t.Run(1f);
        var over = TestWorld.Drain(p);
        Assert.Contains("mount_time_over", Codes(over));
        Assert.Equal("", over.OfType<MountStateMsg>().Last().Riding);

        p.Sheet.Transform.Begin("dog", 60);
        // Refilling the wolf removes the time refusal, so the refusals below come from the active
        // form alone.
        p.Sheet.Mounts.Refill("mount_wolf");
        Assert.Equal(["transform_no_mount"], Codes(Send(world, p, new MountRideMsg { Id = "mount_wolf" })));
        Assert.Equal(["transform_no_mount"], Codes(Send(world, p, new MountCallMsg())));
    }

    [Fact]
    public void ARiderMovesFasterThanAWalker()
    {
        var (t, world, p) = Enter("Gallop");
        // Each move follows one second of world time. A 3.6-unit step is rejected on foot, leaving
        // X at 0, and is accepted once mounted.
        t.Run(1f);
        Send(world, p, new MoveMsg { Seq = 1, X = 3.6f, Z = 22f });
        Assert.Equal(0f, p.X);
        Send(world, p, new MountRideMsg { Id = "mount_horse" });
        t.Run(1f);
        Send(world, p, new MoveMsg { Seq = 2, X = 3.6f, Z = 22f });
        Assert.Equal(3.6f, p.X);
    }

    [Fact]
    public void CageNeedsANearlyFullMountAndRoom()
    {
        var (_, world, p) = Enter("Keeper");
        // The horse has 90 percent of MaxSeconds, which is not enough to cage it; the wolf is
        // full.
        p.Sheet.Mounts.Import(new() { ["mount_horse"] = MountBook.MaxSeconds * 0.9, ["mount_wolf"] = MountBook.MaxSeconds }, "");
        Assert.Equal(["mount_not_full"], Codes(Send(world, p, new MountCageMsg { Id = "mount_horse" })));
        Assert.True(p.Sheet.Mounts.IsUnlocked("mount_horse"));
        Assert.Empty(Send(world, p, new MountCageMsg { Id = "mount_gone" }));

        // A caged mount's item unlocks it again, once.
        Assert.Equal(["mount_caged"], Codes(Send(world, p, new MountCageMsg { Id = "mount_wolf" })));
        // Using the caged mount's item unlocks it with full MaxSeconds. A second use answers
        // "mount_already", which proves the unlock happens only once.
        p.Sheet.Inventory.Add("mount_wolf", 1);
        Assert.Equal(["mount_unlocked"], Codes(Send(world, p, new UseItemMsg { Index = p.Sheet.Inventory.Find("mount_wolf") })));
        Assert.Equal(MountBook.MaxSeconds, p.Sheet.Mounts.SecondsLeft("mount_wolf"));
        Assert.Equal(["mount_already"], Codes(Send(world, p, new UseItemMsg { Index = p.Sheet.Inventory.Find("mount_wolf") })));

        // With a full bag the mount stays in the book.
        while (p.Sheet.Inventory.Add("fish_carp", 1) == 0) { }
        // The cage fails for lack of bag space, and the wolf stays unlocked.
        Assert.Equal(["inventory_full"], Codes(Send(world, p, new MountCageMsg { Id = "mount_wolf" })));
        Assert.True(p.Sheet.Mounts.IsUnlocked("mount_wolf"));
    }

    [Fact]
    public void MountCallRefusals()
    {
        var (t, world, p) = Enter("Broke");
        // Calling with nothing selected is refused before gold is checked.
        Assert.Equal(["mount_call_no_mount"], Codes(Send(world, p, new MountCallMsg())));
        Send(world, p, new MountSelectMsg { Id = "mount_wolf" });
        long gold = p.Sheet.Inventory.Gold;
        // A new character's gold is below GoldCost; the refusal takes nothing.
        Assert.True(gold < MountCallRules.GoldCost);
        Assert.Equal(["mount_call_no_gold"], Codes(Send(world, p, new MountCallMsg())));
        Assert.Equal(gold, p.Sheet.Inventory.Gold);

        // Twice the cost is enough to pay for two calls, so the second refusal comes from the
        // cooldown and not from gold.
        p.Sheet.Inventory.AddGold(2 * MountCallRules.GoldCost);
        p.Sheet.Riding.Set(Professions.MaxRank);
        Assert.Equal(["mount_call_ok"], Codes(Send(world, p, new MountCallMsg())));
        Assert.Equal(["mount_call_wait"], Codes(Send(world, p, new MountCallMsg())));
        // Waiting past CooldownSeconds clears the wait, so the "mount_riding" refusal below is due
        // to riding alone.
        t.Run(MountCallRules.CooldownSeconds + 0.1f);
        Send(world, p, new MountRideMsg { Id = "mount_wolf" });
        Assert.Equal(["mount_riding"], Codes(Send(world, p, new MountCallMsg())));
    }

    // ---- transformations ----

    [Fact]
    public void TransformOrbTakesTheMonsterForm()
    {
        var (_, world, p) = Enter("Shifter");
        // Each AddExp of ExpToNext raises one level, which takes the new hero from level 0 to
        // level 2.
        p.Sheet.Stats.AddExp(p.Sheet.Stats.ExpToNext);
        p.Sheet.Stats.AddExp(p.Sheet.Stats.ExpToNext);
        p.Sheet.Inventory.Add("transform_dog", 1);
        var answer = Send(world, p, new UseItemMsg { Index = p.Sheet.Inventory.Find("transform_dog") });
        Assert.Equal(["transform_started"], Codes(answer));
        var state = answer.OfType<TransformStateMsg>().Single();
        // The form's length equals Transformations.Seconds(1), and the orb is consumed by use.
        Assert.Equal(("dog", Transformations.Seconds(1)), (state.Monster, state.Seconds));
        Assert.Equal(0, p.Sheet.Inventory.CountOf("transform_dog"));
    }

    [Fact]
    public void TransformEndGivesTheHeroBack()
    {
        var (_, world, p) = Enter("Unshift");
        // Begin starts a form directly, without an orb.
        p.Sheet.Transform.Begin("wolf", 300);
        var answer = Send(world, p, new TransformEndMsg());
        Assert.Equal(["transform_ended"], Codes(answer));
        Assert.Equal("", answer.OfType<TransformStateMsg>().Single().Monster);
        Assert.False(p.Sheet.Transform.Active);
        // Ending when no form is active produces no messages.
        Assert.Empty(Send(world, p, new TransformEndMsg()));
    }

    [Fact]
    public void TransformRefusalsKeepTheOrb()
    {
        var (_, world, p) = Enter("Tadpole");
        p.Sheet.Inventory.Add("transform_wolf", 1);
        // The index stays valid throughout because none of the refusals consume the orb.
        int orb = p.Sheet.Inventory.Find("transform_wolf");
        // A new hero stands at level 0; the wolf (level 2) takes level 3.
        Assert.Equal(["transform_level"], Codes(Send(world, p, new UseItemMsg { Index = orb })));
        // Three level-ups reach level 3, so the later refusals come from riding and from an active
        // form.
        p.Sheet.Stats.AddExp(p.Sheet.Stats.ExpToNext);
        p.Sheet.Stats.AddExp(p.Sheet.Stats.ExpToNext);
        p.Sheet.Stats.AddExp(p.Sheet.Stats.ExpToNext);
        Send(world, p, new MountRideMsg { Id = "mount_horse" });
        Assert.Equal(["transform_riding"], Codes(Send(world, p, new UseItemMsg { Index = orb })));
        Send(world, p, new MountRideMsg { Id = "" });
        p.Sheet.Transform.Begin("dog", 60);
        Assert.Equal(["transform_active"], Codes(Send(world, p, new UseItemMsg { Index = orb })));
        // All three refusals left the single orb in the bag.
        Assert.Equal(1, p.Sheet.Inventory.CountOf("transform_wolf"));
    }

    [Fact]
    public void TheFormRunsOutAndDeathEndsIt()
    {
        var (t, world, p) = Enter("Fading");
        // A one-second form outlasted by a 1.2-second run expires on a tick, and the last state
        // reports an empty Monster.
        p.Sheet.Transform.Begin("dog", 1);
        t.Run(1.2f);
        var expired = TestWorld.Drain(p);
        Assert.Contains("transform_expired", Codes(expired));
        Assert.Equal("", expired.OfType<TransformStateMsg>().Last().Monster);

        p.Sheet.Transform.Begin("dog", 60);
        // Damage equal to MaxHp kills the hero; the next tick ends the form with
        // "transform_ended".
        p.Sheet.Stats.TakeDamage(p.Sheet.Stats.MaxHp);
        t.Run(0.1f);
        Assert.Contains("transform_ended", Codes(TestWorld.Drain(p)));
        Assert.False(p.Sheet.Transform.Active);
    }

    // ---- the doctor (level 2, beside the door at 4, -4) ----

    [Fact]
    public void DoctorOpenShowsTheTask()
    {
        var (_, world, p) = Enter("Visitor", 2, 4f, -2f);
        var state = Send(world, p, new DoctorOpenMsg()).OfType<DoctorStateMsg>().Single();
        // A fresh task counts 0 of 10 potion_hp, names doctor_recipe as the recipe, and has no
        // wait running.
        Assert.Equal((0, 10, "potion_hp", "doctor_recipe", 0L), (state.Count, state.Needed, state.Item, state.Recipe, state.Seconds));
    }

    [Fact]
    public void DoctorGiveHandsOverOneItemAndStartsTheWait()
    {
        var (_, world, p) = Enter("Giver", 2, 4f, -2f);
        int potions = p.Sheet.Inventory.CountOf("potion_hp");
        var answer = Send(world, p, new DoctorGiveMsg());
        // Either outcome is accepted, so the test doesn't depend on which one happens. Both
        // outcomes start a wait of 24 × 3600 = 86400 seconds and take one potion.
        Assert.Contains(answer.OfType<DoctorResultMsg>().Single().Code, new[] { "doctor_given", "doctor_failed" });
        Assert.Equal(24 * 3600L, answer.OfType<DoctorStateMsg>().Single().Seconds);
        Assert.Equal(potions - 1, p.Sheet.Inventory.CountOf("potion_hp"));
    }

    [Fact]
    public void DoctorResetEndsTheWaitForARecipe()
    {
        var (_, world, p) = Enter("Rushed", 2, 4f, -2f);
        // The added recipe is consumed by the reset, which sets the wait back to 0.
        p.Sheet.Inventory.Add("doctor_recipe", 1);
        Send(world, p, new DoctorGiveMsg());
        var answer = Send(world, p, new DoctorResetMsg());
        Assert.Equal("doctor_reset", answer.OfType<DoctorResultMsg>().Single().Code);
        Assert.Equal(0L, answer.OfType<DoctorStateMsg>().Single().Seconds);
        Assert.Equal(0, p.Sheet.Inventory.CountOf("doctor_recipe"));
    }

    [Fact]
    public void DoctorRefusalsAndTheCureBuff()
    {
        var (_, far, stranger) = Enter("Stranger", 1);
        // The level 1 world's starting spot is away from the doctor, so even opening is refused.
        Assert.Equal(["doctor_far"], Codes(Send(far, stranger, new DoctorOpenMsg())));

        var (_, world, p) = Enter("Cured", 2, 4f, -2f);
        // Reset is refused with no wait running. Once a wait runs, a second give is refused, and a
        // reset without a recipe is refused too.
        Assert.Equal(["doctor_not_waiting"], Codes(Send(world, p, new DoctorResetMsg())));
        Send(world, p, new DoctorGiveMsg());
        Assert.Equal(["doctor_waiting"], Codes(Send(world, p, new DoctorGiveMsg())));
        Assert.Equal(["doctor_no_recipe"], Codes(Send(world, p, new DoctorResetMsg())));

        // One item short of the cure: give until a hand-over lands, ending each wait by recipe.
        p.Sheet.Inventory.Add("potion_hp", 30);
        p.Sheet.Inventory.Add("doctor_recipe", 30);
        // Puts the count at 9, one below the 10 needed, so the next successful hand-over completes
        // the task.
        p.Sheet.Doctor.Set(9, 0, false);
        int attack = p.Sheet.Stats.Attack;
        DoctorResultMsg? result = null;
        // At most 30 tries. After each try without the buff a reset spends a recipe to end the
        // wait, and the 30 potions and 30 recipes cover every try.
        for (int i = 0; i < 30 && result?.BuffGranted != true; i++)
        {
            result = Send(world, p, new DoctorGiveMsg()).OfType<DoctorResultMsg>().Single();
            if (!result.BuffGranted) Send(world, p, new DoctorResetMsg());
        }
        Assert.True(result!.BuffGranted);
        // The cure adds 10 percent with integer division: an attack of 25 becomes 25 + 250 / 100 =
        // 27.
        Assert.Equal(attack + attack * 10 / 100, p.Sheet.Stats.Attack);
        // After the cure, further gives answer "doctor_done".
        Assert.Equal(["doctor_done"], Codes(Send(world, p, new DoctorGiveMsg())));
    }

    // ---- boosts and buffs ----

    [Fact]
    public void BoostPotionRaisesAttackAndShowsOnTheSheet()
    {
        var (t, world, p) = Enter("Brawny");
        // Two potions are added so that one remains, which proves that one use consumed exactly
        // one.
        p.Sheet.Inventory.Add("potion_attack_1h", 2);
        int attack = p.Sheet.Stats.Attack;
        Send(world, p, new UseItemMsg { Index = p.Sheet.Inventory.Find("potion_attack_1h") });
        // The boost shows up in a SheetMsg only after time passes; Last takes the newest sheet.
        t.Run(0.6f);
        var boost = TestWorld.Drain(p).OfType<SheetMsg>().Last().Sheet.Boosts.Single();
        Assert.Equal(("Attack", 10), (boost.Kind, boost.Percent));
        Assert.Equal(attack + attack * 10 / 100, p.Sheet.Stats.Attack);
        Assert.Equal(1, p.Sheet.Inventory.CountOf("potion_attack_1h"));
    }

    [Fact]
    public void BuffSkillIsShownInBuffState()
    {
        var (_, world, p) = Enter("Aurora");
        // The skill needs at least level 1 before it can be cast.
        p.Sheet.Skills.SetLevel("aura", 1);
        var buff = Send(world, p, new SkillMsg { Id = "aura" }).OfType<BuffStateMsg>().Single().Buffs.Single();
        Assert.Equal(("aura", "Aura"), (buff.Skill, buff.Kind));
        Assert.True(buff.Seconds >= 30f);
    }

    [Fact]
    public void BoostsAndBuffsRunOut()
    {
        var (t, world, p) = Enter("Fleeting");
        int attack = p.Sheet.Stats.Attack;
        // Started directly with 10 and 1, this boost is gone after the 1.2-second run below.
        p.Sheet.Boosts.Start(BoostKind.Attack, "potion_attack_1h", 10, 1);
        p.Sheet.Skills.SetLevel("warcry", 1);
        Send(world, p, new SkillMsg { Id = "warcry" });
        // Shortening the warcry buff to one second lets the boost and the buff both expire in the
        // same run.
        p.Effects.Buffs.Single().Seconds = 1f;
        t.Run(1.2f);
        var after = TestWorld.Drain(p);
        Assert.Empty(after.OfType<BuffStateMsg>().Last().Buffs);
        Assert.Empty(after.OfType<SheetMsg>().Last().Sheet.Boosts);
        // With the boost gone, Attack is back at its value before the boost.
        Assert.Equal(attack, p.Sheet.Stats.Attack);
    }

    [Fact]
    public void BoostAndBuffRefusalsAndDeath()
    {
        var (t, world, p) = Enter("Greedy");
        p.Sheet.Inventory.Add("potion_attack_1h", 2);
        Send(world, p, new UseItemMsg { Index = p.Sheet.Inventory.Find("potion_attack_1h") });
        // A second potion of the same boost is refused while the first is active, and the potion
        // is kept.
        Assert.Equal(["boost_active"], Codes(Send(world, p, new UseItemMsg { Index = p.Sheet.Inventory.Find("potion_attack_1h") })));
        Assert.Equal(1, p.Sheet.Inventory.CountOf("potion_attack_1h"));

        p.Sheet.Skills.SetLevel("aura", 1);
        Send(world, p, new SkillMsg { Id = "aura" });
        Assert.Equal(["cooldown"], Codes(Send(world, p, new SkillMsg { Id = "aura" })));
        Send(world, p, new MountRideMsg { Id = "mount_horse" });
        // Skills are refused while mounted.
        Assert.Equal(["mount_no_skill"], Codes(Send(world, p, new SkillMsg { Id = "warcry" })));

        // Death clears every buff and also dismounts the rider.
        p.Sheet.Stats.TakeDamage(p.Sheet.Stats.MaxHp);
        t.Run(0.1f);
        Assert.Empty(TestWorld.Drain(p).OfType<BuffStateMsg>().Last().Buffs);
        Assert.Equal("", p.RidingMount);
    }
}
