/*
 * Turns mail server codes, system-letter keys and attachment data into display text, kept apart
 * from the mail window itself. ErrorText and ResultText map codes to translated strings and return
 * null for any code they do not list, so a caller can tell whether a text exists. IsOwnCode only
 * checks the "mail_" prefix, so it also accepts prefixed codes that ErrorText does not list.
 * Resolve, Sender and Subject translate system letters whose stored text is a key. Now and
 * DaysLeft measure expiry against the clock adjusted by the server offset.
 */
using System.Collections.Generic;

// Die kleinen Regeln der Post, von der Anzeige getrennt: ihre Worte, ihre Fehler,
// ihre Zeit.
public static class MailUi
{
    public static bool IsOwnCode(string code) => code != null && code.StartsWith("mail_");

    public static string ErrorText(string code)
    {
        // Several codes share one text: expired and not-found letters both read as gone, and three
        // leftover codes share the generic text. inventory_full and too_far are matched only while
        // MailClient.IsOpen; otherwise they fall to the default and yield null.
        return code switch
        {
            "mail_no_recipient" => TKeys.Tr("MAIL_ERR_NO_RECIPIENT"),
            "mail_self" => TKeys.Tr("MAIL_ERR_SELF"),
            "mail_box_full" => TKeys.Tr("MAIL_ERR_BOX_FULL"),
            "mail_rate" => TKeys.Tr("MAIL_ERR_RATE"),
            "mail_subject" => TKeys.Tr("MAIL_ERR_SUBJECT"),
            "mail_too_long" => TKeys.Tr("MAIL_ERR_TOO_LONG"),
            "mail_no_attachments" => TKeys.Tr("MAIL_ERR_NO_ATTACHMENTS"),
            "mail_too_many_items" => TKeys.Tr("MAIL_ERR_TOO_MANY_ITEMS"),
            "mail_bad_item" => TKeys.Tr("MAIL_ERR_BAD_ITEM"),
            "mail_no_gold" => TKeys.Tr("MAIL_ERR_NO_GOLD"),
            "mail_expired" or "mail_not_found" => TKeys.Tr("MAIL_ERR_GONE"),
            "mail_no_attachment" => TKeys.Tr("MAIL_ERR_NO_ATTACHMENT"),
            "mail_busy" => TKeys.Tr("MAIL_ERR_BUSY"),
            "mail_cross_kingdom" => TKeys.Tr("MAIL_ERR_CROSS_KINGDOM"),
            // Diese kennt jedes Inventarspiel; der Brief ist nur ihr Anlass
            "inventory_full" when MailClient.IsOpen => TKeys.Tr("INVENTORY_FULL"),
            "too_far" when MailClient.IsOpen => TKeys.Tr("SHOP_TOO_FAR"),
            "mail_gold_cap" or "mail_has_attachment" or "mail_error" => TKeys.Tr("MAIL_ERR_OTHER"),
            _ => null,
        };
    }

    /// <summary>
    /// Returns null for any unlisted code, error codes included.
    /// </summary>
    public static string ResultText(string code) => code switch
    {
        "sent" => TKeys.Tr("MAIL_SENT"),
        "taken" => TKeys.Tr("MAIL_TAKEN"),
        "partial" => TKeys.Tr("MAIL_PARTIAL"),
        "deleted" => TKeys.Tr("MAIL_DELETED"),
        _ => null,
    };

    // Systembriefe tragen ihren Wortschlüssel statt eines Textes, wahlweise mit
    // einem Wert hinter '|'; die Fassung dieses Spiels zählt.
    public static string Resolve(string text, bool system)
    {
        // Only system letters whose text starts with MAIL_ are treated as keys. Player text passes
        // through unchanged, and null becomes an empty string.
        if (!system || string.IsNullOrEmpty(text) || !text.StartsWith("MAIL_"))
        {
            return text ?? "";
        }
        // A limit of 2 keeps any further '|' in the value: "MAIL_X|a|b" gives the key MAIL_X and
        // the value "a|b", which replaces every {0} in the translation.
        string[] parts = text.Split('|', 2);
        string withValue = TKeys.Tr(parts[0]);
        return parts.Length > 1 ? withValue.Replace("{0}", parts[1]) : withValue;
    }

    /// <summary>
    /// Sender names of system letters go through the same key resolution; player sender names are
    /// returned exactly as stored.
    /// </summary>
    public static string Sender(MailHeader letter) => letter.System ? Resolve(letter.From, true) : letter.From;

    public static string Subject(MailHeader letter) => Resolve(letter.Subject, letter.System);

    public static long Now()
    {
        // Die gemeinsame Uhr des Servers, soweit er eine vorgestellt hat
        var now = System.DateTimeOffset.UtcNow + (Online.Active ? GameSession.ServerClockOffset : System.TimeSpan.Zero);
        return now.ToUnixTimeSeconds();
    }

    /// <summary>
    /// The result is clamped to at least 1, so a letter already past expiry still shows one day.
    /// For example, 90000 seconds left gives ceil(1.04) = 2.
    /// </summary>
    public static string DaysLeft(long expires)
    {
        // Aufgerundet: solange noch ein Tag steht, steht noch ein Tag da
        int days = (int)System.Math.Max(1, System.Math.Ceiling((expires - Now()) / 86400.0));
        return string.Format(TKeys.Tr("MAIL_DAYS_LEFT"), days);
    }

    public static string AttachmentLine(long gold, IEnumerable<StackSave> items)
    {
        // Gold comes first, formatted with group separators, followed by one entry per stack, all
        // joined by a middle dot. With no gold and no items the result is an empty string.
        var parts = new List<string>();
        if (gold > 0)
        {
            parts.Add(string.Format(TKeys.Tr("MAIL_GOLD_LINE"), gold.ToString("N0")));
        }
        foreach (StackSave stack in items)
        {
            parts.Add(ItemLine(stack));
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Falls back to the raw item id when the database has no entry. The plus level and count
    /// appear only above 0 and 1, e.g. "Sword +3 x2".
    /// </summary>
    public static string ItemLine(StackSave item)
    {
        ItemInfo info = ItemDatabase.Get(item.ItemId);
        return (info != null ? TKeys.Tr(info.NameKey) : item.ItemId)
            + (item.Plus > 0 ? $" +{item.Plus}" : "")
            + (item.Count > 1 ? $" x{item.Count}" : "");
    }
}
