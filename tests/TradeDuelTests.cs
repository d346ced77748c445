/*
 * Checks player-to-player trading and duels. One trade runs end to end through the running server.
 * The rest run against a world built in-process, where GameWorld.Handle is called directly with
 * client messages. Each test then empties the players' outboxes and matches the notices, error
 * codes and state messages the world queued, in order. Running the host's ticks moves timed steps
 * forward, such as invite expiry, the duel countdown and range checks. OpenTrade and Duelist give
 * each test a known starting state: a trade already open with empty outboxes, or a player at the
 * minimum PvP level out in the field.
 */
namespace Obverio.Tests;

/// <summary>
/// Joining the "server" collection gives this class the shared ServerFixture, and xUnit does not
/// run its tests in parallel with other classes in that collection.
/// </summary>
[Collection("server")]
public class TradeDuelTests(ServerFixture server)
{
    [Fact]
    public async Task TwoPlayersTradePotionsForGold()
    {
        // EnterNewAsync gives a connected client and the sheet of the character it entered. Only
        // the seller's sheet is needed here, to find the slot of its health potion stack.
        var (seller, sold) = await server.EnterNewAsync("Tradella");
        var (buyer, _) = await server.EnterNewAsync("Tradomir");
        int potions = sold.Sheet.Inventory.Single(s => s.ItemId == "potion_hp").Slot;

        await seller.SendAsync(new TradeRequestMsg { Name = "Tradomir" });
        Assert.Equal("Tradella", (await buyer.ExpectAsync<TradeInviteMsg>()).From);
        await buyer.SendAsync(new TradeAnswerMsg { Accept = true });
        // The seller only learns that the trade is open from a TradeStateMsg with Open set, and
        // its Partner names the buyer.
        Assert.Equal("Tradomir", (await seller.ExpectAsync<TradeStateMsg>(m => m.Open)).Partner);

        await seller.SendAsync(new TradeItemMsg { Index = potions });
        await buyer.SendAsync(new TradeGoldMsg { Gold = 300 });
        // Waits until the seller's view shows both offers, so that both ready messages apply to
        // the final terms.
        await seller.ExpectAsync<TradeStateMsg>(m => m.Theirs.Gold == 300 && m.Mine.Items.Count == 1);
        await seller.SendAsync(new TradeReadyMsg());
        await buyer.SendAsync(new TradeReadyMsg());

        // Both sides get "done" and then a fresh SheetMsg, which is read in that order from each
        // outbox.
        Assert.Equal("done", (await buyer.ExpectAsync<TradeNoticeMsg>()).Code);
        Assert.Equal("done", (await seller.ExpectAsync<TradeNoticeMsg>()).Code);
        var bought = (await buyer.ExpectAsync<SheetMsg>()).Sheet;
        Assert.Equal(CharacterSheet.StartGold - 300, bought.Gold);
        // A new character's health potion stack holds 5, as the locking test asserts. So the
        // buyer's 5 plus the seller's whole stack of 5 gives the 10 counted here.
        Assert.Equal(10, bought.Inventory.Where(s => s.ItemId == "potion_hp").Sum(s => s.Count));
        var paid = (await seller.ExpectAsync<SheetMsg>()).Sheet;
        Assert.Equal(CharacterSheet.StartGold + 300, paid.Gold);
        Assert.DoesNotContain(paid.Inventory, s => s.ItemId == "potion_hp");
        await seller.CloseAsync();
        await buyer.CloseAsync();
    }

