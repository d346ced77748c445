/*
 * Rewrites the legacy kingdom name "green" to Yellow, parses kingdom names and compares them, and
 * supplies a System.Text.Json converter for KingdomId. Normalize is the only place the legacy
 * value is rewritten. TryParse and Matches both call it, and the converter's string branch goes
 * through TryParse.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obverio.Items;

/// <summary>Normalisiert den Altwert green auf Yellow und vergleicht Reichsnamen.</summary>
public static class KingdomNames
{
    private const string Legacy = "green";

    public static string? Normalize(string? name)
    {
        if (string.IsNullOrEmpty(name) || !string.Equals(name, Legacy, StringComparison.OrdinalIgnoreCase))
            return name;
        // Keeps the case of the first letter: "Green" or "GREEN" gives "Yellow", while "green" or
        // "gREEN" gives "yellow".
        return char.IsUpper(name[0]) ? KingdomId.Yellow.ToString() : "yellow";
    }

    /// <summary>
    /// IsDefined is needed because Enum.TryParse also accepts numeric strings such as "42" that
    /// name no member.
    /// </summary>
    public static bool TryParse(string? name, out KingdomId kingdom)
        => Enum.TryParse(Normalize(name), ignoreCase: true, out kingdom) && Enum.IsDefined(kingdom);

    /// <summary>
    /// A null or empty row kingdom matches every kingdom.
    /// </summary>
    public static bool Matches(string? rowKingdom, KingdomId kingdom)
        => string.IsNullOrEmpty(rowKingdom)
           || string.Equals(Normalize(rowKingdom), kingdom.ToString(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>Liest Zahlenwerte und Namen (auch den Altwert green), schreibt den Namen.</summary>
public sealed class KingdomIdJsonConverter : JsonConverter<KingdomId>
{
    public override KingdomId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A number must fit in Int32 and be a defined member. Otherwise the string check is tried,
        // and when that fails too, JsonException is thrown.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int number) && Enum.IsDefined((KingdomId)number))
            return (KingdomId)number;
        if (reader.TokenType == JsonTokenType.String && KingdomNames.TryParse(reader.GetString(), out KingdomId kingdom))
            return kingdom;
        throw new JsonException("Unbekanntes Reich");
    }

    public override void Write(Utf8JsonWriter writer, KingdomId value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
