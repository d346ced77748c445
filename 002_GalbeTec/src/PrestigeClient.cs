using Obverio.Shared;
using Godot;

/// <summary>
/// The client's face of PrestigeRanks: names and colours for display,
/// formatted lines for the chat and the plaque, and the request to show one.
/// Nothing here decides what is owned.
/// </summary>
public static class PrestigeClient
{
    /// <summary>The translated name, or "" when there is none.</summary>
    public static string NameOf(string id)
    {
        var rank = PrestigeRanks.Find(id);
        if (rank == null) return "";
        if (!string.IsNullOrEmpty(rank.NameKey))
        {
            // An empty NameKey skips this step and goes straight to the data names.
            var translated = TKeys.Tr(rank.NameKey);
            // Tr falls back to the key itself when there is no translation.
            if (translated != rank.NameKey) return translated;
        }
        // Godot locales use underscores ("de_DE"); the data is looked up with a hyphen, first as
        // the full tag, then as the bare language ("de"), and last the raw id is shown.
        var locale = TranslationServer.GetLocale().Replace('_', '-');
        return PrestigeRanks.NameFromData(rank, locale)
               ?? PrestigeRanks.NameFromData(rank, locale.Split('-')[0])
               ?? rank.Id;
    }

    /// <summary>
    /// The rank's line for the chat and the plaque: its name in brackets -
    /// "[Exalted Chi-Nexus]". Null when there is nothing to show.
    /// </summary>
    public static string PlaqueLine(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        var name = NameOf(id);
        // A rank that cannot be found yields "" from NameOf and so null here, so no empty "[]"
        // ever reaches the plaque.
        return name is { Length: > 0 } ? $"[{name}]" : null;
    }

    /// <summary>The rank's colour, white when it has none.</summary>
    public static Color ColorOf(string id)
    {
        var rank = PrestigeRanks.Find(id);
        // An invalid or missing colour string falls back to white instead of letting the Color
        // constructor fail.
        return rank != null && Color.HtmlIsValid(rank.Color) ? new Color(rank.Color) : Colors.White;
    }

    /// <summary>The tier's name, translated: "Master", "Supreme", "Epic".</summary>
    public static string TierName(string id)
    {
        var rank = PrestigeRanks.Find(id);
        // The tier enum's name in upper case builds the key, e.g. PRESTIGE_TIER_MASTER.
        return rank == null ? "" : TKeys.Tr("PRESTIGE_TIER_" + PrestigeRanks.TierOf(rank).ToString().ToUpperInvariant());
    }

    /// <summary>
    /// Asks the server to show this rank afterwards; "" takes the plaque down.
    /// Offline the same request goes to the local session.
    /// </summary>
    public static void Choose(string id)
    {
        // Null is normalised to "", which is the value that takes the plaque down.
        id ??= "";
        if (Online.Active) Online.Send(new PrestigeShowMsg { RankId = id });
        else GameSession.Stats.ShowPrestigeRank(id);
    }

    /// <summary>The translated text for a server error code, or null.</summary>
    public static string ErrorText(string code) => code == "prestige_not_owned" ? TKeys.Tr("PRESTIGE_NOT_OWNED") : null;

    /// <summary>The one line a fresh grant adds to the chat.</summary>
    public static void OnGranted(string id)
        => GameSession.Chat.AddSystem(string.Format(TKeys.Tr("PRESTIGE_GRANTED"), NameOf(id)));
}
