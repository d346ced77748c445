/*
 * Holds global loot rules that are read lazily from a JSON data file and cached in a static field,
 * along with the ground loot and arena obstacle data types. GlobalLoot loads the file the first
 * time All or Active is read. Reset replaces that cache.
 */
namespace Obverio.Server.Data;

/// <summary>Une règle de loot global.</summary>
public sealed class GlobalLootDto
{
    public string Id { get; set; } = "";
    public string? Item  { get; set; }
    public bool Active { get; set; }
    public int MinLevel { get; set; } = 50;
    public int Min { get; set; } = 1;
    public int Max { get; set; } = 1;
    public float Chance { get; set; }
    /// <summary>
    /// When these two bounds are null, they are left out of the written JSON, so rules that lack
    /// them serialize without those keys.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? MaxAbove { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? MaxBelow { get; set; }
}

public sealed class GlobalLootFile
{
    public List<GlobalLootDto> Rules { get; set; } = new();
}

/// <summary>Règles de loot global, lues une fois depuis le fichier de données.</summary>
public static class GlobalLoot
{
    private static GlobalLootFile? _file;

    /// <summary>
    /// The file is read only while the cache is null. After that the same object is returned until
    /// Reset changes it.
    /// </summary>
    private static GlobalLootFile Data =>
        _file ??= DataFiles.Read<GlobalLootFile>("loot_global.json");

    /// <summary>Toutes les règles, dans l'ordre du fichier.</summary>
    public static IReadOnlyList<GlobalLootDto> All => Data.Rules;

    /// <summary>
    /// With no argument the cache is cleared, so the next access reads the file again. Passing a
    /// file installs those rules instead.
    /// </summary>
    public static void Reset(GlobalLootFile? file = null) => _file = file;

    /// <summary>
    /// A rule qualifies only if it is active, has a Chance strictly above zero and names a
    /// non-empty Item. An active rule with Chance 0 is skipped. The filter runs again on each
    /// enumeration.
    /// </summary>
    public static IEnumerable<GlobalLootDto> Active =>
        Data.Rules
            .Where(r => r is { Active: true, Chance: > 0f } && !string.IsNullOrEmpty(r.Item));
}

#region Butin au sol
public sealed class GroundLoot
{
    public int Id { get; init; }
    public LootDrop Drop { get; init; }
    public float X { get; init; }
    public float Z { get; init; }
    public float Age { get; set; }
    /// <summary>Propriétaire du butin (id et nom).</summary>
    public int OwnerId { get; init; }
    public string Owner { get; init; } = "";
}
#endregion

#region Murs d'arène
public readonly record struct ArenaObstacle(ArenaShape Shape, float X, float Z, float A, float B = 0f);
#endregion
