/*
 * Tests fishing, campfire cooking, rod and pickaxe mastery and mining at two levels. World tests
 * join players through TestWorld, send client messages with world.Handle, advance ticks with
 * test.Run and read drained messages, bag counts and the weapon's charge, where mastery level and
 * points are packed. Rule tests call the static rule classes directly and pass Fixed as a fixed
 * IRandom, so 0 forces every roll to succeed and 0.99 to fail. PlayRound plays the client's side
 * of a fishing round by answering each state message with hold input. The last class repeats two
 * refusals over a real client connection through the shared server fixture.
 */
using Obverio.Game.Fishing;
using Obverio.Server.Games;
using Obverio.Server.Sim;

namespace Obverio.Tests;

/// <summary>Fishing, campfires and mining, from the client's messages through the world's ticks.</summary>
public class GatherTests
{
    /// <summary>
    /// Every roll gives the same answer: Range always returns min and Next always returns the value
    /// it was built with.
    /// </summary>
    private sealed class Fixed(float value) : IRandom
    {
        public int Range(int min, int max) => min;
        public float Next() => value;
    }

    private static ServerPlayer Geared(TestWorld test, GameWorld world, string name, string weapon, long charge = 0)
    {
        var player = test.Join(world, name);
        // The charge argument carries packed mastery, as built by RodMastery.Pack or
        // PickaxeMastery.Pack.
        player.Sheet.Equipment.Set(ItemSlot.Weapon, weapon, charge: charge);
        return player;
    }

    private static ServerPlayer Miner(TestWorld test, GameWorld world, string name, long charge = 0)
    {
        var player = Geared(test, world, name, "pickaxe", charge);
        // Raising the level to Mining.MinLevel gets past the "mine_level" refusal; Hp is set to
        // 1000 along with it.
        player.Sheet.Stats.Import(ClassId.Warrior, new StatsSnapshot { Level = Mining.MinLevel, Hp = 1000 });
        return player;
    }

    /// <summary>
    /// This drains every message, so anything besides the errors is lost to later checks.
    /// </summary>
    private static List<string> Codes(ServerPlayer player)
        => TestWorld.Drain(player).OfType<ErrorMsg>().Select(e => e.Code).ToList();

    /// <summary>
    /// Fails with an exception if the weapon slot is empty.
    /// </summary>
    private static long Charge(ServerPlayer player) => player.Sheet.Equipment.GetItem(ItemSlot.Weapon)!.Charge;

    /// <summary>Stands the player by the town's NPC of the kind, where the data places one.</summary>
    private static void ToNpc(GameWorld world, ServerPlayer player, NpcKind kind)
    {
        // If the data places no such NPC, the player stays where it joined.
        if (NpcSpots.For(world.Kingdom, world.Level, kind).FirstOrDefault() is { } spot)
            (player.X, player.Z) = (spot.X, spot.Z);
    }

    /// <summary>Plays one round as a client would: lets go after the cast, presses on the bite and
    /// holds while the cursor is under the zone. Returns all the player got, up to the result.</summary>
    private static List<ServerMsg> PlayRound(TestWorld test, GameWorld world, ServerPlayer player)
    {
        var got = new List<ServerMsg>();
        // Tracks the hold last sent, so a FishHoldMsg goes out only when the wanted state changes.
        bool hold = false;
        world.Handle(player, new FishHoldMsg { Hold = false });
        // 60 × 20 = 1200 ticks at most; if no result comes, the messages gathered so far are
        // returned and callers that expect one result fail.
        for (int i = 0; i < 60 * 20; i++)
        {
            test.Run(WorldHost.TickSeconds);
            foreach (var message in TestWorld.Drain(player))
            {
                got.Add(message);
                if (message is FishResultMsg) return got;
                if (message is not FishStateMsg state) continue;
                // Since && binds tighter than ||, this means: hold during Bite, or during Reeling
                // while Cursor is below Zone. For example, while reeling with Cursor 0.3 and Zone
                // 0.5 it holds; with Cursor 0.6 it lets go.
                bool want = state.Phase == "Bite" || state.Phase == "Reeling" && state.Cursor < state.Zone;
                // The assignment inside the initializer updates hold and sends the new value in
                // one step.
                if (want != hold) world.Handle(player, new FishHoldMsg { Hold = hold = want });
            }
        }
        return got;
    }

    // ----------------------------------------------------------------- fishing --

    [Fact]
    public void RodFromTheBagCastsAndEatsOneBait()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Fisher");
        var bag = player.Sheet.Inventory;
        bag.Add("rod_basic");
        bag.Add("bait_worm", 3);
        // Using the rod from the bag readies it, so the cast is accepted without setting equipment
        // directly.
        world.Handle(player, new UseItemMsg { Index = bag.Find("rod_basic") });

