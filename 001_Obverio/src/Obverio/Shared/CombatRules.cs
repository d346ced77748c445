namespace Obverio.Shared;

/// <summary>
/// Pure combat formulas, shared by the server (authoritative) and client (mirror). No dice
/// rolls happen here: callers pass the <see cref="IRandom"/> to draw from, so the
/// same inputs always yield the same outcome — that is what keeps the two halves in agreement.
/// </summary>
public static class CombatRules
{
    /// <summary>
    /// Applied last in HeroHit, after variation and the race bonus: a 40-damage hit becomes 60.
    /// </summary>
    public const float CritMultiplier = 1.5f;
    /// <summary>
    /// The percent ceiling that CapResistance applies to summed gear and skill resistance.
    /// </summary>
    public const float MaxResistance = 75f;
    /// <summary>
    /// Also the base swing interval for classes other than Ninja, Mage and Necromancer in
    /// AttackInterval (0.8 s).
    /// </summary>
    public const float VariationMin = 0.8f;
    public const float VariationMax = 1.2f;
    /// <summary>
    /// Serves as the percent divisor throughout. Chances compare a draw times 100 against a
    /// percent, and bonuses divide by it. It also caps the attack-speed bonus.
    /// </summary>
    public const float MaxAttackSpeedBonus = 100f;

    public const float StunSeconds = 2f;
    public const float SlowSeconds = 4f;
    public const float PoisonSeconds = 6f;
    public const float BleedSeconds = 4f;
    /// <summary>
    /// A poison tick carries 20% of the hitter's attack, and bleed carries 30%. Attack 50 gives
    /// ticks of 10 and 15, never below 1.
    /// </summary>
    private const float PoisonAttackShare = 0.20f;
    private const float BleedAttackShare = 0.30f;

    public const float DeathBurstRadius = 3.5f;
    public const float DeathBurstDelay = 0.7f;
    public const float TwoHandSeconds = 1.0f;
    public const float SickleSeconds = 0.65f;

    /// <summary>
    /// A zero or negative percent never fires and consumes no draw. The number of draws therefore
    /// depends on which chances are positive, and server and client must pass the same values to
    /// stay in step.
    /// </summary>
    public static bool Chance(float percent, IRandom rng) => percent > 0f && rng.Next() * MaxAttackSpeedBonus < percent;

    /// <summary>Damage varies between 80% and 120% of the raw attack on every swing.</summary>
    public static float Variation(IRandom rng) => VariationMin + (VariationMax - VariationMin) * rng.Next();

    /// <summary>
    /// Draws happen in a fixed order: variation first, then the crit roll. Attack 100, multiplier
    /// 1, variation 1.0 and race 20 give 120, and 180 on a crit.
    /// </summary>
    public static HitResult HeroHit(int attack, float multiplier, float vsRacePercent, float critChancePercent, IRandom rng)
    {
        int dmg = Math.Max(1, Round(attack * multiplier * Variation(rng)));
        if (vsRacePercent > 0f)
        {
            // The race bonus is a percent on top of the varied hit, floored at 1 like the base.
            dmg = Math.Max(1, Round(dmg * (1f + vsRacePercent / MaxAttackSpeedBonus)));
        }

        // Unlike Chance, this always draws, even with a zero crit chance, so the draw count stays
        // the same.
        bool crit = rng.Next() * MaxAttackSpeedBonus < critChancePercent;
        if (crit)
        {
            dmg = Round(dmg * CritMultiplier);
        }

        return new HitResult(dmg, crit);
    }

    /// <summary>A monster's single-target swing, varied like a hero's, at least 1.</summary>
    public static int MonsterHit(int attack, IRandom rng) => Math.Max(1, Round(attack * Variation(rng)));

    /// <summary>True when a hero is close enough to a dying monster to be caught by its burst.</summary>
    public static bool InDeathBurst(float monsterX, float monsterZ, float heroX, float heroZ)
    {
        float dx = heroX - monsterX;
        float dz = heroZ - monsterZ;
        // Comparing squared distances avoids a square root. A hero exactly 3.5 away is still
        // caught.
        return dx * dx + dz * dz <= DeathBurstRadius * DeathBurstRadius;
    }

    /// <summary>Damage a burning status deals each second: a quarter of the burner's attack.</summary>
    public static int BurnDamagePerSecond(int monsterAttack) => Math.Max(1, Round(monsterAttack * 0.25f));

