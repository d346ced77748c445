/*
 * Converts each data category between the file DTOs and the runtime Info objects: ToInfo on read
 * and ToDto on write, for items, monsters, skills and quests. On read, enum strings are parsed
 * through DataFiles.ParseEnum with a fallback per field, and empty optional strings become null.
 * On write, enums go back out as their names and colours as hex. Several writes mirror the read
 * rules so that a value read and saved again keeps the same form in the file. Examples are a None
 * weapon kind or boost written as null, an empty rank table written as null, and a default slam
 * windup stored as 0.
 */
using System;
using System.Linq;

// Conversões usadas para ler e guardar cada categoria: Dto → Info na leitura e Info → Dto na
// escrita, e só isso (quem chama trata dos ficheiros).

public static class DataConvert
{
    // ---------------------------------------------------------- items

    public static ItemInfo ToInfo(ItemDto dto) => new ItemInfo(
        dto.Id,
        dto.NameKey,
        DataFiles.ParseEnum(dto.Slot, ItemSlot.None),
        dto.Attack,
        dto.Defense,
        DataFiles.ParseEnum(dto.Use, ItemUse.None),
        dto.UseAmount,
        dto.MaxStack,
        Rgb.FromHex(dto.Color),
        dto.Icon,
        dto.MinLevel,
        dto.Price,
        string.IsNullOrEmpty(dto.Class) ? null : DataFiles.ParseEnum(dto.Class, ClassId.Warrior),
        dto.BonusSp,
        dto.BonusCrit,
        // Caminho vazio também cai para null.
        string.IsNullOrEmpty(dto.Model) ? null : dto.Model,
        DataFiles.ParseEnum(dto.WeaponKind, WeaponKind.None),
        dto.Cells,
        dto.No,
        UpgradeSteps.FromDtos(dto.Upgrades),
        dto.Sockets,
        string.IsNullOrEmpty(dto.Ground) ? null : dto.Ground,
        string.IsNullOrEmpty(dto.HeroModel) ? null : dto.HeroModel,
        DataFiles.ParseEnum(dto.Boost, BoostKind.None),
        dto.BoostSeconds,
        dto.RegenSeconds,
        dto.NoTrade,
        string.IsNullOrEmpty(dto.Gem) ? null : dto.Gem,
        dto.ShopAmount);

    /// <summary>
    /// Tier comes from the caller, because ToInfo never reads dto.Tier. Class is written as null
    /// when the item has none, which matches ToInfo: it only parses Class when the string is
    /// non-empty.
    /// </summary>
    public static ItemDto ToDto(ItemInfo info, int tier)
    {
        // Cells is kept only for items with no slot, and any slotted item writes 0. An unslotted
        // item with SizeCells 3 writes Cells 3, while a weapon of the same size writes 0.
        int cells = info.Slot == ItemSlot.None ? info.SizeCells : 0;
        // Color goes out through ToHex, the counterpart of the Rgb.FromHex call in ToInfo.
        // Upgrades go through UpgradeSteps.ToDtos, the counterpart of FromDtos.
        return new ItemDto
        {
            Id = info.Id,
            NameKey = info.NameKey,
            Slot = info.Slot.ToString(),
            Attack = info.Attack,
            Defense = info.Defense,
            Use = info.Use.ToString(),
            UseAmount = info.UseAmount,
            MaxStack = info.MaxStack,
            Color = info.Color.ToHex(),
            Icon = info.IconPath,
            MinLevel = info.MinLevel,
            Price = info.Price,
            Class = info.Class?.ToString(),
            BonusSp = info.BonusSp,
            BonusCrit = info.BonusCrit,
            Tier = tier,
            Model = info.Model,
            // Tipo de arma e boost por defeito não são escritos.
            WeaponKind = info.Kind == WeaponKind.None ? null : info.Kind.ToString(),
            Cells = cells,
            No = info.No,
            Sockets = info.Sockets,
            Upgrades = UpgradeSteps.ToDtos(info.Steps),
            Ground = info.GroundIcon,
            HeroModel = info.HeroModel,
            Boost = info.Boost == BoostKind.None ? null : info.Boost.ToString(),
            BoostSeconds = info.BoostSeconds,
            RegenSeconds = info.RegenSeconds,
            NoTrade = info.NoTrade,
            Gem = info.Gem,
            ShopAmount = info.ShopAmount,
        };
    }

