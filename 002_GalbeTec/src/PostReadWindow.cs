/*
 * Displays one mail letter and keeps that display in step with MailClient. Open stores the header,
 * clears the old text, draws the header and shows the window. It then asks MailClient to mark the
 * letter read and draws the body straight away if one is cached; otherwise OnBody draws it when
 * BodyReceived fires. OnListChanged swaps in the fresh header with the same Id, or hides the
 * window once that Id leaves the list. The handlers share _letter and _deleteAsked, and _ExitTree
 * removes every subscription made in _Ready.
 */
using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Shows one letter: sender, subject, body and attachment, with take, delete and reply actions.
/// Deleting a letter that still carries an attachment asks once for confirmation.
/// </summary>
public partial class PostReadWindow : PaintedWindow
{
    private const float Zoom = 0.45f;

    private TextureRect _square;
    private Label _from;
    private Label _subject;
    private Label _text;
    private VBoxContainer _items;
    private Label _line;
    private Label _footer;
    private Button _take;
    private Button _delete;
    private Button _reply;
    /// <summary>
    /// Null until the first Open, so each button handler and event handler checks it. OnListChanged
    /// replaces it with the newer header object that has the same Id.
    /// </summary>
    private MailHeader _letter;
    /// <summary>
    /// Set by the first delete press on a letter with an attachment. Open and ShowAttachment clear
    /// it, so a redraw between two presses means the warning must be armed again.
    /// </summary>
    private bool _deleteAsked;

    /// <summary>
    /// Raised with the sender's From value, and only for letters that are not System. The window
    /// stays open.
    /// </summary>
    public event Action<string> ReplyRequested;

