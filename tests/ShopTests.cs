/*
 * Tests the shop, upgrade, item-use, storage, kingdom-change, rename and item-shop jobs at three
 * depths. ShopTests talks to the real server process over a socket, so it waits for the sheet or
 * storage messages that follow each request. ShopWorldTests builds a world in-process through
 * TestWorld: each Send hands one message to the world, runs it for 0.1 s and drains what the
 * player was sent, and the asserts read the answers and the sheet directly. ItemShopPaidTests
 * builds a WorldHost with a Billing whose balance the test sets, and advances it by Tick.
 */
namespace Obverio.Tests;

/// <summary>The shop jobs through the real server: the NPC shop and the storage.</summary>
[Collection("server")]
public class ShopTests(ServerFixture server)
{
    [Fact]
    public async Task ShopBuyAndSellChangeGoldAndBag()
    {
        var (client, welcome) = await server.EnterNewAsync("Marta");
        long gold = welcome.Sheet.Gold;
        await client.SendAsync(new ShopBuyMsg { ItemId = "potion_hp" });
        // Waits for the first sheet whose gold differs from the welcome gold, which skips sheets
        // sent before the purchase is applied; the asserted potion price is 50.
        var bought = (await client.ExpectAsync<SheetMsg>(s => s.Sheet.Gold != gold)).Sheet;
        Assert.Equal(gold - 50, bought.Gold);

        await client.SendAsync(new ShopSellMsg { Index = bought.Inventory.First(s => s.ItemId == "potion_hp").Slot });
        var sold = (await client.ExpectAsync<SheetMsg>(s => s.Sheet.Gold != bought.Gold)).Sheet;
        // Selling the slot gives back 6 × 20 = 120 gold and leaves no potion_hp at all, so the
        // whole stack at that slot is sold.
        Assert.Equal(bought.Gold + 6 * 20, sold.Gold);
        Assert.DoesNotContain(sold.Inventory, s => s.ItemId == "potion_hp");
        await client.CloseAsync();
    }

    [Fact]
    public async Task StorageKeepsWhatIsDepositedBehindItsPin()
    {
        var (client, welcome) = await server.EnterNewAsync("Stella");
        // The starting bag holds potion_sp, and the deposit below expects a stack of 3 of them to
        // land at storage slot 3.
        int potions = welcome.Sheet.Inventory.First(s => s.ItemId == "potion_sp").Slot;
        await client.SendAsync(new StorageCreateMsg { Pin = "4711" });
        var created = (await client.ExpectAsync<StorageStateMsg>()).View;
        Assert.True(created.Exists && created.Unlocked);
        Assert.Equal(welcome.Sheet.Gold - StorageRules.CreateCost,
            (await client.ExpectAsync<SheetMsg>(s => s.Sheet.Gold != welcome.Sheet.Gold)).Sheet.Gold);

        await client.SendAsync(new StorageDepositMsg { From = potions, To = 3 });
        Assert.Equal((3, "potion_sp", 3), (await client.ExpectAsync<StorageStateMsg>()).View.Items.Select(s => (s.Slot, s.ItemId, s.Count)).Single());
        await client.SendAsync(new StorageMoveMsg { From = 3, To = 7 });
        Assert.Equal(7, (await client.ExpectAsync<StorageStateMsg>()).View.Items.Single().Slot);
        // Closing locks the storage again, and the locked view lists no items even though the
        // stack is still stored, as the withdraw after unlocking shows.
        await client.SendAsync(new StorageCloseMsg());
        var closed = (await client.ExpectAsync<StorageStateMsg>()).View;
        Assert.False(closed.Unlocked);
        Assert.Empty(closed.Items);

        await client.SendAsync(new StorageUnlockMsg { Pin = "4711" });
        Assert.True((await client.ExpectAsync<StorageStateMsg>()).View.Unlocked);
        await client.SendAsync(new StorageWithdrawMsg { From = 7 });
        Assert.Empty((await client.ExpectAsync<StorageStateMsg>()).View.Items);
        // The withdrawn stack comes back to the bag as one stack of 3.
        Assert.Contains((await client.ExpectAsync<SheetMsg>(s => s.Sheet.Inventory.Any(i => i.ItemId == "potion_sp"))).Sheet.Inventory,
            s => s.ItemId == "potion_sp" && s.Count == 3);
        await client.CloseAsync();
    }
}

