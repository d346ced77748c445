/*
 * Turns an inventory click into one action: an open trade, mail, guild bank, storage or shop panel
 * takes the item first, then item-specific handlers get a chance, and only then is the item
 * equipped or drunk. Online, most outcomes go to the server as messages and these methods return
 * at once; offline, ItemRules and the other rule classes change GameSession directly and report
 * through system chat lines. Buy and Upgrade check every cost before changing anything, so a
 * refused action leaves gold, materials and the bag as they were.
 */
using Obverio.Shared;
using Godot;
using System;

/// <summary>Item clicks: use, equip, sell, buy and upgrade.</summary>
public static class ItemActions
{
    const float PotionCooldown = 1.0f;

    /// <summary>What one item click does. Equippable gear wears, potions drink. In a
    /// shop the click sells instead, whatever the item is.</summary>
    public static void UseSlot(int index)
    {
        var item = ItemDatabase.Get(GameSession.Inventory[index]?.ItemId);
        // An empty slot or an unknown id gives a null item, so the click does nothing; a dead
        // player can't use anything either.
        if (item == null || GameSession.Stats.IsDead) return;
        // A trade offer moves at a click.
        if (TradeClient.IsOpen) { TradeClient.Offer(index); return; }
        // The panel checks come before any item logic, so while one is open even a potion or a
        // piece of gear is moved rather than used.
        if (MailClient.ComposeOpen) { MailClient.ToggleAttachment(index); return; }
        if (GuildBankClient.IsOpen) { GuildBankClient.Deposit(index); return; }
        if (GameSession.Storage.Unlocked)
        {
            StorageUi.Report(GameSession.StorageService.Deposit(index));
            return;
        }
        if (GameSession.ShopOpen) { Sell(index); return; }
        if (FishingActions.Use(index, item)) return;
        // These handlers run offline only; online their items fall through to the server message
        // below.
        if (!Online.Active && LeadershipActions.UseOffline(index, item)) return;
        if (!Online.Active && ProfessionActions.UseOffline(index, item)) return;
        if (!Online.Active && LanguageUi.UseOffline(index, item)) return;
        if (!Online.Active && TransformActions.UseOffline(index, item)) return;
        if (!Online.Active && CometCallActions.UseOffline(index, item)) return;
        if (SkillLevelActions.Use(index)) return;
        // The successor item names a player, so the click opens a player pick of its own.
        if (item.Use == ItemUse.GuildSuccessor) { GuildSuccessorPick.Begin(index); return; }
        if (EffectItemActions.Use(index, item)) return;
        // With a server the server uses the item, consumables included.
        if (Online.Active)
        {
            // Items with neither a wear slot nor a use are not sent, so online such a click does
            // nothing.
            if (item.Slot != ItemSlot.None || item.Use != ItemUse.None)
                Online.Send(new UseItemMsg { Index = index });
            return;
        }
        // Offline, a wearable item always equips, even if it also has a use.
        if (item.Slot != ItemSlot.None) Equip(index);
        else if (PremiumActions.UseOffline(index, item)) { }
        else if (item.Use == ItemUse.CallMount)
        {
            var unlock = MountRules.Unlock(GameSession.Mounts, GameSession.Inventory, index);
            if (unlock == MountResult.Ok)
                GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_UNLOCKED") + ": " + TKeys.Tr(item.NameKey));
            else if (unlock == MountResult.AlreadyUnlocked)
                GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_ALREADY"));
        }
        else if (item.Use == ItemUse.ExpandInventory)
        {
            string expanded = ItemShopUi.Text(InventoryExpansion.Code(
                InventoryExpansion.Use(GameSession.Inventory, index)));
            // A null text from the expansion code means no chat line is written.
            if (expanded != null) GameSession.Chat.AddSystem(expanded);
        }
        else if (item.Use != ItemUse.None) Drink(index, item);
    }

    /// <summary>Use the first stack with this id.</summary>
    public static void UseItemById(string itemId)
    {
        // Find gives a negative index when no stack holds the id, and then nothing happens.
        int i = GameSession.Inventory.Find(itemId);
        if (i >= 0) UseSlot(i);
    }

    public static bool Equip(int index)
    {
        var result = ItemRules.Equip(GameSession.Inventory, GameSession.Equipment,
                                     GameSession.Stats, GameSession.Class, index);
        switch (result)
        {
            case EquipResult.WrongClass:
                GameSession.Chat.AddSystem(TKeys.Tr("ITEM_WRONG_CLASS"));
                break;
            case EquipResult.NeedLevel:
                // The level shown comes from the item at its current plus; if the slot reads as
                // empty, the message ends without a number.
                GameSession.Chat.AddSystem(TKeys.Tr("ITEM_NEED_LEVEL") + " " +
                    ItemDatabase.Get(GameSession.Inventory[index]?.ItemId)
                        ?.MinLevelAt(GameSession.Inventory[index]?.Plus ?? 0));
                break;
            case EquipResult.NoRoom:
                GameSession.Chat.AddSystem(TKeys.Tr("INVENTORY_FULL"));
                break;
        }
        return result == EquipResult.Ok;
    }

    /// <summary>Take off what one slot wears.</summary>
    public static bool Unequip(ItemSlot slot)
    {
        // Online this returns true as soon as the message is sent, not when the server has taken
        // the item off.
        if (Online.Active) { Online.Send(new UnequipMsg { Slot = slot.ToString() }); return true; }
        if (ItemRules.Unequip(GameSession.Inventory, GameSession.Equipment, slot,
                              out bool inventoryFull)) return true;
        if (inventoryFull) GameSession.Chat.AddSystem(TKeys.Tr("INVENTORY_FULL"));
        return false;
    }

