/*
 * Holds one character's progression and combat numbers, and derives the effective values from
 * several separately stored layers. Class base values come from Reset. Level, attributes,
 * equipment, gear, leadership, guild, rebirth, potion and permanent boosts and skill buffs are
 * each kept apart, and properties such as Attack, TotalDefense and CritChance combine them on
 * every read. Setters that can move maximum HP or SP call RecalculateMax, which also caps current
 * HP and SP, and then raise Changed. AddExp levels the character and pays stat points per
 * completed quarter of a level. Export and Import convert to and from StatsSnapshot, clamping the
 * saved values on the way in.
 */
namespace Obverio.Shared;

/// <summary>Level, HP, SP, leveling and allocatable attributes.</summary>
// Potion buffs boost the final attack/defense by a percentage.
// Every level grants +30 HP and +10 SP; every completed quarter of a level earns one stat point.
public sealed class CharacterStats
{
    /// <summary>
    /// Reset gives a new instance Warrior base values and full HP/SP, so it is usable before Import
    /// or another Reset sets the real class.
    /// </summary>
    public CharacterStats()
    {
        Reset(ClassId.Warrior);
    }

    /// <summary>
    /// Potion percentages set by SetBoosts; the Boost properties add them to the permanent, guild
    /// and rebirth percentages.
    /// </summary>
    private int _potionAttack;
    private int _potionDefense;
    private int _potionIntelligence;
    // Permanent item identities may change without replacing this live object.
    private int _permAttack;
    private int _permDefense;
    private int _permIntelligence;

    // Per-level growth (Metin2-like).
    private const int AttackPerLevel = 3;
    private const int HpPerLevel = 30;
    private const int SpPerLevel = 10;
    /// <summary>
    /// Quarters per level: MilestoneOf maps Exp to 0..3 lit portions, and a finished level pays
    /// four stat points in total.
    /// </summary>
    private const int MilestoneSteps = 4;
    private const int AttackPerStrength = 2;
    private const int SpPerIntelligence = 5;
    private const int HpPerVitality = 20;
    private const float DefenseFactor = 0.15f;
    private const float DodgePerAgility = 0.3f;

    private int _baseAttack;
    private int _baseHp;
    private int _baseSp;

    /// <summary>
    /// Quarters currently lit; LoseExp and SpendExp can lower this count.
    /// </summary>
    private int _milestone;
    /// <summary>
    /// Quarters already paid out in the current level; reset to 0 on level-up. Because only
    /// quarters above this count pay, experience that is lost and regained cannot pay the same
    /// quarter twice.
    /// </summary>
    private int _paid;
    private int _statPoints;
    /// <summary>
    /// Guild percentages; SetGuildBoosts clamps _guildMaxHp to 0..500, and RecalculateMax applies
    /// it to the whole max HP sum.
    /// </summary>
    private int _guildAttack;
    private int _guildDefense;
    private int _guildIntelligence;
    private int _guildMaxHp;
    /// <summary>
    /// Kept within RankConfig.MinPoints..MaxPoints by every writer.
    /// </summary>
    private int _rankPoints;
    private bool _reborn;
    /// <summary>
    /// 0 when not reborn; BeginRebirth stores at least 1.
    /// </summary>
    private long _rebirthAt;
    /// <summary>
    /// Unspent extra rebirth points. StatPoints includes them, and SpendStatPoint uses them only
    /// after the regular points run out.
    /// </summary>
    private int _extraFree;

    private ClassId _classId = ClassId.Warrior;
    private readonly System.Collections.Generic.List<string> _prestige = new System.Collections.Generic.List<string>();
    /// <summary>
    /// Empty means no rank is shown; otherwise it is always an id held in _prestige.
    /// </summary>
    private string _prestigeShown = "";
    // Extra (rebirth) points spent per attribute: strength, intelligence, defense, vitality.
    private readonly int[] _extraSpent = new int[4];

    /// <summary>
    /// These are percentages, not points; Attack and TotalDefense pass them to Boosted.
    /// </summary>
    public int BoostAttack { get { return _potionAttack + _permAttack + _guildAttack + RebirthAttack; } }
    public int BoostDefense { get { return _potionDefense + _permDefense + _guildDefense + RebirthDefense; } }
    /// <summary>
    /// Unlike attack and defense, intelligence gets no rebirth percentage.
    /// </summary>
    public int BoostIntelligence { get { return _potionIntelligence + _permIntelligence + _guildIntelligence; } }

