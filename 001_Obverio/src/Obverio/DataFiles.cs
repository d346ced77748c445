/*
 * Holds the plain classes that mirror the game's JSON data documents and the static helper that
 * reads and writes them. Read fetches text through DataStore.Source and decodes it with one shared
 * set of serializer options. A missing or broken file is logged and comes back as a fresh, empty
 * instance, so callers always get an object. Serialize and SerializeCompact write with the same
 * options, differing only in indentation. ParseEnum turns the string-typed fields of these classes
 * into enum values, with a fallback.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obverio;

/// <summary>Die Rumpfe der JSON-Dateien — jeweils das Dokument, nicht der Datensatz.</summary>
public sealed class ItemsFile
{
    /// <summary>
    /// The initializer stays in place when the document has no items key, so a file without it
    /// yields an empty list rather than null.
    /// </summary>
    public List<ItemDto> Items { get; set; } = new();
}

public sealed class ItemDto
{
    /// <summary>
    /// The null! initializer sets no real default. If the JSON lacks this key, the property stays
    /// null despite its non-nullable type.
    /// </summary>
    public string Id { get; set; } = null!;
    public string NameKey { get; set; } = null!;
    /// <summary>
    /// Slot and similar fields are kept as strings. DataFiles.ParseEnum can turn them into enum
    /// values, and it falls back when the text matches nothing.
    /// </summary>
    public string Slot { get; set; } = "None";
    public int Attack { get; set; }
    public int Defense { get; set; }
    public string Use { get; set; } = "None";
    public int UseAmount { get; set; }
    /// <summary>
    /// An item that omits maxStack stacks to 1. Most numeric fields here default to 0, so the
    /// non-zero defaults matter when a key is left out.
    /// </summary>
    public int MaxStack { get; set; } = 1;
    public string Color { get; set; } = "#ffffff";
    public string Icon { get; set; } = null!;
    public int MinLevel { get; set; }
    public int Price { get; set; }
    /// <summary>
    /// Nullable, so an absent class stays null, and with WhenWritingNull the key is dropped again
    /// on write.
    /// </summary>
    public string? Class { get; set; }
    public int BonusSp { get; set; }
    public int BonusCrit { get; set; }
    /// <summary>Gear tier of a class item; with a class and a tier above 0 it answers the
    /// gear:&lt;slot&gt;:&lt;tier&gt; placeholders.</summary>
    public int Tier { get; set; }
    public string? Model { get; set; }
    public string? WeaponKind { get; set; }
    public int Cells { get; set; }
    public int No { get; set; }
    public int Sockets { get; set; }
    public List<UpgradeStepDto>? Upgrades { get; set; }
    public string? Ground { get; set; }
    public string? HeroModel { get; set; }
    public string? Boost { get; set; }
    public int BoostSeconds { get; set; }
    public int RegenSeconds { get; set; }
    public bool NoTrade { get; set; }
    public string? Gem { get; set; }
    public int ShopAmount { get; set; }
}

public sealed class MonstersFile
{
    public List<MonsterDto> Monsters { get; set; } = new();
    public List<ZoneDto> Zones { get; set; } = new();
}

public sealed class MonsterDto
{
    public string Id { get; set; } = null!;
    public string NameKey { get; set; } = null!;
    public string Model { get; set; } = null!;
    public float Height { get; set; }
    public float Speed { get; set; }
    /// <summary>
    /// Level and rank default to 1 rather than 0 when the key is absent.
    /// </summary>
    public int Level { get; set; } = 1;
    /// <summary>Hp and attack at rank 1; the rank scales them when read.</summary>
    public int MaxHp { get; set; }
    public int Attack { get; set; }
    public int Rank { get; set; } = 1;
    public int Exp { get; set; }
    public bool Aggressive { get; set; }
    public float AggroRange { get; set; }
    public int GoldMin { get; set; }
    public int GoldMax { get; set; }
    public List<DropDto> Drops { get; set; } = new();
    public string? Tint { get; set; }
    public float RespawnSeconds { get; set; }
    /// <summary>
    /// Race and attackType default to an empty string, so reading them never yields null when the
    /// key is missing.
    /// </summary>
    public string Race { get; set; } = "";
    public string AttackType { get; set; } = "";
    public int No { get; set; }
    public float AttackRange { get; set; }
    public float BurnOnDeath { get; set; }
    public float Detail { get; set; }
    public bool Released { get; set; }
    public float SlamRange { get; set; }
    public float SlamInterval { get; set; }
    public float SlamKnockback { get; set; }
    public int SlamDamage { get; set; }
    /// <summary>0 means the default of one second.</summary>
    public float SlamWindup { get; set; }
}

public sealed class DropDto
{
    public string Item { get; set; } = null!;
    public float Chance { get; set; }
    /// <summary>
    /// Min and Max both default to 1, so a drop entry without them yields exactly one item.
    /// </summary>
    public int Min { get; set; } = 1;
    public int Max { get; set; } = 1;
    public int Plus { get; set; }
    public int PlusMax { get; set; }
    /// <summary>
    /// Nullable, so an absent limit (null) is kept apart from an explicit 0, and a null limit is
    /// omitted when written.
    /// </summary>
    public int? MaxAbove { get; set; }
    public int? MaxBelow { get; set; }
}

public sealed class ZoneDto
{
    public string Monster { get; set; } = null!;
    /// <summary>Comma-separated monster ids of a team; empty for a plain pack.</summary>
    public string? Team { get; set; }
    public string BaseName { get; set; } = "";
    public int Count { get; set; }
    public float WanderRadius { get; set; }
    public float MinDistance { get; set; }
    public float MaxDistance { get; set; }
    /// <summary>
    /// PackMin and PackMax default to 1, so a zone that omits them describes single monsters.
    /// </summary>
    public int PackMin { get; set; } = 1;
    public int PackMax { get; set; } = 1;
    public int Level { get; set; }
    public float CenterX { get; set; }
    public float CenterZ { get; set; }
    public float AreaMinX { get; set; }
    public float AreaMaxX { get; set; }
    public float AreaMinZ { get; set; }
    public float AreaMaxZ { get; set; }
    public bool RoamAnywhere { get; set; }
}

public sealed class SkillDto
{
    public string Id { get; set; } = null!;
    public string NameKey { get; set; } = null!;
    public string Class { get; set; } = null!;
    /// <summary>
    /// WhenWritingDefault omits placeholder on write while it is false, and only a true value
    /// appears in the output. Reading is not affected.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Placeholder { get; set; }
    public string Branch { get; set; } = "";
    public string Shape { get; set; } = null!;
    public float Range { get; set; }
    public float Width { get; set; }
    public float Damage { get; set; }
    public int SpCost { get; set; }
    public float Cooldown { get; set; }
    public float BuffAmount { get; set; }
    public float BuffSeconds { get; set; }
    public float Drain { get; set; }
    public string Buff { get; set; } = "None";
    public string Icon { get; set; } = null!;
    public string Color { get; set; } = "#ffffff";
    /// <summary>
    /// RequiredLevel defaults to 1 when the key is absent.
    /// </summary>
    public int RequiredLevel { get; set; } = 1;
    public ProjectileDto? Projectile { get; set; }
    public List<SkillRankDto>? Ranks { get; set; }
}

public sealed class ProjectileDto
{
    public float Speed { get; set; }
    public int Pierce { get; set; }
    public float Splash { get; set; }
}

public sealed class SkillsFile
{
    public List<SkillDto> Skills { get; set; } = new();
}

public sealed class QuestItemDto
{
    public string Item { get; set; } = null!;
    public int Count { get; set; } = 1;
}

public sealed class QuestDto
{
    public string Id { get; set; } = null!;
    public string TitleKey { get; set; } = null!;
    public string OfferKey { get; set; } = null!;
    public string DoneKey { get; set; } = null!;
    public string Type { get; set; } = null!;
    public string Target { get; set; } = "";
    /// <summary>
    /// Goal defaults to 1 when omitted, so the target is needed once.
    /// </summary>
    public int Goal { get; set; } = 1;
    public int MinLevel { get; set; } = 1;
    public string? Giver { get; set; }
    public string? Requires { get; set; }
    public int RewardExp { get; set; }
    public int RewardGold { get; set; }
    public List<QuestItemDto> RewardItems { get; set; } = new();
}

public sealed class QuestSpotDto
{
    public string Quest { get; set; } = null!;
    public string? Kingdom { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public float Radius { get; set; }
}

public sealed class QuestsFile
{
    public List<QuestDto> Quests { get; set; } = new();
    public List<QuestSpotDto> Spots { get; set; } = new();
}

public sealed class ShopFile
{
    public List<string> Stock { get; set; } = new();
    /// <summary>
    /// Defaults to true, so only an explicit false in the document turns class gear off.
    /// </summary>
    public bool ClassGear { get; set; } = true;
    /// <summary>
    /// PropertyNamingPolicy only renames properties, not dictionary keys, so shop names are read
    /// and written exactly as they appear.
    /// </summary>
    public Dictionary<string, ShopStockDto> Shops { get; set; } = new();
}

public sealed class ShopStockDto
{
    public List<string> Stock { get; set; } = new();
}

/// <summary>Liest und schreibt die JSON-Dokumente der Spieldaten.</summary>
public static class DataFiles
{
    /// <summary>
    /// Property names are written in camelCase and matched case-insensitively on read. Null
    /// properties are skipped on write. Converters are tried in list order, so the KingdomId
    /// converter handles its type before the general string-enum converter, which writes all other
    /// enums as their names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new KingdomIdJsonConverter(),
            new JsonStringEnumConverter()
        }
    };

    /// <summary>Dieselben Einstellungen, nur ohne Einrückung.</summary>
    private static readonly JsonSerializerOptions CompactOptions = new(Options) { WriteIndented = false };

    /// <summary>Liest die Datendatei `file` und dekodiert sie zum Typ `T`.
    /// Fehlt die Datei oder ist sie kaputt, wird der Fehler mit Dateinamen protokolliert
    /// und ein leeres `T` zurückgegeben.</summary>
    public static T Read<T>(string file) where T : new()
    {
        // ReadText returning null is treated as a missing file.
        string? text = DataStore.Source.ReadText(file);
        if (text == null)
        {
            GameLog.Error($"Datendatei fehlt: {file}");
            return new T();
        }

        // Only JsonException is caught. Any other exception from deserializing propagates to the
        // caller.
        try
        {
            // The text "null" deserializes to null for a reference type, and the ?? turns that
            // into an empty instance too.
            return Deserialize<T>(text) ?? new T();
        }
        catch (JsonException error)
        {
            GameLog.Error($"Datendatei {file} ist kaputt: {error.Message}");
            return new T();
        }
    }

    /// <summary>
    /// Unlike Read, this does no logging or catching, so malformed text throws JsonException to the
    /// caller.
    /// </summary>
    public static T? Deserialize<T>(string text) => JsonSerializer.Deserialize<T>(text, Options);

    /// <summary>Serialisiert `value` zu menschenlesbarem, eingerücktem JSON.</summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Serialisiert `value` ohne Einrückung und ohne Zeilenumbruch.</summary>
    public static string SerializeCompact<T>(T value) => JsonSerializer.Serialize(value, CompactOptions);

    /// <summary>
    /// Matching ignores case, so "weapon" and "Weapon" parse alike. Enum.TryParse also accepts
    /// numeric text such as "3", even when no member has that value.
    /// </summary>
    public static T ParseEnum<T>(string text, T fallback) where T : struct
        => Enum.TryParse(text, true, out T value) ? value : fallback;
}