/// <summary>The shop jobs and the rules they rest on, in worlds built as the server builds them.</summary>
public class ShopWorldTests
{
    private readonly TestWorld _test = new();
    private readonly GameWorld _world;
    private readonly ServerPlayer _player;

    public ShopWorldTests()
    {
        _world = _test.World();
        _player = _test.Join(_world, "Smitty");
        // Drain clears the messages sent on joining, so each Send returns only the answers to its
        // own message.
        TestWorld.Drain(_player);
    }

    private Inventory Bag => _player.Sheet.Inventory;

    /// <summary>
    /// Find returns a slot holding the item; if the bag already held that item, this may be the
    /// earlier stack rather than where the new items went.
    /// </summary>
    private int Put(string itemId, int count = 1)
    {
        Bag.Add(itemId, count);
        return Bag.Find(itemId);
    }

    private List<ServerMsg> Send(ClientMsg message)
    {
        _world.Handle(_player, message);
        _test.Run(0.1f);
        return TestWorld.Drain(_player);
    }

    /// <summary>
    /// Confirmations such as socket_ok or rename_ok also arrive as ErrorMsg codes, so this returns
    /// the last code of either kind, or null when none came.
    /// </summary>
    private string? Error(ClientMsg message) => Send(message).OfType<ErrorMsg>().LastOrDefault()?.Code;

    /// <summary>
    /// Single throws unless exactly one storage state came back.
    /// </summary>
    private StorageView View(ClientMsg message) => Send(message).OfType<StorageStateMsg>().Single().View;

    [Fact]
    public void UpgradeAtTheSmithPaysTheStepAndRaisesThePlus()
    {
        int helmet = Put("helmet_1");
        Put("upgrade_stone", 3);
        long gold = Bag.Gold;
        var result = Send(new UpgradeMsg { Index = helmet }).OfType<UpgradeResultMsg>().Single();
        Assert.Equal(("success", "helmet_1", 1), (result.Result, result.ItemId, result.Plus));
        Assert.Equal(1, Bag[helmet]!.Plus);
        // A +0 to +1 step costs 100 gold and one upgrade_stone, leaving 2 of the 3 stones.
        Assert.Equal(gold - 100, Bag.Gold);
        Assert.Equal(2, Bag.CountOf("upgrade_stone"));
    }

    [Fact]
    public void AWrenchChestIsAnsweredWithItsCreditStillPending()
    {
        var chest = Send(new UseItemMsg { Index = Put("wrench_chest") }).OfType<WrenchChestMsg>().Single();
        // The answer reports amount 0 and pending, while the sheet holds one pending credit of
        // 100.
        Assert.Equal((0, true), (chest.Amount, chest.Pending));
        Assert.Equal(100, _player.Sheet.PendingWrenches.Single().Amount);
    }

    [Fact]
    public void ApplyItemSocketsRefinesEnchantsForgesAndOpensChests()
    {
        int helmet = Put("helmet_1");
        Assert.Equal("socket_ok", Error(new ApplyItemMsg { Tool = Put("gem_jade"), Target = helmet }));
        Assert.Equal("refine_ok", Error(new ApplyItemMsg { Tool = Put("refiner"), Target = helmet }));
        Assert.Equal("enchant_ok", Error(new ApplyItemMsg { Tool = Put("enchant_add"), Target = helmet }));
        // The gem takes a socket entry and the refiner adds one more, in that order, while the
        // enchant adds exactly one rolled bonus.
        Assert.Equal(["gem.gem_jade", SocketRules.AddId], Bag[helmet]!.Bonuses.Where(SocketRules.IsSocketEntry).Select(b => b.Id));
        Assert.Single(SocketRules.Rolled(Bag[helmet]!.Bonuses));

        var forged = Send(new ApplyItemMsg { Tool = Put("forge_scroll"), Target = helmet }).OfType<UpgradeResultMsg>().Single();
        Assert.Equal(("success", 1), (forged.Result, forged.Plus));

        int chest = Put("chest_iron");
        var opened = Error(new ApplyItemMsg { Tool = Put("chest_key"), Target = chest });
        // The chest answer is a code with the prefix chest_opened:, and both the chest and the key
        // are used up.
        Assert.StartsWith("chest_opened:", opened);
        Assert.Equal((0, 0), (Bag.CountOf("chest_iron"), Bag.CountOf("chest_key")));
    }