    [Fact]
    public void DuelGoesFromChallengeThroughCountdownAndFightToTheLoser()
    {
        var test = new TestWorld();
        var world = test.World();
        // Duelist places both at x −150, so z 100 and 102 put them 2 units apart.
        var a = Duelist(test, world, "Duelara", 100f);
        var b = Duelist(test, world, "Duelbert", 102f);

        world.Handle(a, new DuelRequestMsg { Name = "Duelbert" });
        Assert.Contains(TestWorld.Drain(b), m => m is DuelInviteMsg { From: "Duelara" });
        world.Handle(b, new DuelAnswerMsg { Accept = true });
        Assert.Contains(TestWorld.Drain(a), m => m is DuelStateMsg { Phase: "countdown", Partner: "Duelbert" });
        // The countdown lasts PvpConfig.DuelStartSeconds. The extra 2.5 s of ticks lets the host
        // switch the duel to the fight phase before b is checked.
        test.Run(PvpConfig.DuelStartSeconds + 2.5f);
        Assert.Contains(TestWorld.Drain(b), m => m is DuelStateMsg { Phase: "fight" });

        // Leaves b at 1 HP, so the first blow that lands ends the duel. The loop tries up to 30
        // attacks, half a second apart, and stops as soon as b.Duel is cleared.
        b.Sheet.Stats.TakeDamage(b.Sheet.Stats.Hp - 1);
        for (int i = 0; i < 30 && b.Duel != null; i++)
        {
            world.Handle(a, new AttackMsg { Target = b.Id });
            test.Run(0.5f);
        }
        // Losing a duel is not a death: b stays alive, and the winner's Duel is cleared as well.
        Assert.Contains(TestWorld.Drain(a), m => m is DuelEndMsg { Code: "won", Won: true, Partner: "Duelbert" });
        Assert.Contains(TestWorld.Drain(b), m => m is DuelEndMsg { Code: "lost", Won: false });
        Assert.False(b.Dead);
        Assert.Null(a.Duel);
    }

    [Fact]
    public void TradeRequestIsRefusedWithTheReason()
    {
        var test = new TestWorld();
        var world = test.World();
        // All of them join at z 22, so the x offsets alone set the distances. 11 units is refused
        // as "far", while 1 to 3 units are in reach.
        var a = test.Join(world, "Asker");
        var far = test.Join(world, "Farah", x: 11f);
        var dead = test.Join(world, "Dedric", x: 1f);
        var c = test.Join(world, "Busby", x: 2f);
        var d = test.Join(world, "Dealer", x: 3f);
        // Taking all of its Hp leaves this character dead.
        dead.Sheet.Stats.TakeDamage(dead.Sheet.Stats.Hp);
        // The dealer's own request leaves its target with a pending invite, which makes that
        // target "busy" for the asker.
        world.Handle(d, new TradeRequestMsg { Name = "Busby" });

        // Each refused request yields one TradeNoticeMsg to the asker, in request order. None of
        // them opens a trade for the asker or sends an invite to the far player.
        foreach (var name in new[] { "Nobody", "Farah", "Dedric", "Busby" })
            world.Handle(a, new TradeRequestMsg { Name = name });

        Assert.Equal(["not_found", "far", "dead", "busy"], TestWorld.Drain(a).OfType<TradeNoticeMsg>().Select(m => m.Code));
        Assert.Null(a.Trade);
        Assert.Empty(TestWorld.Drain(far).OfType<TradeInviteMsg>());
    }

    [Fact]
    public void InviteEndsOnDeclineCancelAndExpiry()
    {
        var test = new TestWorld();
        var world = test.World();
        var a = test.Join(world, "Inviter");
        var b = test.Join(world, "Invitee", x: 2f);

        world.Handle(a, new TradeRequestMsg { Name = "Invitee" });
        // A decline tells the inviter who declined. The invitee only gets TradeInviteEndMsg to
        // close its prompt, with no notice.
        world.Handle(b, new TradeAnswerMsg { Accept = false });
        Assert.Contains(TestWorld.Drain(a), m => m is TradeNoticeMsg { Code: "declined", Name: "Invitee" });
        var declined = TestWorld.Drain(b);
        Assert.Contains(declined, m => m is TradeInviteEndMsg);
        Assert.DoesNotContain(declined, m => m is TradeNoticeMsg);

        world.Handle(a, new TradeRequestMsg { Name = "Invitee" });
        // Cancelling a pending invite tells the invitee who withdrew it.
        world.Handle(a, new TradeCancelMsg());
        Assert.Contains(TestWorld.Drain(b), m => m is TradeNoticeMsg { Code: "cancelled", Name: "Inviter" });

        world.Handle(a, new TradeRequestMsg { Name = "Invitee" });
        // One second before TradeRules.InviteSeconds the invite still sits on b. Two seconds later
        // it has expired: b.Trade is cleared, the inviter gets "expired", and the invitee's prompt
        // is closed.
        test.Run(TradeRules.InviteSeconds - 1f);
        Assert.NotNull(b.Trade);
        test.Run(2f);
        Assert.Null(b.Trade);
        Assert.Contains(TestWorld.Drain(a), m => m is TradeNoticeMsg { Code: "expired" });
        Assert.Contains(TestWorld.Drain(b), m => m is TradeInviteEndMsg);
    }

