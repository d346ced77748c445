namespace Obverio.Shared;

/// <summary>Static info about one item. The Id is the storage key.</summary>
public record ItemInfo(
    string Id, string NameKey, ItemSlot Slot, int Attack, int Defense,
    ItemUse Use, int UseAmount, int MaxStack, Rgb Color, string IconPath, int MinLevel, int Price,
    ClassId? Class = null, int BonusSp = 0, int BonusCrit = 0, string? Model = null,
    // Weapon family: decides which classes may wield the weapon and how many
    // cells it fills.
    WeaponKind Kind = WeaponKind.None,
    // Cells an item outside the worn slots fills; at least one is always used.
    int SizeCells = 0,
    // Catalogue number of the item.
    int No = 0,
    // Explicit per-plus data. Missing, both numbers grow by 15% per plus, the gold
    // follows a flat formula.
    IReadOnlyList<UpgradeStep>? Steps = null,
    // Gem sockets on the item.
    int Sockets = 0,
    // Optional icon shown for the item on the ground.
    string? GroundIcon = null,
    // Optional model shown on the hero when worn.
    string? HeroModel = null,
    // A consumable's timed boost. "None", or zero seconds, and it has no boost.
    BoostKind Boost = BoostKind.None,
    int BoostSeconds = 0,
    // Seconds a consumable quickens the natural regen. Zero, and it has none.
    int RegenSeconds = 0,
    // Whether the item may not be traded.
    bool NoTrade = false,
    // Which gem this item counts as when set into a socket; null for none.
    string? Gem = null,
    // How many a shop sells at once; see BuyAmount.
    int ShopAmount = 0)
{
/// <summary>Cells the item spans across: two for a helmet, one otherwise.</summary>
public int CellsWide => Slot == ItemSlot.Helmet ? 2 : 1;

/// <summary>The most plusses one of these can be.</summary>
public const int MaxPlus = 9;

/// <summary>
/// At MaxPlus this gives 1 + 0.15 × 9 = 2.35 times the base.
/// </summary>
private const float PlusBonusPerLevel = 0.15f; // each plus adds this fraction of the base

/// <summary>The number of cells the item occupies.</summary>
public int Cells => Slot switch
{   // A weapon's cells follow its kind: a sword, a spear and a rod are three cells,
    // a dagger one, any other two. Armor and helmet keep their fixed shapes.
    ItemSlot.Weapon => (Kind is WeaponKind.Sword or WeaponKind.Spear or WeaponKind.Rod ? 3 : Kind == WeaponKind.Dagger ? 1 : 2),
    ItemSlot.Armor => 2,
    ItemSlot.Helmet => 2,
    _ => Math.Max(1, SizeCells), // never under one cell
};

/// <summary>Whether this item bears its own picture (has a ".png" path).</summary>
public bool HasPicture => IconPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

/// <summary>The step at one plus, when the catalogue spells this one out.</summary>
/// <param name="plus">The plus (0..<see cref="MaxPlus"/>).</param>
public UpgradeStep? StepAt(int plus) => Steps?.FirstOrDefault(s => s.Plus == plus);

/// <summary>Effective Atk at this plus: the step if spelled out, else the 15% formula.</summary>
public int AttackAt(int plus)
{
    // Only the first step with a matching Plus counts, so duplicate plus entries after it are
    // ignored. A plus with no step, or a null step list, falls back to the formula.
    var step = StepAt(plus);
    if (step != null)
        return (step.Attack + step.AttackHigh) / 2; // the middle of a ranged step
    // Without a step, Atk grows by 15% of the base per plus, rounded: a base of 40 at +3 gives 40
    // × 1.45 = 58. Math.Round rounds halves to even, so 12.5 becomes 12.
    return (int)Math.Round(Attack * (1 + PlusBonusPerLevel * plus));
}

/// <summary>Attack as a (low, high) range: the step's own band, else the formula's
/// single figure twice.</summary>
public (int Low, int High) AttackRangeAt(int plus)
{
    var step = StepAt(plus);
    // Without a step the range collapses to one figure, so callers can treat every item as ranged.
    return step != null ? (step.Attack, step.AttackHigh) : (AttackAt(plus), AttackAt(plus));
}

/// <summary>Magic as a (low, high) range, from a step alone; without a step there is
/// no magic.</summary>
public (int Low, int High) MagicRangeAt(int plus)
{
    var step = StepAt(plus);
    // Magic comes only from steps; the base record holds no magic value to grow from.
    return step != null ? (step.Magic, step.MagicHigh) : (0, 0);
}

/// <summary>Effective Def at this plus: the step if spelled out, else the 15% formula.</summary>
public int DefenseAt(int plus)
{
    var step = StepAt(plus);
    if (step != null) return step.Defense;
    // Same 15% growth as attack; a step's own figure replaces it outright, with no growth added on
    // top.
    return (int)Math.Round(Defense * (1 + PlusBonusPerLevel * plus));
}

/// <summary>The level to wear this plus, when the step spells one out.</summary>
public int MinLevelAt(int plus)
{
    var step = StepAt(plus);
    // A step's MinLevel of zero or less means "not spelled out", so the item's base level still
    // applies.
    return step != null && step.MinLevel > 0 ? step.MinLevel : MinLevel;
}

/// <summary>The step's own bonuses at this plus; none without a step.</summary>
public IReadOnlyList<(string Bonus, float Amount)> BaseBonuses(int plus)
    => StepAt(plus)?.Bonuses ?? Array.Empty<(string, float)>();

/// <summary>One step bonus's quantity, zero at none.</summary>
public float BaseBonus(int plus, string bonusId) => BaseBonuses(plus).Where(b => b.Bonus == bonusId).Sum(b => b.Amount);

/// <summary>How many of this item a shop sells at once; never under one.</summary>
public int BuyAmount => Math.Max(1, ShopAmount);

/// <summary>The shop price for one transaction of this item.</summary>
public long ShopCost => (long)Price * BuyAmount;

/// <summary>What selling one back to a vendor pays.</summary>
public int SellPrice => Math.Max(1, Price * 2 / 5);

/// <summary>The materials (name, amount) a plus's upgrade uses, from the step's own
/// table; none without a step.</summary>
/// <param name="target">The target plus.</param>
public IReadOnlyList<(string Name, int Amount)> MaterialsFor(int target)
    => StepAt(target)?.Materials ?? Array.Empty<(string, int)>();

/// <summary>The Gold a plus costs, in the step's own table or by the flat
/// formula when none is spelled out.</summary>
/// <param name="target">The target plus.</param>
public int UpgradeCost(int target)
{
    var step = StepAt(target);
    // The flat formula is 40% of the price per target plus, truncated and never under 20: a price
    // of 150 at +3 gives 180, while a price of 10 at +1 gives 20. The float product loses
    // precision for very large prices.
    return step != null ? step.Gold : Math.Max(20, (int)(Price * 0.40f * target));
}

// Chance in percent of reaching each plus, from +1 upwards.
private static readonly int[] UpgradeChances = { 100, 100, 100, 80, 65, 50, 40, 30, 20 };

    /// <summary>The chance of reaching that plus: 100 for the first three, then 80,
    /// 65, 50, 40, 30, 20; targets past the table use its last entry.</summary>
    public int UpgradeChance(int target) => UpgradeChances[Math.Clamp(target - 1, 0, UpgradeChances.Length - 1)];

    /// <summary>Whether this item may be worn by the given class.</summary>
    public bool UsableBy(ClassId classId) => Slot != ItemSlot.Weapon || Kind == WeaponKind.None
        ? Class == null || Class == classId
        : ClassWeapons.Allows(classId, Kind);
}