    [Fact]
    public void KingdomChangeSendsThePlayerToTheNewKingdom()
    {
        int item = Put("kingdom_change");
        var travel = Send(new KingdomChangeMsg { Index = item, Kingdom = "Blue" }).OfType<TravelMsg>().Single();
        Assert.Equal((1, MapLevels.TownStart.X, MapLevels.TownStart.Z), (travel.Level, travel.X, travel.Z));
        // The change is written to the store: slot 0 of this account loads with the new kingdom.
        Assert.Equal(KingdomId.Blue, _test.Host.Store.Load(_player.AccountId, 0)!.Kingdom);
        Assert.Equal(0, Bag.CountOf("kingdom_change"));
    }

    [Fact]
    public void RenameGivesTheCharacterItsNewName()
    {
        int item = Put("rename_card");
        Assert.Equal("rename_ok", Error(new RenameMsg { Index = item, Name = "Smithson" }));
        Assert.Equal("Smithson", _player.Sheet.Name);
        Assert.Equal(0, Bag.CountOf("rename_card"));
    }

    // The rules, branches and error paths the jobs rest on.

    private sealed class FixedRandom(float next) : IRandom
    {
        public int Range(int min, int max) => min;
        public float Next() => next;
    }

    [Fact]
    public void ShopSellsOnlyItsOwnStockWithinGoldRoomAndTown()
    {
        long gold = Bag.Gold;
        // Without a shop name the default shop has no upgrade_stone: no error comes back, but gold
        // and bag stay unchanged. The smith sells it for 30.
        Assert.Null(Error(new ShopBuyMsg { ItemId = "upgrade_stone" }));
        Assert.Equal((gold, 0), (Bag.Gold, Bag.CountOf("upgrade_stone")));
        Send(new ShopBuyMsg { ItemId = "upgrade_stone", Shop = "smith" });
        Assert.Equal((gold - 30, 1), (Bag.Gold, Bag.CountOf("upgrade_stone")));
        Assert.Equal(BuyResult.NotForSale, ShopRules.Buy(new Inventory(), "potion_hp", "smith"));
        Assert.Contains("sword_1", ShopRules.Stock());

        Bag.RemoveItems("potion_hp", 100);
        // Adds 200 × 180 = 36,000 stones after removing the potions, so no room is left for a new
        // potion stack, as the inventory_full answer shows.
        Bag.Add("upgrade_stone", 200 * 180);
        Assert.Equal("inventory_full", Error(new ShopBuyMsg { ItemId = "potion_hp" }));
        // Leaves exactly 10 gold, too little for potion_sp; the refusal does not touch that gold.
        Bag.TrySpendGold(Bag.Gold - 10);
        Assert.Equal("no_gold", Error(new ShopBuyMsg { ItemId = "potion_sp" }));
        Assert.Equal(10, Bag.Gold);

        // Moving the player to x = 150 puts it out of reach of the shop, and the sale is refused
        // before any gold is paid.
        _player.X = 150f;
        Assert.Equal("too_far", Error(new ShopSellMsg { Index = Bag.Find("potion_sp") }));
        Assert.Equal(10, Bag.Gold);
    }

    [Fact]
    public void UpgradeRefusesWithoutMaterialGoldOrRoomToGrow()
    {
        int helmet = Put("helmet_1");
        long gold = Bag.Gold;
        // With no upgrade_stone in the bag the request is refused and nothing is charged.
        Assert.Equal("no_material", Error(new UpgradeMsg { Index = helmet }));
        Assert.Equal(gold, Bag.Gold);

        Bag.SetPlus(helmet, 3);
        Send(new UpgradeMsg { Index = helmet });
        // At +3 the charge is 150 × 0.40 × 4 = 240 gold.
        Assert.Equal(gold - (int)(150 * 0.40f * 4), Bag.Gold);
        Bag.SetPlus(helmet, ItemInfo.MaxPlus);
        Assert.Equal("max_level", Error(new UpgradeMsg { Index = helmet }));

        Bag.SetPlus(helmet, 0);
        Put("upgrade_stone");
        // 99 gold is one short of the 100 that a +0 step costs, so gold, stone and plus all stay
        // as they were.
        Bag.TrySpendGold(Bag.Gold - 99);
        Assert.Equal("no_gold", Error(new UpgradeMsg { Index = helmet }));
        Assert.Equal((99, 1, 0), (Bag.Gold, Bag.CountOf("upgrade_stone"), Bag[helmet]!.Plus));
        // An upgrade of the equipped weapon slot, which holds nothing here, yields no result
        // message at all.
        Assert.Empty(Send(new UpgradeMsg { Equipped = true, Slot = "Weapon" }).OfType<UpgradeResultMsg>());
    }