    [Fact]
    public void OfferRulesRefuseBadItemsAndGoldAndChangesClearReady()
    {
        var (_, world, a, b) = OpenTrade();
        var bag = a.Sheet.Inventory;
        // The rename card is the item that the trade refuses with "no_trade".
        bag.Add("rename_card");
        int potions = bag.Find("potion_hp");
        // Picks the first slot whose OwnerOf is negative, which this test treats as empty.
        int empty = Enumerable.Range(0, Inventory.Size).First(i => bag.OwnerOf(i) < 0);

        // Four refusals in order: an empty slot gives "no_item", the card gives "no_trade", and
        // both negative gold and more gold than held give "gold".
        world.Handle(a, new TradeItemMsg { Index = empty });
        world.Handle(a, new TradeItemMsg { Index = bag.Find("rename_card") });
        world.Handle(a, new TradeGoldMsg { Gold = -5 });
        world.Handle(a, new TradeGoldMsg { Gold = bag.Gold + 1 });
        Assert.Equal(["no_item", "no_trade", "gold", "gold"], TestWorld.Drain(a).OfType<TradeNoticeMsg>().Select(m => m.Code));

        // Offering the same slot twice keeps a single entry.
        world.Handle(a, new TradeItemMsg { Index = potions });
        world.Handle(a, new TradeItemMsg { Index = potions });
        Assert.Single(a.Trade!.OfferFrom.Items);
        // After b readies, a change to a's gold leaves the Ready flag read through b's trade
        // cleared.
        world.Handle(b, new TradeReadyMsg());
        world.Handle(a, new TradeGoldMsg { Gold = 40 });
        Assert.False(b.Trade!.OfferTo.Ready);
        // Setting Add to false withdraws the slot from the offer, which leaves it empty again.
        world.Handle(a, new TradeItemMsg { Index = potions, Add = false });
        Assert.Empty(a.Trade.OfferFrom.Items);

        // Adds MaxItems + 1 swords, each in its own slot. The drain leaves only the replies to the
        // offers below.
        for (int i = 0; i < TradeRules.MaxItems + 1; i++) bag.AddExact("sword_1", 0);
        TestWorld.Drain(a);
        for (int i = 0; i < Inventory.Size; i++)
            if (bag[i]?.ItemId == "sword_1") world.Handle(a, new TradeItemMsg { Index = i });
        // The first MaxItems swords are accepted and the last is refused as "too_many". The
        // partner's latest state shows the capped list.
        Assert.Equal(TradeRules.MaxItems, a.Trade.OfferFrom.Items.Count);
        Assert.Contains(TestWorld.Drain(a), m => m is TradeNoticeMsg { Code: "too_many" });
        Assert.Equal(TradeRules.MaxItems, TestWorld.Drain(b).OfType<TradeStateMsg>().Last().Theirs.Items.Count);
    }

    [Fact]
    public void OpenTradeLocksItemMessagesButNotAPendingInvite()
    {
        var test = new TestWorld();
        var world = test.World();
        var a = test.Join(world, "Locky");
        var b = test.Join(world, "Lockmate", x: 2f);
        // While the invite is only pending, dropping an item is not refused as "locked".
        world.Handle(a, new TradeRequestMsg { Name = "Lockmate" });
        world.Handle(a, new DropItemMsg { Index = a.Sheet.Inventory.Find("potion_sp") });
        Assert.DoesNotContain(TestWorld.Drain(a), m => m is TradeNoticeMsg { Code: "locked" });

        // Once b accepts, using an item and moving it are both refused as "locked". The stack
        // keeps its 5 potions, and messages unrelated to items, like Ping, are still answered.
        world.Handle(b, new TradeAnswerMsg { Accept = true });
        int potions = a.Sheet.Inventory.Find("potion_hp");
        world.Handle(a, new UseItemMsg { Index = potions });
        world.Handle(a, new MoveItemMsg { From = potions, To = Inventory.Size - 1 });
        Assert.Equal(2, TestWorld.Drain(a).Count(m => m is TradeNoticeMsg { Code: "locked" }));
        Assert.Equal(5, a.Sheet.Inventory[potions]!.Count);
        world.Handle(a, new PingMsg { T = 1 });
        Assert.Contains(TestWorld.Drain(a), m => m is PongMsg);
    }

