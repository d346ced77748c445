using System.Text;
using System.Linq;

namespace Obverio;

// The one definition of a valid name, shared by server and clients: the server rejects what
// the client form already refuses, the form rejects characters that cannot pass here, so they
// cannot disagree. The allowed characters:
//   A-Z, a-z, 0-9, _  and, only when a rule allows it, single inner spaces (never a leading/trailing/double one)
// Everything else is rejected.
public static class NameRules
{
    public const int CharacterMin = 3, CharacterMax = 20;

    /// <summary>
    /// Plain ASCII ranges only; accented letters and other scripts are rejected.
    /// </summary>
    public static bool IsAllowedChar(char c)
        => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';

    // A contiguous non-empty string of allowed characters only (used for chat targets).
    public static bool IsAsciiWord(string text)
        => !string.IsNullOrEmpty(text) && text.All(IsAllowedChar);

    // Character name: 3-20 letters/digits/underscore only (no spaces).
    public static bool IsValid(string name, int min, int max)
        => name is not null && name.Length >= min && name.Length <= max && IsAsciiWord(name);
    /// <summary>
    /// No spaces in character names, unlike rank names.
    /// </summary>
    public static bool ValidCharacterName(string name) => IsValid(name, CharacterMin, CharacterMax);
    /// <summary>
    /// Same character set as character names, but the length bounds come from GuildConfig.
    /// </summary>
    public static bool ValidGuildName(string name)
        => IsValid(name, GuildConfig.MinNameLength, GuildConfig.MaxNameLength);

    // Rank name: 1-rankMax letters/digits/underscore with single inner spaces, can't start/end with a space.
    // Returns the trimmed name, "" for an empty one, or null if invalid.
    public static string CleanRankName(string name, int max)
    {
        // Null is treated as empty, and only spaces are trimmed, so a tab or other whitespace
        // stays in and then fails the character check.
        name = (name ?? "").Trim(' ');
        // An empty result is distinct from null: "" is a valid empty name, null means invalid.
        if (name.Length == 0) return "";
        // Length is checked after trimming, so surrounding spaces never count toward max.
        if (name.Length > max || name.Contains("  ")) return null;
        // Inner single spaces pass here; a double space was already refused above.
        return name.All(c => IsAllowedChar(c) || c == ' ') ? name : null;
    }

    // Case-insensitive key for duplicate checks.
    public static string Key(string name) => (name ?? "").ToLowerInvariant();

    // Drop everything outside the allowed set (and single spaces when allowed) from user
    // text as it is typed, so the field only ever holds characters the rules accept.
    public static string Filter(string text, bool allowSpace = false)
    {
        // Null comes back as "", so callers always get a string.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var result = new StringBuilder(text.Length);
        foreach (var c in text)
            if (IsAllowedChar(c) || (allowSpace && c == ' ')) result.Append(c);
        return result.ToString();
    }
}