    [Fact]
    public void ForgeRollDecidesSuccessAndFailureCostsAPlus()
    {
        var bag = new Inventory();
        bag.AddGold(10_000);
        bag.Add("helmet_1");
        bag.SetPlus(0, 5);
        // Plus 6 needs a 50: a draw of 0.55 rolls 56.
        Assert.Equal(UpgradeOutcome.Failed, ForgeRules.Upgrade(bag, null!, false, ItemSlot.None, 0, new FixedRandom(0.55f), out _, out int plus));
        // A failure from +5 takes away one plus, both in the out value and on the item: 5 becomes
        // 4.
        Assert.Equal((4, 4), (plus, bag[0]!.Plus));
        // With keepOnFail set, the failed draw of 0.99 leaves the plus at 4.
        Assert.Equal(UpgradeOutcome.Failed, ForgeRules.Upgrade(bag, null!, false, ItemSlot.None, 0, new FixedRandom(0.99f), out _, out plus, keepOnFail: true));
        Assert.Equal(4, plus);
        bag.SetPlus(0, 5);
        // The chance bonus of 10 turns the same roll of 56 into a success, so +5 becomes +6.
        Assert.Equal(UpgradeOutcome.Success, ForgeRules.Upgrade(bag, null!, false, ItemSlot.None, 0, new FixedRandom(0.55f), out _, out plus, chanceBonus: 10));
        Assert.Equal(6, bag[0]!.Plus);
        Assert.Equal(UpgradeOutcome.Nothing, ForgeRules.Upgrade(bag, null!, true, ItemSlot.Helmet, 0, new FixedRandom(0f), out _, out _));
    }

    [Fact]
    public void ApplyItemRefusesWhatDoesNotFit()
    {
        int helmet = Put("helmet_1"), potion = Bag.Find("potion_hp");
        // The ruby does not fit the helmet, and a gem put on a potion is refused because the
        // target is not gear.
        Assert.Equal("socket_wrong", Error(new ApplyItemMsg { Tool = Put("gem_ruby"), Target = helmet }));
        Assert.Equal("socket_not_gear", Error(new ApplyItemMsg { Tool = Put("gem_jade", 2), Target = potion }));
        Send(new ApplyItemMsg { Tool = Bag.Find("gem_jade"), Target = helmet });
        // The first jade took the helmet's only free socket, so the second finds none.
        Assert.Equal("socket_none_free", Error(new ApplyItemMsg { Tool = Bag.Find("gem_jade"), Target = helmet }));
        Put("refiner", 3);
        Assert.Equal("refine_ok", Error(new ApplyItemMsg { Tool = Bag.Find("refiner"), Target = helmet }));
        Assert.Equal("refine_ok", Error(new ApplyItemMsg { Tool = Bag.Find("refiner"), Target = helmet }));
        // Two refines succeed and the third hits the limit; refusals consume nothing, which leaves
        // one jade and one refiner.
        Assert.Equal("refine_max", Error(new ApplyItemMsg { Tool = Bag.Find("refiner"), Target = helmet }));
        Assert.Equal((1, 1), (Bag.CountOf("gem_jade"), Bag.CountOf("refiner")));

        Assert.Equal("enchant_no_bonuses", Error(new ApplyItemMsg { Tool = Put("enchant_reroll"), Target = helmet }));
        Assert.Equal("enchant_not_gear", Error(new ApplyItemMsg { Tool = Put("enchant_add"), Target = potion }));
        // MaxBonuses enchants fill the rolled bonuses and the next one is refused. The helmet then
        // has 3 socket entries: the jade and the two refiner additions.
        for (int i = 0; i < ItemBonusDatabase.MaxBonuses; i++) Send(new ApplyItemMsg { Tool = Put("enchant_add"), Target = helmet });
        Assert.Equal("enchant_full", Error(new ApplyItemMsg { Tool = Put("enchant_add"), Target = helmet }));
        Assert.Equal(ItemBonusDatabase.MaxBonuses, SocketRules.RolledCount(Bag[helmet]!.Bonuses));
        Assert.Equal(3, Bag[helmet]!.Bonuses.Count(SocketRules.IsSocketEntry));

        Assert.Equal("forge_not_gear", Error(new ApplyItemMsg { Tool = Put("forge_stone"), Target = potion }));
        // A forge_stone used on gear still needs upgrade material, and the bag holds none.
        Assert.Equal("no_material", Error(new ApplyItemMsg { Tool = Bag.Find("forge_stone"), Target = helmet }));
        Assert.Equal("chest_wrong_target", Error(new ApplyItemMsg { Tool = Put("chest_key"), Target = potion }));
        Assert.Equal((1, 1), (Bag.CountOf("forge_stone"), Bag.CountOf("chest_key")));
    }

