/*
 * Loads every skill from skills.json once, in the static constructor, turning each entry into a
 * SkillInfo and storing projectile numbers by skill id for those that have one. Lookups then only
 * read the finished array and map, so skill order follows the file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Obverio.Shared;

public readonly record struct SkillBuffValues(
    float AttackPoints,
    float DefensePoints,
    float AttackSpeedPercent,
    float MoveSpeedPercent,
    float VulnerabilityPercent)
{
    /// <summary>
    /// True only when all five values are exactly zero.
    /// </summary>
    public bool IsEmpty =>
        AttackPoints == 0 && DefensePoints == 0 && AttackSpeedPercent == 0 && MoveSpeedPercent == 0 &&
        VulnerabilityPercent == 0;
}

public static class SkillDatabase
{
    /// <summary>
    /// A later entry with the same id overwrites the earlier shot.
    /// </summary>
    private static readonly Dictionary<string, (float speed, int pierce, float splash)> Projectiles = [];

    static SkillDatabase()
    {
        var list = new List<SkillInfo>();
        foreach (var dto in DataFiles.Read<SkillsFile>("skills.json").Skills)
        {
            list.Add(DataConvert.ToInfo(dto));
            if (dto.Projectile is { } p) Projectiles[dto.Id] = (p.Speed, p.Pierce, p.Splash);
        }
        All = [.. list];
    }

    public static SkillInfo[] All { get; }

    /// <summary>The skill's shot: its speed, piercing and splash. Null when the skill has no projectile.</summary>
    public static (float speed, int pierce, float splash)? ProjectileOf(string id) =>
        Projectiles.TryGetValue(id, out var p) ? p : null;

    /// <summary>
    /// A linear scan where the first match wins on duplicate ids; gives the default value when none
    /// matches.
    /// </summary>
    public static SkillInfo Get(string id) => All.FirstOrDefault(skill => skill.Id == id);

    public static IEnumerable<SkillInfo> ForClass(ClassId classId) => All.Where(skill => skill.Class == classId);
}
