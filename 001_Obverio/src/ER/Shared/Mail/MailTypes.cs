
/*
 * Defines the two forms of a mail letter: the full stored letter and the lighter header that a
 * mailbox list shows. The full letter holds the recipient and sender keys, the body text and the
 * attachments. ToHeader builds the header from a letter and goes through Copy, so the header gets
 * its own item stacks and changes to them don't reach the stored letter.
 */
namespace ER.Shared.Mail;

/// <summary> A letter stored in the recipient's mailbox. </summary>
public sealed class MailLetter
{
    public const string SystemSender = "MAIL_SENDER_POSTOFFICE";
    public long Id { get; set; }
    public string ToKey { get; set; } = "";
    public string To { get; set; } = "";
    public string From { get; set; } = "";
    public string FromKey { get; set; } = "";
    public bool System { get; set; }
    public bool Returned { get; set; }
    public string Subject { get; set; } = "";
    public string Text { get; set; } = "";
    public long Gold { get; set; }
    public List<StackSave> Items { get; set; } = new();
    public long Sent { get; set; }
    public long Expires { get; set; }
    public bool Read { get; set; }
    /// <summary>
    /// A letter counts as carrying an attachment when it holds gold above zero or at least one item
    /// stack.
    /// </summary>
    public bool HasAttachment => Gold > 0 || Items.Count > 0;

    /// <summary> Copy of the letter; the attached items are not shared with the original. </summary>
    public MailLetter Copy()
    {
        // MemberwiseClone copies the Items reference too, so the list is replaced next, or both
        // letters would share it.
        var copy = (MailLetter)MemberwiseClone();
        copy.Items = new List<StackSave>(Items.Count);
        // Each stack is rebuilt field by field with its own Bonuses list, and a null Bonuses
        // becomes an empty list in the copy.
        foreach (var stack in Items)
            copy.Items.Add(new StackSave { Slot = stack.Slot, ItemId = stack.ItemId, Count = stack.Count, Plus = stack.Plus, Bonuses = new List<string>(stack.Bonuses ?? new()), Charge = stack.Charge, Active = stack.Active });
        return copy;
    }

    /// <summary> Header for the mailbox list. </summary>
    public MailHeader ToHeader() => new() { Id = Id, From = From, System = System, Returned = Returned, Subject = Subject, Gold = Gold, Items = Copy().Items, Sent = Sent, Expires = Expires, Read = Read };
}

/// <summary> Mailbox list item. </summary>
public sealed class MailHeader
{
    public long Id { get; set; }
    public string From { get; set; } = "";
    public bool System { get; set; }
    public bool Returned { get; set; }
    public string Subject { get; set; } = "";
    public long Gold { get; set; }
    public List<StackSave> Items { get; set; } = new();
    public long Sent { get; set; }
    public long Expires { get; set; }
    public bool Read { get; set; }
    public bool HasAttachment => Gold > 0 || Items.Count > 0;
}
