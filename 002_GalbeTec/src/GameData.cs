/*
 * Holds fixed game data and the static state of the running session. GameData maps class and
 * kingdom ids to display keys, colours, map scenes and hero model files by indexing arrays with
 * the enum's integer value. GameSession keeps the character's books, inventory, equipment and
 * services as static singletons. Its static constructor wires their Changed events so that
 * equipment, boost and doctor changes are pushed into the character stats, and NewGame resets the
 * whole session to a fresh character. Attack, speed and defense multipliers are derived by summing
 * active bonus entries, and GearBonus forwards gear-bonus queries to GearBonuses with the
 * session's equipment and stats.
 */
using System;
using Godot;

public record ClassInfo(ClassId Id, string NameKey, Color Color, string DescriptionKey);

public static class GameData
{
    private const string MannequinPath = "res://assets/characters/mannequin.glb";

    /// <summary>
    /// Returns a class colour only in mannequin mode, where every class shares one model file, so
    /// the tint is what sets classes apart; Godot's Lightened(0.2f) moves the colour 20% toward
    /// white, and null means no tint.
    /// </summary>
    public static Color? HeroTint(ClassId id)
    {
        if (!UseMannequin)
            return null;
        return GetClass(id).Color.Lightened(0.2f);
    }

    /// <summary>
    /// Checks run in a fixed order: mannequin mode wins over everything, then the environment flag
    /// for Warrior, then a non-null model from GearFitData, and last the per-class fallback, where
    /// Warrior and any unlisted id get kaempfer.glb.
    /// </summary>
    public static string HeroModelPath(ClassId id)
    {
        if (UseMannequin)
            return MannequinPath;
        if (id == ClassId.Warrior && DebugEnv.Get("OBVERIO_OLDWARRIOR") == "1")
            return "res://assets/characters/krieger.glb";
        return GearFitData.HeroModel(id) ?? id switch
        {
            ClassId.Ninja => "res://assets/characters/ninja.glb",
            ClassId.Mage => "res://assets/characters/magier.glb",
            ClassId.Necromancer => "res://assets/characters/totenbeschwoerer.glb",
            _ => "res://assets/characters/kaempfer.glb",
        };
    }

    /// <summary>
    /// GetKingdom indexes this array by (int)id, so the entry order must match the KingdomId
    /// values; the Black entry passes a hint key where the others pass a description key.
    /// </summary>
    public static readonly KingdomInfo[] Kingdoms =
    {
        new(KingdomId.Yellow, "KINGDOM_YELLOW_NAME", new Color("e6b030"),
            "res://scenes/maps/MapYellow.tscn", "KINGDOM_YELLOW_DESC"),
        new(KingdomId.Red, "KINGDOM_RED_NAME", new Color("d64545"),
            "res://scenes/maps/MapRed.tscn", "KINGDOM_RED_DESC"),
        new(KingdomId.Blue, "KINGDOM_BLUE_NAME", new Color("3d6fd9"),
            "res://scenes/maps/MapBlue.tscn", "KINGDOM_BLUE_DESC"),
        new(KingdomId.Black, "KINGDOM_BLACK_NAME", new Color("2a2a36"),
            "res://scenes/maps/MapBlack.tscn", "KINGDOM_BLACK_HINT"),
    };

    /// <summary>
    /// GetClass indexes this array by (int)id, so the entry order must match the ClassId values.
    /// </summary>
    public static readonly ClassInfo[] Classes =
    {
        new(ClassId.Warrior, "CLASS_WARRIOR_NAME", new Color("c9803a"),
            "CLASS_WARRIOR_DESC"),
        new(ClassId.Ninja, "CLASS_NINJA_NAME", new Color("6a6f7a"),
            "CLASS_NINJA_DESC"),
        new(ClassId.Mage, "CLASS_MAGE_NAME", new Color("8a5fd1"),
            "CLASS_MAGE_DESC"),
        new(ClassId.Necromancer, "CLASS_NECROMANCER_NAME",
            new Color("4fa88f"), "CLASS_NECROMANCER_DESC"),
    };

