namespace Obverio.Shared;

/// <summary>Client → server letter requests.</summary>
public abstract class MailMsg : ClientMsg { }

/// <summary>Open (or refresh) the mailbox.</summary>
public sealed class MailOpenMsg : MailMsg { }

/// <summary>Send a letter with the inventory Slots and Gold attached.</summary>
public sealed class MailSendMsg : MailMsg
{
    public string To { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Text { get; set; } = "";
    public List<int> Slots { get; set; } = new();
    public long Gold { get; set; }
}

/// <summary>Read one letter.</summary>
public sealed class MailReadMsg : MailMsg { public long Id { get; set; } }

/// <summary>Take a letter's gold + items.</summary>
public sealed class MailTakeMsg : MailMsg { public long Id { get; set; } }

/// <summary>Delete a letter.</summary>
public sealed class MailDeleteMsg : MailMsg
{
    public long Id { get; set; }
    /// <summary>
    /// Force asks for the delete even when the plain delete would be refused.
    /// </summary>
    public bool Force { get; set; }
}

/// <summary>The whole mailbox at once.</summary>
public sealed class MailListMsg : ServerMsg
{
    public List<MailHeader> Letters { get; set; } = new();
    public int BoxMax { get; set; }
    public int SubjectMax { get; set; }
    public int TextMax { get; set; }
    public int MaxItems { get; set; }
    /// <summary>
    /// Postage is a base amount plus an amount per attached item, for example 10 base plus 5 for
    /// each of 3 items makes 25.
    /// </summary>
    public long PostageGold { get; set; }
    public long PostagePerItem { get; set; }
    /// <summary>
    /// When Attachments is false, senders should not attach items.
    /// </summary>
    public bool Attachments { get; set; }
}

/// <summary>One letter's body and its attached items.</summary>
public sealed class MailBodyMsg : ServerMsg
{
    public long Id { get; set; }
    public string Text { get; set; } = "";
    public long Gold { get; set; }
    /// <summary>
    /// Items are stored stacks, so their counts go with them.
    /// </summary>
    public List<StackSave> Items { get; set; } = new();
}

/// <summary>Outcome of Take/Delete.</summary>
public sealed class MailResultMsg : ServerMsg
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
}

public sealed class MailNoticeMsg : ServerMsg
{
    public int Unread { get; set; }
    /// <summary>
    /// Arrived marks a newly delivered letter; Unread is the running count.
    /// </summary>
    public bool Arrived { get; set; }
}
