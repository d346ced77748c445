/*
 * Holds one character's whole state as a set of owned sub-books (stats, inventory, equipment,
 * skills, professions, quests, mounts and more) and converts it to and from SaveData. CreateNew
 * builds a fresh character with reset stats, level-1 gear, gold, potions, test items and potion
 * quick slots. FromSave rebuilds a character from a save, remapping old item ids and dropping
 * entries that no longer resolve against the item, skill or quest databases. ToSave writes
 * everything back with a position and a timestamp. The constructor subscribes to Equipment, Boosts
 * and Doctor change events so their effects are pushed into Stats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 캐릭터 = 이름 + 직업 + 스탯 + 싱크 + 인벤/장비
/// </summary>
public sealed class CharacterSheet
{
    /// <summary>새 캐릭터 시작 금화</summary>
    public const long StartGold = 2500;
    /// <summary>시연용 이동수단(테스트).</summary>
    public const string TestStartMount = "mount_horse";
    /// <summary>
    /// The save this sheet was loaded from. ToSave reads only Guild and AccountId back from it. A
    /// new character keeps a default SaveData here, so those two fields come from that default.
    /// </summary>
    SaveData _rest = new();

    public string Name { get; set; } = "";
    public ClassId Class { get; set; }
    public KingdomId Kingdom { get; set; }
    public int MapLevel { get; set; } = 1;
    public string ClassBranch { get; set; } = "";
    /// <summary>
    /// Defaults to true, but CreateNew sets it to false. FromSave copies the saved value, and when
    /// it is true the class's starter skills are granted after the skill import.
    /// </summary>
    public bool LegacyStarterSkills { get; set; } = true;
    public CharacterStats Stats { get; } = new();
    public Inventory Inventory { get; } = new();
    public Equipment Equipment { get; } = new();
    public SkillBook Skills { get; } = new();
    public QuickSlotData QuickSlots { get; } = new();
    public CooldownTracker Cooldowns { get; } = new();
    public QuestLog Quests { get; } = new();
    public MountBook Mounts { get; } = new();
    public BoostBook Boosts { get; } = new();
    public DoctorBook Doctor { get; } = new();
    public PotionRegen Regen { get; } = new();
    public LeadershipBook Leadership { get; } = new();
    public TransformBook Transform { get; } = new();
    public MiningBook Mining { get; } = new();
    /// <summary>
    /// These four books differ only by the id given to their constructor. Profession maps the same
    /// ids back to them.
    /// </summary>
    public ProfessionBook Fishing { get; } = new("fishing");
    public ProfessionBook Riding { get; } = new("riding");
    public ProfessionBook Pet { get; } = new("pet");
    public ProfessionBook Alchemy { get; } = new("alchemy");
    public BestiaryBook Bestiary { get; } = new();
    public PrestigeBook Prestige { get; } = new();
    public LanguageBook Languages { get; } = new();
    /// <summary>Pending wrench credits restored from the save.</summary>
    public List<WrenchCredit> PendingWrenches { get; } = new();
    /// <summary>
    /// FromSave fills this with validated entries and drops duplicates.
    /// </summary>
    public List<string> ShopDeliveries { get; } = new();

    public CharacterSheet()
    {
        // Runs on every Equipment change. It first writes the equipment totals into Stats, then
        // applies gear bonuses on top of them.
        Equipment.Changed += () =>
        {
            Stats.SetEquipment(Equipment.TotalAttack, Equipment.TotalDefense, Equipment.TotalSp, Equipment.TotalCrit);
            GearBonuses.ApplyToStats(Equipment, Stats);
        };
        Boosts.Changed += () => BoostRules.ApplyToStats(Boosts, Stats);
        Doctor.Changed += () => DoctorRules.ApplyToStats(Doctor, Stats);
    }

    /// <summary>
    /// Mining is a MiningBook that is returned here as a ProfessionBook. Any id other than the five
    /// listed gives null, so callers must check the result.
    /// </summary>
    public ProfessionBook Profession(string id) => id switch
    {
        "mining" => Mining,
        "fishing" => Fishing,
        "riding" => Riding,
        "pet" => Pet,
        "alchemy" => Alchemy,
        _ => null,
    };

    /// <summary>Test build: every language book except the own kingdom's, the test mount,
    /// class armor, class weapons, boots and usable shields.</summary>
    public static void AddTestStartItems(Inventory inventory, ClassId classId, KingdomId? kingdom = null)
    {
        // With no kingdom, every language book is added. Otherwise the book for the kingdom's own
        // language is skipped. Books that ItemDatabase does not know are skipped too.
        foreach (var l in Obverio.Shared.Languages.All.Where(l => kingdom == null || l.Id != Obverio.Shared.Languages.OfKingdom(kingdom.Value)))
            if (ItemDatabase.Get(l.Book) != null) inventory.Add(l.Book, 1);
        if (ItemDatabase.Get(TestStartMount) != null) inventory.Add(TestStartMount, 1);
        // Adds only armor pieces that have a HeroModel and are tied to exactly this class.
        foreach (var item in ItemDatabase.All.Where(i =>
                     i.Slot == ItemSlot.Armor && i.HeroModel != null && i.Class == classId))
            inventory.Add(item.Id, 1);
        // Gets the level-1 weapon that CreateNew equips, so the loop below does not add it again.
        // If there is none, starter is null and no weapon is excluded.
        var starter = ItemDatabase.GearFor(classId, ItemSlot.Weapon, 1)?.Id;
        // The && ends the `is` pattern, so the id check applies on top of the kind filter. Results
        // are ordered by kind, then by minimum level.
        foreach (var w in ItemDatabase.All
                     .Where(i => i.Slot == ItemSlot.Weapon && i.Class == classId
                                                           && i.Kind is WeaponKind.Sword or WeaponKind.Club
                                                               or WeaponKind.Spear or WeaponKind.Axe or WeaponKind.Bow
                                                               or WeaponKind.Crossbow or WeaponKind.Staff
                                                           && i.Id != starter)
                     .OrderBy(i => i.Kind).ThenBy(i => i.MinLevel))
            inventory.Add(w.Id, 1);
        // Adds boots that have no class restriction, from lowest minimum level up.
        foreach (var boots in ItemDatabase.All.Where(i => i.Slot == ItemSlot.Boots && i.Class == null)
                     .OrderBy(i => i.MinLevel))
            inventory.Add(boots.Id, 1);
        // Shields are filtered by UsableBy rather than by an exact class match.
        foreach (var shield in ItemDatabase.All.Where(i => i.Slot == ItemSlot.Shield && i.UsableBy(classId))
                     .OrderBy(i => i.MinLevel))
            inventory.Add(shield.Id, 1);
    }

    public static CharacterSheet CreateNew(string name, ClassId classId, KingdomId kingdom)
    {
        var ch = new CharacterSheet
        {
            Name = name, Class = classId, Kingdom = kingdom,
            MapLevel = 1, LegacyStarterSkills = false
        };
        ch.Stats.Reset(classId);
        ch.Equipment.Set(ItemSlot.Weapon, ItemDatabase.GearFor(classId, ItemSlot.Weapon, 1)?.Id);
        ch.Equipment.Set(ItemSlot.Armor, ItemDatabase.GearFor(classId, ItemSlot.Armor, 1)?.Id);
        ch.Inventory.AddGold(StartGold);
        ch.Inventory.Add("potion_hp", 5);
        ch.Inventory.Add("potion_sp", 3);
        AddTestStartItems(ch.Inventory, classId, kingdom);
        // Every mount is unlocked here. The test mount item that AddTestStartItems put into the
        // inventory is then taken back out, so a new character gets it only through Mounts.
        ch.Mounts.UnlockAll();
        ch.Inventory.RemoveItems(TestStartMount, 1);
        // Slots are zero-based: indices 6 and 7 hold the HP and SP potions added above.
        ch.QuickSlots.Set(6, new QuickEntry(QuickKind.Item, "potion_hp"));
        ch.QuickSlots.Set(7, new QuickEntry(QuickKind.Item, "potion_sp"));
        return ch;
    }

    public static CharacterSheet FromSave(SaveData data)
    {
        var ch = new CharacterSheet
        {
            _rest = data,
            Name = data.CharacterName, Class = data.Class, Kingdom = data.Kingdom,
            MapLevel = Math.Clamp(data.MapLevel, MapLevels.Min, MapLevels.Max),
            ClassBranch = data.ClassBranch ?? "",
            LegacyStarterSkills = data.LegacyStarterSkills,
        };
        ch.Stats.Import(data.Class, data.Stats);
        ch.Inventory.UnlockedPages = InventoryExpansion.Clamp(data.InventoryPages);
        ch.Inventory.AddGold(data.Gold);
        // 아이템 재정의되면 옛 id → 새 id
        foreach (var s in data.Inventory)
        {
            // Rewrites the id on the save's own stack object before checking it. A stack is
            // dropped if its slot is negative or at least Inventory.Size, if its item is unknown,
            // or if its count is zero or less.
            s.ItemId = ItemDatabase.CurrentId(s.ItemId);
            if (s.Slot >= 0 && s.Slot < Inventory.Size && ItemDatabase.Get(s.ItemId) != null && s.Count > 0)
                ch.Inventory.Set(s.Slot, s.ToStack());
        }
        // Keys are ItemSlot names, as ToSave writes them with ToString. Unparseable keys and
        // unknown item ids are dropped, and the plus level is clamped to 0..ItemInfo.MaxPlus.
        foreach (var (key, eq) in data.Equipment)
            if (Enum.TryParse<ItemSlot>(key, out var es) && ItemDatabase.Get(eq.Id) != null)
                ch.Equipment.Set(es, eq.Id, Math.Clamp(eq.Plus, 0, ItemInfo.MaxPlus), BonusSave.FromText(eq.Bonuses), eq.Charge);
        // Repacks the inventory once all slots and equipment have been placed.
        ch.Inventory.Repack();
        ch.Skills.Import(data.Skills);
        ch.Skills.ImportTraining(data.SkillTraining, data.SkillFocus);
        // A save without mount data unlocks every mount, the same as CreateNew.
        if (data.Mounts == null) ch.Mounts.UnlockAll();
        else ch.Mounts.Import(data.Mounts, data.MountSelected);
        ch.Boosts.Import(data.Boosts);
        ch.Doctor.Import(data.Doctor);
        ch.Regen.Import(data.Regen);
        ch.Leadership.Import(data.Leadership);
        ch.Transform.Import(data.Transform);
        ch.Mining.Import(data.Mining);
        ch.Fishing.Import(data.Fishing);
        ch.Riding.Import(data.Riding);
        ch.Pet.Import(data.Pet);
        ch.Alchemy.Import(data.Alchemy);
        ch.Bestiary.Import(data.Bestiary);
        ch.Prestige.Import(data.Prestige);
        ch.Languages.Import(data.Languages);
        // A missing list counts as empty. A credit is kept only if its ref passes ValidRef and its
        // amount is between 1 and 1000.
        foreach (var c in data.PendingWrenches ?? new List<WrenchCredit>())
            if (WrenchChestRules.ValidRef(c?.Ref) && c.Amount is > 0 and <= 1000)
                ch.PendingWrenches.Add(c);
        foreach (var d in data.ShopDeliveries ?? new List<string>())
            if (ItemShopDeliveries.Valid(d) && !ch.ShopDeliveries.Contains(d))
                ch.ShopDeliveries.Add(d);
        // Runs after Skills.Import, so starter skills are added on top of the saved skills.
        if (ch.LegacyStarterSkills) ch.Skills.GrantStarters(ch.Class);
        foreach (var qs in data.Quests)
        {
            var info = QuestDatabase.Get(qs.Id);
            if (info != null) ch.Quests.Restore(info, qs.Progress);
        }
        ch.Quests.RestoreDone(data.DoneQuests);
        // Runs after the inventory is restored, so collect-type quests can sync against the items
        // actually held.
        ch.Quests.SyncCollect(ch.Inventory);
        // Each entry has the form "kind:id" and is split at the first colon; for example,
        // "item:potion_hp" becomes an item slot. Empty strings, unknown kinds and unknown ids
        // leave the slot unset, and extra entries beyond QuickSlotData.Count are ignored.
        for (int i = 0; i < Math.Min(QuickSlotData.Count, data.QuickSlots.Count); i++)
        {
            var p = data.QuickSlots[i].Split(':', 2);
            if (p.Length == 2 && p[0] == "item" && ItemDatabase.Get(p[1]) != null)
                ch.QuickSlots.Set(i, new QuickEntry(QuickKind.Item, p[1]));
            else if (p.Length == 2 && p[0] == "skill" && SkillDatabase.Get(p[1]) != null)
                ch.QuickSlots.Set(i, new QuickEntry(QuickKind.Skill, p[1]));
        }
        return ch;
    }

    /// <summary>
    /// Writes only the horizontal position; y is always 0. Inventory keeps only non-null slots,
    /// each with its index. Quick slots use the same "kind:id" text that FromSave parses, with ""
    /// for an empty slot. Wrench credits are copied into new objects. SavedAt is in UTC Unix
    /// seconds.
    /// </summary>
    public SaveData ToSave(float x, float z) => new()
    {
        CharacterName = Name,
        Class = Class,
        Kingdom = Kingdom,
        MapLevel = MapLevel,
        ClassBranch = ClassBranch,
        LegacyStarterSkills = LegacyStarterSkills,
        Stats = Stats.Export(),
        Gold = Inventory.Gold,
        InventoryPages = Inventory.UnlockedPages,
        Inventory = Enumerable.Range(0, Inventory.Size)
            .Select(i => (i, s: Inventory[i])).Where(t => t.s != null)
            .Select(t => StackSave.From(t.i, t.s)).ToList(),
        Equipment = Equipment.All.ToDictionary(p => p.Key.ToString(), p => EquippedSave.From(p.Value)),
        Skills = Skills.Export(),
        SkillTraining = Skills.ExportTraining(),
        SkillFocus = Skills.FocusReady,
        Mounts = Mounts.Export(),
        MountSelected = Mounts.Selected,
        Boosts = Boosts.Export(),
        Doctor = Doctor.Export(),
        Regen = Regen.Export(),
        Leadership = Leadership.Export(),
        Transform = Transform.Export(),
        Mining = Mining.Export(),
        Fishing = Fishing.Export(),
        Riding = Riding.Export(),
        Pet = Pet.Export(),
        Alchemy = Alchemy.Export(),
        Bestiary = Bestiary.Export(),
        Prestige = Prestige.Export(),
        Languages = Languages.Export(),
        PendingWrenches = PendingWrenches
            .Select(c => new WrenchCredit { Ref = c.Ref, Amount = c.Amount, ItemId = c.ItemId })
            .ToList(),
        ShopDeliveries = ShopDeliveries.ToList(),
        Position = new[] { x, 0f, z },
        QuickSlots = Enumerable.Range(0, QuickSlotData.Count)
            .Select(i => QuickSlots[i] == null ? "" : (QuickSlots[i].Kind == QuickKind.Item ? "item" : "skill") + ":" + QuickSlots[i].Id)
            .ToList(),
        Quests = Quests.Items.Select(quest => new QuestSave { Id = quest.Id, Progress = quest.Progress }).ToList(),
        DoneQuests = Quests.DoneIds.ToList(),
        Guild = _rest.Guild,
        AccountId = _rest.AccountId,
        SavedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
    };

}