    /// <summary>
    /// An id whose integer value lies outside the array throws IndexOutOfRangeException; no lookup
    /// by the Id field is done.
    /// </summary>
    public static KingdomInfo GetKingdom(KingdomId id)
        => Kingdoms[(int)id];

    public static ClassInfo GetClass(ClassId id)
        => Classes[(int)id];

    /// <summary>
    /// The property is getter-only with a false initializer, so mannequin mode can be switched only
    /// by changing the code.
    /// </summary>
    public static bool UseMannequin { get; } = false;
}

/// <summary>
/// Only slot, name, class, kingdom and level are required; the other fields have defaults.
/// </summary>
public record CharacterEntry(int Slot, string Name, ClassId Class,
    KingdomId Kingdom, int Level, StatsSnapshot Stats = null,
    string ClassBranch = "",
    string GuildName = "",
    DateTime? DeleteAt = null);

public static class GameSession
{
    public const int MinNameLength = 3;
    public const int MaxNameLength = 16;

    public const string BoostId = "level_boost";
    public const float BoostSeconds = 60f;
    public const float BoostAttackFactor = 1.2f;

    public const string BuffAttackId = "buff_attack";
    public const string BuffSpeedId = "buff_speed";
    public const string BuffAuraId = "buff_aura";
    public const string BuffDefenseId = "buff_defense";

    public static BoostBook Boosts { get; } = new();

    public static DoctorBook Doctor { get; } = new();

    public static PotionRegen Regen { get; } = new();

    public static LeadershipBook Leadership { get; } = new();

    public static TransformBook Transform { get; } = new();

    public static MiningBook Mining { get; } = new();

    public static ProfessionBook Fishing { get; } = new("fishing");

    public static ProfessionBook Riding { get; } = new("riding");

    public static ProfessionBook Pet { get; } = new("pet");

    public static ProfessionBook Alchemy { get; } = new("alchemy");

    public static BestiaryBook Bestiary { get; } = new();

    public static PrestigeBook Prestige { get; } = new();

    public static LanguageBook Languages { get; } = new();

    /// <summary>
    /// Returns null for an unknown id, so callers must check the result; mining is reached through
    /// the same ProfessionBook type as the four named books.
    /// </summary>
    public static ProfessionBook Profession(string id) => id switch
    {
        "mining" => Mining,
        "fishing" => Fishing,
        "riding" => Riding,
        "pet" => Pet,
        "alchemy" => Alchemy,
        _ => null,
    };

    public static event Action ClassBranchChanged;

    public static KingdomId Kingdom { get; set; } = KingdomId.Yellow;
    public static ClassId Class { get; set; } = ClassId.Warrior;
    public static string CharacterName { get; set; } = "";

    private static string _classBranch = string.Empty;

    public static string ClassBranch
    {
        get => _classBranch;
        set
        {
            // Null is stored as an empty string, and the event fires only on a real change, so
            // assigning the same branch again, or null while already empty, raises nothing.
            var branch = value ?? string.Empty;
            if (_classBranch == branch)
                return;
            _classBranch = branch;
            ClassBranchChanged?.Invoke();
        }
    }

    public static bool LegacyStarterSkills { get; set; } = true;

    public static IClassChoiceService ClassChoice { get; set; } = new LocalClassChoiceService();

    public static CharacterStats Stats { get; } = new();

    public static ActiveBonuses Bonuses { get; } = new();

    public static ChatLog Chat { get; } = new();

    public static AccountState Account { get; } = new();

    /// <summary>
    /// A logged-in account uses its staff flag; without a login, admin rights fall back to whether
    /// the build is a debug build.
    /// </summary>
    public static bool IsAdmin => Account.LoggedIn
        ? Account.IsStaff
        : OS.IsDebugBuild();

    public static QuestLog Quests { get; } = new();

    public static PartyData Party { get; } = new();

    public static IPartyService PartyService { get; set; } = new LocalPartyService();

