namespace Obverio.Shared;

/// <summary>One authored loading screen. Empty or unknown filters mean "any".</summary>
public sealed class LoadingScreenDto
{
    /// <summary>False hides the screen without deleting the row.</summary>
    public bool Active { get; set; } = true;

    /// <summary>Image name, e.g. "map1_red". Empty uses the classic map rule.</summary>
    public string Image { get; set; } = "";

    /// <summary>Localization key for the flavor line. Empty means none.</summary>
    public string TextKey { get; set; } = "";

    public string TitleKey { get; set; } = "";

    /// <summary>Comma-separated level numbers; empty means any level.</summary>
    public string Levels { get; set; } = "";

    /// <summary>Kingdom id ("Yellow"/"Red"/"Blue"); empty means any kingdom.</summary>
    public string Kingdom { get; set; } = "";

    /// <summary>Relative chance of being picked; zero or negative never shows.</summary>
    public int Weight { get; set; } = 1;

    public bool Tip { get; set; }

    public string Id { get; set; } = "";
}

/// <summary>Backing file shape: {"screens": [ ... ]}.</summary>
public sealed class LoadingScreensFile
{
    public List<LoadingScreenDto> Screens { get; set; } = new();
}

/// <summary>
/// Which loading screen a character is shown. No persistent state — retries and reconnect simply ask again.
/// </summary>
public static class LoadingScreens
{
    /// <summary>Fixed local art shown when nothing matches. Never filtered.</summary>
    public const string FallbackImage = "login";

    /// <summary>Bitmap names the client can load.</summary>
    public static readonly string[] Images =
    {
        "map1_yellow", "map1_red", "map1_blue",
        "map2_yellow", "map2_red", "map2_blue",
        "login", "kingdoms",
    };

    /// <summary>
    /// Loaded lazily on first access and then cached; Reset with null forces a fresh read.
    /// </summary>
    private static LoadingScreensFile _file;

    private static LoadingScreensFile Data => _file ??= DataFiles.Read<LoadingScreensFile>("loading_screens.json");

    public static IReadOnlyList<LoadingScreenDto> All => Data.Screens;

    public static void Reset(LoadingScreensFile file = null) => _file = file;

    /// <summary>
    /// Classic rule: levels 1, 2 and 18 use the kingdom's bitmap; any other level uses the common level
    /// bitmap. A missing bitmap falls back to <see cref="FallbackImage"/>.
    /// </summary>
    public static string MapImage(int level, KingdomId kingdom)
    {
        var district = kingdom switch
        {
            KingdomId.Red => "_red",
            KingdomId.Blue => "_blue",
            _ => "_yellow",
        };
        // Example: level 1 Red gives "map1_red"; level 5 gives "map5", which is not in Images and
        // so yields "login"; level 18 gives "map18_yellow" and likewise falls back.
        var name = level is 1 or 2 or 18 ? $"map{level}{district}" : $"map{level}";
        return Images.Contains(name) ? name : FallbackImage;
    }

    /// <summary>Comma-separated level filter; invalid parts are ignored, empty/null means any level.</summary>
    public static List<int> ParseLevels(string text)
    {
        var result = new List<int>();
        // Example: "3, x,,7" gives [3, 7].
        foreach (var part in (text ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(part, out var value))
                result.Add(value);
        return result;
    }

    public static bool Matches(LoadingScreenDto screen, int level, KingdomId kingdom)
    {
        // Non-positive weights are excluded here so they are neither picked nor counted in the
        // total.
        if (screen == null || !screen.Active || screen.Weight <= 0)
            return false;
        if (!KingdomNames.Matches(screen.Kingdom, kingdom))
            return false;
        var levels = ParseLevels(screen.Levels);
        // A filter made only of invalid parts parses to empty and so matches every level.
        return levels.Count == 0 || levels.Contains(level);
    }

    /// <summary>
    /// Weighted pick among matching screens. Null means nothing covers this level and kingdom, which is the
    /// caller's cue to use <see cref="MapImage"/>.
    /// </summary>
    public static LoadingScreenDto Pick(int level, KingdomId kingdom, IRandom random,
        IReadOnlyList<LoadingScreenDto> screens = null)
    {
        var matches = (screens ?? All).Where(s => Matches(s, level, kingdom)).ToList();
        int total = matches.Sum(s => s.Weight);
        // A non-positive total means nothing matched.
        if (total <= 0)
            return null;

        int roll = random.Range(1, total);
        // Each screen covers a band of roll values as wide as its weight, so the chance of a pick
        // is its weight over the total.
        foreach (var screen in matches)
            if ((roll -= screen.Weight) <= 0)
                return screen;
        // Reached only if the roll exceeds the total.
        return matches[^1];
    }

    /// <summary>The image that should travel with a screen, falling back to the classic rule when absent.</summary>
    public static string ImageFor(LoadingScreenDto screen, int level, KingdomId kingdom)
    {
        // A screen image is used only if it is one of the known bitmaps; anything else falls back
        // to the classic rule.
        return screen != null && Images.Contains(screen.Image) ? screen.Image : MapImage(level, kingdom);
    }
}