    /// <summary>
    /// Negative values become 0. An unchanged triple returns early, without recalculating or
    /// raising Changed.
    /// </summary>
    public void SetPermanentBoosts(int attackPercent, int defensePercent, int intelligencePercent)
    {
        attackPercent = System.Math.Max(0, attackPercent);
        defensePercent = System.Math.Max(0, defensePercent);
        intelligencePercent = System.Math.Max(0, intelligencePercent);
        if (_permAttack == attackPercent && _permDefense == defensePercent && _permIntelligence == intelligencePercent) return;
        _permAttack = attackPercent;
        _permDefense = defensePercent;
        _permIntelligence = intelligencePercent;
        RecalculateMax();
        Changed?.Invoke();
    }
    /// <summary>
    /// MaxSp is built from this boosted value, which is why every boost setter calls
    /// RecalculateMax.
    /// </summary>
    public int TotalIntelligence { get { return Boosted(Intelligence + GearIntelligence, BoostIntelligence); } }

    /// <summary>
    /// Integer division truncates the bonus: Boosted(200, 15) = 200 + 3000/100 = 230, and
    /// Boosted(7, 10) = 7 + 70/100 = 7. A zero or negative percent returns the value unchanged.
    /// </summary>
    private static int Boosted(int value, int percent)
    {
        return percent <= 0 ? value : value + value * percent / 100;
    }
    /// <summary>
    /// Leadership defense is rounded and added to the percentage, while skill-buff defense is added
    /// as flat points after boosting. Example: 40 defense + 60 equip with 20% and a buff of 5 gives
    /// 100 + 20 + 5 = 125.
    /// </summary>
    public int TotalDefense { get { return Boosted(Defense + EquipDefense, BoostDefense + (int)System.MathF.Round(LeadDefense)) + SkillBuffDefense; } }

    /// <summary>
    /// Potion percentages, with the same clamping and unchanged-value early return as
    /// SetPermanentBoosts.
    /// </summary>
    public void SetBoosts(int attackPercent, int defensePercent, int intelligencePercent)
    {
        attackPercent = System.Math.Max(0, attackPercent);
        defensePercent = System.Math.Max(0, defensePercent);
        intelligencePercent = System.Math.Max(0, intelligencePercent);
        if (_potionAttack == attackPercent && _potionDefense == defensePercent
            && _potionIntelligence == intelligencePercent) return;
        _potionAttack = attackPercent;
        _potionDefense = defensePercent;
        _potionIntelligence = intelligencePercent;
        RecalculateMax();
        Changed?.Invoke();
    }

    /// <summary>
    /// Invoked synchronously inside the mutating call; SetRankPoints does not raise it.
    /// </summary>
    public event System.Action Changed;

    /// <summary>
    /// Level starts at 0 after Reset. Levels 0 and 1 both add no per-level growth, because the
    /// formulas use Max(0, Level - 1).
    /// </summary>
    public int Level { get; private set; }
    public int Hp { get; private set; }
    public int MaxHp { get; private set; }
    public int Sp { get; private set; }
    public int MaxSp { get; private set; }
    public long Exp { get; private set; }
    public long ExpToNext { get; private set; }
    // Completed 25% portions in the current level (0..3).
    public int LitOrbs { get { return _milestone; } }

    /// <summary>
    /// Regular plus unspent extra points. Export writes only the regular part to StatPoints and the
    /// extra part to ExtraPoints.
    /// </summary>
    public int StatPoints { get { return _statPoints + _extraFree; } }
    public int SkillPoints { get; private set; }

    public int Strength { get; private set; }
    public int Intelligence { get; private set; }
    public int Defense { get; private set; }
    public int Vitality { get; private set; }

    // Sum of equipped items' bonuses (set by Game through SetEquipment).
    public int EquipAttack { get; private set; }
    public int EquipDefense { get; private set; }
    public int EquipSp { get; private set; }
    public int EquipCrit { get; private set; }

    // The attribute that drives damage, depending on class:
    // warrior/ninja use strength, mage and necromancer
    // use intelligence as their primary stat.
    public int PrimaryStat
    {
        get
        {
            // Every class other than Mage and Necromancer, including classes not listed, uses strength.
            return _classId == ClassId.Mage || _classId == ClassId.Necromancer
                ? TotalIntelligence
                : Strength + GearStrength;
        }
    }

    public float CritChance
    {
        get
        {
            float baseChance;
            switch (_classId)
            {
                // A ninja with 3 equip crit and 1.5 gear crit gets 12 + 3 + 1.5 = 16.5; classes
                // other than ninja and warrior start at 8.
                case ClassId.Ninja: baseChance = 12f; break;
                case ClassId.Warrior: baseChance = 5f; break;
                default: baseChance = 8f; break;
            }
            return baseChance + EquipCrit + GearCrit;
        }
    }

    // Ninjas dodge mobs' attacks more often; agility from gear adds to it.
    public float DodgeChance { get { return (_classId == ClassId.Ninja ? 10f : 3f) + GearAgility * DodgePerAgility; } }