    [Fact]
    public void OpenTradeEndsWhenApartChangedOrLeft()
    {
        var (test, world, a, b) = OpenTrade();
        // a stands at x 0, so moving b past TradeRules.KeepRange ends the trade on the next tick.
        // a hears "far" with b's name, and b gets a closed TradeStateMsg.
        b.X = TradeRules.KeepRange + 1f;
        test.Run(0.1f);
        Assert.Contains(TestWorld.Drain(a), m => m is TradeNoticeMsg { Code: "far", Name: "Bea" });
        Assert.Contains(TestWorld.Drain(b), m => m is TradeStateMsg { Open: false });

        (test, world, a, b) = OpenTrade();
        // Removing an offered item from the bag outside the trade ends the trade as "changed" on
        // the next tick.
        world.Handle(a, new TradeItemMsg { Index = a.Sheet.Inventory.Find("potion_hp") });
        a.Sheet.Inventory.RemoveItems("potion_hp", 1);
        test.Run(0.1f);
        Assert.Contains(TestWorld.Drain(b), m => m is TradeNoticeMsg { Code: "changed" });
        Assert.Null(a.Trade);

        (test, world, a, b) = OpenTrade();
        // The same change is also caught when the partner readies, without any tick in between.
        world.Handle(b, new TradeItemMsg { Index = b.Sheet.Inventory.Find("potion_sp") });
        b.Sheet.Inventory.RemoveItems("potion_sp", 1);
        world.Handle(b, new TradeReadyMsg());
        Assert.Contains(TestWorld.Drain(a), m => m is TradeNoticeMsg { Code: "changed" });

        (test, world, a, b) = OpenTrade();
        // Leaving the world ends the trade at once for the partner, with reason "left".
        world.Leave(a);
        Assert.Contains(TestWorld.Drain(b), m => m is TradeNoticeMsg { Code: "left", Name: "Abe" });
        Assert.Null(b.Trade);
    }

    [Fact]
    public void SwapIsAllOrNothingOnAFullBagOrTheGoldCap()
    {
        var (_, world, a, b) = OpenTrade();
        // Fills b's bag until AddExact reports false.
        while (b.Sheet.Inventory.AddExact("sword_1", 0)) { }
        var sword = Enumerable.Range(0, Inventory.Size).First(i => b.Sheet.Inventory[i]?.ItemId == "sword_1");
        a.Sheet.Inventory.AddExact("staff_1", 0);
        world.Handle(a, new TradeItemMsg { Index = a.Sheet.Inventory.Find("staff_1") });
        world.Handle(b, new TradeItemMsg { Index = sword });
        world.Handle(b, new TradeItemMsg { Index = b.Sheet.Inventory.Find("potion_hp") });
        // b can still take the staff because b gives away a sword and a potion stack in the same
        // swap, so it completes and each item lands on the other side.
        world.Handle(a, new TradeReadyMsg());
        world.Handle(b, new TradeReadyMsg());
        Assert.Contains(TestWorld.Drain(a), m => m is TradeNoticeMsg { Code: "done" });
        Assert.Equal(1, a.Sheet.Inventory.CountOf("sword_1"));
        Assert.Equal(1, b.Sheet.Inventory.CountOf("staff_1"));

        (_, world, a, b) = OpenTrade();
        // The second case: b's bag is full and b gives nothing, so there is no room for the staff.
        while (b.Sheet.Inventory.AddExact("sword_1", 0)) { }
        a.Sheet.Inventory.AddExact("staff_1", 0);
        world.Handle(a, new TradeItemMsg { Index = a.Sheet.Inventory.Find("staff_1") });
        world.Handle(a, new TradeGoldMsg { Gold = 100 });
        world.Handle(a, new TradeReadyMsg());
        world.Handle(b, new TradeReadyMsg());
        // The swap is refused with "full_self" to b and "full_other" to a. The trade stays open
        // with a's ready cleared, and a keeps both the staff and its gold.
        Assert.Contains(TestWorld.Drain(b), m => m is TradeNoticeMsg { Code: "full_self" });
        Assert.Contains(TestWorld.Drain(a), m => m is TradeNoticeMsg { Code: "full_other", Name: "Bea" });
        Assert.NotNull(a.Trade);
        Assert.False(a.Trade!.OfferFrom.Ready);
        Assert.Equal((1, CharacterSheet.StartGold), (a.Sheet.Inventory.CountOf("staff_1"), a.Sheet.Inventory.Gold));

        (_, world, a, b) = OpenTrade();
        // The third case: b holds exactly TradeRules.MaxGold, so even 1 gold more is refused as
        // "gold_cap", and a keeps its starting gold.
        b.Sheet.Inventory.AddGold(TradeRules.MaxGold - b.Sheet.Inventory.Gold);
        world.Handle(a, new TradeGoldMsg { Gold = 1 });
        world.Handle(a, new TradeReadyMsg());
        world.Handle(b, new TradeReadyMsg());
        Assert.Contains(TestWorld.Drain(a), m => m is TradeNoticeMsg { Code: "gold_cap" });
        Assert.Equal(CharacterSheet.StartGold, a.Sheet.Inventory.Gold);
    }

