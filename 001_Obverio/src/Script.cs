using System.Text;

/// <summary>The temple sits in the NW highland of the planisphere (293,231), beside the
/// central road, away from every event site.</summary>
public static class TempleSite
{
    /// <summary>Temple centre in server XZ: map (293,231) -> (148,-148).</summary>
    public const float X = 148f, Z = -148f;
    /// <summary>
    /// A point exactly on the 26-unit rim counts as inside, since Contains compares with &lt;=.
    /// </summary>
    public const float SafeRadius = 26f;

    /// <summary>Deep Throne island: map (376.17,97.50) -> (235.032,-129.072).</summary>
    public const float IslandX = 235.032f, IslandZ = -129.072f, IslandSafeRadius = 14f;

    /// <summary>True when the point lies on the Deep Throne surface.</summary>
    public static bool ContainsIsland(float x, float z)
    {
        // The squared distance is compared with the squared radius, so no square root is taken.
        float dx = x - IslandX;
        float dz = z - IslandZ;
        // A point exactly on the 14-unit rim counts as part of the island.
        return dx * dx + dz * dz <= IslandSafeRadius * IslandSafeRadius;
    }

    /// <summary>True when the point lies within the temple's safe radius.</summary>
    public static bool Contains(float x, float z)
    {
        float dx = x - X;
        float dz = z - Z;
        return dx * dx + dz * dz <= SafeRadius * SafeRadius;
    }
}

/// <summary>
/// Codepoints the shared users' text refuses: control characters, the line and
/// paragraph separators, and format characters such as directional overrides,
/// which can turn a chat line into one solid bar across the screen. The
/// zero-width non-joiner and joiner and the left-to-right and right-to-left
/// marks are kept, since scripts need them to render correctly.
/// </summary>
public static class TextSafety
{
    /// <summary>True when the character must not be drawn.</summary>
    public static bool IsBlockedChar(char c)
    {
        // Line and paragraph separators are not control characters, so they are listed by hand.
        // Left in, they would break one chat line into several.
        if (char.IsControl(c) || c == '\u2028' || c == '\u2029')
            return true;
        // Anything that is not a format character and not blocked above is drawn as it is.
        if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format)
            return false;
        // Of the format characters, only the four joiners and direction marks survive. Every other
        // one, directional overrides included, is removed.
        return c != '\u200C' && c != '\u200D' && c != '\u200E' && c != '\u200F';
    }

    /// <summary>Returns the text with every blocked character removed.</summary>
    public static string Strip(string text)
    {
        // Null comes back as an empty string, so callers never receive null.
        if (string.IsNullOrEmpty(text))
            return "";
        // The builder is sized to the input, since stripping only ever shortens the text.
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (!IsBlockedChar(c))
                sb.Append(c);
        }
        return sb.ToString();
    }
}

/// <summary>Levels 5 and 6 are the two towers, each its own arena disc in the XZ
/// plane around the origin, with a ground doorway, a clear radius for respawns
/// and a summit landing both share.</summary>
public static class TowerSite
{
    public const int Level  = 5;
    public const int DevilLevel = 6;

    /// <summary>Radius of the arena disc.</summary>
    public const float ArenaRadius = 48f;

    /// <summary>Floor height of both towers.</summary>
    public const float FloorHeight = 4f;

    /// <summary>The ground doorway's Z at both towers.</summary>
    public const float EntranceZ = 42f;

    /// <summary>Radius around the doorway kept clear for a respawn onto either floor.</summary>
    public const float EntranceSafeRadius = 12f;

    /// <summary>The summit landing both towers share.</summary>
    public const float SummitExitX = -28f, SummitExitZ = 28f;

    /// <summary>
    /// Both towers share one set of arena, doorway and summit constants, so a rule for one level
    /// holds for the other.
    /// </summary>
    public static bool IsTower(int level) => level == Level || level == DevilLevel;

    /// <summary>True when the point lies inside the arena disc, a little within its radius.</summary>
    public static bool InsideArena(float x, float z) => x * x + z * z <= 2218.41f;
}
