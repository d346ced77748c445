/*
 * Provides the mail-compose panel, while the draft's attachments, gold and postage are held in
 * static members of MailClient. _Ready builds the controls and subscribes to MailClient and
 * inventory events, and _ExitTree unsubscribes each of them. Inventory drops and gold typing write
 * into the MailClient draft, then RefreshDraft redraws the tiles and postage from it. Hiding the
 * window clears the draft and the ComposeOpen flag. Submit passes the text fields to MailClient,
 * which answers through Reported or Sent.
 */
using System;
using System.Collections.Generic;
using Godot;
/// <summary>
/// The mail-compose view. The draft itself lives in <see cref="MailClient"/>,
/// and <c>Open(to, subject)</c> starts a fresh draft (e.g. <c>/mail</c> or a reply).
/// "Send" hands the draft to the client; its report lands back here
/// and the window hides once the mail has been sent.
/// </summary>
public partial class PostComposeWindow : DarkWindow
{
    /// <summary>
    /// Tile is the pixel side of each attachment button; the drop area is Tile + 8 tall so one row
    /// of tiles fits.
    /// </summary>
    private const float ContentWidth = 330;
    private const float Tile = 46;

    private LineEdit _to, _subject, _gold;
    private TextEdit _text;
    private HBoxContainer _tiles;
    private Label _postage, _message, _charCount;
    private Button _send;

    public override void _Ready()
    {
        var root = BuildDarkLayout(TKeys.Tr("MAIL_NEW_TITLE"), LayoutPreset.CenterLeft);
        root.CustomMinimumSize = new Vector2(ContentWidth, 0);

        root.AddChild(DarkStyle.Label(TKeys.Tr("MAIL_TO"), 12, DarkStyle.TitleText, HorizontalAlignment.Left));
        _to = new LineEdit { CustomMinimumSize = new Vector2(0, 40), MaxLength = 20 };
        root.AddChild(_to);

        root.AddChild(DarkStyle.Label(TKeys.Tr("MAIL_SUBJECT"), 12, DarkStyle.TitleText, HorizontalAlignment.Left));
        _subject = new LineEdit { CustomMinimumSize = new Vector2(0, 40), MaxLength = MailClient.SubjectMax };
        root.AddChild(_subject);

        root.AddChild(DarkStyle.Label(TKeys.Tr("MAIL_TEXT"), 12, DarkStyle.TitleText, HorizontalAlignment.Left));
        _text = new TextEdit
        {
            CustomMinimumSize = new Vector2(0, 130),
            WrapMode = TextEdit.LineWrappingMode.Boundary,
        };
        // LimitText runs after every edit, so the counter and the length cap stay current while
        // typing.
        _text.TextChanged += LimitText;
        root.AddChild(_text);
        _charCount = DarkStyle.Label(string.Empty, 11, DarkStyle.Text, HorizontalAlignment.Right);
        root.AddChild(_charCount);

        root.AddChild(DarkStyle.Label(TKeys.Tr("MAIL_ATTACHMENT"), 12, DarkStyle.TitleText, HorizontalAlignment.Left));
        // Only payloads whose "kind" casts to the string "inv" are accepted; OnDropped then reads
        // their "index" entry.
        var drop = new DropArea
        {
            CustomMinimumSize = new Vector2(0, Tile + 8),
            Accepts = data => (string)data["kind"] == "inv",
            Dropped = OnDropped,
        };
        // Pass lets pointer events on the tile row also reach the DropArea behind it, so drops
        // onto existing tiles still land.
        _tiles = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
        _tiles.AddThemeConstantOverride("separation", 4);
        drop.AddChild(_tiles);
        _tiles.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(drop);
        var attachHint = DarkStyle.Label(TKeys.Tr("MAIL_ATTACH_HINT"), 11, DarkStyle.Text, HorizontalAlignment.Left);
        attachHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        attachHint.Modulate = new Color(1f, 1f, 1f, 0.7f);
        root.AddChild(attachHint);

        root.AddChild(DarkStyle.Label(TKeys.Tr("MAIL_GOLD_AMOUNT"), 12, DarkStyle.TitleText, HorizontalAlignment.Left));
        // Thirteen digits always fit in a long, so TryParse in OnGoldChanged can fail only on an
        // empty field.
        _gold = new LineEdit { CustomMinimumSize = new Vector2(0, 40), PlaceholderText = "0", MaxLength = 13 };
        _gold.TextChanged += OnGoldChanged;
        root.AddChild(_gold);

        _postage = DarkStyle.Label(string.Empty, 12, DarkStyle.Gold, HorizontalAlignment.Center);
        root.AddChild(_postage);
        _message = DarkStyle.Label(string.Empty, 12, DarkStyle.Gold, HorizontalAlignment.Center);
        _message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _message.CustomMinimumSize = new Vector2(0, 34);
        root.AddChild(_message);

        _send = new Button { Text = TKeys.Tr("MAIL_SEND"), CustomMinimumSize = new Vector2(0, 48) };
        DarkStyle.Button(_send, 14);
        ClickFlash.Attach(_send);
        _send.Pressed += Submit;
        root.AddChild(_send);

        // _ExitTree removes each of these subscriptions, so a freed window is not called back.
        MailClient.DraftChanged += RefreshDraft;
        MailClient.Reported += ShowMessage;
        MailClient.Sent += Hide;
        GameSession.Inventory.Changed += RefreshDraft;

        // Open flag + closing follow the actual visibility (X / Esc / button).
        VisibilityChanged += () =>
        {
            MailClient.ComposeOpen = Visible;
            if (!Visible) MailClient.ClearDraft();      // not drafting when closed
        };
        RefreshDraft();
    }

