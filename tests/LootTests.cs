/*
 * Tests for loot, the bag and equipment, stat points and item links, mostly run in process on a
 * TestWorld: each test joins players, sends messages through world.Handle, advances time with Run
 * and reads replies by draining the player's queue. Script replaces randomness with queued answers
 * so each roll can be traced by hand. Kill, Party and Codes are the shared helpers; the nested
 * OverTheServer class runs two checks against the live server fixture instead.
 */
using Obverio.Shared.Combat;
using Obverio.Shared.Monster;

namespace Obverio.Tests;

/// <summary>Loot, the bag and the body, stat points and item links.</summary>
public class LootTests
{
    /// <summary>Next() and Range() answer from their queues, then 0 and the range's top.</summary>
    private sealed class Script(float[]? next = null, int[]? range = null) : IRandom
    {
        /// <summary>
        /// Each queue starts with the given values, or empty when none are passed.
        /// </summary>
        private readonly Queue<float> _next = new(next ?? []);
        private readonly Queue<int> _range = new(range ?? []);
        /// <summary>
        /// An empty queue answers 0, which the roll test relies on for every chance to pass.
        /// </summary>
        public float Next() => _next.Count > 0 ? _next.Dequeue() : 0f;
        /// <summary>
        /// The min argument is never read.
        /// </summary>
        public int Range(int min, int max) => _range.Count > 0 ? _range.Dequeue() : max;
    }

    /// <summary>
    /// Drains the player's whole queue and keeps only the error codes, so any other messages queued
    /// so far are gone for later checks.
    /// </summary>
    private static List<string> Codes(ServerPlayer player)
        => TestWorld.Drain(player).OfType<ErrorMsg>().Select(e => e.Code).ToList();

    /// <summary>
    /// Invites by name and accepts; asserting the same Party object proves both ended up in one
    /// party.
    /// </summary>
    private static void Party(GameWorld world, ServerPlayer leader, ServerPlayer member)
    {
        world.Handle(leader, new PartyInviteMsg { Name = member.Sheet.Name });
        world.Handle(member, new PartyAnswerMsg { Accept = true });
        Assert.Same(leader.Party, member.Party);
    }

    /// <summary>
    /// Attacks every half second of world time, for up to 80 rounds or 40 seconds, and fails the
    /// test if the monster still lives.
    /// </summary>
    private static void Kill(TestWorld test, GameWorld world, ServerMonster monster, params ServerPlayer[] hunters)
    {
        for (int i = 0; i < 80 && monster.Brain.IsAlive; i++)
        {
            foreach (var hunter in hunters)
            {
                (hunter.X, hunter.Z) = (monster.Brain.X, monster.Brain.Z);
                world.Handle(hunter, new AttackMsg { Target = monster.Id });
            }
            test.Run(0.5f);
        }
        Assert.False(monster.Brain.IsAlive);
    }

    // ---------------------------------------------------------------- jobs

    [Fact]
    public void KilledMonsterLeavesGoldThePlayerPicksUp()
    {
        var test = new TestWorld();
        var world = test.World();
        // A dog alone, so no neighbour struck by the swings drops gold beside its own.
        var dog = world.AddMonsterForTest(MonsterData.Get("dog")!, 0f, -150f);
        // The hunter joins on the dog's spot.
        var hunter = test.Join(world, "Hunter", x: dog.Brain.X, z: dog.Brain.Z);

        Kill(test, world, dog, hunter);
        // Takes the gold piles (Item null) from the last snapshot and picks the one closest to the
        // dog by X plus Z distance.
        var gold = TestWorld.Drain(hunter).OfType<SnapMsg>().Last().Loot.Where(l => l.Item == null)
            .MinBy(l => MathF.Abs(l.X - dog.Brain.X) + MathF.Abs(l.Z - dog.Brain.Z))!;
        long before = hunter.Sheet.Inventory.Gold;
        (hunter.X, hunter.Z) = (gold.X, gold.Z);
        // The hunter stands on the pile so the pickup is in range.
        world.Handle(hunter, new PickupMsg { Id = gold.Id });
        // Runs a little time so the sheet update is queued.
        test.Run(0.6f);

        // The dog's gold pile holds between 2 and 12.
        Assert.InRange(gold.Count, 2, 12);
        Assert.Equal(before + gold.Count, TestWorld.Drain(hunter).OfType<SheetMsg>().Last().Sheet.Gold);
        Assert.DoesNotContain(world.Loot, l => l.Id == gold.Id);
    }