    [Fact]
    public void StoragePinIsCheckedCountedAndLocksAfterFiveMisses()
    {
        Assert.Equal("storage_none", Error(new StorageUnlockMsg { Pin = "1234" }));
        // A pin that contains a letter, or that has five digits, is rejected before anything is
        // created.
        Assert.Equal("storage_bad_pin", Error(new StorageCreateMsg { Pin = "12a4" }));
        Assert.Equal("storage_bad_pin", Error(new StorageCreateMsg { Pin = "12345" }));
        long gold = Bag.Gold;
        // Leaves 999 gold, short of the creation cost; adding the old total back gives 999 + gold,
        // and the single charge below leaves 999 + gold − CreateCost.
        Bag.TrySpendGold(gold - 999);
        Assert.Equal("no_gold", Error(new StorageCreateMsg { Pin = "1234" }));
        Bag.AddGold(gold);
        Send(new StorageCreateMsg { Pin = "1234" });
        Assert.Equal("storage_exists", Error(new StorageCreateMsg { Pin = "5555" }));
        Assert.Equal(999 + gold - StorageRules.CreateCost, Bag.Gold);

        Send(new StorageCloseMsg());
        // After closing, each wrong pin reports one attempt fewer, from 4 down to 1.
        for (int left = 4; left >= 1; left--)
        {
            Assert.Equal(left, View(new StorageUnlockMsg { Pin = "4321" }).AttemptsLeft);
        }
        // The fifth miss locks the storage: the view shows LockSeconds and AttemptsLeft back at
        // MaxFails, and even the right pin is then refused.
        var locked = View(new StorageUnlockMsg { Pin = "4321" });
        Assert.Equal((StorageRules.MaxFails, StorageRules.LockSeconds), (locked.AttemptsLeft, locked.LockSeconds));
        Assert.Equal("storage_locked", Error(new StorageUnlockMsg { Pin = "1234" }));
        Assert.False(_player.Storage!.Unlocked);
    }

    [Fact]
    public void StorageMovesNeedItOpenAnItemAndRoom()
    {
        Send(new StorageCreateMsg { Pin = "1234" });
        Send(new StorageCloseMsg());
        // A closed storage refuses deposits until it is unlocked.
        Assert.Equal("storage_need_unlock", Error(new StorageDepositMsg { From = Bag.Find("potion_hp") }));
        Send(new StorageUnlockMsg { Pin = "1234" });
        Assert.Equal("storage_no_item", Error(new StorageWithdrawMsg { From = 0 }));
        // Empty slots, in the bag or in storage, answer storage_no_item for deposit, withdraw and
        // move alike.
        Assert.Equal("storage_no_item", Error(new StorageDepositMsg { From = 179 }));
        Assert.Equal("storage_no_item", Error(new StorageMoveMsg { From = 0, To = 1 }));
        Assert.Equal("storage_need_expansion", Error(new StorageExpandMsg()));

        var grid = _player.Storage!.Grid;
        // Adds 200 stones per usable slot so that the next deposit finds no room.
        grid.Add("upgrade_stone", 200 * grid.Usable);
        Assert.Equal("storage_full", Error(new StorageDepositMsg { From = Bag.Find("potion_hp") }));
        Put("storage_expand", 2);
        // One expansion item reaches MaxPages; the second is refused and stays in the bag, and the
        // new page takes in the potions.
        Assert.Equal(StorageRules.MaxPages, View(new StorageExpandMsg()).Pages);
        Assert.Equal("storage_max_pages", Error(new StorageExpandMsg()));
        Assert.Equal(1, Bag.CountOf("storage_expand"));
        Assert.Null(Error(new StorageDepositMsg { From = Bag.Find("potion_hp") }));
        Assert.Equal(0, Bag.CountOf("potion_hp"));

        _player.X = 150f;
        // Opening storage at x = 150 is refused as out of reach.
        Assert.Equal("too_far", Error(new StorageOpenMsg()));
    }

