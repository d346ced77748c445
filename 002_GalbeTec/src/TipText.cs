using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public static class TipText
{
    /// An item's tooltip — name, slot, and, for a weapon, which classes may
    /// equip it. `plus` is the forge's +level, shown as "+N" beside the name
    /// (0 hides it).
    public static string Item(
        ItemInfo info, int count = 1, int plus = 0, IReadOnlyList<ItemBonus> bonuses = null
    )
    {
        var builder = new StringBuilder(TKeys.Tr(info.NameKey));
        // A plus of 0 or less shows nothing.
        if (plus > 0)
        {
            builder.Append($" +{plus}");
        }
        // A count of 1 or less is not shown.
        if (count > 1)
        {
            builder.Append($" x{count}");
        }
        if (info.Slot != ItemSlot.None)
        {
            builder.Append($"\n{TKeys.Tr(SlotKey(info.Slot))}");
        }

        if (info.Slot == ItemSlot.Weapon && info.Kind != WeaponKind.None)
        {
            // A tool belongs to no class.
            if (!ClassWeapons.IsTool(info.Kind) && ClassWeapons.ClassesFor(info.Kind).Count > 0)
            {
                string classes = string.Join(
                    " / ", ClassWeapons.ClassesFor(info.Kind).Select(c => TKeys.Tr(GameData.GetClass(c).NameKey))
                );
                builder.Append($"\n{classes}");
            }
        }
        else if (info.Class is { } cls)
        {
            builder.Append($"\n{TKeys.Tr(GameData.GetClass(cls).NameKey)}");
        }

        // The stats this piece carries itself: a weapon's damage and hit chance,
        // an armour's defence — each grown by its forge level.
        (int low, int high) = info.AttackRangeAt(plus);
        // Equal low and high read as a flat "+high"; e.g. 12-18 shows "12-18", 15-15 shows "+15".
        if (high > 0)
        {
            builder.Append(
                high > low
                    ? $"\n{TKeys.Tr("STAT_ATTACK")}: {low}-{high}"
                    : $"\n{TKeys.Tr("STAT_ATTACK")}: +{high}"
            );
        }
        (int mLow, int mHigh) = info.MagicRangeAt(plus);
        if (mHigh > 0)
        {
            // Magic attack is shown apart from the plain weapon damage above
            // instead of wearing the same STAT_ATTACK label.
            builder.Append($"\n{TKeys.Tr("STAT_MAGIC_ATTACK")}: {mLow}-{mHigh}");
        }
        if (info.Defense > 0)
        {
            // The check uses the base defence, but the figure shown includes the forge level.
            builder.Append($"\n{TKeys.Tr("STAT_DEFENSE")}: +{info.DefenseAt(plus)}");
        }
        if (info.BonusSp > 0)
        {
            builder.Append($"\n{TKeys.Tr("STAT_SP")}: +{info.BonusSp}");
        }
        if (info.BonusCrit > 0)
        {
            builder.Append($"\n{TKeys.Tr("STAT_CRIT")}: +{info.BonusCrit} %");
        }

        if (info.Use == ItemUse.HealHp)
        {
            builder.Append($"\n{TKeys.Tr("STAT_HP")}: +{info.UseAmount}");
        }
        else if (info.Use == ItemUse.RestoreSp)
        {
            builder.Append($"\n{TKeys.Tr("STAT_SP")}: +{info.UseAmount}");
        }
        else if (SkillLevelTip.ItemHint(info) is string hint)
        {
            builder.Append($"\n{hint}");
        }
        else if (EffectTip.Hint(info) is string magic)
        {
            builder.Append($"\n{magic}");
        }

        // A requirement of level 1 or lower is not shown.
        if (info.MinLevelAt(plus) > 1)
        {
            builder.Append($"\n{TKeys.Tr("HUD_LEVEL")} {info.MinLevelAt(plus)}");
        }

        // Each base bonus names itself; negative lines exist as much as positive ones.
        foreach ((string bonusId, float value) in info.BaseBonuses(plus))
        {
            (string id, string nameKey, bool percent) = ItemBonusDatabase.All.FirstOrDefault(d => d.Id == bonusId);
            if (id is not null)
            {
                // Negative values carry their own minus sign, so only non-negative ones get "+";
                // "0.#" shows 2.5 as "2.5" and 3.0 as "3".
                builder.Append($"\n{TKeys.Tr(nameKey)} {(value >= 0 ? "+" : string.Empty)}{value:0.#}{(percent ? "%" : string.Empty)}");
            }
        }

        // Rolled bonuses: each line states how fine it is out of three, as a
        // Roman numeral (I, II, III at tier 0, 1, 2).
        if (bonuses is not null)
        {
            foreach (ItemBonus bonus in bonuses)
            {
                string line = BonusLine(info.Slot, bonus);
                // Unknown bonuses return an empty line and are left out.
                if (line.Length > 0)
                {
                    builder.Append($"\n+ {line}");
                }
            }
        }

        SocketTip.Append(builder, info, bonuses);

        return builder.ToString();
    }

    /// One rolled bonus as its own words: name, figure, and how fine out of III.
    public static string BonusLine(ItemSlot slot, ItemBonus bonus)
    {
        SlotBonus def = ItemBonusDatabase.Find(slot, bonus.Id);
        // A bonus id with no definition for this slot gives an empty string, which Item skips.
        if (def is null)
        {
            return string.Empty;
        }
        // Tiers outside 0–2 are clamped so TierNumerals can never be indexed out of range.
        int tier = Math.Clamp(bonus.Tier, 0, 2);
        float amount = def.Value((BonusTier)tier);
        return $"{TKeys.Tr(def.NameKey)} +{amount:0.#}{(def.IsPercent ? "%" : string.Empty)} ({TierNumerals[tier]})";
    }

    private static readonly string[] TierNumerals = ["I", "II", "III"];

    /// A skill's parchment at one level: what it does, what it drinks, and when it
    /// opens. Built from the data rather than kept as type-in text beside it.
    public static string Skill(SkillInfo skill, int level)
    {
        // Values are read at level 1 at least, while the header still shows the raw level through
        // SkillLevels.Label.
        int at = Math.Max(1, level);
        var builder = new StringBuilder(
            $"{TKeys.Tr(skill.NameKey)}   {TKeys.Tr("HUD_LEVEL")} {SkillLevels.Label(level)}"
        );
        if (skill.Shape == SkillShape.Buff)
        {
            SkillBuffValues values = skill.BuffValuesAt(at);
            // The headline line appears when there is a base buff figure, or when no rank values
            // exist, which then shows "+0 %".
            if (values.IsEmpty || skill.BuffAt(at) > 0)
            {
                // The buff's one headline figure.
                string statKey = skill.Buff switch
                {
                    BuffKind.Attack => "STAT_ATTACK",
                    BuffKind.Speed => "STAT_SPEED",
                    _ => "STAT_DEFENSE",
                };
                // BuffAt is a fraction; e.g. 0.15 is shown as "+15 %".
                builder.Append($"\n{TKeys.Tr(statKey)}: +{Math.Round(skill.BuffAt(at) * 100f)} %");
            }
            SkillRankTip.AppendBuff(builder, values);
            builder.Append($"\n{TKeys.Tr("SKILL_DURATION")}: {Math.Round(skill.BuffSecondsAt(at))} s");
        }
        else
        {
            // DamageAt is a multiplier; e.g. 1.8 is shown as "180 %".
            builder.Append($"\n{TKeys.Tr("STAT_ATTACK")}: {Math.Round(skill.DamageAt(at) * 100f)} %");
            SkillRankTip.AppendAttack(builder, skill, at);
        }
        builder.Append($"\n{TKeys.Tr("STAT_SP")}: {skill.SpCostAt(at)}");
        builder.Append(
            $"\n{TKeys.Tr("SKILL_COOLDOWN")}: {Math.Round(SkillRules.Cooldown(skill, 0f, level), 1)} s"
        );
        if (skill.RequiredLevel > 1)
        {
            builder.Append($"\n{TKeys.Tr("ITEM_NEED_LEVEL")} {skill.RequiredLevel}");
        }
        SkillLevelTip.Append(builder, skill, level);
        return builder.ToString();
    }

    public static string SlotKey(ItemSlot slot)
    {
        // Any slot not listed, including None, falls back to the boots key.
        return slot switch
        {
            ItemSlot.Weapon => "SLOT_WEAPON",
            ItemSlot.Armor => "SLOT_ARMOR",
            ItemSlot.Helmet => "SLOT_HELMET",
            ItemSlot.Bracelet => "SLOT_BRACELET",
            ItemSlot.Necklace => "SLOT_NECKLACE",
            ItemSlot.Earring => "SLOT_EARRING",
            ItemSlot.Shield => "SLOT_SHIELD",
            ItemSlot.Belt => "SLOT_BELT",
            ItemSlot.Arrows => "SLOT_ARROWS",
            _ => "SLOT_BOOTS",
        };
    }
}