    /// <summary>
    /// Nested so these two share the server collection while the other tests stay in process.
    /// </summary>
    [Collection("server")]
    public class OverTheServer(ServerFixture server)
    {
        [Fact]
        public async Task DroppedItemLiesOnTheGroundUntilPickedUp()
        {
            var (client, _) = await server.EnterNewAsync("LootDropper");
            // Bag cell 1 of a new character is expected to hold a stack of three SP potions,
            // dropped whole.
            await client.SendAsync(new DropItemMsg { Index = 1 });
            await client.ExpectAsync<SheetMsg>(s => s.Sheet.Inventory.All(i => i.ItemId != "potion_sp"));
            // Waits for a snapshot with loot whose owner is the dropper's name.
            var loot = (await client.ExpectAsync<SnapMsg>(s => s.Loot.Any(l => l.Owner == "LootDropper")))
                .Loot.Single(l => l.Owner == "LootDropper");
            Assert.Equal(("potion_sp", 3), (loot.Item, loot.Count));

            // The dropper may pick its own pile up at once, and the stack comes back with its
            // count of three.
            await client.SendAsync(new PickupMsg { Id = loot.Id });
            var sheet = await client.ExpectAsync<SheetMsg>(s => s.Sheet.Inventory.Any(i => i.ItemId == "potion_sp"));
            Assert.Equal(3, sheet.Sheet.Inventory.Single(i => i.ItemId == "potion_sp").Count);
            await client.CloseAsync();
        }

        [Fact]
        public async Task UnequippedWeaponGoesToTheBagAndUseWearsItAgain()
        {
            var (client, _) = await server.EnterNewAsync("LootWearer");
            await client.SendAsync(new UnequipMsg { Slot = "Weapon" });
            var bag = await client.ExpectAsync<SheetMsg>(s => !s.Sheet.Equipment.ContainsKey("Weapon"));
            // Reads where the sword landed from the sheet, since the server picks the cell.
            int slot = bag.Sheet.Inventory.Single(i => i.ItemId == "sword_1").Slot;

            // Using a gear item from the bag wears it again and takes it out of the bag.
            await client.SendAsync(new UseItemMsg { Index = slot });
            var worn = await client.ExpectAsync<SheetMsg>(s => s.Sheet.Equipment.ContainsKey("Weapon"));
            Assert.Equal("sword_1", worn.Sheet.Equipment["Weapon"].Id);
            Assert.DoesNotContain(worn.Sheet.Inventory, i => i.ItemId == "sword_1");
            await client.CloseAsync();
        }
    }

    [Fact]
    public void PotionHealsAndIsSpent()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Drinker");
        var stats = player.Sheet.Stats;
        // 150 damage first, so the heal is not cut short at the maximum.
        stats.TakeDamage(150);
        int hp = stats.Hp;

        world.Handle(player, new UseItemMsg { Index = player.Sheet.Inventory.Find("potion_hp") });

