/*
 * Models one upgrade step as an immutable record, with a flat DTO for JSON and conversions in both
 * directions. FromDtos sorts by Plus and packs Item1/Count1, Item2/Count2, Bonus1/Value1 and
 * Bonus2/Value2 into lists, dropping empty entries. ToDtos unpacks the first two entries of each
 * list back into flat fields. Null or empty input gives null in both directions, so dropped pairs
 * and any list entries past the second do not survive a round trip.
 */
using System.Text.Json.Serialization;

namespace Obverio.Server;

/// <summary>
/// Die Bedingungen EINER Verstärken-/Aufwertungsstufe (von <c>[Plus]</c> auf <c>[Plus+1]</c>).
/// <para>
/// <c>Magic</c> ist der untere Magieschaden, <c>AttackMax</c>/<c>MagicMax</c> sind die oberen Grenzen.
/// Materialien: bis zu zwei <see cref="Materials"/>-Paare (ItemId, Anzahl). Boni: bis zu zwei
/// <see cref="Bonuses"/>-Paare (Feldname, Wert).
/// </para>
/// </summary>
public sealed record UpgradeStep(int Plus, int Attack, int Defense, int MinLevel, int Gold,
    IReadOnlyList<(string? Item, int Count)> Materials, IReadOnlyList<(string? Bonus, float Value)> Bonuses,
    int AttackMax = 0, int Magic = 0, int MagicMax = 0)
{
    /// <summary>Obere Schadensgrenzen; nicht konfiguriert, gilt der untere Wert.</summary>
    public int AttackHigh => Math.Max(Attack, AttackMax);

    /// <summary>Wie <see cref="AttackHigh"/>, für die Magie (<c>MagicMax</c>).</summary>
    public int MagicHigh => Math.Max(Magic, MagicMax);
}

/// <summary>Serialisierungsform für JSON/GM.</summary>
public sealed class UpgradeStepDto
{
    public int Plus { get; set; }
    public int Attack { get; set; }
    /// <summary>
    /// AttackMax, Magic and MagicMax are left out of the output when 0. A missing value reads back
    /// as 0, which AttackHigh and MagicHigh treat as not configured.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int AttackMax { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int Magic { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int MagicMax { get; set; }
    public int Defense { get; set; }
    public int MinLevel { get; set; }
    public int Gold { get; set; }
    public string? Item1 { get; set; }
    public int Count1 { get; set; }
    public string? Item2 { get; set; }
    public int Count2 { get; set; }
    public string? Bonus1 { get; set; }
    public float Value1 { get; set; }
    public string? Bonus2 { get; set; }
    public float Value2 { get; set; }
}

public static class UpgradeSteps
{
    /// <summary>Stufen aus externer Konfiguration (JSON/GM), nach Plus sortiert; null ohne Konfiguration.</summary>
    public static IReadOnlyList<UpgradeStep>? FromDtos(List<UpgradeStepDto>? dtos)
    {
        if (dtos is null || dtos.Count == 0) return null;
        // OrderBy is stable, so steps with the same Plus keep their input order.
        return dtos.OrderBy(d => d.Plus)
            .Select(d => new UpgradeStep(d.Plus, d.Attack, d.Defense, d.MinLevel, d.Gold,
                    Pairs((d.Item1, d.Count1), (d.Item2, d.Count2)),
                    BonusPairs((d.Bonus1, d.Value1), (d.Bonus2, d.Value2)),
                    d.AttackMax, d.Magic, d.MagicMax))
            .ToList();
    }

    /// <summary>Serialisierungsform der Stufen; null ohne Stufen.</summary>
    public static List<UpgradeStepDto>? ToDtos(IReadOnlyList<UpgradeStep>? steps)
    {
        if (steps is null || steps.Count == 0) return null;
        return steps.Select(s => new UpgradeStepDto
        {
            Plus = s.Plus,
            Attack = s.Attack, AttackMax = s.AttackMax, Magic = s.Magic, MagicMax = s.MagicMax, Defense = s.Defense,
            MinLevel = s.MinLevel, Gold = s.Gold,
            Item1 = s.Materials.Count > 0 ? s.Materials[0].Item : null, Count1 = s.Materials.Count > 0 ? s.Materials[0].Count : 0,
            Item2 = s.Materials.Count > 1 ? s.Materials[1].Item : null, Count2 = s.Materials.Count > 1 ? s.Materials[1].Count : 0,
            Bonus1 = s.Bonuses.Count > 0 ? s.Bonuses[0].Bonus : null, Value1 = s.Bonuses.Count > 0 ? s.Bonuses[0].Value : 0,
            Bonus2 = s.Bonuses.Count > 1 ? s.Bonuses[1].Bonus : null, Value2 = s.Bonuses.Count > 1 ? s.Bonuses[1].Value : 0
        }).ToList();
    }

    /// <summary>
    /// A material is kept only with a non-empty item id and a positive count. For example, ("", 3)
    /// and ("ore", 0) are both dropped.
    /// </summary>
    private static IReadOnlyList<(string? Item, int Count)> Pairs(params (string? Item, int Count)[] entries)
        => entries.Where(e => !string.IsNullOrEmpty(e.Item) && e.Count > 0).Select(e => (e.Item, e.Count)).ToList();

    /// <summary>
    /// A bonus is kept only with a non-empty name and a value farther than 0.000001 from zero. A
    /// value of -0.5 is kept, while 0.0000005 is dropped.
    /// </summary>
    private static IReadOnlyList<(string? Bonus, float Value)> BonusPairs(params (string? Bonus, float Value)[] entries)
        => entries.Where(e => !string.IsNullOrEmpty(e.Bonus) && Math.Abs(e.Value) > 0.000001f).Select(e => (e.Bonus, e.Value)).ToList();
}