    [Fact]
    public void DuelRequestIsRefusedWithTheReason()
    {
        var test = new TestWorld();
        var world = test.World();
        var a = Duelist(test, world, "Ruler", 100f);
        // This character is joined without Duelist, so it keeps a new character's level and is
        // refused as "duel_level". It stands 2 units from a.
        var low = test.Join(world, "Lowe", x: -148f, z: 100f);
        // x 0, z 22 puts this character inside the town's safe zone.
        var town = Duelist(test, world, "Towny", 22f, x: 0f);
        // Stands one unit beyond PvpConfig.DuelMaxDistance from a.
        var far = Duelist(test, world, "Farley", 100f + PvpConfig.DuelMaxDistance + 1f);
        Duelist(test, world, "Busch", 102f);
        Duelist(test, world, "Tradd", 104f);
        // A pending duel invite makes its target "duel_busy", and a pending trade invite makes its
        // target "duel_locked".
        world.Handle(Duelist(test, world, "Otto", 106f), new DuelRequestMsg { Name = "Busch" });
        world.Handle(Duelist(test, world, "Trina", 104f), new TradeRequestMsg { Name = "Tradd" });

        foreach (var name in new[] { "Nobody", "Lowe", "Towny", "Farley", "Busch", "Tradd" })
            world.Handle(a, new DuelRequestMsg { Name = name });

        // Duel refusals come back as ErrorMsg codes, not trade notices, in request order.
        Assert.Equal(["duel_not_found", "duel_level", "pvp_safe_zone", "duel_far", "duel_busy", "duel_locked"],
            TestWorld.Drain(a).OfType<ErrorMsg>().Select(m => m.Code));
        Assert.Null(a.Duel);
        Assert.Empty(new[] { low, town, far }.SelectMany(TestWorld.Drain).OfType<DuelInviteMsg>());
    }

    [Fact]
    public void DuelInviteEndsOnDeclineCancelAndExpiry()
    {
        var test = new TestWorld();
        var world = test.World();
        var a = Duelist(test, world, "Chall", 100f);
        var b = Duelist(test, world, "Targa", 102f);

        world.Handle(a, new DuelRequestMsg { Name = "Targa" });
        // A DuelCancelMsg from the target declines the pending invite: the challenger gets
        // "declined", and the target gets no DuelEndMsg.
        world.Handle(b, new DuelCancelMsg());
        Assert.Contains(TestWorld.Drain(a), m => m is DuelEndMsg { Code: "declined", Partner: "Targa" });
        Assert.DoesNotContain(TestWorld.Drain(b), m => m is DuelEndMsg);

        world.Handle(a, new DuelRequestMsg { Name = "Targa" });
        // A cancel from the challenger withdraws the invite, so the target only gets its prompt
        // closed.
        world.Handle(a, new DuelCancelMsg());
        var withdrawn = TestWorld.Drain(b);
        Assert.Contains(withdrawn, m => m is DuelInviteEndMsg);
        Assert.DoesNotContain(withdrawn, m => m is DuelEndMsg);

        world.Handle(a, new DuelRequestMsg { Name = "Targa" });
        // Once the invite has expired, a late accept from b starts nothing.
        test.Run(PvpConfig.DuelRequestSeconds + 0.5f);
        Assert.Null(b.Duel);
        Assert.Contains(TestWorld.Drain(a), m => m is DuelEndMsg { Code: "expired" });
        world.Handle(b, new DuelAnswerMsg { Accept = true });
        Assert.Null(b.Duel);
    }