        // A health potion restores exactly 100 HP and the stack of five drops to four.
        Assert.Equal(hp + 100, stats.Hp);
        Assert.Equal(4, player.Sheet.Inventory.CountOf("potion_hp"));
    }

    [Fact]
    public void MovedItemLandsOnTheCellAsked()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Mover");
        int from = player.Sheet.Inventory.Find("potion_hp");

        // Cell 40 is expected to be empty and open in a new character's bag.
        world.Handle(player, new MoveItemMsg { From = from, To = 40 });
        // A short run lets the sheet update be queued.
        test.Run(0.2f);

        var sheet = TestWorld.Drain(player).OfType<SheetMsg>().Last().Sheet;
        Assert.Equal("potion_hp", sheet.Inventory.Single(s => s.Slot == 40).ItemId);
        Assert.DoesNotContain(sheet.Inventory, s => s.Slot == from);
    }

    [Fact]
    public void ChestOpensIntoItsPrize()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Opener");
        var bag = player.Sheet.Inventory;
        // Emptying the bag gives the prize room and makes it the only stack counted.
        bag.Clear();
        bag.Add("chest_wood", 1);

        world.Handle(player, new UseItemMsg { Index = bag.Find("chest_wood") });

        // Opening reports one code shaped chest_opened:item:count, split on the colons.
        var parts = Assert.Single(Codes(player)).Split(':');
        Assert.Equal("chest_opened", parts[0]);
        Assert.Contains(parts[1], new[] { "potion_hp", "potion_sp", "necklace_bone" });
        // The count in the code equals what is in the bag, since the bag held nothing else of it.
        Assert.Equal(int.Parse(parts[2]), bag.CountOf(parts[1]));
        Assert.Equal(0, bag.CountOf("chest_wood"));
    }

    [Fact]
    public void WornBonusRaisesTheStatByItsTier()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Wearer");
        var bag = player.Sheet.Inventory;
        int maxHp = player.Sheet.Stats.MaxHp;
        // A necklace at plus 0 with a High max_hp bonus and a copper bracelet with a Low max_hp
        // bonus.
        bag.AddExact("necklace_bone", 0, [new ItemBonus("max_hp", (int)BonusTier.High)]);
        bag.AddExact("bracelet_copper", 0, [new ItemBonus("max_hp", (int)BonusTier.Low)]);

        world.Handle(player, new UseItemMsg { Index = bag.Find("necklace_bone") });
        world.Handle(player, new UseItemMsg { Index = bag.Find("bracelet_copper") });

        // the necklace reads the bonus's own tiers (200 at High), the bracelet its slot's (30 at Low)
        Assert.Equal(maxHp + 200 + 30, player.Sheet.Stats.MaxHp);
    }

    [Fact]
    public void StatPointGoesIntoTheAttribute()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Spender");
        var stats = player.Sheet.Stats;
        // Gaining one level's worth of experience grants stat points.
        stats.AddExp(stats.ExpToNext);
        int points = stats.StatPoints;
        Assert.True(points > 0);

        world.Handle(player, new StatSpendMsg { Attribute = StatAttribute.Strength });

        // Exactly one sheet update follows the spend: Strength goes from 0 to 1 and one point is
        // used.
        var sheet = Assert.Single(TestWorld.Drain(player).OfType<SheetMsg>()).Sheet;
        Assert.Equal((1, points - 1), (sheet.Stats.Strength, sheet.Stats.StatPoints));
    }

    [Fact]
    public void ShownItemReachesPlayersNearbyAsALink()
    {
        var test = new TestWorld();
        var world = test.World();
        var shower = test.Join(world, "Shower");
        var viewer = test.Join(world, "Viewer", x: 3f);
        // Two lenses, so spending one leaves a count that can be checked.
        shower.Sheet.Inventory.Add("lens_insight", 2);
        // Clears the viewer's queue so the only chat line read is the link.
        TestWorld.Drain(viewer);

        // Shows the worn weapon in normal chat; the viewer stands 3 units away.
        world.Handle(shower, new ShowItemMsg { Equipped = true, Slot = "Weapon", Channel = ChatChannel.Normal });

        var link = TestWorld.Drain(viewer).OfType<ChatMsg>().Single().Link!;
        Assert.Equal(("sword_1", "Shower"), (link.ItemId, link.Owner));
        // Showing an item uses up one lens.
        Assert.Equal(1, shower.Sheet.Inventory.CountOf("lens_insight"));
    }

    // --------------------------------------------------------------- rules

    [Fact]
    public void ReservedLootIsRefusedToStrangersAndGoesToTheOwnerForPartyMates()
    {
        var test = new TestWorld();
        var world = test.World();
        var owner = test.Join(world, "Owner");
        var stranger = test.Join(world, "Stranger");
        var mate = test.Join(world, "Mate");
        int before = owner.Sheet.Inventory.CountOf("potion_hp");
        // The owner drops its own potions, so the pile is reserved to the owner.
        world.Handle(owner, new DropItemMsg { Index = owner.Sheet.Inventory.Find("potion_hp") });
        var loot = world.Loot.Single();
        // Both others stand on the pile.
        foreach (var p in new[] { stranger, mate }) (p.X, p.Z) = (loot.X, loot.Z);

        world.Handle(stranger, new PickupMsg { Id = loot.Id });
        // A stranger standing on the pile is refused for ownership.
        Assert.Equal(["loot_not_yours"], Codes(stranger));

        stranger.X += 10f;
        world.Handle(stranger, new PickupMsg { Id = loot.Id });
        // Ten units off, the stranger gets range instead of loot_not_yours, so distance is checked
        // before ownership.
        Assert.Equal(["range"], Codes(stranger));

        Party(world, owner, mate);
        // Once the mate is in the owner's party, the pickup hands the stack to the owner.
        world.Handle(mate, new PickupMsg { Id = loot.Id });
        Assert.Contains("loot_for_owner", Codes(mate));
        // The owner is back to its count before the drop while the mate keeps its own five
        // potions, and the pile is gone.
        Assert.Equal(before, owner.Sheet.Inventory.CountOf("potion_hp"));
        Assert.Equal(5, mate.Sheet.Inventory.CountOf("potion_hp"));
        Assert.Empty(world.Loot);
    }

    [Fact]
    public void LootIsFreeForAllOnceTheReservationRunsOut()
    {
        var test = new TestWorld();
        var world = test.World();
        var owner = test.Join(world, "Owner");
        var other = test.Join(world, "Other");
        world.Handle(owner, new DropItemMsg { Index = owner.Sheet.Inventory.Find("potion_sp") });
        var loot = world.Loot.Single();

        // Runs one second past the reservation time, after which anyone may take the pile.
        test.Run(LootOwnership.OwnerSeconds + 1f);
        (other.X, other.Z) = (loot.X, loot.Z);
        world.Handle(other, new PickupMsg { Id = loot.Id });

        // Other's own three SP potions plus the dropped three make six.
        Assert.Equal(6, other.Sheet.Inventory.CountOf("potion_sp"));
        Assert.Empty(world.Loot);
    }

    [Fact]
    public void GoldPickedUpInAPartyIsSplitAmongMatesInReach()
    {
        var test = new TestWorld();
        var world = test.World();
        var picker = test.Join(world, "Picker");
        var near = test.Join(world, "Near", x: 5f);
        // Near and Far both join 5 units along X from the picker.
        var far = test.Join(world, "Far", x: 5f);
        Party(world, picker, near);
        world.Handle(picker, new PartyInviteMsg { Name = "Far" });
        world.Handle(far, new PartyAnswerMsg { Accept = true });
        // Far is moved beyond ShareRange along X, so only Near is within reach.
        far.X = GameWorld.ShareRange + 10f;
        long start = picker.Sheet.Inventory.Gold;
        // An 11 gold pile is dropped at the picker's feet.
        var gold = world.DropLoot(new LootDrop(null, 11), picker.X, picker.Z, null);

        world.Handle(picker, new PickupMsg { Id = gold.Id });

        // Eleven gold shared between the two in reach gives the picker 6 and Near 5; Far gets
        // none.
        Assert.Equal((start + 6, start + 5, start), (picker.Sheet.Inventory.Gold, near.Sheet.Inventory.Gold, far.Sheet.Inventory.Gold));
    }

    [Fact]
    public void KillGoldGoesStraightIntoThePartyBags()
    {
        var test = new TestWorld();
        var world = test.World();
        // Uses a dog already placed in the world rather than adding one.
        var dog = world.Monsters.First(m => m.Brain.Info.Id == "dog");
        var a = test.Join(world, "Ayla", x: dog.Brain.X, z: dog.Brain.Z);
        var b = test.Join(world, "Bern", x: dog.Brain.X, z: dog.Brain.Z);
        Party(world, a, b);
        long goldA = a.Sheet.Inventory.Gold, goldB = b.Sheet.Inventory.Gold;

        Kill(test, world, dog, a, b);

        // No gold pile lies within 2 units of the dog's spot, since party kill gold goes straight
        // into the bags.
        Assert.DoesNotContain(world.Loot, l => l.Drop.IsGold
            && MathF.Abs(l.X - dog.Brain.X) <= 2f && MathF.Abs(l.Z - dog.Brain.Z) <= 2f);
        // Both members gain gold.
        Assert.True(a.Sheet.Inventory.Gold > goldA && b.Sheet.Inventory.Gold > goldB);
    }

    [Fact]
    public void RolledDropsFollowTheMonsterTheGlobalRulesAndTheLevelWindow()
    {
        var alpha = MonsterData.Get("wolf_alpha");

        // The empty Script passes every chance and answers the top of every range; both
        // multipliers are 1 and the single party level equals the monster's.
        var drops = LootRules.Roll(alpha, 0f, 0f, new Script(), 1f, 1f, alpha.Level, [alpha.Level], false, true);

        // The first drop is gold at GoldMax, the top of its range.
        Assert.Equal(alpha.GoldMax, drops[0].Count);
        Assert.Null(drops[0].ItemId);
        // every chance passes: the monster's drops, then each active global rule
        Assert.Equal(["potion_hp", "necklace_bone", "sword_1", "chest_wood", "chest_key", "lens_insight"],
            drops.Skip(1).Select(d => d.ItemId).Distinct());
        // With every chance passing, the necklace gets one bonus per entry its slot offers, each
        // at High tier.
        var necklace = drops.Single(d => d.ItemId == "necklace_bone");
        Assert.Equal(ItemBonusDatabase.ForSlot("necklace").Count, necklace.Bonuses.Count);
        Assert.All(necklace.Bonuses, b => Assert.Equal((int)BonusTier.High, b.Tier));
        // With ranges answered at their top, the sword comes out at plus 2 and the potion stack at
        // 4.
        Assert.Equal(2, drops.Single(d => d.ItemId == "sword_1").Plus);
        Assert.Equal(4, drops.Single(d => d.ItemId == "potion_hp").Count);

        // a party far above the monster gets gold only
        var high = LootRules.Roll(alpha, 0f, 0f, new Script(), 1f, 1f, alpha.Level, [alpha.Level + LootRules.LevelBelow + 1], false, true);
        // A party level beyond alpha.Level plus LevelBelow leaves gold only, a single drop with no
        // item.
        Assert.Equal([null], high.Select(d => d.ItemId));
        // chances are rolled: a roll at 1 takes nothing
        var unlucky = LootRules.Roll(alpha, 0f, 0f, new Script(Enumerable.Repeat(0.99f, 20).ToArray()), 1f, 1f, alpha.Level, [alpha.Level], false, true);
        // Twenty rolls of 0.99 fail every chance, leaving only the gold.
        Assert.Single(unlucky);
    }

    [Fact]
    public void GearPlaceholdersResolveByTierAndClass()
    {
        // A gear placeholder resolves to the class's weapon of that tier; a tier with none gives
        // null.
        Assert.Equal("sword_2", ItemDatabase.Resolve("gear:Weapon:2", ClassId.Warrior));
        Assert.Equal("staff_2", ItemDatabase.Resolve("gear:Weapon:2", ClassId.Mage));
        Assert.Null(ItemDatabase.Resolve("gear:Weapon:9", ClassId.Warrior));
        // ResolveAny picks without a class from Next; a draw of 0.99 lands on staff_1.
        Assert.Equal("staff_1", ItemDatabase.ResolveAny("gear:Weapon:1", new Script([0.99f])));
        // A placeholder with no tier gives null, while a plain item id comes back unchanged.
        Assert.Null(ItemDatabase.ResolveAny("gear:Weapon", new Script()));
        Assert.Equal("potion_hp", ItemDatabase.ResolveAny("potion_hp", new Script()));
    }

    [Fact]
    public void DropIsRefusedForEmptyNoTradeAndChargedStacks()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Keeper");
        var bag = player.Sheet.Inventory;
        bag.Add("kingdom_change", 1);
        bag.AddExact("necklace_bone", 0);
        // Gives the necklace a charge of 5.
        bag[bag.Find("necklace_bone")]!.Charge = 5;

        // Cell 170 is expected to be empty.
        world.Handle(player, new DropItemMsg { Index = 170 });
        world.Handle(player, new DropItemMsg { Index = bag.Find("kingdom_change") });
        world.Handle(player, new DropItemMsg { Index = bag.Find("necklace_bone") });

        // The three refusals arrive in the order sent, and nothing reaches the ground.
        Assert.Equal(["drop_empty", "drop_no_trade", "drop_charged"], Codes(player));
        Assert.Empty(world.Loot);
        Assert.Equal(1, bag.CountOf("kingdom_change"));
    }

    [Fact]
    public void EquipIsRefusedForTheWrongClassAndTooLowALevel()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Warrior");
        var bag = player.Sheet.Inventory;
        bag.Add("staff_1", 1);
        bag.Add("sword_2", 1);

        world.Handle(player, new UseItemMsg { Index = bag.Find("staff_1") });
        world.Handle(player, new UseItemMsg { Index = bag.Find("sword_2") });

        // A warrior using a staff gets wrong_class and the tier-2 sword gets need_level; sword_1
        // stays worn and both items stay in the bag.
        Assert.Equal(["wrong_class", "need_level"], Codes(player));
        Assert.Equal("sword_1", player.Sheet.Equipment.Get(ItemSlot.Weapon));
        Assert.True(bag.Find("staff_1") >= 0 && bag.Find("sword_2") >= 0);
    }

    [Fact]
    public void EquippingSwapsTheWornPieceIntoTheFreedCell()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Swapper");
        var bag = player.Sheet.Inventory;
        // The first necklace, plus 0 with max_hp, is worn at once; the second, plus 1 with max_sp,
        // then goes into the bag.
        bag.AddExact("necklace_bone", 0, [new ItemBonus("max_hp", 0)]);
        world.Handle(player, new UseItemMsg { Index = bag.Find("necklace_bone") });
        bag.AddExact("necklace_bone", 1, [new ItemBonus("max_sp", 2)]);
        // Find now returns the only necklace left in the bag, the new one.
        int cell = bag.Find("necklace_bone");

        world.Handle(player, new UseItemMsg { Index = cell });

        var worn = player.Sheet.Equipment.GetItem(ItemSlot.Necklace);
        Assert.Equal((1, "max_sp"), (worn.Plus, worn.Bonuses.Single().Id));
        // The necklace taken off lands in the very cell the new one left.
        Assert.Equal("max_hp", bag[cell]!.Bonuses.Single().Id);
    }

    [Fact]
    public void UnequipIntoAFullBagKeepsThePieceWorn()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Packed");
        var bag = player.Sheet.Inventory;
        // AddExact returns false once there is no room, so the loop fills every free cell.
        while (bag.AddExact("necklace_bone", 0)) { }

        world.Handle(player, new UnequipMsg { Slot = "Weapon" });

        // With no free cell the unequip is refused and the weapon stays worn.
        Assert.Equal(["inventory_full"], Codes(player));
        Assert.Equal("sword_1", player.Sheet.Equipment.Get(ItemSlot.Weapon));
    }

    [Fact]
    public void PotionsShareOneCooldownAndAFullBarRefusesThem()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Sipper");
        var stats = player.Sheet.Stats;
        var bag = player.Sheet.Inventory;
        bag.Add("potion_hp_slow", 2);

        world.Handle(player, new UseItemMsg { Index = bag.Find("potion_sp") });
        Assert.Equal(3, bag.CountOf("potion_sp"));          // SP is full
        stats.TakeDamage(200);
        player.SinceCombat = 0f;                             // no natural regen for a while
        int hp = stats.Hp;
        // The slow potion is spent and heals over time, and the plain potion right after is
        // refused by the shared cooldown, so HP has not moved yet.
        world.Handle(player, new UseItemMsg { Index = bag.Find("potion_hp_slow") });
        world.Handle(player, new UseItemMsg { Index = bag.Find("potion_hp") });
        Assert.Equal((1, 5, hp), (bag.CountOf("potion_hp_slow"), bag.CountOf("potion_hp"), stats.Hp));

        test.Run(3f);                                        // 30 HP a second
        // The range of 80 to 100 brackets the 90 that three seconds would give.
        Assert.InRange(stats.Hp, hp + 80, hp + 100);
        // Once the cooldown has passed, a health potion is accepted and spent.
        world.Handle(player, new UseItemMsg { Index = bag.Find("potion_hp") });
        Assert.Equal(4, bag.CountOf("potion_hp"));
    }

    [Fact]
    public void BagPagesOpenWithTheExpansionUpToTheLast()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Packer");
        var bag = player.Sheet.Inventory;
        bag.Add("inventory_expand", 3);

        for (int i = 0; i < 3; i++) world.Handle(player, new UseItemMsg { Index = bag.Find("inventory_expand") });

        // The first two expansions open pages, and the third finds the bag already at Pages and is
        // kept.
        Assert.Equal(["inventory_expanded", "inventory_expanded", "inventory_max_pages"], Codes(player));
        Assert.Equal((Inventory.Pages, 1), (bag.UnlockedPages, bag.CountOf("inventory_expand")));
    }

    [Fact]
    public void MoveStacksLikeItemsSwapsOthersAndKeepsOutOfLockedPages()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Sorter");
        var bag = player.Sheet.Inventory;
        bag.Clear();
        bag.Set(0, new ItemStack("potion_hp", 5));
        bag.Set(1, new ItemStack("potion_hp", 7));
        // Cells 0 and 1 hold the same potion, cell 2 a different one.
        bag.Set(2, new ItemStack("potion_sp", 2));

        // The same item merges: 5 onto 7 makes 12 and empties cell 0.
        world.Handle(player, new MoveItemMsg { From = 0, To = 1 });
        Assert.Null(bag[0]);
        Assert.Equal(12, bag[1]!.Count);
        // Different items swap cells.
        world.Handle(player, new MoveItemMsg { From = 1, To = 2 });
        Assert.Equal(("potion_sp", "potion_hp"), (bag[1]!.ItemId, bag[2]!.ItemId));
        // Index Usable lies in a locked page, so the potion stays in cell 2.
        world.Handle(player, new MoveItemMsg { From = 2, To = bag.Usable });
        Assert.Equal("potion_hp", bag[2]!.ItemId);
    }

    [Fact]
    public void ChestsNeedTheirKeyAndGiveBackWhenThePrizeFindsNoRoom()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Locked");
        var bag = player.Sheet.Inventory;
        bag.Clear();
        bag.Add("chest_iron", 1);
        bag.Add("chest_key", 1);
        bag.Add("chest_wood", 2);
        while (bag.AddExact("necklace_bone", 0)) { }

        world.Handle(player, new UseItemMsg { Index = bag.Find("chest_iron") });
        world.Handle(player, new UseItemMsg { Index = bag.Find("chest_key") });
        world.Handle(player, new UseItemMsg { Index = bag.Find("chest_wood") });

        // The iron chest needs its key, the key used alone gives chest_key_drag, and the wood
        // chest's prize has no room; all three stacks stay.
        Assert.Equal(["chest_needs_key", "chest_key_drag", "inventory_full"], Codes(player));
        Assert.Equal((1, 1, 2), (bag.CountOf("chest_iron"), bag.CountOf("chest_key"), bag.CountOf("chest_wood")));

        // the key goes onto a locked chest only; both are spent, which frees the prize its room
        world.Handle(player, new ApplyItemMsg { Tool = bag.Find("chest_key"), Target = bag.Find("chest_wood") });
        world.Handle(player, new ApplyItemMsg { Tool = bag.Find("chest_key"), Target = bag.Find("chest_iron") });
        var codes = Codes(player);
        Assert.Equal("chest_wrong_target", codes[0]);
        Assert.StartsWith("chest_opened:", codes[1]);
        // Opening the iron chest spends both chest and key.
        Assert.Equal((0, 0), (bag.CountOf("chest_iron"), bag.CountOf("chest_key")));
    }

    [Fact]
    public void ChestDrawWalksTheWeights()
    {
        string Draw(int pick)
        {
            var bag = new Inventory();
            bag.Add("chest_wood", 1);
            // Weights are walked in order: with 6, 3 and 1, picks 1 to 6 give potion_hp, 7 to 9
            // potion_sp and 10 the necklace; pick feeds the first Range call and 1 the next.
            Assert.Equal(ChestOpenResult.Ok, ChestRules.OpenPlain(bag, 0, new Script(range: [pick, 1]), out var item, out var count));
            Assert.Equal(count, bag.CountOf(item!));
            return item!;
        }
        // chest_wood: potion_hp 6, potion_sp 3, necklace_bone 1
        Assert.Equal(["potion_hp", "potion_hp", "potion_sp", "potion_sp", "necklace_bone"],
            new[] { 1, 6, 7, 9, 10 }.Select(Draw));
    }

    [Fact]
    public void BonusValuesComeFromTheSlotTableAndTier()
    {
        // Values come from the slot's table: max_hp tier 2 is 200 on a necklace, tier 1 is 60 on a
        // bracelet, and a bonus the slot lacks gives 0.
        Assert.Equal(200f, ItemBonusDatabase.ValueOf(ItemSlot.Necklace, new ItemBonus("max_hp", 2)));
        Assert.Equal(60f, ItemBonusDatabase.ValueOf(ItemSlot.Bracelet, new ItemBonus("max_hp", 1)));
        Assert.Equal(0f, ItemBonusDatabase.ValueOf(ItemSlot.Bracelet, new ItemBonus("max_sp", 2)));
        Assert.Equal(0f, ItemBonusDatabase.ValueOf(ItemSlot.Belt, new ItemBonus("max_hp", 2)));
        // the count roll: weights 45/30/15/7/3 for none to four, never more than the slot offers
        Assert.Empty(ItemBonusDatabase.Roll(ItemSlot.Necklace, new Script(range: [45])));
        // 46 passes into the weight for one bonus; 0 and 1 feed the following Range calls.
        Assert.Single(ItemBonusDatabase.Roll(ItemSlot.Necklace, new Script(range: [46, 0, 1])));
        // 100, the top, asks for four, but a bracelet offers only two, so two distinct bonuses
        // come back.
        Assert.Equal(2, ItemBonusDatabase.Roll(ItemSlot.Bracelet, new Script(range: [100])).Select(b => b.Id).Distinct().Count());
    }

    [Fact]
    public void StatSpendWithoutPointsChangesNothing()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Poor");
        Assert.Equal(0, player.Sheet.Stats.StatPoints);

        world.Handle(player, new StatSpendMsg { Attribute = StatAttribute.Vitality });
        // Neither spend, the second with attribute value 9, changes Vitality or sends a sheet.
        world.Handle(player, new StatSpendMsg { Attribute = (StatAttribute)9 });

        Assert.Equal(0, player.Sheet.Stats.Vitality);
        Assert.Empty(TestWorld.Drain(player).OfType<SheetMsg>());
    }

    [Fact]
    public void ShowItemNeedsALensAndGearAndStaysOutOfPartyChat()
    {
        var test = new TestWorld();
        var world = test.World();
        var shower = test.Join(world, "Shower");
        var stranger = test.Join(world, "Stranger", x: 4f);
        var mate = test.Join(world, "Mate", x: 4f);
        Party(world, shower, mate);

        // Without a lens, showing is refused first.
        world.Handle(shower, new ShowItemMsg { Equipped = true, Slot = "Weapon" });
        Assert.Equal(["link_no_lens"], Codes(shower));

        shower.Sheet.Inventory.Add("lens_insight", 1);
        world.Handle(shower, new ShowItemMsg { Index = shower.Sheet.Inventory.Find("potion_hp") });
        world.Handle(shower, new ShowItemMsg { Equipped = true, Slot = "Boots" });
        // With a lens, both a potion and the Boots slot are refused as not gear.
        Assert.Equal(["link_not_gear", "link_not_gear"], Codes(shower));

        TestWorld.Drain(stranger);
        // Asked for party chat, the link still goes out in normal chat, so the stranger nearby
        // sees it.
        world.Handle(shower, new ShowItemMsg { Equipped = true, Slot = "Weapon", Channel = ChatChannel.Party });
        var line = TestWorld.Drain(stranger).OfType<ChatMsg>().Single();
        Assert.Equal((ChatChannel.Normal, "sword_1"), (line.Channel, line.Link!.ItemId));
        // The lens is spent.
        Assert.Equal(0, shower.Sheet.Inventory.CountOf("lens_insight"));
    }
}