    /// <summary>True when the defender actually dodges this incoming swing.</summary>
    public static bool Dodged(float dodgePercent, IRandom rng) => rng.Next() * MaxAttackSpeedBonus < dodgePercent;

    /// <summary>Resistance from gear and skills never exceeds 75%, no matter how the pieces stack.</summary>
    public static float CapResistance(float totalPercent) => Math.Min(totalPercent, MaxResistance);

    /// <summary>
    /// Damage left after the defender's own defense, the <paramref name="defenseBuff"/> fraction,
    /// the defender's skill vulnerability, and <paramref name="resistPercent"/>. Every step keeps
    /// at least 1 damage.
    /// </summary>
    public static int IncomingDamage(CharacterStats stats, int amount, float defenseBuff, float resistPercent)
    {
        // Defense first, then the buff fraction, then the vulnerability percent. If defense leaves
        // 100, a 0.2 buff and 10 vulnerability give 88.
        amount = Math.Max(1, Round(
            stats.ReduceDamage(amount) * (1f - defenseBuff) * (1f + stats.SkillBuffVulnerability / 100f)));
        if (resistPercent > 0f)
        {
            // Resistance is a percent applied after the buff. 88 with 30 resist is 61.6, which
            // rounds to 62.
            amount = Math.Max(1, Round(amount * (1f - resistPercent / MaxAttackSpeedBonus)));
        }

        return amount;
    }

    /// <summary>
    /// Damage taken from SP instead of HP, <paramref name="absorbPercent"/> of
    /// <paramref name="amount"/>, capped at the SP left.
    /// </summary>
    public static int DamageToSp(int amount, float absorbPercent, int currentSp)
    {
        // 20% absorb of 50 damage is 10, limited to the SP left. With no absorb nothing is taken.
        return absorbPercent > 0f ? Math.Min(currentSp, Round(amount * absorbPercent / MaxAttackSpeedBonus)) : 0;
    }

    /// <summary>HP drained back from a hit, at least 1 whenever any is absorbed.</summary>
    public static int LifeDrain(int damage, float absorbPercent) =>
        absorbPercent > 0f ? Math.Max(1, Round(damage * absorbPercent / MaxAttackSpeedBonus)) : 0;

    /// <summary>SP taken by a hit: a tenth of its damage, at least 1.</summary>
    public static int ManaSteal(int damage) => Math.Max(1, damage / 10);

    /// <summary>Status ailments rolled for a hero's hit against a monster.</summary>
    public static List<StatusEffect> RollHitStatuses(int attack, float stunChance, float slowChance, float poisonChance,
        float bleedChance, IRandom rng)
    {
        // Two is only the starting capacity; all four ailments can land at once.
        var statuses = new List<StatusEffect>(2);
        // Stun, slow, poison and bleed roll in this order, and each roll draws only when its
        // chance is positive.
        if (Chance(stunChance, rng))
        {
            statuses.Add(new StatusEffect(MonsterStatus.Stun, StunSeconds, 0f));
        }

        if (Chance(slowChance, rng))
        {
            statuses.Add(new StatusEffect(MonsterStatus.Slow, SlowSeconds, 0f));
        }

        if (Chance(poisonChance, rng))
        {
            // Poison and bleed carry a per-tick amount scaled from attack. Stun and slow carry 0.
            statuses.Add(new StatusEffect(MonsterStatus.Poison, PoisonSeconds, Math.Max(1f, attack * PoisonAttackShare)));
        }

        if (Chance(bleedChance, rng))
        {
            statuses.Add(new StatusEffect(MonsterStatus.Bleed, BleedSeconds, Math.Max(1f, attack * BleedAttackShare)));
        }

        return statuses;
    }

    /// <summary>Experience one player earns from killing a monster: level-scaled, split and capped.</summary>
    public static long KillExp(int monsterExp, int monsterLevel, int playerLevel, int partySize, bool doubled)
    {
        // An out-of-range kill returns 0 here, before ShareOf's at-least-1 floor could hand it any
        // experience.
        long scaled = ExpTable.Scale(monsterExp, monsterLevel, playerLevel);
        if (scaled <= 0)
        {
            return 0;
        }

        // ShareOf takes an int, so a scaled value above int range is clamped first.
        long share = PartyRules.ShareOf((int)Math.Min(scaled, int.MaxValue), partySize);
        if (doubled)
        {
            // Doubling comes after the split and before the cap, so the level cap still bounds a
            // doubled share.
            share *= 2;
        }

        return Math.Min(share, ExpTable.KillCap(playerLevel));
    }