    public override void _ExitTree()
    {
        MailClient.DraftChanged -= RefreshDraft;
        MailClient.Reported -= ShowMessage;
        MailClient.Sent -= Hide;
        GameSession.Inventory.Changed -= RefreshDraft;
        // ComposeOpen is cleared here as well as on hide, so leaving the tree always leaves the
        // flag false.
        MailClient.ComposeOpen = false;
    }

    /// <summary>Starts a fresh draft with the given recipient/subject and shows it.</summary>
    public void Open(string to = "", string subject = "")
    {
        // This clear is needed when the window is already visible, because Show then raises no
        // VisibilityChanged to clear the draft.
        MailClient.ClearDraft();
        _to.Text = to;
        _subject.Text = subject;
        _text.Text = string.Empty;
        _gold.Text = string.Empty;
        _message.Text = string.Empty;
        _subject.MaxLength = MailClient.SubjectMax;
        Show();
        RefreshDraft();
        (string.IsNullOrEmpty(to) ? _to : _subject).GrabFocus();
    }

    private void Submit()
    {
        // Gold and attachments are not passed to Send; they were already written into MailClient's
        // draft.
        _message.Text = string.Empty;
        MailClient.Send(_to.Text, _subject.Text, _text.Text);
    }

    private void ShowMessage(string text)
    {
        // Reports that arrive while the window is hidden are dropped.
        if (Visible) _message.Text = text;
    }

    private void OnDropped(Godot.Collections.Dictionary data)
    {
        // A negative owner means the slot has no owner index. An owner already in DraftSlots is
        // skipped, so dropping it again does not toggle it off.
        int slot = (int)data["index"];
        int owner = GameSession.Inventory.OwnerOf(slot);
        if (owner >= 0 && !MailClient.DraftSlots.Contains(owner))
            MailClient.ToggleAttachment(owner);
    }

    private void OnGoldChanged(string text)
    {
        // Non-digits are stripped, e.g. "1,2a3" becomes "123"; the caret is moved to the end of
        // the cleaned text.
        string digits = new string(System.Array.FindAll(text.ToCharArray(), char.IsDigit));
        if (digits != text) { _gold.Text = digits; _gold.CaretColumn = digits.Length; }
        // The amount is clamped to the gold held: typing 500 with 120 gold stores 120 while the
        // field still shows 500.
        MailClient.DraftGold = long.TryParse(digits, out long g)
            ? Math.Min(g, GameSession.Inventory.Gold) : 0;
        RefreshDraft();
    }

    /// <summary>Mail's message body length limit; truncates back automatically if over.</summary>
    private void LimitText()
    {
        if (_text.Text.Length > MailClient.TextMax)
        {
            // The text is cut to TextMax characters, and the caret goes to the last line, where
            // the kept text now ends.
            _text.Text = _text.Text.Substring(0, MailClient.TextMax);
            _text.SetCaretLine(_text.GetLineCount() - 1);
        }
        _charCount.Text = $"{_text.Text.Length} / {MailClient.TextMax}";
    }

    /// <summary>Rebuilds the attachment tiles (drops ones that have left the bag) + postage.</summary>
    private void RefreshDraft()
    {
        if (_tiles == null) return;              // Changed can fire once before _Ready
        // Slots whose inventory entry has become null are dropped, so an item that leaves the bag
        // also leaves the draft.
        MailClient.DraftSlots.RemoveAll(s => GameSession.Inventory[s] == null);
        foreach (Node child in _tiles.GetChildren())
            child.QueueFree();
        foreach (int index in MailClient.DraftSlots)      // in attach order
        {
            ItemStack s = GameSession.Inventory[index];
            var info = ItemDatabase.Get(s?.ItemId);
            // An unknown item id gets no tile but stays in DraftSlots.
            if (info == null) continue;
            var tile = new Button
            {
                CustomMinimumSize = new Vector2(Tile, Tile),
                Icon = ItemIcon.Load(info),
                ExpandIcon = true,
                IconAlignment = HorizontalAlignment.Center,
                TooltipText = MailUi.ItemLine(StackSave.From(index, s)),
                FocusMode = Control.FocusModeEnum.None,
            };
            DarkStyle.Slot(tile);
            // Each tile captures its own index, because a foreach variable is fresh on every
            // iteration, so a click detaches that tile's slot.
            tile.Pressed += () => MailClient.ToggleAttachment(index);       // click = detach
            _tiles.AddChild(tile);
        }
        // N0 adds group separators without decimals, e.g. 1500 shows as "1,500" in an English
        // culture.
        _postage.Text = string.Format(TKeys.Tr("MAIL_POSTAGE"), MailClient.DraftPostage.ToString("N0"));
        // Calling LimitText here also refreshes the character counter after an Open or a draft
        // change.
        LimitText();
    }
}