    [Fact]
    public void ShopStorageOnlyGivesOut()
    {
        // Creating with Shop set makes the shop storage, which is already unlocked and has
        // ShopStorageRules.Pages pages.
        var created = View(new StorageCreateMsg { Shop = true, Pin = "1234" });
        Assert.Equal((true, ShopStorageRules.Pages), (created.Unlocked, created.Pages));
        long gold = Bag.Gold;
        Assert.Equal("storage_withdraw_only", Error(new StorageDepositMsg { Shop = true, From = Bag.Find("potion_hp") }));
        Assert.Equal("storage_withdraw_only", Error(new StorageExpandMsg { Shop = true }));
        Assert.Equal(gold, Bag.Gold);
        // Storage stays null, so the shop storage is kept apart from the regular one, and neither
        // refusal cost any gold.
        Assert.Null(_player.Storage);
        Send(new StorageCloseMsg { Shop = true });
        // The shop storage refuses a wrong pin with an error code, where the regular storage
        // answers with a view that shows attempts left.
        Assert.Equal("storage_wrong_pin", Error(new StorageUnlockMsg { Shop = true, Pin = "9999" }));
    }

    [Fact]
    public void ItemShopChecksTheReceiptEntryAndRoomBeforeBilling()
    {
        // Loads the item shop catalog that the world reads when a purchase is made.
        ItemShopCatalog.Current = DataFiles.Read<ItemShopCatalog>("itemshop.json");
        string Buy(int entry, string purchase) => Send(new ItemShopBuyMsg { EntryId = entry, PurchaseId = purchase })
            .OfType<ItemShopResultMsg>().First().Code;
        // Both "short" and the unknown entry 99 are refused as unknown, and entry 2 with a
        // well-formed id is refused for lack of balance.
        Assert.Equal("itemshop_unknown", Buy(1, "short"));
        Assert.Equal("itemshop_unknown", Buy(99, "p0123456789"));
        Assert.Equal("itemshop_not_enough", Buy(2, "p0123456789"));

        // Handled without running the world, so this purchase is still in flight and the next one
        // is answered busy.
        _world.Handle(_player, new ItemShopBuyMsg { EntryId = 1, PurchaseId = "p0000000001" });
        Assert.Equal("itemshop_busy", Buy(1, "p0000000002"));

        // Creates the shop storage data if it is absent and fills it, so a purchase has nowhere to
        // land.
        var grid = (_player.ShopStorage ??= ShopStorageRules.NewData()).Grid;
        grid.Add("upgrade_stone", 200 * grid.Usable);
        Assert.Equal("inventory_full", Buy(1, "p0000000003"));

        var opened = Send(new ItemShopOpenMsg()).OfType<ItemShopStateMsg>().Single();
        // The open answer shows a zero balance and the two catalog entries, and claiming sends no
        // state at all.
        Assert.Equal((0L, 2), (opened.Balance, opened.Catalog.Entries.Count));
        Assert.Empty(Send(new ItemShopClaimMsg()).OfType<ItemShopStateMsg>());
    }

    [Fact]
    public void KingdomChangeNeedsTheItemAnotherRegularKingdomAndNoParty()
    {
        int item = Put("kingdom_change");
        // The current kingdom, Black, Purple and a potion used as the item are all refused; only
        // the party check has its own code.
        Assert.Equal("kingdom_same", Error(new KingdomChangeMsg { Index = item, Kingdom = "Yellow" }));
        Assert.Equal("kingdom_unknown", Error(new KingdomChangeMsg { Index = item, Kingdom = "Black" }));
        Assert.Equal("kingdom_unknown", Error(new KingdomChangeMsg { Index = item, Kingdom = "Purple" }));
        Assert.Equal("kingdom_unknown", Error(new KingdomChangeMsg { Index = Bag.Find("potion_hp"), Kingdom = "Red" }));
        _player.Party = new ServerParty { Leader = _player };
        Assert.Equal("kingdom_in_party", Error(new KingdomChangeMsg { Index = item, Kingdom = "Red" }));
        // No refusal changed the kingdom or used up the item.
        Assert.Equal((KingdomId.Yellow, 1), (_player.Sheet.Kingdom, Bag.CountOf("kingdom_change")));
    }