    /// <summary>Seconds between a character's swings, shortened by attack-speed gear and skills.</summary>
    public static float AttackInterval(ClassId classId, float attackSpeedBonusPercent, bool twoHanded = false,
        WeaponKind weapon = WeaponKind.None)
    {
        // A two-handed weapon overrides a sickle, and a sickle overrides the class base. A Ninja
        // swings every 0.6 s.
        float baseSeconds = twoHanded
            ? TwoHandSeconds
            : weapon == WeaponKind.Sickle ? SickleSeconds
            : classId switch { ClassId.Ninja => 0.6f, ClassId.Mage or ClassId.Necromancer => 1f, _ => VariationMin };
        // The bonus is capped at 100, so the interval at most halves. A 0.8 s base with 50%
        // becomes about 0.533 s.
        return baseSeconds / (1f + Math.Min(attackSpeedBonusPercent, MaxAttackSpeedBonus) / MaxAttackSpeedBonus);
    }

    /// <summary>
    /// The kind of the weapon in <paramref name="equipment"/>'s weapon slot, or
    /// <see cref="WeaponKind.None"/> when nothing is equipped or the item is unknown.
    /// </summary>
    public static WeaponKind WeaponKindOf(Equipment equipment)
    {
        EquippedItem? item = equipment.GetItem(ItemSlot.Weapon);
        // Both an empty slot and an id missing from the item database read as None.
        return item == null ? WeaponKind.None : ItemDatabase.Get(item.Id)?.Kind ?? WeaponKind.None;
    }

    /// <summary>True when <paramref name="classId"/> fights at range with <paramref name="weapon"/> (a bow).</summary>
    public static bool IsRanged(ClassId classId, WeaponKind weapon) => weapon == WeaponKind.Bow;

    /// <summary>True when <paramref name="weapon"/> can strike while riding (a bow has to be afoot).</summary>
    public static bool CanAttackMounted(WeaponKind weapon) =>
        weapon is WeaponKind.OneHand or WeaponKind.TwoHand or WeaponKind.Dagger;

    /// <summary>True when the character's weapon needs both hands.</summary>
    public static bool IsTwoHanded(Equipment equipment)
    {
        EquippedItem? item = equipment.GetItem(ItemSlot.Weapon);
        return item != null && ItemDatabase.Get(item.Id)?.Kind == WeaponKind.TwoHand;
    }

    /// <summary>
    /// MathF.Round sends halves to the even neighbour: 2.5 becomes 2 and 3.5 becomes 4. Server and
    /// client share this rounding.
    /// </summary>
    private static int Round(float value) => (int)MathF.Round(value);

    /// <summary>
    /// True when a Mage or Necromancer lands a spell: a skill, or a hit without a melee weapon.
    /// Only these hits get the intelligence-scaled <see cref="MagicBonus"/>; every other hit gets
    /// the flat <see cref="CombatConfig.MagicMeleeShare"/>.
    /// </summary>
    public static bool IsCasterHit(ClassId classId, WeaponKind weapon, bool isSkill) =>
        classId is ClassId.Mage or ClassId.Necromancer
        && (isSkill || weapon is not (WeaponKind.OneHand or WeaponKind.TwoHand or WeaponKind.Dagger or WeaponKind.Sickle));

    /// <summary>
    /// Magic part of a character's damage from <see cref="CharacterStats.EquipMagic"/>: scaled by
    /// <see cref="CharacterStats.TotalIntelligence"/> when this hit is a spell (see
    /// <see cref="IsCasterHit"/>), or the flat <see cref="CombatConfig.MagicMeleeShare"/> for
    /// everything else.
    /// </summary>
    public static int MagicBonus(CharacterStats stats, ClassId classId, WeaponKind weapon, bool isSkill)
    {
        // Without equipped magic there is no bonus, whatever the class or hit.
        if (stats.EquipMagic <= 0)
        {
            return 0;
        }

        if (!IsCasterHit(classId, weapon, isSkill))
        {
            // This is the flat share, 0.25 by default: 40 magic adds 10.
            return Round(stats.EquipMagic * CombatConfig.MagicMeleeShare);
        }

        // Intelligence 50 at 0.02 per point gives 1.0, under the default cap of 2. The multiplier
        // is 2, so 40 magic adds 80.
        float multiplier = 1f + Math.Min(CombatConfig.MagicIntelligenceCap,
            stats.TotalIntelligence * CombatConfig.MagicPerIntelligence);
        return Round(stats.EquipMagic * multiplier);
    }