    public static void Sell(int index)
    {
        if (Online.Active)
        {
            Online.Send(new ShopSellMsg { Index = index });
            Sfx.Play("coin", 1.0f, 0.06f);
            return;
        }
        var stack = GameSession.Inventory[index];
        var item = ItemDatabase.Get(stack?.ItemId);
        if (item == null) return;
        // The whole stack is sold at once: a sell price of 5 on a stack of 3 gives 15 gold.
        int price = item.SellPrice * stack.Count;
        GameSession.Inventory.Take(index);
        GameSession.Inventory.AddGold(price);
        Sfx.Play("coin", 1.0f, 0.06f);
        GameSession.Chat.AddSystem(
            $"{TKeys.Tr("SHOP_SOLD")}: {TKeys.Tr(item.NameKey)} x{stack.Count}  +{price} {TKeys.Tr("ITEM_GOLD")}");
    }

    public static bool Buy(string itemId)
    {
        // Online the server decides the price and the gold.
        if (Online.Active)
        {
            Online.Send(new ShopBuyMsg { ItemId = itemId, Shop = GameSession.ShopId });
            return true;
        }
        var item = ItemDatabase.Get(itemId);
        if (item == null) return false;
        // Checked before Add, so a player short of gold gets no item.
        if (GameSession.Inventory.Gold < item.Price)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("SHOP_NO_GOLD"));
            return false;
        }
        // Add before taking the gold, a full bag must not cost anything.
        if (GameSession.Inventory.Add(itemId) > 0)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("INVENTORY_FULL"));
            return false;
        }
        // The return value is not needed because the gold was checked above.
        GameSession.Inventory.TrySpendGold(item.Price);
        Sfx.Play("coin", 1.0f, 0.06f);
        return true;
    }

    /// <summary>
    /// Shortcut for upgrading the item worn in a slot.
    /// </summary>
    public static UpgradeResult Upgrade(ItemSlot slot, RandomNumberGenerator rng = null)
        => Upgrade(UpgradeTarget.Worn(slot), rng);

    public static UpgradeResult Upgrade(UpgradeTarget where, RandomNumberGenerator rng = null)
    {
        if (Online.Active)
        {
            Online.Send(new UpgradeMsg { Equipped = where.Equipped, Slot = where.Slot.ToString(),
                                         Index = where.Index });
            // Online the request is only sent, and the caller gets Nothing back.
            return UpgradeResult.Nothing;
        }
        var read = where.Read();
        if (read == null) return UpgradeResult.Nothing;
        var (itemId, plus) = read.Value;
        var item = ItemDatabase.Get(itemId);
        if (item == null || !UpgradeTarget.CanUpgrade(item)) return UpgradeResult.Nothing;
        int next = plus + 1;
        // +9 is the highest level: an item at +9 asks for +10 and gets MaxLevel with nothing
        // spent.
        if (next > 9) return UpgradeResult.MaxLevel;
        var inventory = GameSession.Inventory;
        // Every material is counted first, so a shortage returns before any gold or material is
        // taken.
        foreach (var (materialId, count) in item.MaterialsFor(next))
        {
            if (inventory.CountOf(materialId) < count)
            {
                GameSession.Chat.AddSystem(TKeys.Tr("UPGRADE_NO_MATERIAL"));
                return UpgradeResult.NoMaterial;
            }
        }
        // Gold is spent before the materials are removed; if the gold is short, the materials stay
        // untouched.
        if (!inventory.TrySpendGold(item.UpgradeCost(next)))
        {
            GameSession.Chat.AddSystem(TKeys.Tr("SHOP_NO_GOLD"));
            return UpgradeResult.NoGold;
        }
        foreach (var (materialId, count) in item.MaterialsFor(next))
            inventory.RemoveItems(materialId, count);
        // A given generator is used for the roll, otherwise Godot's global one; the roll runs from
        // 1 to 100 inclusive.
        int roll = rng != null ? rng.RandiRange(1, 100) : GD.RandRange(1, 100);
        // The chance works as a percentage: at 70, rolls 1 to 70 succeed.
        if (roll <= item.UpgradeChance(next))
        {
            where.SetPlus(next);
            Sfx.Play("upgrade_ok", 1.0f, 0.0f);
            GameSession.Chat.AddSystem($"{TKeys.Tr("UPGRADE_SUCCESS")}: {TKeys.Tr(item.NameKey)} +{next}");
            return UpgradeResult.Success;
        }
        where.SetPlus(Math.Max(0, plus - 1));
        Sfx.Play("upgrade_fail", 1.0f, 0.0f);
        GameSession.Chat.AddSystem(TKeys.Tr("UPGRADE_FAILED") + ": " + TKeys.Tr(item.NameKey));
        return UpgradeResult.Failed;
    }

    static void Drink(int index, ItemInfo info)
    {
        // ItemRules.Drink handles the cooldown, the stack and the stats; a false result means
        // nothing was drunk, so no text or sound follows.
        if (!ItemRules.Drink(GameSession.Inventory, GameSession.Stats, GameSession.Cooldowns,
                             index, out ItemInfo drunk, GameSession.Regen)) return;
        var player = Player.Current;
        if (player != null)
        {
            // Healing items float green text, all other uses blue.
            bool heals = drunk.Use == ItemUse.HealHp || drunk.Use == ItemUse.RegenHp;
            CombatFx.FloatingText(player, $"+{drunk.UseAmount}",
                                  new Color(heals ? "6fe06f" : "6fb0ff"), 2.2f, 0.006f);
        }
        Sfx.Play("potion", 1.0f, 0.06f);
    }
}