    // ------------------------------------------------------ monsters

    public static MonsterInfo ToInfo(MonsterDto dto) => new MonsterInfo(
        dto.Id, dto.NameKey, dto.Model, dto.Height, dto.Speed, dto.Level,
        MonsterRank.Hp(dto.MaxHp, dto.Rank), MonsterRank.Attack(dto.Attack, dto.Rank),
        dto.Exp, dto.Aggressive, dto.AggroRange, dto.GoldMin, dto.GoldMax,
        dto.Drops.Select(drop => new DropEntry(
            drop.Item, drop.Chance, drop.Min, drop.Max,
            drop.Plus, drop.PlusMax,
            drop.MaxAbove, drop.MaxBelow)).ToArray(),
        string.IsNullOrEmpty(dto.Tint) ? null : Rgb.FromHex(dto.Tint),
        dto.RespawnSeconds, dto.Race, dto.AttackType, dto.No, dto.AttackRange,
        dto.BurnOnDeath, dto.Detail, dto.Released, MonsterRank.Clamp(dto.Rank),
        System.Math.Max(1, dto.MaxHp), System.Math.Max(0, dto.Attack),
        dto.SlamRange, dto.SlamInterval, dto.SlamKnockback, dto.SlamDamage,
        dto.SlamWindup > 0f ? dto.SlamWindup : 1f);

    /// <summary>
    /// Writes FileMaxHp and FileAttack instead of values passed through MonsterRank. The file then
    /// keeps raw numbers, which ToInfo feeds to MonsterRank.Hp and MonsterRank.Attack together with
    /// Rank on the next read. SlamWindup undoes ToInfo's rule that any windup of 0 or less reads as
    /// 1. A windup of 1 is stored as 0 and 2.5 stays 2.5, so both 0 and 1 in the file read back as
    /// 1. Drops are copied field by field into new DropDto entries, and a null Tint writes no tint.
    /// </summary>
    public static MonsterDto ToDto(MonsterInfo info) => new MonsterDto
    {
        Id = info.Id,
        NameKey = info.NameKey,
        Model = info.ModelPath,
        Height = info.Height,
        Speed = info.Speed,
        Level = info.Level,
        MaxHp = info.FileMaxHp,
        Attack = info.FileAttack,
        Rank = info.Rank,
        Exp = info.Exp,
        Aggressive = info.Aggressive,
        AggroRange = info.AggroRange,
        GoldMin = info.GoldMin,
        GoldMax = info.GoldMax,
        Drops = info.Drops.Select(drop => new DropDto
        {
            Item = drop.ItemId, Chance = drop.Chance, Min = drop.MinCount, Max = drop.MaxCount,
            Plus = drop.Plus, PlusMax = drop.PlusMax,
            MaxAbove = drop.MaxAbove, MaxBelow = drop.MaxBelow,
        }).ToList(),
        Tint = info.Tint?.ToHex(),
        RespawnSeconds = info.RespawnSeconds,
        Race = info.Race,
        AttackType = info.AttackType,
        No = info.No,
        AttackRange = info.AttackRange,
        BurnOnDeath = info.BurnOnDeath,
        Detail = info.Detail,
        Released = info.Released,
        SlamRange = info.SlamRange,
        SlamInterval = info.SlamInterval,
        SlamKnockback = info.SlamKnockback,
        SlamDamage = info.SlamDamage,
        // O default do slam é 1s: grava 0 quando é esse default.
        SlamWindup = info.SlamWindup == 1f ? 0f : info.SlamWindup,
    };

    // ------------------------------------------------------- skills