        world.Handle(player, new FishCastMsg { Yaw = 0f });

        var ok = Assert.Single(TestWorld.Drain(player).OfType<FishCastOkMsg>());
        // The bite time sent to the client falls between the game's minimum and maximum bite
        // seconds.
        Assert.InRange(ok.BiteSeconds, FishingGame.MinBiteSeconds, FishingGame.MaxBiteSeconds);
        // Three worms, one cast, two left.
        Assert.Equal(2, bag.CountOf("bait_worm"));
    }

    [Fact]
    public void HoldingThroughTheRoundLandsTheCatch()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = Geared(test, world, "Reeler", "rod_basic");
        player.Sheet.Inventory.Add("bait_worm");
        world.Handle(player, new FishCastMsg());

        var got = PlayRound(test, world, player);

        Assert.Contains(got, m => m is FishStateMsg { Phase: "Reeling" });
        var result = Assert.Single(got.OfType<FishResultMsg>());
        Assert.Contains(result.Result, new[] { "caught", "nothing" });
        // A catch adds exactly one of the item named in the result; "nothing" adds none.
        if (result.Result == "caught") Assert.Equal(1, player.Sheet.Inventory.CountOf(result.ItemId));
        // The round's state is cleared once the result is sent.
        Assert.Null(player.Fishing);
    }

    [Fact]
    public void ReelReportLeavesTheRoundToTheServer()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = Geared(test, world, "Claimer", "rod_basic");
        player.Sheet.Inventory.Add("bait_worm");
        world.Handle(player, new FishCastMsg());
        // Waits until a bite could first come, then claims a win straight away.
        test.Run(FishingGame.MinBiteSeconds);

        world.Handle(player, new FishReelMsg { Success = true });
        test.Run(0.1f);

        // The claim neither ends the round nor produces a result, and no carp or perch reaches the
        // bag.
        Assert.NotNull(player.Fishing);
        Assert.DoesNotContain(TestWorld.Drain(player), m => m is FishResultMsg);
        Assert.Equal(0, player.Sheet.Inventory.CountOf("fish_carp") + player.Sheet.Inventory.CountOf("fish_perch"));
    }

    [Fact]
    public void CancelTakesTheLineOutSilently()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = Geared(test, world, "Quitter", "rod_basic");
        player.Sheet.Inventory.Add("bait_worm", 2);
        world.Handle(player, new FishCastMsg());

        world.Handle(player, new FishCancelMsg());
        // Twelve seconds of ticks after the cancel produce no state or result message.
        test.Run(12f);

        Assert.Null(player.Fishing);
        Assert.DoesNotContain(TestWorld.Drain(player), m => m is FishStateMsg or FishResultMsg);
    }

    [Fact]
    public void KillingALiveFishGivesWhatTheRollSays()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Butcher");
        var bag = player.Sheet.Inventory;
        bag.Add("fish_carp");

        world.Handle(player, new FishKillMsg { Index = bag.Find("fish_carp") });

        // The roll has three outcomes, each shown by one code and a matching bag change: a dead
        // carp, nothing, or a worm back.
        var code = Assert.Single(Codes(player));
        Assert.Equal(0, bag.CountOf("fish_carp"));
        Assert.Equal(code == "fish_killed" ? 1 : 0, bag.CountOf("fish_carp_dead"));
        Assert.Equal(code == "fish_kill_bait" ? 1 : 0, bag.CountOf("bait_worm"));
        Assert.Contains(code, new[] { "fish_killed", "fish_kill_escaped", "fish_kill_bait" });
    }

    [Fact]
    public void GrillingOnAFireInTheBagCooksTheFishAndBurnsACharge()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Cook");
        var bag = player.Sheet.Inventory;
        bag.Add("campfire");
        bag.Add("fish_perch_dead", 2);

        // Both indices point into the bag; the fire is an unplaced campfire item.
        world.Handle(player, new FishGrillMsg { Fish = bag.Find("fish_perch_dead"), Fire = bag.Find("campfire") });

        Assert.Equal(["fish_grilled"], Codes(player));
        Assert.Equal(1, bag.CountOf("fish_perch_dead"));
        Assert.Equal(1, bag.CountOf("fish_perch_grilled"));
        // After one grill the bag fire's charge reads 1.
        Assert.Equal(1, bag[bag.Find("campfire")]!.Charge);
    }

    [Fact]
    public void PlacedCampfireBurnsAndGrillsForItsOwner()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Camper");
        var bag = player.Sheet.Inventory;
        bag.Add("campfire");
        bag.Add("fish_carp");

        // Placing takes the campfire out of the bag and answers with its state: burning with 5
        // charges.
        world.Handle(player, new CampfirePlaceMsg { Index = bag.Find("campfire"), Yaw = 0f });
        var placed = Assert.Single(TestWorld.Drain(player).OfType<CampfireStateMsg>());
        // Fire -1 means the player's placed fire instead of a bag item.
        world.Handle(player, new FishGrillMsg { Fish = bag.Find("fish_carp"), Fire = -1 });

        Assert.True(placed.Active);
        Assert.Equal(5, placed.Charges);
        Assert.Equal(0, bag.CountOf("campfire"));
        // One grill takes one charge from the placed fire, 5 down to 4.
        Assert.Equal(4, Assert.Single(TestWorld.Drain(player).OfType<CampfireStateMsg>()).Charges);
        Assert.Equal(1, bag.CountOf("fish_carp_grilled"));
    }

    [Fact]
    public void FullRodIsUpgradedAtTheAngler()
    {
        var test = new TestWorld();
        var world = test.World();
        // The charge packs level 1 with its full points, so the rod is ready to upgrade.
        var player = Geared(test, world, "Tinker", "rod_basic", RodMastery.Pack(1, RodMastery.MaxPoints(1)));
        ToNpc(world, player, NpcKind.Angler);

        world.Handle(player, new RodUpgradeMsg());

        var answer = Assert.Single(TestWorld.Drain(player).OfType<RodUpgradeResultMsg>());
        // The upgrade is rolled: success lifts the rod to level 2, anything else leaves it at 1,
        // and the answer reports the same level.
        Assert.Equal(answer.Result == "success" ? 2 : 1, RodMastery.Level("rod_basic", Charge(player)));
        Assert.Equal(answer.Result == "success" ? 2 : 1, answer.Level);
    }

    [Fact]
    public void LiveCatchesEarnTheWornRodItsPoints()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = Geared(test, world, "Angler", "rod_basic");
        player.Sheet.Inventory.Add("bait_worm", 30);
        bool earned = false;
        // Up to 30 rounds, each eating one of the 30 worms, stopping at the first round that earns
        // a point.
        for (int round = 0; round < 30 && !earned; round++)
        {
            long before = Charge(player);
            world.Handle(player, new FishCastMsg());
            var result = PlayRound(test, world, player).OfType<FishResultMsg>().Single();
            earned = result.RodPoint;
            // Points rise by exactly one in a round that reports a point, and by none otherwise.
            Assert.Equal(RodMastery.Points(before) + (earned ? 1 : 0), RodMastery.Points(Charge(player)));
            // A point only comes with an actual catch.
            Assert.True(!earned || result.Result == "caught");
        }
        Assert.True(earned);
        // A basic rod starts at level 1 with no points and ends with one point at the same level.
        Assert.Equal(RodMastery.Pack(1, 1), Charge(player));
    }

    [Fact]
    public void CastIsRefusedWithoutRodOrBaitMountedOrTooSoon()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Eager");
        // Each step below fixes one refusal in turn: no rod, no bait, riding, then an accepted
        // cast followed by a second one while the line is out.
        world.Handle(player, new FishCastMsg());
        player.Sheet.Equipment.Set(ItemSlot.Weapon, "rod_basic");
        world.Handle(player, new FishCastMsg());
        player.Sheet.Inventory.Add("bait_worm", 5);
        player.RidingMount = "horse";
        world.Handle(player, new FishCastMsg());
        player.RidingMount = "";
        world.Handle(player, new FishCastMsg());
        world.Handle(player, new FishCastMsg());

        Assert.Equal(["fish_no_rod", "fish_no_bait", "mount_no_fishing", "fish_busy"], Codes(player));
        // Only the accepted cast eats bait: five worms down to four.
        Assert.Equal(4, player.Sheet.Inventory.CountOf("bait_worm"));
    }

    [Fact]
    public void RoundEndsEarlyLateOrWhenTheAnglerWalksOff()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = Geared(test, world, "Fidget", "rod_basic");
        player.Sheet.Inventory.Add("bait_worm", 3);
        string Result() => TestWorld.Drain(player).OfType<FishResultMsg>().Single().Result;

        world.Handle(player, new FishCastMsg());
        // Letting go and pressing again half a second after the cast comes before the bite and
        // counts as too early.
        world.Handle(player, new FishHoldMsg { Hold = false });
        test.Run(0.5f);
        world.Handle(player, new FishHoldMsg { Hold = true });
        test.Run(0.1f);
        Assert.Equal("too_early", Result());

        world.Handle(player, new FishCastMsg());
        // Waiting past the longest bite and its window with no press ends the round as too late.
        test.Run(FishingGame.MaxBiteSeconds + FishingGame.BiteWindowSeconds + 0.5f);
        Assert.Equal("too_late", Result());

        world.Handle(player, new FishCastMsg());
        test.Run(0.5f);
        // Moving half a unit past the tolerance along x ends the round as escaped.
        player.X += FishingCatchRules.MoveTolerance + 0.5f;
        test.Run(0.1f);
        Assert.Equal("escaped", Result());
    }

    [Fact]
    public void WaterIsNeededAheadAndShoreUnderfoot()
    {
        // A 20 x 20 grid of 1-unit cells around the origin: water from z -3 on, shore one row
        // before it, open ground elsewhere.
        ServerMap Map(bool shore)
        {
            // Cell (row, col) sits at index row × 20 + col; the grid starts at (-10, -10), so the
            // player at (0, 0) stands in row 10 on open ground.
            var cells = new byte[20 * 20];
            for (int row = 0; row < 20; row++)
                for (int col = 0; col < 20; col++)
                    cells[row * 20 + col] = row < 7 ? WalkCell.Water : row == 7 && shore ? WalkCell.Pond : WalkGrid.Open;
            return new ServerMap(260f, 0f, new WalkGrid(-10f, -10f, 1f, 20, 20, cells));
        }

        // Facing yaw 0 finds water with a shore row in the grid; facing yaw π, or a grid without
        // the shore row, does not.
        Assert.True(Map(shore: true).NearWater(0f, 0f, 0f));
        Assert.False(Map(shore: true).NearWater(0f, 0f, MathF.PI));
        Assert.False(Map(shore: false).NearWater(0f, 0f, 0f));
        // A map built with no walk grid still reports water at (0, 22) facing yaw 0.
        Assert.True(new ServerMap(260f, 56f).NearWater(0f, 22f, 0f));
    }

    [Fact]
    public void CatchWeightsFollowRodBaitAndBook()
    {
        var koi = FishingData.Catch("fish_koi_red")!;
        var carp = FishingData.Catch("fish_carp")!;

        // The red koi weighs nothing at rod level 1 and its base weight at level 2. Shrimp bait
        // and the last flag multiply it by 1.5 and 2, and neither changes the carp's weight at
        // level 3.
        Assert.Equal(0f, FishingCatchRules.WeightOf(koi, 1, "bait_worm", false));
        Assert.Equal(koi.Weight, FishingCatchRules.WeightOf(koi, 2, "bait_worm", false));
        Assert.Equal(koi.Weight * 1.5f * 2f, FishingCatchRules.WeightOf(koi, 2, "bait_shrimp", true));
        Assert.Equal(carp.Weight, FishingCatchRules.WeightOf(carp, 3, "bait_shrimp", true));
        // With the roll fixed at 0 the level 1 table gives a carp; at 0.99 it gives nothing, the
        // empty string.
        Assert.Equal("fish_carp", FishingCatchRules.RollCatch(1, "bait_worm", false, new Fixed(0f)));
        Assert.Equal("", FishingCatchRules.RollCatch(1, "bait_worm", false, new Fixed(0.99f)));
        // The dead variant of the koi is looked up as its own fish, with kind Dead.
        Assert.Equal(FishState.Dead, FishingData.FishOf("fish_koi_red_dead").KindOf);
    }

    [Fact]
    public void GrillAndFireRefusals()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Griller");
        var bag = player.Sheet.Inventory;
        bag.Add("campfire", 2);
        bag.Add("fish_carp");
        bag.Add("bait_worm");

        // Five requests follow, but only two error codes arrive: the second placement, refused
        // while a fire already burns, and the grill made after stepping ten units away from it.
        world.Handle(player, new FishGrillMsg { Fish = bag.Find("fish_carp"), Fire = -1 });
        world.Handle(player, new FishGrillMsg { Fish = bag.Find("bait_worm"), Fire = bag.Find("campfire") });
        world.Handle(player, new CampfirePlaceMsg { Index = bag.Find("campfire") });
        world.Handle(player, new CampfirePlaceMsg { Index = bag.Find("campfire") });
        player.Z += 10f;
        world.Handle(player, new FishGrillMsg { Fish = bag.Find("fish_carp"), Fire = -1 });

        Assert.Equal(["fish_fire_already", "fish_fire_far"], Codes(player));
        // The first placement took one of the two campfires; the carp was never cooked.
        Assert.Equal(1, bag.CountOf("campfire"));
        Assert.Equal(1, bag.CountOf("fish_carp"));
    }

    [Fact]
    public void FiresGoOutWhenTheirChargesAreSpent()
    {
        var bag = new Inventory();
        bag.Add("campfire");
        bag.Add("fish_carp_dead", 6);
        var fire = bag.Find("campfire");
        // A bag fire gives four normal grills; the fifth reports FireOut and the campfire leaves
        // the bag.
        for (int i = 0; i < 4; i++)
            Assert.Equal(FishGrillResult.Ok, FishPrepRules.Grill(bag, bag.Find("fish_carp_dead"), fire, out _));
        Assert.Equal(FishGrillResult.FireOut, FishPrepRules.Grill(bag, bag.Find("fish_carp_dead"), fire, out _));
        Assert.Equal(0, bag.CountOf("campfire"));

        // One charge left and burning until time 100: grilling at time 1 spends it, reports
        // FireOut and the fire stops burning.
        var placed = new PlacedCampfire { Charges = 1, Until = 100.0 };
        Assert.Equal(FishGrillResult.FireOut, CampfireRules.Grill(bag, bag.Find("fish_carp_dead"), placed, 0f, 0f, 1.0, out _));
        Assert.False(placed.Burning(1.0));
        // At time 100, equal to Until, the fire no longer counts, so the grill is refused with
        // NoFire.
        Assert.Equal(FishGrillResult.NoFire, CampfireRules.Grill(bag, bag.Find("fish_carp_dead"), new PlacedCampfire { Charges = 3, Until = 100.0 }, 0f, 0f, 100.0, out _));
        // Six grilled fish: four from the bag fire plus the two FireOut grills, which still cook;
        // the NoFire grill cooks nothing.
        Assert.Equal(6, bag.CountOf("fish_carp_grilled"));
    }

    [Fact]
    public void RodMasteryRules()
    {
        var equipment = new Equipment();
        long charge = 0;
        // A trained rod reads as level 2 even with a zero charge.
        Assert.Equal(2, RodMastery.Level("rod_trained", 0));
        Assert.True(RodMastery.RollPoint("rod_trained", ref charge, new Fixed(0f)));
        // The first point writes the level into the charge as well: Pack(2, 1).
        Assert.Equal(RodMastery.Pack(2, 1), charge);
        Assert.False(RodMastery.RollPoint("rod_trained", ref charge, new Fixed(0.99f)));

        Assert.Equal(RodUpgradeResult.NoRod, RodMastery.Upgrade(equipment, new Fixed(0f), out _));
        equipment.Set(ItemSlot.Weapon, "rod_basic", charge: RodMastery.Pack(1, 3));
        Assert.Equal(RodUpgradeResult.NotFull, RodMastery.Upgrade(equipment, new Fixed(0f), out _));
        int full = RodMastery.MaxPoints(1);
        equipment.Set(ItemSlot.Weapon, "rod_basic", charge: RodMastery.Pack(1, full));
        // A failed upgrade keeps level 1 and loses the ceiling of FailPointLoss percent of full
        // points.
        Assert.Equal(RodUpgradeResult.Failed, RodMastery.Upgrade(equipment, new Fixed(0.99f), out var kept));
        Assert.Equal((1, full - (int)Math.Ceiling(full * FishingData.File.FailPointLoss / 100f)),
            (kept, RodMastery.Points(equipment.GetItem(ItemSlot.Weapon)!.Charge)));
        // Set without a charge; a pro rod is refused as already at the top level.
        equipment.Set(ItemSlot.Weapon, "rod_pro");
        Assert.Equal(RodUpgradeResult.MaxLevel, RodMastery.Upgrade(equipment, new Fixed(0f), out _));
    }

    [Fact]
    public void RodUpgradeIsRefusedAwayFromTownOrUnready()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Hopeful");
        ToNpc(world, player, NpcKind.Angler);
        // Codes come in order: no rod equipped, a basic rod with no points, a pro rod at the top,
        // then the pro rod 200 units from the Angler.
        world.Handle(player, new RodUpgradeMsg());
        player.Sheet.Equipment.Set(ItemSlot.Weapon, "rod_basic");
        world.Handle(player, new RodUpgradeMsg());
        player.Sheet.Equipment.Set(ItemSlot.Weapon, "rod_pro");
        world.Handle(player, new RodUpgradeMsg());
        player.X += 200f;
        world.Handle(player, new RodUpgradeMsg());

        Assert.Equal(["rod_none", "rod_not_full", "rod_max", "too_far"], Codes(player));
    }

    // ------------------------------------------------------------------ mining --

    [Fact]
    public void EachLevelGrowsItsOwnVeinsOutsideTown()
    {
        var test = new TestWorld();
        // Each level listed in the mining data is checked in its own world, with 30 seconds of
        // ticks to grow veins.
        foreach (var level in Mining.File.Maps.Select(m => m.Level))
        {
            var world = test.World(level);
            var player = test.Join(world, "Prospector" + level);
            test.Run(30f);

            var kinds = Mining.SpawnsOn(level).Select(s => s.Vein.Id).ToList();
            var seen = TestWorld.Drain(player).OfType<SnapMsg>().Last().Veins;
            Assert.NotEmpty(seen);
            // Vein count is between one and the level's cap, every kind belongs to the level's
            // spawn list, and none stands in a safe zone.
            Assert.InRange(world.MiningVeins.Veins.Count, 1, Mining.MaxVeins(level));
            Assert.All(seen, v => Assert.Contains(v.Kind, kinds));
            Assert.All(world.MiningVeins.Veins, v => Assert.False(world.Map.InSafeZone(v.X, v.Z)));
        }
        // A level outside the mining data gets no veins.
        Assert.Equal(0, Mining.MaxVeins(4));
    }

    [Fact]
    public void MiningAVeinRollsOreAndTeachesThePick()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = Miner(test, world, "Digger");
        var vein = world.MiningVeins.Add("copper", 80f, 22f);
        // The vein stands at x 80, so the player is moved two units short of it along x.
        player.X = 78f;

        world.Handle(player, new MineStartMsg { VeinId = vein.Id });
        // The start answer carries the attempt length the ticks then wait out.
        Assert.Equal(Mining.AttemptSeconds, Assert.Single(TestWorld.Drain(player).OfType<MineStartOkMsg>()).Seconds);
        test.Run(Mining.AttemptSeconds + 0.1f);

        var result = Assert.Single(TestWorld.Drain(player).OfType<MineResultMsg>());
        Assert.True(result.Point);
        // The fresh pick's charge goes from 0 to 1 with the attempt's point.
        Assert.Equal(1, Charge(player));
        Assert.Equal(result.Result == "ore" ? 1 : 0, player.Sheet.Inventory.CountOf("ore_copper"));
        // Left counts the vein's uses remaining; only ore takes one.
        Assert.Equal(result.Result == "ore" ? Mining.File.VeinUses - 1 : Mining.File.VeinUses, result.Left);
        Assert.Contains(result.Result, new[] { "ore", "miss" });
    }

    [Fact]
    public void CancelStopsTheAttemptBeforeItRolls()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = Miner(test, world, "Quitter");
        var vein = world.MiningVeins.Add("tin", 80f, 22f);
        player.X = 78f;
        world.Handle(player, new MineStartMsg { VeinId = vein.Id });

        world.Handle(player, new MineCancelMsg());
        // Ticks past the attempt length give only the cancelled result, and the pick earns no
        // point.
        test.Run(Mining.AttemptSeconds + 0.1f);

        var results = TestWorld.Drain(player).OfType<MineResultMsg>().ToList();
        Assert.Equal("cancelled", Assert.Single(results).Result);
        Assert.Equal(0, Charge(player));
    }

    [Fact]
    public void FullPickIsUpgradedAtTheBlacksmith()
    {
        var test = new TestWorld();
        var world = test.World();
        // A level 0 pick packed with its full points is ready to upgrade.
        var player = Geared(test, world, "Smithy", "pickaxe", PickaxeMastery.Pack(0, PickaxeMastery.MaxPoints(0)));
        ToNpc(world, player, NpcKind.Blacksmith);

        world.Handle(player, new PickUpgradeMsg());

        var answer = Assert.Single(TestWorld.Drain(player).OfType<PickUpgradeResultMsg>());
        // Success lifts the pick to level 1; otherwise it stays at 0.
        Assert.Equal(answer.Result == "success" ? 1 : 0, PickaxeMastery.Level(Charge(player)));
        Assert.Equal(answer.Result == "success" ? 1 : 0, answer.Level);
    }

    [Fact]
    public void FullPickLearnsNoMoreUntilUpgraded()
    {
        var test = new TestWorld();
        var world = test.World();
        long full = PickaxeMastery.Pack(1, PickaxeMastery.MaxPoints(1));
        var player = Miner(test, world, "Stubborn", full);
        var vein = world.MiningVeins.Add("copper", 80f, 22f);
        player.X = 78f;

        world.Handle(player, new MineStartMsg { VeinId = vein.Id });
        test.Run(Mining.AttemptSeconds + 0.1f);

        Assert.False(Assert.Single(TestWorld.Drain(player).OfType<MineResultMsg>()).Point);
        // At full points the charge stays exactly as it was.
        Assert.Equal(full, Charge(player));
    }

    [Fact]
    public void MineStartRefusals()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Novice");
        var near = world.MiningVeins.Add("copper", 80f, 22f);
        var far = world.MiningVeins.Add("tin", 80f, 60f);
        player.X = 78f;
        // Each step fixes one refusal in turn: level too low, no pickaxe, a missing vein id, a
        // vein out of reach, riding, then an accepted start and a second start while busy.
        world.Handle(player, new MineStartMsg { VeinId = near.Id });
        player.Sheet.Stats.Import(ClassId.Warrior, new StatsSnapshot { Level = Mining.MinLevel, Hp = 1000 });
        world.Handle(player, new MineStartMsg { VeinId = near.Id });
        player.Sheet.Equipment.Set(ItemSlot.Weapon, "pickaxe");
        world.Handle(player, new MineStartMsg { VeinId = 999 });
        world.Handle(player, new MineStartMsg { VeinId = far.Id });
        player.RidingMount = "horse";
        world.Handle(player, new MineStartMsg { VeinId = near.Id });
        player.RidingMount = "";
        world.Handle(player, new MineStartMsg { VeinId = near.Id });
        world.Handle(player, new MineStartMsg { VeinId = near.Id });

        Assert.Equal(["mine_level", "mine_no_pickaxe", "mine_gone", "mine_far", "mine_riding", "mine_busy"], Codes(player));
    }

    [Fact]
    public void AttemptEndsOnAStepAwayOrAVeinGone()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = Miner(test, world, "Wanderer");
        var vein = world.MiningVeins.Add("copper", 80f, 22f);
        player.X = 78f;

        world.Handle(player, new MineStartMsg { VeinId = vein.Id });
        test.Run(1f);
        // Moving 1.5 units along z mid-attempt ends it as cancelled.
        player.Z += 1.5f;
        test.Run(0.1f);
        Assert.Equal("cancelled", TestWorld.Drain(player).OfType<MineResultMsg>().Single().Result);

        world.Handle(player, new MineStartMsg { VeinId = vein.Id });
        // Removing the vein mid-attempt ends it as gone; neither ended attempt gave a point.
        world.MiningVeins.Remove(vein.Id);
        test.Run(Mining.AttemptSeconds + 0.1f);
        Assert.Equal("gone", TestWorld.Drain(player).OfType<MineResultMsg>().Single().Result);
        Assert.Equal(0, Charge(player));
    }

    [Fact]
    public void StrikeRules()
    {
        var copper = Mining.Vein("copper")!;
        var book = new MiningBook();
        var equipment = new Equipment();
        equipment.Set(ItemSlot.Weapon, "pickaxe");
        var bag = new Inventory();
        var fullBag = new Inventory();
        // Adds stacks of 200 until Add returns nonzero, which the test takes as the bag being full
        // for the Full outcome below.
        while (fullBag.Add("bait_worm", 200) == 0) { }

        // Roll 0 gives one copper ore, 0.99 a miss, and a full bag the Full outcome with no ore;
        // every one of them earns a point.
        Assert.Equal(new MineAttempt(MineOutcome.Ore, "ore_copper", 1, true), MiningRules.Resolve(book, equipment, bag, copper, new Fixed(0f)));
        Assert.Equal(new MineAttempt(MineOutcome.Miss, Point: true), MiningRules.Resolve(book, equipment, bag, copper, new Fixed(0.99f)));
        Assert.Equal(new MineAttempt(MineOutcome.Full, Point: true), MiningRules.Resolve(book, equipment, fullBag, copper, new Fixed(0f)));
        Assert.Equal((1, 0), (bag.CountOf("ore_copper"), fullBag.CountOf("ore_copper")));
        // Three resolves, three points.
        Assert.Equal(3, PickaxeMastery.Points(equipment.GetItem(ItemSlot.Weapon)!.Charge));
        Assert.Equal(MineBegin.LowLevel, MiningRules.Begin(Mining.MinLevel - 1, equipment));

        Assert.Equal(Mining.File.BaseChance, Mining.Chance(1, 0));
        // RankBonus(4) is 40 / 3, about 13.333, checked to three places.
        Assert.Equal(40f / 3f, Mining.RankBonus(4), 3);
        Assert.Equal(Mining.File.BaseChance + 40f, Mining.Chance(10, 0));
        // Level 10 adds 40 to the base chance, and a top-level pick raises it to the cap.
        Assert.Equal(Mining.File.MaxChance, Mining.Chance(10, Mining.MaxPickLevel));
    }

    [Fact]
    public void PickMasteryRules()
    {
        var equipment = new Equipment();
        Assert.Equal(PickUpgradeResult.NoPickaxe, PickaxeMastery.Upgrade(equipment, new Fixed(0f), out _));
        equipment.Set(ItemSlot.Weapon, "pickaxe", charge: PickaxeMastery.Pack(1, 5));
        // Level 1 with 5 points is below full.
        Assert.Equal(PickUpgradeResult.NotFull, PickaxeMastery.Upgrade(equipment, new Fixed(0f), out _));

        long max = PickaxeMastery.MaxPoints(1);
        equipment.Set(ItemSlot.Weapon, "pickaxe", charge: PickaxeMastery.Pack(1, max));
        Assert.True(PickaxeMastery.IsFull(equipment.GetItem(ItemSlot.Weapon)!.Charge));
        Assert.Equal(PickUpgradeResult.Failed, PickaxeMastery.Upgrade(equipment, new Fixed(0.99f), out var kept));
        Assert.Equal(1, kept);
        // A failed upgrade keeps level 1 and removes the ceiling of FailPointLoss percent of max
        // points.
        Assert.Equal(max - (long)Math.Ceiling(max * Mining.File.FailPointLoss / 100f),
            PickaxeMastery.Points(equipment.GetItem(ItemSlot.Weapon)!.Charge));

        equipment.Set(ItemSlot.Weapon, "pickaxe", charge: PickaxeMastery.Pack(1, max));
        Assert.Equal(PickUpgradeResult.Success, PickaxeMastery.Upgrade(equipment, new Fixed(0f), out var raised));
        // Success raises the level and resets points to zero.
        Assert.Equal(PickaxeMastery.Pack(2, 0), equipment.GetItem(ItemSlot.Weapon)!.Charge);
        equipment.Set(ItemSlot.Weapon, "pickaxe", charge: PickaxeMastery.Pack(Mining.MaxPickLevel, 0));
        Assert.Equal(PickUpgradeResult.MaxLevel, PickaxeMastery.Upgrade(equipment, new Fixed(0f), out _));
        // A pick at the top level takes no further points.
        Assert.False(PickaxeMastery.AddPoint(equipment));
        Assert.Equal(2, raised);
    }

    [Fact]
    public void VeinsWearOutAndAge()
    {
        var field = new MiningField(1, new Fixed(0.5f), (_, _) => false);
        var vein = field.Add("copper", 0f, 0f);
        // Take returns the uses left, counting from VeinUses - 1 down to 0, then -1 once the vein
        // is used up.
        for (int left = Mining.File.VeinUses - 1; left > 0; left--) Assert.Equal(left, field.Take(vein.Id));
        Assert.Equal(0, field.Take(vein.Id));
        Assert.Equal(-1, field.Take(vein.Id));

        var old = field.Add("tin", 0f, 0f);
        // A vein lasts VeinSeconds: one second short it remains, and the next second removes it.
        field.Tick(Mining.File.VeinSeconds - 1f, []);
        Assert.NotNull(field.Find(old.Id));
        field.Tick(1f, []);
        Assert.Null(field.Find(old.Id));
    }
}

/// <summary>
/// The xUnit collection shares one ServerFixture between its classes, and their tests do not run in
/// parallel.
/// </summary>
[Collection("server")]
public class GatherServerTests(ServerFixture server)
{
    [Fact]
    public async Task NewCharacterSeesTheLevelsVeinsAndIsToldWhatItLacks()
    {
        var (client, _) = await server.EnterNewAsync("Gatherer");
        // Waits up to ten seconds for the first snapshot that lists veins.
        var snap = await client.ExpectAsync<SnapMsg>(s => s.Veins.Count > 0, seconds: 10);
        var kinds = Mining.SpawnsOn(1).Select(s => s.Vein.Id).ToList();
        Assert.All(snap.Veins, v => Assert.Contains(v.Kind, kinds));

        await client.SendAsync(new FishCastMsg());
        // A new character has no rod, so the cast is refused first.
        Assert.Equal("fish_no_rod", (await client.ExpectAsync<ErrorMsg>()).Code);
        await client.SendAsync(new MineStartMsg { VeinId = snap.Veins[0].Id });
        // Below the mining level, the level refusal comes before the missing pickaxe.
        Assert.Equal("mine_level", (await client.ExpectAsync<ErrorMsg>()).Code);
        await client.CloseAsync();
    }
}