    [Fact]
    public void ActiveDuelLocksLeavingAndHoldsBlowsUntilTheFight()
    {
        var test = new TestWorld();
        var world = test.World();
        var a = Duelist(test, world, "Lockin", 100f);
        var b = Duelist(test, world, "Lockout", 102f);
        // A third player from another kingdom, standing near b.
        var c = Duelist(test, world, "Thirdy", 103f, KingdomId.Red);
        test.Run(6f);
        // While the duel is only requested, a logout request is not refused. It is cancelled again
        // before b accepts.
        world.Handle(a, new DuelRequestMsg { Name = "Lockout" });
        world.Handle(a, new LeaveRequestMsg { Kind = SessionRules.Logout });
        Assert.DoesNotContain(TestWorld.Drain(a), m => m is ErrorMsg { Code: "duel_locked" });
        world.Handle(a, new LeaveCancelMsg());
        world.Handle(b, new DuelAnswerMsg { Accept = true });
        TestWorld.Drain(a);

        // After acceptance the duel is in its countdown. Logout and trade are both "duel_locked",
        // a's blow on b gets "pvp_duel_wait", c's blow on a duellist gets "pvp_duel_other", and
        // b's HP is unchanged.
        world.Handle(a, new LeaveRequestMsg { Kind = SessionRules.Logout });
        world.Handle(a, new TradeRequestMsg { Name = "Lockout" });
        int hp = b.Sheet.Stats.Hp;
        world.Handle(a, new AttackMsg { Target = b.Id });
        world.Handle(c, new AttackMsg { Target = b.Id });
        Assert.Equal(["duel_locked", "duel_locked", "pvp_duel_wait"], TestWorld.Drain(a).OfType<ErrorMsg>().Select(m => m.Code));
        Assert.Contains(TestWorld.Drain(c), m => m is ErrorMsg { Code: "pvp_duel_other" });
        Assert.Equal(hp, b.Sheet.Stats.Hp);
    }

    [Fact]
    public void DuelEndsWithoutWinnerWhenApartInTownOrLeft()
    {
        // Each case breaks the duel during its countdown in its own way, acting on b. One tick
        // then ends it with that code, and a gets no win.
        foreach (var (code, part) in new (string, Action<GameWorld, ServerPlayer>)[]
        {
            ("far", (_, p) => p.Z = 100f + PvpConfig.DuelMaxDistance + 1f),
            ("safe_zone", (_, p) => (p.X, p.Z) = MapLevels.TownStart),
            ("left", (w, p) => w.Leave(p)),
        })
        {
            var test = new TestWorld();
            var world = test.World();
            var a = Duelist(test, world, "Endo", 100f);
            var b = Duelist(test, world, "Endra", 102f);
            world.Handle(a, new DuelRequestMsg { Name = "Endra" });
            world.Handle(b, new DuelAnswerMsg { Accept = true });
            part(world, b);
            test.Run(0.1f);
            Assert.Contains(TestWorld.Drain(a), m => m is DuelEndMsg { Won: false } end && end.Code == code);
            Assert.Null(a.Duel);
        }
    }

    /// <summary>Abe and Bea side by side with a trade open between them.</summary>
    private static (TestWorld Test, GameWorld World, ServerPlayer A, ServerPlayer B) OpenTrade()
    {
        // b stands 2 units from a. Both outboxes are then emptied so each test sees only its own
        // messages.
        var test = new TestWorld();
        var world = test.World();
        var a = test.Join(world, "Abe");
        var b = test.Join(world, "Bea", x: 2f);
        world.Handle(a, new TradeRequestMsg { Name = "Bea" });
        world.Handle(b, new TradeAnswerMsg { Accept = true });
        TestWorld.Drain(a);
        TestWorld.Drain(b);
        return (test, world, a, b);
    }

    /// <summary>A player at duel level, by default out in the field away from the town's safe
    /// circle (radius 56) and the monster zones.</summary>
    private static ServerPlayer Duelist(TestWorld test, GameWorld world, string name, float z,
        KingdomId? kingdom = null, float x = -150f)
    {
        var player = test.Join(world, name, kingdom: kingdom, x: x, z: z);
        // The stats are exported, given PvpConfig.MinPvpLevel, and imported back for the sheet's
        // class.
        var stats = player.Sheet.Stats.Export();
        stats.Level = PvpConfig.MinPvpLevel;
        player.Sheet.Stats.Import(player.Sheet.Class, stats);
        return player;
    }
}
