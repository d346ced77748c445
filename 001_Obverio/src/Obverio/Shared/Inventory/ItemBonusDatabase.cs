
namespace Obverio.Shared;

/// <summary>Ein Bonus aus der JSON-Tabelle mit seinen drei Stufenwerten.</summary>
public sealed class ItemBonusDto
{
    public string Id { get; set; } = null!;
    public string NameKey { get; set; } = null!;
    /// <summary>
    /// Any Kind other than exactly "percent" counts as a flat value.
    /// </summary>
    public string Kind { get; set; } = "percent";
    public List<float> Tiers { get; set; } = new();
    // Unbestätigte Annahme aus dem Tuning.
    public bool Assumed { get; set; }
}

public sealed class SlotBonusDto
{
    public string Bonus { get; set; } = null!;
    // Null oder nicht genau drei Werte: es gelten die Stufen des Bonus.
    public List<float>? Tiers { get; set; }
}

public sealed class BonusRulesDto
{
    /// <summary>
    /// Overwrites the class default when the file is read; RollExact never gives more than this
    /// many bonuses.
    /// </summary>
    public int MaxBonuses { get; set; } = 4;
    public List<int> ExtraBonusSlots { get; set; } = new();
    public List<string> TierNames { get; set; } = new();
}

public sealed class ItemBonusFile
{
    public int Version { get; set; } = 1;
    public BonusRulesDto Rules { get; set; } = new();
    public List<ItemBonusDto> Bonuses { get; set; } = new();
    public Dictionary<string, List<SlotBonusDto>> Slots { get; set; } = new();
}

/// <summary>Ein Bonus, wie ein Platz ihn aufnimmt; <see cref="Tiers"/> hält
/// die Werte je Stufe (schlecht, mittel, gut).</summary>
public sealed record SlotBonus(string Id, string NameKey, bool IsPercent, float[] Tiers)
{
    /// <summary>Wert einer Stufe (0..2).</summary>
    public float Value(BonusTier tier) => Tiers[(int)tier];
}

/// <summary>
/// Welche Boni welcher Platz aufnehmen kann und wie stark sie ausfallen. Die
/// Tabellen kommen aus item_bonuses.json.
/// </summary>
public static class ItemBonusDatabase
{
    private static readonly Dictionary<string, ItemBonusDto> Definitions = new();
    private static readonly Dictionary<string, SlotBonus[]> Slots = new();

    public static int MaxBonuses { get; private set; } = 4;
    // Gewichte für null bis vier Boni.
    private static readonly int[] CountWeights = { 45, 30, 15, 7, 3 };
    // Stufengewichte: schlecht 55, mittel 33, gut 12.
    private static readonly int[] TierWeights = { 55, 33, 12 };

    static ItemBonusDatabase()
    {
        // Runs once on first use; if reading the file throws, every later access to this class
        // fails with a TypeInitializationException.
        var file = DataFiles.Read<ItemBonusFile>("item_bonuses.json");
        MaxBonuses = file.Rules.MaxBonuses;
        foreach (var dto in file.Bonuses)
        {
            // Bonuses without exactly three tiers are logged and skipped, so slots that name them
            // skip them too.
            if (dto.Tiers.Count != 3)
            {
                GameLog.Error($"Bonus {dto.Id}: es müssen genau 3 Stufen sein");
                continue;
            }
            Definitions[dto.Id] = dto;
        }
        foreach (var (slot, entries) in file.Slots)
        {
            var list = new List<SlotBonus>();
            foreach (var entry in entries)
            {
                if (!Definitions.TryGetValue(entry.Bonus, out var def))
                {
                    GameLog.Error($"Platz {slot}: unbekannter Bonus {entry.Bonus}");
                    continue;
                }
                // A slot's own tiers count only with exactly three values; otherwise the bonus
                // defaults apply.
                var tiers = entry.Tiers is { Count: 3 } own ? own : def.Tiers;
                list.Add(new SlotBonus(def.Id, def.NameKey, def.Kind == "percent", tiers.ToArray()));
            }
            Slots[slot] = list.ToArray();
        }
    }