    // Level adds to base attack/HP/SP like Metin2 (+3 atk, +30 HP, +10 SP per level).
    public int Attack
    {
        get
        {
            // Flat terms are summed, boosted by BoostAttack, and skill-buff attack is then added
            // unboosted. Example: a level 5 warrior with primary stat 10 and nothing else has 16 +
            // 4*3 + 10*2 = 48; a 25% boost makes it 48 + 12 = 60.
            return Boosted(
                _baseAttack + System.Math.Max(0, Level - 1) * AttackPerLevel + PrimaryStat * AttackPerStrength + EquipAttack + GearAttack + LeadAttack,
                BoostAttack)
                + SkillBuffAttack;
        }
    }

    // Damage reduction as a fraction (0..1).
    public float DamageReduction { get { return TotalDefense * DefenseFactor / (100f + TotalDefense * DefenseFactor); } }

    // Item/set/socket bonuses on top of attributes, skills, lead, guild, rebirth and permanent boosts.
    public int GearMaxHp { get; private set; }
    public int GearMaxSp { get; private set; }
    public int GearAttack { get; private set; }
    public float GearCrit { get; private set; }
    public int GearStrength { get; private set; }
    public int GearIntelligence { get; private set; }
    public int GearVitality { get; private set; }
    public int GearAgility { get; private set; }

    /// <summary>
    /// Values are stored as given, with no clamping or unchanged check, so every call recalculates
    /// and raises Changed.
    /// </summary>
    public void SetGearBonuses(int maxHp, int maxSp, int attack, float crit, int strength, int intelligence, int vitality, int agility)
    {
        GearMaxHp = maxHp;
        GearMaxSp = maxSp;
        GearAttack = attack;
        GearCrit = crit;
        GearStrength = strength;
        GearIntelligence = intelligence;
        GearVitality = vitality;
        GearAgility = agility;
        RecalculateMax();
        Changed?.Invoke();
    }

    /// <summary>
    /// sp and crit default to 0, so a two-argument call clears any earlier equipment SP and crit.
    /// </summary>
    public void SetEquipment(int attack, int defense, int sp = 0, int crit = 0)
    {
        EquipAttack = attack;
        EquipDefense = defense;
        EquipSp = sp;
        EquipCrit = crit;
        RecalculateMax();
        Changed?.Invoke();
    }

    // Returns false when there is not enough SP.
    public bool TrySpendSp(int amount)
    {
        // On failure nothing changes and Changed is not raised.
        if (Sp < amount) return false;
        Sp -= amount;
        Changed?.Invoke();
        return true;
    }

    public void RestoreSp(int amount)
    {
        Sp = System.Math.Min(MaxSp, Sp + amount);
        Changed?.Invoke();
    }

    public bool SpendSkillPoint()
    {
        if (SkillPoints <= 0) return false;
        SkillPoints--;
        Changed?.Invoke();
        return true;
    }

    public bool IsDead { get { return Hp <= 0; } }

    /// <summary>
    /// Quarters stores _paid, so quarters already paid survive a save. ExpToNext is written, but
    /// Import recomputes it from ExpTable.
    /// </summary>
    public StatsSnapshot Export()
    {
        var snapshot = new StatsSnapshot
        {
            Level = Level,
            Exp = Exp,
            ExpToNext = ExpToNext,
            Hp = Hp,
            Sp = Sp,
            StatPoints = _statPoints,
            SkillPoints = SkillPoints,
            Strength = Strength,
            Intelligence = Intelligence,
            Defense = Defense,
            Vitality = Vitality,
            Quarters = _paid
        };
        ExportRebirth(snapshot);
        ExportRank(snapshot);
        ExportPrestige(snapshot);
        return snapshot;
    }

    public void Import(ClassId classId, StatsSnapshot saved)
    {
        // Reset first, so class base values apply and attributes, gear and equipment start from
        // zero. Potion, permanent, guild, leadership and skill-buff values set earlier are kept.
        Reset(classId);
        Level = System.Math.Clamp(saved.Level, 0, ExpTable.MaxLevel);
        ExpToNext = ExpTable.ToNext(Level);
        // Clamped below ExpToNext, so loaded experience never reaches a level-up threshold; with
        // ExpToNext 0 it is 0.
        Exp = ExpToNext > 0 ? System.Math.Clamp(saved.Exp, 0L, ExpToNext - 1) : 0;
        _statPoints = System.Math.Max(0, saved.StatPoints);
        SkillPoints = System.Math.Max(0, saved.SkillPoints);
        Strength = System.Math.Max(0, saved.Strength);
        Intelligence = System.Math.Max(0, saved.Intelligence);
        Defense = System.Math.Max(0, saved.Defense);
        Vitality = System.Math.Max(0, saved.Vitality);
        // Rebirth must be restored before RecalculateMax, because it adds RebirthMaxHp.
        ImportRebirth(saved);
        ImportRank(saved);
        ImportPrestige(saved);
        RecalculateMax();
        // Clamped after RecalculateMax so the restored maximum applies; the lower bound of 1 loads
        // a saved dead character alive.
        Hp = System.Math.Clamp(saved.Hp, 1, MaxHp);
        Sp = System.Math.Clamp(saved.Sp, 0, MaxSp);
        _milestone = MilestoneOf();
        // -1 derives paid quarters from current experience; e.g. Exp 600 of 1000 gives 2, so those
        // two quarters are not paid again.
        _paid = saved.Quarters >= 0 ? System.Math.Clamp(saved.Quarters, 0, 3) : _milestone;
        Changed?.Invoke();
    }