    [Fact]
    public void RenameNeedsTheItemAFreeValidNewNameAndNoTies()
    {
        int item = Put("rename_card");
        // Saves a character named Taken under account 99 so that the name is in use.
        _test.Host.Store.Save(99, 0, CharacterSheet.CreateNew("Taken", ClassId.Mage, KingdomId.Red).ToSave(0f, 22f));
        Assert.Equal("name_invalid", Error(new RenameMsg { Index = item, Name = "a b" }));
        Assert.Equal("rename_same", Error(new RenameMsg { Index = item, Name = "Smitty" }));
        // "taken" is refused too, so the check ignores case.
        Assert.Equal("name_taken", Error(new RenameMsg { Index = item, Name = "taken" }));
        Assert.Equal("rename_invalid_item", Error(new RenameMsg { Index = Bag.Find("potion_hp"), Name = "Rolf" }));
        _player.Party = new ServerParty { Leader = _player };
        Assert.Equal("rename_in_party", Error(new RenameMsg { Index = item, Name = "Rolf" }));
        Assert.Equal(RenameResult.HasFriends, RenameRules.Check(ItemDatabase.Get("rename_card")!, "Smitty", "Rolf", false, false, 1));
        Assert.Equal(("Smitty", 1), (_player.Sheet.Name, Bag.CountOf("rename_card")));

        _player.Party = null;
        _test.Host.Save(_player);
        // After the player's own save, a change of its own name only in case passes: it is not
        // rename_same, and its own saved name does not count as taken.
        Assert.Equal("rename_ok", Error(new RenameMsg { Index = item, Name = "smitty" }));
    }
}

/// <summary>The item shop paid for: a host whose billing the test sets, as the server builds it.</summary>
public class ItemShopPaidTests
{
    static ItemShopPaidTests()
    {
        // Points data reads at the data folder under the solution root and loads the item shop
        // catalog once for the class.
        DataStore.Source = new FolderSource(Path.Combine(ServerFixture.Root, "002_GalbeTec", "data"));
        ItemShopCatalog.Current = DataFiles.Read<ItemShopCatalog>("itemshop.json");
    }

    private readonly Billing _billing = new();
    private readonly WorldHost _host;

    public ItemShopPaidTests() =>
        _host = new WorldHost(new CharacterStore(Directory.CreateTempSubdirectory("obverio-shop").FullName), _billing);

    private List<ServerMsg> Send(GameWorld world, ServerPlayer player, ClientMsg message)
    {
        world.Handle(player, message);
        // Tick advances the host here in place of TestWorld.Run.
        _host.Tick();
        return TestWorld.Drain(player);
    }

    [Fact]
    public void PaidPurchaseLandsInTheShopStorageAndIsWithdrawn()
    {
        var world = _host.WorldFor(1, KingdomId.Yellow, 1);
        var player = world.Join(7, CharacterSheet.CreateNew("Paula", ClassId.Warrior, KingdomId.Yellow), 0f, 22f);
        // Account 7, the one the player joined with, gets a balance of 50.
        _billing.SetBalance(7, 50);
        int potions = player.Sheet.Inventory.CountOf("potion_hp");

        var bought = Send(world, player, new ItemShopBuyMsg { EntryId = 1, PurchaseId = "p0123456789abcdef" });
        var result = bought.OfType<ItemShopResultMsg>().Single();
        // Entry 1 costs 20, leaving 30 of the 50, and the purchase is announced with a shop
        // storage state.
        Assert.Equal(("ok", 30L), (result.Code, result.Balance));
        Assert.True(bought.OfType<StorageStateMsg>().Single().Shop);

        // Creating the shop storage with a pin shows the purchase: one stack of 10 potion_hp.
        var created = Send(world, player, new StorageCreateMsg { Shop = true, Pin = "2580" }).OfType<StorageStateMsg>().Single();
        var stack = created.View.Items.Single();
        Assert.Equal(("potion_hp", 10), (stack.ItemId, stack.Count));
        Send(world, player, new StorageWithdrawMsg { Shop = true, From = stack.Slot });
        // Withdrawing that slot adds all 10 potions to the bag.
        Assert.Equal(potions + 10, player.Sheet.Inventory.CountOf("potion_hp"));
    }
}