    public static GuildData Guild { get; } = new();

    public static IGuildService GuildService { get; set; } = new LocalGuildService();

    public static Inventory Inventory { get; } = new();

    public static Equipment Equipment { get; } = new();

    /// <summary>
    /// C# runs every static initializer in this class, including those declared below, before this
    /// body, so each handler refers to an object that already exists; the subscriptions are made
    /// once, on first use of GameSession.
    /// </summary>
    static GameSession()
    {
        Equipment.Changed += () =>
        {
            // Equipment totals are written into the stats first and gear bonuses are applied after
            // them.
            Stats.SetEquipment(Equipment.TotalAttack, Equipment.TotalDefense,
                Equipment.TotalSp, Equipment.TotalCrit);
            GearBonus.ApplyToStats();
        };
        Inventory.Changed += () => Quests.SyncCollect(Inventory);
        Boosts.Changed += () =>
        {
            BoostRules.ApplyToStats(Boosts, Stats);
            BoostDisplay.Sync();
        };
        Transform.Changed += BoostDisplay.Sync;
        Doctor.Changed += () =>
        {
            DoctorRules.ApplyToStats(Doctor, Stats);
            DoctorActions.SyncBonus();
        };
    }

    public static SkillBook Skills { get; } = new();

    public static QuickSlotData QuickSlots { get; } = new();

    public static CooldownTracker Cooldowns { get; } = new();

    public static MountBook Mounts { get; } = new();

    public static bool GodMode { get; set; } = false;

    public static string ShopId { get; set; } = string.Empty;

    public static bool ShopOpen { get; set; } = false;

    public static StorageData Storage { get; } = new();

    public static IStorageService StorageService { get; set; } = new LocalStorageService();

    public static StorageData ShopStorage { get; } = ShopStorageRules.NewData();

    public static int MapLevel { get; set; } = 1;

    public static Vector3? SavedPosition { get; set; }

    public static int Channel { get; set; } = 1;

    /// <summary>
    /// Starts as six zeroed player counts.
    /// </summary>
    public static int[] ChannelPlayers { get; set; } = new int[6];

    public static int ChannelCapacity { get; set; } = 120;

    public static KingdomId? VisitKingdom { get; set; }

    public static KingdomId MapKingdom
    {
        get
        {
            // On map levels 1 and 2 a visited kingdom replaces the home one. For example, MapLevel
            // 2 with VisitKingdom Red and Kingdom Yellow gives Red, while MapLevel 3 gives Yellow
            // whatever is being visited.
            var onGround = MapLevel is 1 or 2;
            return onGround ? VisitKingdom ?? Kingdom : Kingdom;
        }
    }

    public static string MapScenePath =>
        GameData.GetKingdom(MapKingdom).MapPath;

    public static string ServerName { get; set; }

    public static int CharacterSlot { get; set; }

    public static bool ReturnToCharacters { get; set; }

    public static System.TimeSpan ServerClockOffset { get; set; }

    /// <summary>
    /// Online play needs both a login and a server name; a logged-in session with a null ServerName
    /// counts as offline.
    /// </summary>
    public static bool IsOnline => Account.LoggedIn && ServerName != null;