    /// <summary>The raw attack a character's basic swing or combat skill rolls: physical attack plus the weapon's magic bonus.</summary>
    public static int EffectiveAttack(CharacterStats stats, ClassId classId, WeaponKind weapon, bool isSkill) =>
        stats.Attack + MagicBonus(stats, classId, weapon, isSkill);

    /// <summary>GearBonuses key for a defender's defense against attacks delivered by the given class.</summary>
    public static string DefenseVsClassBonus(ClassId attackerClass) => attackerClass switch
    {
        ClassId.Warrior => "def_vs_warrior",
        ClassId.Ninja => "def_vs_ninja",
        ClassId.Mage => "def_vs_mage",
        _ => "def_vs_necro"
    };

    /// <summary>GearBonuses key for attack damage against players of the given class.</summary>
    public static string DamageVsClassBonus(ClassId targetClass) => targetClass switch
    {
        ClassId.Warrior => "dmg_vs_warrior",
        ClassId.Ninja => "dmg_vs_ninja",
        ClassId.Mage => "dmg_vs_mage",
        _ => "dmg_vs_necro"
    };

    /// <summary>
    /// One swing resolved against a player. Any hit may be dodged (arrows also by gear arrow
    /// evasion), a melee hit may be blocked, and a connecting melee hit may be reflected back at
    /// the attacker. Otherwise part of the damage may be taken from SP instead of HP.
    /// </summary>
    public static PvpHitResult PvpHit(int attack, float multiplier, float critChancePercent,
        ClassId attackerClass, bool isSkill, bool isArrow, bool isMelee, CharacterStats target,
        Equipment targetEquipment, IRandom rng, float targetDefenseBuff = 0f, float attackerBlockPierce = 0f)
    {
        // One dodge roll covers arrows too: the base DodgeChance plus gear arrow evasion.
        float evade = target.DodgeChance;
        // Arrow evasion is capped on its own and then added to the base dodge, so one roll covers
        // both.
        if (isArrow)
        {
            evade += Math.Min(PvpConfig.ArrowDodgeCap, targetEquipment.BonusTotal("arrow_dodge"));
        }

        // A block pays out min(block_chance, cap) minus what the attacker pierces, never below 0.
        float blockChance = Math.Max(0f, Math.Min(PvpConfig.BlockCap,
            targetEquipment.BonusTotal("block_chance")) - Math.Max(0f, attackerBlockPierce));

        // The dodge roll comes before the block roll. Keep this order, or the server and client
        // draws fall out of step.
        if (Dodged(evade, rng))
        {
            return new PvpHitResult(0, false, true, false);
        }

        // Only melee hits can be blocked. A zero block chance consumes no draw.
        if (isMelee && Chance(blockChance, rng))
        {
            return new PvpHitResult(0, false, false, true);
        }

        // PvP passes no race bonus; the class-specific keys below replace it.
        HitResult hit = HeroHit(attack, multiplier, 0f, critChancePercent, rng);

        // Defense against the attacker's class, then the cumulative skill resistances.
        float resist = targetEquipment.BonusTotal(DefenseVsClassBonus(attackerClass));
        if (isSkill)
        {
            resist += targetEquipment.BonusTotal("res_skill");
        }

        if (isArrow)
        {
            resist += targetEquipment.BonusTotal("res_arrow");
        }

        // The cap applies to the sum of class, skill and arrow resistance, not to each part.
        resist = Math.Min(resist, PvpConfig.ResistCap);
        int damage = IncomingDamage(target, hit.Damage, targetDefenseBuff, resist);

        // A reflected melee blow keeps its full damage; otherwise SP stands in for HP first,
        // so we pre-compute the loss the caller will apply.
        if (isMelee && Chance(Math.Min(PvpConfig.ReflectCap, targetEquipment.BonusTotal("reflect_chance")), rng))
        {
            return new PvpHitResult(damage, hit.Crit, false, false, true);
        }

        // The SP absorb is capped, and HP still takes at least 1 even when SP covers the whole
        // hit.
        int spLost = DamageToSp(damage, Math.Min(PvpConfig.SpAbsorbCap, targetEquipment.BonusTotal("dmg_to_sp")), target.Sp);
        if (spLost > 0)
        {
            damage = Math.Max(1, damage - spLost);
        }

        // Keeps the reported SP loss at 0 or above.
        return new PvpHitResult(damage, hit.Crit, false, false, false, Math.Max(0, spLost));
    }
}