    public static IReadOnlyList<SlotBonus> ForSlot(string slot) =>
        Slots.TryGetValue(slot, out var list) ? list : Array.Empty<SlotBonus>();

    /// <summary>Alle Platz-Ids der Tabelle.</summary>
    public static IEnumerable<string> SlotIds => Slots.Keys;

    /// <summary>Alle Boni mit Namensschlüssel und Art.</summary>
    public static IEnumerable<(string Id, string NameKey, bool IsPercent)> All =>
        Definitions.Values.Select(d => (d.Id, d.NameKey, d.Kind == "percent"));

    /// <summary>Platz-Id der JSON-Tabelle zum Slot; null für Plätze ohne
    /// Boni.</summary>
    public static string? SlotId(ItemSlot slot) => slot switch
    {
        ItemSlot.Weapon => "weapon",
        ItemSlot.Armor => "armor",
        ItemSlot.Helmet => "helmet",
        ItemSlot.Boots => "shoes",
        ItemSlot.Bracelet => "bracelet",
        ItemSlot.Necklace => "necklace",
        ItemSlot.Earring => "earring",
        ItemSlot.Shield => "shield",
        _ => null,
    };

    /// <summary>Würfelt die Bonus-Anzahl des Platzes (null bis vier, gewichtet)
    /// und die Stufe jedes Bonus aus.</summary>
    public static List<ItemBonus> Roll(ItemSlot slot, IRandom rng)
    {
        var result = new List<ItemBonus>();
        // Slots with no table or an empty table skip the count roll, so no random number is drawn
        // for them.
        var available = SlotId(slot) is { } id ? ForSlot(id).ToList() : new List<SlotBonus>();
        if (available.Count == 0)
        {
            return result; // Platz ohne Boni
        }
        var count = Pick(rng, CountWeights);
        return RollExact(slot, count, rng, null);
    }

    /// <summary>Würfelt genau <paramref name="count"/> Boni ohne Anzahlregeln.
    /// <paramref name="exclude"/> schließt Ids aus (Anti-Dopplung über Würfe
    /// hinweg).</summary>
    public static List<ItemBonus> RollExact(ItemSlot slot, int count, IRandom rng, IEnumerable<string>? exclude = null)
    {
        var result = new List<ItemBonus>();
        var excluded = exclude == null ? new HashSet<string>() : new HashSet<string>(exclude);
        var available = SlotId(slot) is { } id
            ? ForSlot(id).Where(b => !excluded.Contains(b.Id)).ToList()
            : new List<SlotBonus>();
        // Capped by MaxBonuses and by the bonuses still open, so one id never repeats within a
        // roll.
        count = Math.Min(count, Math.Min(MaxBonuses, available.Count));
        for (var i = 0; i < count; i++)
        {
            // Range is used as inclusive at both ends here, matching Pick's 1..total roll.
            var index = rng.Range(0, available.Count - 1);
            result.Add(new ItemBonus(available[index].Id, Pick(rng, TierWeights)));
            available.RemoveAt(index);
        }
        return result;
    }

    private static int Pick(IRandom rng, int[] weights)
    {
        var total = weights.Sum();
        // Assumes an inclusive roll: with 55/33/12 a roll of 1..55 gives tier 0, 56..88 tier 1 and
        // 89..100 tier 2.
        var roll = rng.Range(1, total);
        for (var i = 0; i < weights.Length; i++)
        {
            roll -= weights[i];
            if (roll <= 0)
            {
                return i;
            }
        }
        return weights.Length - 1;
    }

    /// <summary>Tabellendefinition eines Bonus für einen Platz.</summary>
    public static SlotBonus? Find(ItemSlot slot, string bonusId) =>
        SlotId(slot) is { } id
            ? ForSlot(id).FirstOrDefault(b => b.Id == bonusId)
            : null;

    /// <summary>Wert einer Würfelung auf einem Platz, 0 wenn der Bonus dort
    /// nicht sitzt.</summary>
    public static float ValueOf(ItemSlot slot, ItemBonus bonus) =>
        Find(slot, bonus.Id)?.Value((BonusTier)Math.Clamp(bonus.Tier, 0, 2)) ?? 0f;
}