    public override void _Ready()
    {
        Build("res://assets/ui/post/window.png", new Vector2(27f, 48f), new Vector2(1063f, 1907f), Zoom,
            Control.LayoutPreset.Center, false, 0f);
        Title(TKeys.Tr("MAIL_LETTER_TITLE"), 390f, 62f, 380f, 75f, 17, true);
        CloseButton(1018f, 80f, 56f, 56f);

        _square = new TextureRect
        {
            Position = P(152f, 180f),
            Size = Z(165f, 174f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        Holder.AddChild(_square);

        _from = Text(Holder, string.Empty, 370f, 178f, 650f, 77f, 18, Cream, HorizontalAlignment.Left);
        _subject = Text(Holder, string.Empty, 370f, 280f, 650f, 75f, 16, Gold, HorizontalAlignment.Left);

        var scroll = new ScrollContainer
        {
            Position = P(185f, 435f),
            Size = Z(785f, 950f),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        Holder.AddChild(scroll);

        var column = new VBoxContainer { CustomMinimumSize = new Vector2(Z(785f, 0f).X - 12f, 0f) };
        column.AddThemeConstantOverride("separation", 10);
        scroll.AddChild(column);

        _text = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _text.AddThemeFontSizeOverride("font_size", 16);
        _text.AddThemeColorOverride("font_color", Cream);
        column.AddChild(_text);

        _items = new VBoxContainer();
        _items.AddThemeConstantOverride("separation", 4);
        column.AddChild(_items);

        _line = Text(Holder, string.Empty, 160f, 1533f, 860f, 75f, 15, Gold, HorizontalAlignment.Left);

        _take = Hot(Holder, 178f, 1667f, 374f, 101f, TKeys.Tr("MAIL_TAKE"), 16, false);
        // Take changes no UI here. The buttons and rows update only when MailClient later raises
        // Changed or BodyReceived.
        _take.Pressed += () =>
        {
            if (_letter != null)
                MailClient.Take(_letter.Id);
        };

        _delete = Hot(Holder, 609f, 1667f, 376f, 101f, TKeys.Tr("MAIL_DELETE"), 16, false);
        _delete.Pressed += OnDelete;

        _reply = Hot(Holder, 330f, 1830f, 490f, 90f, TKeys.Tr("MAIL_REPLY"), 16, false);
        _reply.Pressed += () =>
        {
            if (_letter != null && !_letter.System)
                ReplyRequested?.Invoke(_letter.From);
        };

        // The position and size given here are replaced on the next two lines.
        _footer = Text(Holder, string.Empty, 140f, 1560f, 890f, 90f, 14, new Color("ffd24a"), HorizontalAlignment.Center);
        _footer.Position = P(140f, 1612f);
        _footer.Size = Z(890f, 50f);

        // These are static events that hold a reference to this window. They must be removed in
        // _ExitTree, or MailClient would keep calling into a freed node.
        MailClient.BodyReceived += OnBody;
        MailClient.Changed += OnListChanged;
        MailClient.Reported += OnReported;
    }

    public override void _ExitTree()
    {
        MailClient.BodyReceived -= OnBody;
        MailClient.Changed -= OnListChanged;
        MailClient.Reported -= OnReported;
    }

    public void Open(MailHeader letter)
    {
        _letter = letter;
        // The warning is cleared before the header is drawn, so an armed delete never carries over
        // to a different letter.
        _deleteAsked = false;
        _text.Text = string.Empty;
        _footer.Text = string.Empty;
        ShowHeader();
        Show();

        MailClient.Read(letter.Id);
        // A cached body is drawn at once. Without one, the body text stays empty until a matching
        // BodyReceived arrives.
        var cached = MailClient.BodyOf(letter.Id);
        if (cached != null)
            OnBody(cached);
    }

    private void ShowHeader()
    {
        _from.Text = TKeys.Tr("MAIL_FROM") + ": " + MailUi.Sender(_letter);
        _subject.Text = MailUi.Subject(_letter);

        // An unknown ItemId makes ItemDatabase.Get return null here, which falls back to the
        // scroll icon tinted Cream, the same as a letter with no items.
        ItemInfo first = _letter.Items.Count > 0 ? ItemDatabase.Get(_letter.Items[0].ItemId) : null;
        _square.Texture = first != null ? ItemIcon.Load(first) : GD.Load<Texture2D>("res://assets/icons/scroll.svg");
        _square.Modulate = first != null ? Colors.White : Cream;

        // Only disabling the button does not stop a reply, so the Pressed handler checks System
        // again.
        _reply.Disabled = _letter.System;
        ShowAttachment(_letter.Gold, _letter.Items);
    }

    /// <summary>
    /// ShowHeader calls this with the header's gold and items, and OnBody calls it again with the
    /// body's. The last call decides the rows that are shown.
    /// </summary>
    private void ShowAttachment(long gold, List<StackSave> items)
    {
        // QueueFree removes the old rows only at the end of the frame. The new rows are added
        // after them and do not replace them in place.
        foreach (Node child in _items.GetChildren())
            child.QueueFree();

        bool hasAttachment = gold > 0 || items.Count > 0;
        _take.Disabled = !hasAttachment;
        _line.Text = hasAttachment
            ? TKeys.Tr("MAIL_ATTACHMENT") + ": " + MailUi.AttachmentLine(gold, items)
            : string.Empty;
        // Any delete prompt or report in the footer is overwritten here on every redraw.
        _footer.Text = MailUi.DaysLeft(_letter.Expires);
        // Resets the delete label to plain text after a redraw and disarms the warning with it.
        _delete.Text = TKeys.Tr("MAIL_DELETE");
        _deleteAsked = false;

        if (gold > 0)
            _items.AddChild(AttachmentRow(null, string.Format(TKeys.Tr("MAIL_GOLD_LINE"), gold.ToString("N0"))));

        foreach (var stack in items)
            _items.AddChild(AttachmentRow(ItemDatabase.Get(stack.ItemId), MailUi.ItemLine(stack)));
    }

    /// <summary>
    /// A null info means the row is the gold row, which uses the bag icon.
    /// </summary>
    private static Control AttachmentRow(ItemInfo info, string text)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);

        row.AddChild(new TextureRect
        {
            Texture = info != null ? ItemIcon.Load(info) : GD.Load<Texture2D>("res://assets/icons/bag.svg"),
            CustomMinimumSize = new Vector2(34f, 34f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered
        });

        var label = new Label
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        label.AddThemeFontSizeOverride("font_size", 15);
        label.AddThemeColorOverride("font_color", new Color("e7c98a"));
        row.AddChild(label);

        return row;
    }

    private void OnBody(MailBodyMsg body)
    {
        // MailClient raises bodies for any letter, so bodies for other Ids are ignored.
        if (_letter == null || body.Id != _letter.Id)
            return;

        _text.Text = MailUi.Resolve(body.Text, _letter.System);
        ShowAttachment(body.Gold, body.Items);
    }

    private void OnListChanged()
    {
        // A hidden window ignores list changes, so its stale _letter is only replaced on the next
        // Open.
        if (!Visible || _letter == null)
            return;

        foreach (var header in MailClient.Letters)
        {
            if (header.Id == _letter.Id)
            {
                _letter = header;
                // ShowHeader leaves _text unchanged, so the body text stays. The attachment rows
                // go back to the header's values until another body arrives.
                ShowHeader();
                return;
            }
        }

        // No header with this Id was found in the list, so the letter is no longer shown.
        Hide();
    }

    private void OnReported(string text)
    {
        // Reports that arrive while the window is hidden are dropped and not kept for later.
        if (Visible)
            _footer.Text = text;
    }

    private void OnDelete()
    {
        if (_letter == null)
            return;

        bool hasAttachment;
        // The header flag is checked first. The cached body is checked only as a fallback, and
        // with no cached body the letter is deleted on the first press without a warning.
        if (_letter.HasAttachment)
        {
            hasAttachment = true;
        }
        else
        {
            var body = MailClient.BodyOf(_letter.Id);
            hasAttachment = body != null && (body.Gold > 0 || body.Items.Count > 0);
        }

        // The first press on a letter with an attachment only arms the warning and marks the
        // button; the second press deletes. The flag resets when Open is called again or when
        // ShowAttachment restores the button text.
        if (hasAttachment && !_deleteAsked)
        {
            _deleteAsked = true;
            _footer.Text = TKeys.Tr("MAIL_DELETE_ASK");
            _delete.Text = "! " + TKeys.Tr("MAIL_DELETE");
            return;
        }

        // The window hides at once, without waiting for MailClient to confirm the delete.
        MailClient.Delete(_letter.Id, hasAttachment);
        Hide();
    }
}
