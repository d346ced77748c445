namespace ER.Shared.Mail;

// *** mail.json ***
// • subject_max is the maximum subject length in characters (1 to 200)
// • text_max is the maximum body length in characters (1 to 4000)
// • max_items is the number of attached items per letter (0 to 10)
// • box_max is the number of letters a mailbox holds (1 to 1000)
// • expire_days is the number of days a letter is kept (1 to 3650)
// • postage_gold is the base postage; postage_per_item is added for each attached item.
// • attachments / cross_kingdom allow attachments / mail across kingdoms.
// • rate_per_minute is the number of letters a character may send per minute (1 to 120).
public sealed class MailFile
{
    public int SubjectMax { get; set; } = 40;
    public int TextMax { get; set; } = 500;
    public int MaxItems { get; set; } = 5;
    public int BoxMax { get; set; } = 60;
    public int ExpireDays { get; set; } = 30;
    public long PostageGold { get; set; } = 50;
    public long PostagePerItem { get; set; } = 20;
    public int RatePerMinute { get; set; } = 5;
    public bool Attachments { get; set; } = true;
    public bool CrossKingdom { get; set; } = true;
}

public static class MailConfig
{
    private static MailFile? _data;
    /// <summary>
    /// Read lazily on first use; Reload drops the cache so the next access rereads mail.json, and
    /// Override replaces it without reading.
    /// </summary>
    private static MailFile Data => _data ??= DataFiles.Read<MailFile>("mail.json");
    public static void Reload() => _data = null;
    public static void Override(MailFile data) => _data = data;

    /// <summary>
    /// Each getter clamps the file value, so out-of-range settings in mail.json cannot exceed these
    /// limits.
    /// </summary>
    public static int SubjectMax => Math.Clamp(Data.SubjectMax, 1, 200);
    public static int TextMax    => Math.Clamp(Data.TextMax, 1, 4000);
    public static int MaxItems   => Math.Clamp(Data.MaxItems, 0, 10);
    public static int BoxMax     => Math.Clamp(Data.BoxMax, 1, 1000);
    public static int ExpireDays => Math.Clamp(Data.ExpireDays, 1, 3650);
    /// <summary>
    /// Computed in long; 3650 days gives 315,360,000 seconds.
    /// </summary>
    public static long ExpireSeconds => ExpireDays * 86400L;
    public static long PostageGold => Math.Clamp(Data.PostageGold, 0, 1_000_000);
    public static long PostagePerItem => Math.Clamp(Data.PostagePerItem, 0, 1_000_000);
    /// <summary> Postage for a letter with the given number of attached items. </summary>
    public static long Postage(int itemCount) => PostageGold + PostagePerItem * Math.Max(0, itemCount);
    public static int RatePerMinute => Math.Clamp(Data.RatePerMinute, 1, 120);
    public static bool Attachments => Data.Attachments;
    public static bool CrossKingdom => Data.CrossKingdom;
}