    public static SkillInfo ToInfo(SkillDto dto) => new SkillInfo(
        dto.Id,
        dto.NameKey,
        DataFiles.ParseEnum(dto.Class, ClassId.Warrior),
        DataFiles.ParseEnum(dto.Shape, SkillShape.Circle),
        dto.Range,
        dto.Width,
        dto.Damage,
        dto.SpCost,
        dto.Cooldown,
        DataFiles.ParseEnum(dto.Buff, BuffKind.None),
        dto.BuffAmount,
        dto.BuffSeconds,
        dto.Drain,
        dto.Icon,
        Rgb.FromHex(dto.Color),
        dto.RequiredLevel,
        dto.Branch ?? "",
        dto.Placeholder,
        // Sem ranks não há tabela por rank.
        dto.Ranks is { Count: > 0 } ? new SkillRanks(dto.Ranks) : null);

    // O projétil vem à parte porque o Info não o guarda; quem escreve passa o que tiver.
    // A tabela por rank desce tal e qual ao ficheiro.
    public static SkillDto ToDto(SkillInfo info, (float Speed, int Pierce, float Splash)? projectile)
    {
        // Projectile comes only from the parameter, and a null tuple writes no projectile at all.
        // An empty rank table writes Ranks as null. ToInfo reads that back as no table, the same
        // as it treats an empty list, so neither form creates a SkillRanks.
        return new SkillDto
        {
            Id = info.Id,
            NameKey = info.NameKey,
            Class = info.Class.ToString(),
            Branch = info.Branch,
            Placeholder = info.Placeholder,
            Shape = info.Shape.ToString(),
            Range = info.Range,
            Width = info.Width,
            Damage = info.Damage,
            SpCost = info.SpCost,
            Cooldown = info.Cooldown,
            Buff = info.Buff.ToString(),
            BuffAmount = info.BuffAmount,
            BuffSeconds = info.BuffSeconds,
            Drain = info.Drain,
            Icon = info.IconPath,
            Color = info.Color.ToHex(),
            RequiredLevel = info.RequiredLevel,
            Projectile = projectile is { } p ? new ProjectileDto { Speed = p.Speed, Pierce = p.Pierce, Splash = p.Splash } : null,
            Ranks = info.RankTable.IsEmpty ? null : info.RankTable.Rows.ToList(),
        };
    }

    // -------------------------------------------------------- tasks

    public static QuestInfo ToInfo(QuestDto dto) => new QuestInfo(
        dto.Id,
        dto.TitleKey,
        dto.OfferKey,
        dto.DoneKey,
        DataFiles.ParseEnum(dto.Type, QuestType.Kill),
        DataFiles.ParseEnum(dto.Giver, NpcKind.Elder),
        dto.Target ?? "",
        dto.Goal,
        dto.MinLevel,
        string.IsNullOrEmpty(dto.Requires) ? null : dto.Requires,
        new QuestReward(
            dto.RewardExp,
            dto.RewardGold,
            dto.RewardItems
                .Select(item => new ItemReward(item.Item, item.Count)).ToArray()));

    /// <summary>
    /// Requires carries RequiresId, which ToInfo builds as null from an empty string. Each
    /// ItemReward becomes a QuestItemDto with the same item id and count, in the same order.
    /// </summary>
    public static QuestDto ToDto(QuestInfo info) => new QuestDto
    {
        Id = info.Id,
        TitleKey = info.TitleKey,
        OfferKey = info.OfferKey,
        DoneKey = info.DoneKey,
        Type = info.Type.ToString(),
        Giver = info.Giver.ToString(),
        Target = info.Target,
        Goal = info.Goal,
        MinLevel = info.MinLevel,
        Requires = info.RequiresId,
        RewardExp = info.Reward.Exp,
        RewardGold = info.Reward.Gold,
        RewardItems = info.Reward.Items
            .Select(item => new QuestItemDto { Item = item.ItemId, Count = item.Count }).ToList(),
    };
}
