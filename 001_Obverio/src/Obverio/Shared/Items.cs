/*
 * Enums for items: equipment slots, weapon kinds, use actions, and result codes for inventory
 * expansion, loot pickup, quick-bar entries, chest opening and merchant purchases. Every value
 * takes its default integer in declaration order, so inserting a member in the middle renumbers
 * every later one.
 */
namespace Obverio.Shared;

/// Slot wyposażenia.
public enum ItemSlot
{
    /// <summary>
    /// None is 0, so default(ItemSlot) means no slot.
    /// </summary>
    None, Weapon, Armor, Helmet, Boots, Bracelet, Necklace, Earring, Shield, Belt, Arrows,
}

/// Rodzaj broni.
public enum WeaponKind
{
    /// <summary>
    /// None is 0, so default(WeaponKind) means no weapon.
    /// </summary>
    None, OneHand, TwoHand, Staff, Dagger, Bow, Sickle, ShortStaff, Rod, Pickaxe,
    Watering, Scythe, Sword, Club, Spear, Axe, Crossbow, Rope, Pair, Magic, Holy, Dark, Unarmed, Wand,
}

/// Działanie przedmiotu po użyciu.
public enum ItemUse
{
    /// <summary>
    /// WrenchChest here is the value WrenchChestRules.AmountOf checks before an item yields a chest
    /// amount; None is 0, the default use.
    /// </summary>
    None, HealHp, RestoreSp, CallMount, ExpandInventory, Boost, RerollBonuses, AddBonus,
    ExpJar, WrenchChest, Inspect, RegenHp, RegenSp, Fish, Bait, Campfire, FishBook,
    SkillBook, SkillStone, SkillForget, SkillReset, SkillFocus, SkillWaitClear,
    LeadershipBook, LanguageBook, GuildSuccessor, Transform, TransformBook, MiningBook,
    CometCall, ForgeScroll, ForgeStone, SkillResetAll, SkillResetOne, KingdomChange,
    KingdomChangeSpecial, WarHorn, Chest, ChestKey, LanguageRing, SkillChange, Rename,
    FirstAid, TeleportScroll, ProfessionBook, ToggleBoost, TeleportScrollMarked, Gem,
    Refiner, GemArmor, GemOre, RebirthRespec, BestiaryCard, ForgeKit, Polish,
}

/// Wynik powiększenia ekwipunku.
public enum InventoryExpandResult { Ok, NotExpansion, MaxPages }

/// Kto może podnieść łup.
public enum LootPickup { Take, ForOwner, NotYours }

/// Rodzaj wpisu na pasku szybkiego dostępu.
public enum QuickKind { Item, Skill }

/// Wynik otwarcia skrzyni.
public enum ChestOpenResult { Ok, NotChest, NeedsKey, NoKey, Empty, Full }

/// Wynik zakupu u kupca.
public enum BuyResult { Ok, NotForSale, NoGold, Full }