    /// <summary>
    /// Resets every session part first and only then grants the starting gear and items, so nothing
    /// from the previous character remains mixed into the new one.
    /// </summary>
    public static void NewGame(ClassId classId)
    {
        Class = classId;
        ClassBranch = string.Empty;
        LegacyStarterSkills = false;
        MapLevel = 1;
        VisitKingdom = null;
        Stats.Reset(classId);
        Inventory.Clear();
        Inventory.UnlockedPages = 2;
        Equipment.Clear();
        Skills.Clear();
        QuickSlots.Clear();
        Bonuses.Clear();
        Boosts.Clear();
        Doctor.Clear();
        Regen.Clear();
        // Leadership is zeroed through Set, and the books below are each handed null through
        // Import.
        Leadership.Set(0, 0, 0L);
        Transform.Import(null);
        Mining.Import(null);
        Fishing.Import(null);
        Riding.Import(null);
        Pet.Import(null);
        Alchemy.Import(null);
        Bestiary.Import(null);
        Prestige.Import(null);
        Languages.Import(null);
        Cooldowns.Clear();
        UnlockAllMounts();
        Quests.Clear();
        LocalGuildService.Restore(null);
        Guild.SetInvite(null);
        Guild.SetHandover(null);

        // Equips level-1 gear for the class; when GearFor finds none, the slot is set with a null
        // id.
        Equipment.Set(ItemSlot.Weapon, ItemDatabase.GearFor(classId, ItemSlot.Weapon, 1)?.Id);
        Equipment.Set(ItemSlot.Armor, ItemDatabase.GearFor(classId, ItemSlot.Armor, 1)?.Id);
        Inventory.AddGold(CharacterSheet.StartGold);  // starting bundle
        Inventory.Add("potion_hp", 5);
        Inventory.Add("potion_sp", 3);
        CharacterSheet.AddTestStartItems(Inventory, classId);
        Inventory.RemoveItems("mount_horse", 1);

        // Quick slots 6 and 7 point at the two potion types given just above.
        QuickSlots.Set(6, new QuickEntry(QuickKind.Item, "potion_hp"));
        QuickSlots.Set(7, new QuickEntry(QuickKind.Item, "potion_sp"));
    }

    public static void UnlockAllMounts() => Mounts.UnlockAll();

    /// <summary>
    /// The base is 1.2 with the level boost and 1 without, plus the summed attack and aura buffs;
    /// for example, with the boost, an attack buff of 0.1 and an aura of 0.05, the result is 1.35.
    /// </summary>
    public static float AttackMultiplier =>
        (HasBonus(BoostId) ? BoostAttackFactor : 1f)
        + BonusValue(BuffAttackId) + BonusValue(BuffAuraId);

    /// <summary>
    /// Gear move_speed is divided by 100 as a percentage, and the result never drops below 0.1; a
    /// speed buff of -0.5 with -50 from gear would give 0, which is raised to 0.1.
    /// </summary>
    public static float SpeedMultiplier =>
        Mathf.Max(0.1f, 1f + BonusValue(BuffSpeedId)
            + GearBonus.Total("move_speed") / 100f);

    /// <summary>
    /// The summed defense buffs are clamped to the range 0 to 0.9; buffs of 0.6 and 0.5 sum to 1.1
    /// and yield 0.9.
    /// </summary>
    public static float DefenseBuff =>
        Mathf.Clamp(BonusValue(BuffDefenseId), 0f, 0.9f);

    /// <summary>
    /// Only checks that an entry with this id exists, whatever its value.
    /// </summary>
    public static bool HasBonus(string id)
    {
        foreach (var item in Bonuses.Items)
            if (item.Id == id)
                return true;
        return false;
    }

    /// <summary>
    /// Adds up every entry with the id, so several bonuses sharing one id stack; an absent id gives
    /// 0.
    /// </summary>
    private static float BonusValue(string id)
    {
        float sum = 0f;
        foreach (var item in Bonuses.Items)
            if (item.Id == id)
                sum += item.Value;
        return sum;
    }
}

public static class GearBonus
{
    public static float Total(string bonusId) => GameSession.Equipment.BonusTotal(bonusId);

    /// <summary>
    /// Treats the gear total for the bonus as the chance passed to CombatRules.Chance, drawn from
    /// the shared GameBootstrap.Random.
    /// </summary>
    public static bool Roll(string bonusId) => CombatRules.Chance(Total(bonusId), GameBootstrap.Random);

    public static float VsRace(string race) => GearBonuses.VsRace(GameSession.Equipment, race);
    public static float Resist(string attackType) => GearBonuses.Resist(GameSession.Equipment, attackType);
    public static void ApplyToStats() => GearBonuses.ApplyToStats(GameSession.Equipment, GameSession.Stats);
}