    public void ApplyVitals(int hp, int sp)
    {
        Hp = System.Math.Clamp(hp, 0, MaxHp);
        Sp = System.Math.Clamp(sp, 0, MaxSp);
        Changed?.Invoke();
    }

    // Like Import, but keeps a dead character dead.
    public void ImportLive(ClassId classId, StatsSnapshot saved)
    {
        Import(classId, saved);
        // Overrides the minimum of 1 from Import. Changed is raised again, so subscribers first
        // see HP of at least 1.
        Hp = System.Math.Clamp(saved.Hp, 0, MaxHp);
        Changed?.Invoke();
    }

    public void GrantPoints(int statPoints, int skillPoints)
    {
        // Arguments are added as given, without clamping.
        _statPoints += statPoints;
        SkillPoints += skillPoints;
        Changed?.Invoke();
    }

    public void TakeSkillPoints(int amount)
    {
        // Negative amounts count as 0, and the result never drops below 0; e.g. 2 points minus 5
        // leaves 0.
        SkillPoints = System.Math.Max(0, SkillPoints - System.Math.Max(0, amount));
        Changed?.Invoke();
    }

    public int ReduceDamage(int amount)
    {
        // With TotalDefense 200: 200 * 0.15 = 30, and reduction = 30/130 ≈ 0.231. So 100 damage
        // becomes round(76.9) = 77. The result is never below 1.
        return System.Math.Max(1, (int)System.Math.Round((double)(amount * (1f - DamageReduction))));
    }

    public void TakeDamage(int amount)
    {
        // Floored at 0, which makes IsDead true.
        Hp = System.Math.Max(0, Hp - amount);
        Changed?.Invoke();
    }

    public void Heal(int amount)
    {
        Hp = System.Math.Min(MaxHp, Hp + amount);
        Changed?.Invoke();
    }

    public void LoseExp(float fraction)
    {
        // The fraction is of the whole level requirement, not of current Exp: 0.1 with ExpToNext
        // 1000 removes 100, floored at 0. _paid stays, so regaining the lost quarters pays
        // nothing.
        Exp = System.Math.Max(0L, Exp - (long)(ExpToNext * fraction));
        _milestone = MilestoneOf();
        Changed?.Invoke();
    }

    public void ReviveWith(float fraction)
    {
        // ReviveWith(0.5) with MaxHp 700 gives 350 HP, at least 1. SP only rises, never drops.
        Hp = System.Math.Max(1, (int)(MaxHp * fraction));
        Sp = System.Math.Max(Sp, (int)(MaxSp * fraction));
        Changed?.Invoke();
    }

    public void Revive()
    {
        Hp = MaxHp;
        Changed?.Invoke();
    }

    public ExpGain AddExp(long amount)
    {
        ExpGain gain = ExpGain.None;
        // The rebirth malus applies before the checks, so a small gain can truncate to 0 and grant
        // nothing.
        amount = ApplyRebirthExp(amount);
        if (ExpTable.IsMaxLevel(Level) || amount <= 0) return gain;

        Exp += amount;
        // One call can cross several levels. Each pass removes one level's requirement, and the
        // loop stops at max level.
        while (!ExpTable.IsMaxLevel(Level) && Exp >= ExpToNext)
        {
            Exp -= ExpToNext;
            Level++;
            ExpToNext = ExpTable.ToNext(Level);
            // Pay the quarters of the finished level that were not paid yet.
            if (PaysRegularStatPoints) _statPoints += MilestoneSteps - _paid;
            GrantRebirthLevelPoints();
            _paid = 0;
            SkillPoints++;
            gain |= ExpGain.Milestone | ExpGain.LevelUp;
        }
        // Experience is discarded once max level is reached.
        if (ExpTable.IsMaxLevel(Level)) Exp = 0;

        int milestone = MilestoneOf();
        // Pays quarters of the new level reached by the leftover experience; after a loss,
        // milestone at or below _paid pays nothing.
        if (milestone > _paid)
        {
            if (PaysRegularStatPoints) _statPoints += milestone - _paid;
            _paid = milestone;
        }
        // Milestone alone is reported only when no level was gained. It compares against lit, not
        // paid, quarters, so relighting a lost quarter still reports.
        if (gain == ExpGain.None && milestone > _milestone) gain |= ExpGain.Milestone;
        _milestone = milestone;

        RecalculateMax();
        if (gain != ExpGain.None)
        {
            // Any level-up or newly lit quarter refills HP and SP to the maximums just
            // recalculated.
            Hp = MaxHp;
            Sp = MaxSp;
        }
        Changed?.Invoke();
        return gain;
    }

