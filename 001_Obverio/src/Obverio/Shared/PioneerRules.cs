/*
 * Defines the pioneer data file, patrol routes with waypoints and fixed posts, and the rules that
 * read it. The file is read lazily from pioneer.json on first access and cached until Reload or
 * Override replaces it. RoutesFor and PostsFor filter the cached entries by level and kingdom,
 * while Roll and YawOf provide damage spread and facing.
 */
namespace Obverio.Shared;

/// <summary>Ein Wegpunkt einer Pionier-Streife.</summary>
public sealed class PioneerPointDto
{
    public float X { get; set; }
    public float Z { get; set; }
}

/// <summary>Eine Streife: fester Weg; Loop = Kreis statt hin und zurueck.</summary>
public sealed class PioneerRouteDto
{
    public string Id { get; set; } = "";
    public int Level { get; set; } = 1;
    public string Kingdom { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int Team { get; set; } = 1;
    /// <summary>
    /// With Loop false the route is walked back and forth instead of as a circle.
    /// </summary>
    public bool Loop { get; set; } = true;
    public List<PioneerPointDto> Points { get; set; } = new();
}

/// <summary>Ein fester Pionier-Posten.</summary>
public sealed class PioneerPostDto
{
    public string Id { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
    public int Level { get; set; } = 1;
    public string Kingdom { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public float Facing { get; set; }
}

public sealed class PioneerFile
{
    public PioneerSettingsDto Settings { get; set; } = new();
    public List<PioneerRouteDto> Routes { get; set; } = new();
    public List<PioneerPostDto> Posts { get; set; } = new();
}

public static class PioneerRules
{
    /// <summary>Pioneer-Ids 1790000000-1790099999.</summary>
    public const int IdBase = 1_790_000_000;
    public const int MaxTeam = 6;

    private static PioneerFile? _data;
    /// <summary>
    /// The first access triggers the file read; later accesses reuse the cached object.
    /// </summary>
    private static PioneerFile Data => _data ??= DataFiles.Read<PioneerFile>("pioneer.json");
    /// <summary>
    /// Clearing the cache makes the next access read the file again.
    /// </summary>
    public static void Reload() => _data = null;
    public static void Override(PioneerFile file) => _data = file;

    /// <summary>
    /// A file without a settings block yields fresh defaults instead of null.
    /// </summary>
    public static PioneerSettingsDto Settings => Data.Settings ?? new PioneerSettingsDto();
    /// <summary>
    /// Accepts 100_000 ids, from IdBase up to IdBase + 99_999.
    /// </summary>
    public static bool IsId(int id) => id >= IdBase && id < IdBase + 100_000;

    /// <summary>Kingdom-Text: leer = jedes Kingdom.</summary>
    private static bool KingdomMatches(string? text, KingdomId kingdom) => string.IsNullOrWhiteSpace(text) || string.Equals(text.Trim(), kingdom.ToString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns an empty list while the pioneer NPC kind is not released; routes need at least two
    /// waypoints to count.
    /// </summary>
    public static List<PioneerRouteDto> RoutesFor(KingdomId kingdom, int level)
        => !NpcDatabase.IsReleased(NpcKind.Pioneer) ? new() : Data.Routes.Where(r => r.Enabled && r.Level == level && KingdomMatches(r.Kingdom, kingdom) && r.Points.Count >= 2).ToList();

    /// <summary>
    /// Kingdom matching treats a blank kingdom as matching every kingdom and otherwise compares the
    /// trimmed enum name ignoring case.
    /// </summary>
    public static List<PioneerPostDto> PostsFor(KingdomId kingdom, int level)
        => !NpcDatabase.IsReleased(NpcKind.Pioneer) ? new() : Data.Posts.Where(p => p.Enabled && p.Level == level && KingdomMatches(p.Kingdom, kingdom)).ToList();

    /// <summary>Schaden ueber die Streuweite; unit (0-1) waehlt den Punkt in der Spanne, mindestens 1.</summary>
    public static int Roll(int baseDamage, float spreadPercent, float unit)
    {
        // Spread is clamped to 0-100 percent and turned into a fraction.
        float spread = Math.Clamp(spreadPercent, 0f, 100f) / 100f;
        // unit 0 gives 1 - spread, 0.5 gives 1, 1 gives 1 + spread; with base 60 and 20 percent
        // that is 48, 60 or 72.
        float factor = 1f + ((unit * 2f) - 1f) * spread;
        // Rounding happens before the floor of 1, so tiny bases still deal at least 1 damage.
        return Math.Max(1, (int)MathF.Round(baseDamage * factor));
    }

    /// <summary>Yaw eines Vektors (X-Z-Ebene); 0 = -Z.</summary>
    public static float YawOf(float dx, float dz) => MathF.Atan2(-dx, -dz);
}
