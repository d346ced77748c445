using System;
using System.Collections.Generic;
using System.Linq;
using Obverio.Shared;

/// Mailbox client cache. The server owns the table.
public static class MailClient
{
    static List<MailHeader> _letters = new();
    static readonly Dictionary<long, MailBodyMsg> Bodies = new();

    public static IReadOnlyList<MailHeader> Letters => _letters;
    public static int Unread { get; private set; }
    public static int BoxMax { get; private set; } = MailConfig.BoxMax;
    public static int SubjectMax { get; private set; } = MailConfig.SubjectMax;
    public static int TextMax { get; private set; } = MailConfig.TextMax;
    public static int MaxItems { get; private set; } = MailConfig.MaxItems;
    public static long PostageGold { get; private set; } = MailConfig.PostageGold;
    public static long PostagePerItem { get; private set; } = MailConfig.PostagePerItem;
    public static bool Attachments { get; private set; } = MailConfig.Attachments;


    public static bool IsOpen { get; set; }
    public static bool ComposeOpen { get; set; }

    /// What the open form attaches. Slots, not copies: they stay where they are.
    public static List<int> DraftSlots { get; } = new();
    public static long DraftGold { get; set; }

    /// <summary>
    /// Example: postage 10 plus 5 per item with 3 attachments gives 25; draft gold is not counted.
    /// </summary>
    public static long DraftPostage => PostageGold + PostagePerItem * DraftSlots.Count;

    public static event Action Changed;
    public static event Action DraftChanged;
    public static event Action<string> Reported;
    public static event Action<MailBodyMsg> BodyReceived;
    public static event Action Sent;

    public static MailBodyMsg BodyOf(long id) => Bodies.GetValueOrDefault(id);

    /// Back to login: a new life, its own list, its own bell.
    public static void ResetSession()
    {
        // Resetting the flag lets the next session ring once again for waiting letters.
        _announced = false;
        _letters = new List<MailHeader>();
        Bodies.Clear();
        Unread = 0;
        ClearDraft();
    }

    // --- asking -------------------------------------------------------------

    public static void Open() => Do(new MailOpenMsg());
    public static void Read(long id) => Do(new MailReadMsg { Id = id });
    public static void Take(long id) => Do(new MailTakeMsg { Id = id });
    public static void Delete(long id, bool force) => Do(new MailDeleteMsg { Id = id, Force = force });

    public static void Send(string to, string subject, string text)
        => Do(new MailSendMsg
        {
            To = to ?? "", Subject = subject ?? "", Text = text ?? "",
            Slots = DraftSlots.ToList(), Gold = DraftGold,
        });

    /// Test hook: the window alone, no command leaves the client.
    public static bool Demo { get; set; }

    static void Do(MailMsg message)
    {
        // Demo mode wins over both online and offline handling.
        if (Demo) return;
        if (Online.Active) Online.Send(message);
        else MailOffline.Handle(message);
    }

    // --- draft --------------------------------------------------------------

    /// A second click takes the item off the draft again.
    public static void ToggleAttachment(int index)
    {
        if (!Attachments) { Report(TKeys.Tr("MAIL_ERR_NO_ATTACHMENTS")); return; }

        // Turns the clicked index into the slot that owns the item, so a second click anywhere on
        // the same item finds the same entry.
        var slot = GameSession.Inventory.OwnerOf(index);
        if (slot < 0) return;

        // Removal comes before the cap and item checks, so a full or now-invalid draft can still
        // be emptied.
        if (DraftSlots.Remove(slot)) { DraftChanged?.Invoke(); return; }
        if (DraftSlots.Count >= MaxItems) { Report(TKeys.Tr("MAIL_ERR_TOO_MANY_ITEMS")); return; }

        // Any reason from TradeRules blocks the item; the reason itself is dropped.
        if (TradeRules.CheckItem(GameSession.Inventory, slot, out _) is not null)
        { Report(TKeys.Tr("MAIL_ERR_BAD_ITEM")); return; }

        DraftSlots.Add(slot);
        DraftChanged?.Invoke();
    }

    public static void ClearDraft()
    {
        DraftSlots.Clear();
        DraftGold = 0;
        DraftChanged?.Invoke();
    }

    public static void Report(string text) => Reported?.Invoke(text);

    // --- answers ------------------------------------------------------------

    public static void Dispatch(ServerMsg message)
    {
        switch (message)
        {
            case MailListMsg list: OnList(list); break;
            case MailBodyMsg body: OnBody(body); break;
            case MailResultMsg result: OnResult(result); break;
            case MailNoticeMsg notice: OnNotice(notice); break;
            case ErrorMsg error: OnError(error.Code); break;
        }
    }

    /// Caps and postage TOO come from the server, so the form counts what
    /// the server checks.
    public static void OnList(MailListMsg list)
    {
        _letters = list.Letters ?? new List<MailHeader>();
        // Zero or negative text caps keep the previous value, while item cap, postage and
        // attachments are taken as sent, zero included.
        BoxMax = list.BoxMax > 0 ? list.BoxMax : BoxMax;
        SubjectMax = list.SubjectMax > 0 ? list.SubjectMax : SubjectMax;
        TextMax = list.TextMax > 0 ? list.TextMax : TextMax;
        MaxItems = list.MaxItems;
        PostageGold = list.PostageGold;
        PostagePerItem = list.PostagePerItem;
        Attachments = list.Attachments;
        // Recounted from the list, replacing whatever the last notice said.
        Unread = _letters.Count(l => !l.Read);
        Changed?.Invoke();
    }

    public static void OnBody(MailBodyMsg body)
    {
        Bodies[body.Id] = body;
        BodyReceived?.Invoke(body);
    }

    public static void OnResult(MailResultMsg result)
    {
        var text = MailUi.ResultText(result.Code);
        if (text != null)
        {
            Report(text);
            // Into chat only while the mail window is shut.
            if (!IsOpen) GameSession.Chat.AddSystem(text);
        }

        // Only a "sent" result empties the draft, so on a failure the form keeps its attachments.
        if (result.Code == "sent") { ClearDraft(); Sent?.Invoke(); }
    }

    // --- the bell -----------------------------------------------------------

    static bool _announced;

    public static void OnNotice(MailNoticeMsg notice)
    {
        // The server's count wins over the local count from the last list.
        Unread = notice.Unread;

        // A new letter while the box is open: fetch the list again.
        if (notice.Arrived && IsOpen) Open();

        // Ring the bell on arrival, or once per session for waiting letters.
        if (notice.Unread > 0)
            if (notice.Arrived || !_announced)
            {
                _announced = true;
                GameSession.Chat.AddSystem(TKeys.Tr("MAIL_NEW"));
            }
        Changed?.Invoke();
    }

    /// A referee's shortfall of the mail commands themselves.
    public static bool OnError(string code)
    {
        var text = MailUi.ErrorText(code);
        // False tells the caller the code is not a mail error and needs its usual handling.
        if (text == null) return false;

        // A rejected item empties the draft; the text goes to the open
        // window or form, else into chat.
        if (code == "mail_bad_item") ClearDraft();
        if (IsOpen || ComposeOpen) Report(text);
        else GameSession.Chat.AddSystem(text);
        return true;
    }
}