    public bool SpendStatPoint(StatAttribute attribute)
    {
        // IsDefined rejects out-of-range values before they can index _extraSpent.
        if (StatPoints <= 0 || !System.Enum.IsDefined(attribute)) return false;
        // Regular points go first. Extra points are used only when none remain, and are recorded
        // per attribute so RefundExtraPoints can reverse them.
        if (_statPoints > 0)
        {
            _statPoints--;
        }
        else
        {
            _extraFree--;
            // Indexed by the attribute's numeric value, so StatAttribute must follow the strength,
            // intelligence, defense, vitality order of _extraSpent.
            _extraSpent[(int)attribute]++;
        }
        switch (attribute)
        {
            case StatAttribute.Strength:
                Strength++;
                break;
            case StatAttribute.Intelligence:
                Intelligence++;
                // Current SP grows with the stat, and RecalculateMax then caps it at the new
                // maximum; the vitality branch does the same for HP.
                Sp += SpPerIntelligence;
                break;
            case StatAttribute.Defense:
                Defense++;
                break;
            default:
                Vitality++;
                Hp += HpPerVitality;
                break;
        }
        RecalculateMax();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Clears level, attributes, points, gear, equipment, rebirth, rank and prestige. Potion,
    /// permanent, guild, leadership, skill-buff and EquipMagic values are left as they are.
    /// </summary>
    public void Reset(ClassId classId)
    {
        _classId = classId;
        // Classes other than Warrior, Ninja and Mage, such as Necromancer, take the defaults: 180
        // HP, 180 SP and 15 attack.
        switch (classId)
        {
            case ClassId.Warrior: _baseHp = 300; _baseSp = 80; break;
            case ClassId.Ninja: _baseHp = 220; _baseSp = 120; break;
            case ClassId.Mage: _baseHp = 160; _baseSp = 200; break;
            default: _baseHp = 180; _baseSp = 180; break;
        }
        switch (classId)
        {
            case ClassId.Warrior: _baseAttack = 16; break;
            case ClassId.Ninja: _baseAttack = 14; break;
            case ClassId.Mage: _baseAttack = 18; break;
            default: _baseAttack = 15; break;
        }
        Level = 0;
        EquipAttack = 0;
        EquipDefense = 0;
        EquipSp = 0;
        EquipCrit = 0;
        GearMaxHp = 0;
        GearMaxSp = 0;
        GearAttack = 0;
        GearStrength = 0;
        GearIntelligence = 0;
        GearVitality = 0;
        GearAgility = 0;
        GearCrit = 0f;
        Strength = 0;
        Intelligence = 0;
        Defense = 0;
        Vitality = 0;
        _statPoints = 0;
        SkillPoints = 0;
        ResetRebirth();
        _rankPoints = 0;
        ResetPrestige();
        RecalculateMax();
        // RecalculateMax only lowers HP and SP, so they are filled to the new maximums here.
        Hp = MaxHp;
        Sp = MaxSp;
        Exp = 0;
        ExpToNext = ExpTable.ToNext(Level);
        _milestone = 0;
        _paid = 0;
        Changed?.Invoke();
    }

    private int MilestoneOf()
    {
        // The product is long before division: Exp 600 of 1000 gives 2400/1000 = 2. A zero or
        // negative ExpToNext counts all three quarters as lit.
        return ExpToNext > 0 ? (int)(Exp * MilestoneSteps / ExpToNext) : 3;
    }

    private void RecalculateMax()
    {
        // Warrior level 10 with 5 vitality: 300 + 9*30 + 5*20 = 670. A 10% guild bonus applies to
        // the whole sum: 670 + 67 = 737.
        int hp = _baseHp + System.Math.Max(0, Level - 1) * HpPerLevel + (Vitality + GearVitality) * HpPerVitality
            + GearMaxHp + LeadMaxHp + RebirthMaxHp;
        MaxHp = hp + hp * _guildMaxHp / 100;
        // SP uses boosted TotalIntelligence, whereas HP uses unboosted vitality.
        MaxSp = _baseSp + System.Math.Max(0, Level - 1) * SpPerLevel + TotalIntelligence * SpPerIntelligence + EquipSp + GearMaxSp;
        // Lowers current values to the new maximums; it never raises them.
        Hp = System.Math.Min(Hp, MaxHp);
        Sp = System.Math.Min(Sp, MaxSp);
    }

    // Guild boosts.
    public int GuildAttackPercent { get { return _guildAttack; } }
    public int GuildDefensePercent { get { return _guildDefense; } }
    public int GuildIntelligencePercent { get { return _guildIntelligence; } }
    public int GuildMaxHpPercent { get { return _guildMaxHp; } }

    public void SetGuildBoosts(int attackPercent, int defensePercent, int intelligencePercent, int maxHpPercent = 0)
    {
        attackPercent = System.Math.Max(0, attackPercent);
        defensePercent = System.Math.Max(0, defensePercent);
        intelligencePercent = System.Math.Max(0, intelligencePercent);
        maxHpPercent = System.Math.Clamp(maxHpPercent, 0, 500);
        if (_guildAttack == attackPercent && _guildDefense == defensePercent
            && _guildIntelligence == intelligencePercent && _guildMaxHp == maxHpPercent) return;
        _guildAttack = attackPercent;
        _guildDefense = defensePercent;
        _guildIntelligence = intelligencePercent;
        _guildMaxHp = maxHpPercent;
        RecalculateMax();
        Changed?.Invoke();
    }

    // Leadership bonuses.
    public int LeadAttack { get; private set; }
    public int LeadMaxHp { get; private set; }
    public float LeadAttackSpeed { get; private set; }
    public float LeadDefense { get; private set; }
    public float LeadSkillSeconds { get; private set; }
    public float LeadHealChance { get; private set; }

    public LeadershipBonus LeadBonus
    {
        get { return new LeadershipBonus(LeadAttack, LeadMaxHp, LeadAttackSpeed, LeadDefense, LeadSkillSeconds, LeadHealChance); }
    }

    public void SetLeadership(LeadershipBonus bonus)
    {
        // Leadership values are floored at 0. Only max HP feeds RecalculateMax; attack, defense
        // and speeds are read when the derived properties are evaluated.
        int attack = bonus.AttackInt;
        int maxHp = bonus.MaxHpInt;
        if (attack == LeadAttack && maxHp == LeadMaxHp && bonus.AttackSpeed == LeadAttackSpeed
            && bonus.Defense == LeadDefense && bonus.SkillSeconds == LeadSkillSeconds
            && bonus.HealChance == LeadHealChance) return;
        LeadAttack = System.Math.Max(0, attack);
        LeadMaxHp = System.Math.Max(0, maxHp);
        LeadAttackSpeed = System.Math.Max(0f, bonus.AttackSpeed);
        LeadDefense = System.Math.Max(0f, bonus.Defense);
        LeadSkillSeconds = System.Math.Max(0f, bonus.SkillSeconds);
        LeadHealChance = System.Math.Max(0f, bonus.HealChance);
        RecalculateMax();
        Changed?.Invoke();
    }

    public int EquipMagic { get; private set; }

    public void SetEquipMagic(int magic)
    {
        magic = System.Math.Max(0, magic);
        // No recalculation, since no maximum here depends on it.
        if (EquipMagic == magic) return;
        EquipMagic = magic;
        Changed?.Invoke();
    }

    // Prestige ranks.
    public System.Collections.Generic.IReadOnlyList<string> PrestigeRanks { get { return _prestige; } }
    public string ShownPrestigeRank { get { return _prestigeShown; } }

    public bool HasPrestigeRank(string id)
    {
        return !string.IsNullOrEmpty(id) && _prestige.Contains(id);
    }

    public bool AddPrestigeRank(string id)
    {
        // Blank or duplicate ids are refused; the first rank added becomes shown when none is.
        if (string.IsNullOrWhiteSpace(id) || _prestige.Contains(id)) return false;
        _prestige.Add(id);
        if (_prestigeShown.Length == 0) _prestigeShown = id;
        Changed?.Invoke();
        return true;
    }

    // An empty id hides the shown rank.
    public bool ShowPrestigeRank(string id)
    {
        id ??= "";
        // An unknown non-empty id is refused; a known or empty id returns true even when nothing
        // changes.
        if (id.Length > 0 && !_prestige.Contains(id)) return false;
        if (_prestigeShown != id)
        {
            _prestigeShown = id;
            Changed?.Invoke();
        }
        return true;
    }

    private void ExportPrestige(StatsSnapshot snapshot)
    {
        // Copied, so later changes to the snapshot list do not reach this object.
        snapshot.PrestigeRanks = new System.Collections.Generic.List<string>(_prestige);
        snapshot.PrestigeShown = _prestigeShown;
    }

    private void ImportPrestige(StatsSnapshot saved)
    {
        _prestige.Clear();
        foreach (string raw in saved.PrestigeRanks ?? new System.Collections.Generic.List<string>())
        {
            string id = (raw ?? "").Trim();
            // Trimmed ids are kept only if they are 1..64 characters long, not duplicates, and
            // fewer than 1000 are already stored. The shown rank is dropped unless it survived.
            if (id.Length > 0 && id.Length <= 64 && !_prestige.Contains(id) && _prestige.Count < 1000)
                _prestige.Add(id);
        }
        string shown = (saved.PrestigeShown ?? "").Trim();
        _prestigeShown = _prestige.Contains(shown) ? shown : "";
    }

    private void ResetPrestige()
    {
        _prestige.Clear();
        _prestigeShown = "";
    }

    // Rank points; returns the change actually applied.
    public int RankPoints { get { return _rankPoints; } }

    public int AddRankPoints(int delta)
    {
        int before = _rankPoints;
        // Long arithmetic keeps _rankPoints + delta from wrapping before the clamp. The applied
        // change is returned: 10 below MaxPoints, +50 returns 10.
        _rankPoints = (int)System.Math.Clamp((long)_rankPoints + delta, (long)RankConfig.MinPoints, (long)RankConfig.MaxPoints);
        Changed?.Invoke();
        return _rankPoints - before;
    }

    public void SetRankPoints(int points)
    {
        // No Changed event is raised here.
        _rankPoints = System.Math.Clamp(points, RankConfig.MinPoints, RankConfig.MaxPoints);
    }

    private void ExportRank(StatsSnapshot snapshot)
    {
        snapshot.RankPoints = _rankPoints;
    }

    private void ImportRank(StatsSnapshot saved)
    {
        _rankPoints = System.Math.Clamp(saved.RankPoints, RankConfig.MinPoints, RankConfig.MaxPoints);
    }

    // Rebirth.
    public bool Reborn { get { return _reborn; } }
    public long RebirthAt { get { return _rebirthAt; } }
    public string RankId { get { return _reborn ? RebirthConfig.Rank : ""; } }
    public int ExtraFreePoints { get { return _extraFree; } }
    public int ExtraSpentPoints { get { return _extraSpent[0] + _extraSpent[1] + _extraSpent[2] + _extraSpent[3]; } }
    public int RebirthAttack { get { return _reborn ? RebirthConfig.AttackPercent : 0; } }
    public int RebirthDefense { get { return _reborn ? RebirthConfig.DefensePercent : 0; } }
    public int RebirthMaxHp { get { return _reborn ? RebirthConfig.BonusHp : 0; } }
    public float RebirthAttackSpeed { get { return _reborn ? RebirthConfig.AttackSpeedPercent : 0f; } }
    public float RebirthCastSpeed { get { return _reborn ? RebirthConfig.CastSpeedPercent : 0f; } }
    public float RebirthLifesteal { get { return _reborn ? RebirthConfig.LifestealPercent : 0f; } }
    /// <summary>
    /// Applies only while reborn and below MalusUntilLevel; e.g. an ExpMalusPercent of 30 gives
    /// 0.7.
    /// </summary>
    public float RebirthExpFactor { get { return InMalus ? 1f - RebirthConfig.ExpMalusPercent / 100f : 1f; } }
    public float RebirthLootFactor { get { return InMalus ? 1f - RebirthConfig.LootMalusPercent / 100f : 1f; } }
    public bool InMalus { get { return _reborn && Level < RebirthConfig.MalusUntilLevel; } }

    public bool BeginRebirth(int resetLevel, long now)
    {
        // Works once per character. Level is clamped below MaxLevel so leveling can continue,
        // while attributes and points are kept.
        if (_reborn) return false;
        _reborn = true;
        _rebirthAt = System.Math.Max(1L, now);
        Level = System.Math.Clamp(resetLevel, 0, System.Math.Max(0, ExpTable.MaxLevel - 1));
        ExpToNext = ExpTable.ToNext(Level);
        Exp = 0;
        _milestone = 0;
        _paid = 0;
        RecalculateMax();
        Hp = MaxHp;
        Sp = MaxSp;
        Changed?.Invoke();
        return true;
    }

    public int RefundExtraPoints()
    {
        // Only extra points are refunded; e.g. 3 extra strength and 2 extra vitality move 5 points
        // back to the free pool.
        int spent = ExtraSpentPoints;
        if (!_reborn || spent <= 0) return 0;
        Strength = System.Math.Max(0, Strength - _extraSpent[0]);
        Intelligence = System.Math.Max(0, Intelligence - _extraSpent[1]);
        Defense = System.Math.Max(0, Defense - _extraSpent[2]);
        Vitality = System.Math.Max(0, Vitality - _extraSpent[3]);
        System.Array.Clear(_extraSpent);
        _extraFree += spent;
        RecalculateMax();
        Changed?.Invoke();
        return spent;
    }

    private void GrantRebirthLevelPoints()
    {
        int every = RebirthConfig.ExtraPointEveryLevels;
        // With every = 5, levels 5, 10, 15 and so on grant points; zero or negative disables them.
        if (_reborn && every > 0 && Level % every == 0)
            _extraFree += RebirthConfig.ExtraPointsPerStep;
    }

    /// <summary>
    /// Reborn characters keep per-quarter stat points only when RebirthConfig.LevelStatPoints is
    /// set.
    /// </summary>
    private bool PaysRegularStatPoints { get { return !_reborn || RebirthConfig.LevelStatPoints; } }

    private long ApplyRebirthExp(long amount)
    {
        // Truncates toward zero after applying the malus factor.
        return InMalus && amount > 0 ? (long)(amount * (double)RebirthExpFactor) : amount;
    }

    private void ExportRebirth(StatsSnapshot snapshot)
    {
        snapshot.ExtraPoints = _extraFree;
        snapshot.ExtraStrength = _extraSpent[0];
        snapshot.ExtraIntelligence = _extraSpent[1];
        snapshot.ExtraDefense = _extraSpent[2];
        snapshot.ExtraVitality = _extraSpent[3];
        snapshot.Reborn = _reborn;
        snapshot.RebirthAt = _rebirthAt;
    }

    private void ImportRebirth(StatsSnapshot saved)
    {
        _reborn = saved.Reborn;
        _rebirthAt = _reborn ? System.Math.Max(0L, saved.RebirthAt) : 0;
        _extraFree = _reborn ? System.Math.Clamp(saved.ExtraPoints, 0, 100000) : 0;
        // Spent extras are capped at the saved attribute, so a refund never takes more than is
        // there. Non-reborn saves drop all extra data.
        _extraSpent[0] = _reborn ? System.Math.Clamp(saved.ExtraStrength, 0, System.Math.Max(0, saved.Strength)) : 0;
        _extraSpent[1] = _reborn ? System.Math.Clamp(saved.ExtraIntelligence, 0, System.Math.Max(0, saved.Intelligence)) : 0;
        _extraSpent[2] = _reborn ? System.Math.Clamp(saved.ExtraDefense, 0, System.Math.Max(0, saved.Defense)) : 0;
        _extraSpent[3] = _reborn ? System.Math.Clamp(saved.ExtraVitality, 0, System.Math.Max(0, saved.Vitality)) : 0;
    }

    private void ResetRebirth()
    {
        _reborn = false;
        _rebirthAt = 0;
        _extraFree = 0;
        System.Array.Clear(_extraSpent);
    }

    // Active skill buffs.
    public int SkillBuffAttack { get; private set; }
    public int SkillBuffDefense { get; private set; }
    public float SkillBuffAttackSpeed { get; private set; }
    public float SkillBuffMoveSpeed { get; private set; }
    public float SkillBuffVulnerability { get; private set; }

    public float ExtraAttackSpeed { get { return LeadAttackSpeed + SkillBuffAttackSpeed + RebirthAttackSpeed; } }

    public void SetSkillBuffs(SkillBuffValues values)
    {
        // Rounded to whole points. No RecalculateMax is needed, since these values feed only
        // read-time properties.
        int attack = (int)System.MathF.Round(values.AttackPoints);
        int defense = (int)System.MathF.Round(values.DefensePoints);
        if (attack == SkillBuffAttack && defense == SkillBuffDefense
            && values.AttackSpeedPercent == SkillBuffAttackSpeed
            && values.MoveSpeedPercent == SkillBuffMoveSpeed
            && values.VulnerabilityPercent == SkillBuffVulnerability) return;
        SkillBuffAttack = attack;
        SkillBuffDefense = defense;
        SkillBuffAttackSpeed = values.AttackSpeedPercent;
        SkillBuffMoveSpeed = values.MoveSpeedPercent;
        SkillBuffVulnerability = System.Math.Max(0f, values.VulnerabilityPercent);
        Changed?.Invoke();
    }

    public bool SpendExp(long amount)
    {
        // Negative amounts, or more than is held, are refused; spending never lowers the level.
        if (amount < 0 || Exp < amount) return false;
        Exp -= amount;
        _milestone = MilestoneOf();
        Changed?.Invoke();
        return true;
    }

    public void RefundSkillPoints(int amount)
    {
        // Zero and negative amounts are ignored.
        if (amount > 0) GrantPoints(0, amount);
    }
}

/// <summary>Flat data bag for save files (<see cref="PlayerSave"/>).</summary>
public sealed class StatsSnapshot
{
    public int Level { get; set; }
    public long Exp { get; set; }
    /// <summary>
    /// Import does not read this; it recomputes ExpToNext from ExpTable for the loaded level.
    /// </summary>
    public long ExpToNext { get; set; }
    public int Hp { get; set; }
    public int Sp { get; set; }
    /// <summary>
    /// Only regular points; unspent rebirth points are stored in ExtraPoints.
    /// </summary>
    public int StatPoints { get; set; }
    public int SkillPoints { get; set; }
    public int Strength { get; set; }
    public int Intelligence { get; set; }
    public int Defense { get; set; }
    public int Vitality { get; set; }
    public bool Reborn { get; set; }
    public long RebirthAt { get; set; }
    public int ExtraPoints { get; set; }
    public int ExtraStrength { get; set; }
    public int ExtraIntelligence { get; set; }
    public int ExtraDefense { get; set; }
    public int ExtraVitality { get; set; }
    public int RankPoints { get; set; }
    // Completed level portions; -1 (old saves) derives them from Exp.
    public int Quarters { get; set; } = -1;
    public System.Collections.Generic.List<string> PrestigeRanks { get; set; } = new System.Collections.Generic.List<string>();
    public string PrestigeShown { get; set; } = "";
}
