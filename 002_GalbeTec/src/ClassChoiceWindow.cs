using System.Collections.Generic;
using Godot;

/// <summary>
/// Paints the sub-class choice window: two branch cards, the elder,
/// a confirm + cancel pair and a close button of their own.
/// </summary>
public partial class ClassChoiceWindow : PaintedWindow
{
    private const float Zoom = 0.5f;

    private const float CardY0 = 540f;
    private const float CardGap = 320f;
    private const float CardHeight = 300f;

    private readonly Button[] _cards = new Button[2];
    private readonly Label[] _names = new Label[2];
    private readonly Label[] _descriptions = new Label[2];

    private Label _hint;
    private Label _footer;
    private Button _choose;
    private Button _back;

    private IReadOnlyList<ClassBranchDto> _branches = System.Array.Empty<ClassBranchDto>();
    private int _selected = -1;
    private bool _armed;

    public override void _Ready()
    {
        Build("res://assets/ui/dialog/window.png", new Vector2(27f, 48f),
            new Vector2(1063f, 1907f), Zoom);

        // Stretch the window art over the whole painted area.
        if (Holder.GetChild(0) is TextureRect plate)
        {
            plate.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            plate.StretchMode = TextureRect.StretchModeEnum.Scale;
            plate.Size = Z(1063f, 1907f);
        }

        // --- Header: the elder's name on the window's own band. ---
        Title(TKeys.Tr("NPC_ELDER"), 390f, 62f, 380f, 75f, 16);
        CloseButton(1018f, 80f, 56f, 56f);

        // --- Elder portrait, name and greeting. ---
        TextureRect elder = new()
        {
            Texture = GD.Load<Texture2D>("res://assets/icons/person.svg"),
            Position = P(160f, 190f),
            Size = Z(150f, 150f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Modulate = Cream,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        Holder.AddChild(elder);
        Text(Holder, TKeys.Tr("NPC_ELDER"), 370f, 180f, 650f, 72f, 16, Cream);
        Text(Holder, TKeys.Tr("CLASS_CHOOSE_ENTRY"), 370f, 283f, 650f, 72f, 14, Gold);

        _hint = Text(Holder, TKeys.Tr("CLASS_PICK_HINT"), 190f, 450f, 790f, 80f, 12, Muted);
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _hint.ClipText = false;

        // --- Two branch cards (ToggleButton shaped as cards). ---
        for (int i = 0; i < _cards.Length; i++)
        {
            // Copied per iteration so each Toggled handler keeps its own card index instead of the
            // loop variable's final value.
            int index = i;
            // Cards stack downward by CardGap: card 0 at 540, card 1 at 860, each 300 tall,
            // leaving a 20-unit gap.
            float y = CardY0 + i * CardGap;

            StyleBoxFlat box = new()
            {
                BgColor = new Color(0.0f, 0.0f, 0.0f, 0.30f),
                BorderColor = new Color(0.50f, 0.41f, 0.22f)
            };
            box.SetBorderWidthAll(1);
            box.SetCornerRadiusAll(4);

            Panel backing = new()
            {
                Position = P(190f, y),
                Size = Z(790f, CardHeight),
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            backing.AddThemeStyleboxOverride("panel", box);
            Holder.AddChild(backing);

            // The toggle button sits over the backing panel; the panel ignores the mouse so clicks
            // reach the button.
            _cards[i] = Hot(Holder, 190f, y, 790f, CardHeight, string.Empty, 13, toggle: true);
            _cards[i].Toggled += pressed => OnCardToggled(index, pressed);

            _names[i] = Text(Holder, string.Empty, 215f, y + 15f, 740f, 80f, 16, Gold);
            _descriptions[i] = Text(Holder, string.Empty, 215f, y + 100f, 740f, 185f, 13, Cream);
            _descriptions[i].AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _descriptions[i].ClipText = false;
            _descriptions[i].VerticalAlignment = VerticalAlignment.Top;
        }

        // --- Choose + cancel + close. Cancel is hidden until choose is
        // pressed once; that second press is the confirmation. ---
        _choose = Hot(Holder, 190f, 1250f, 790f, 100f,
            TKeys.Tr("CLASS_CHOOSE_BUTTON"), 14);
        _choose.Pressed += OnChoosePressed;

        _back = Hot(Holder, 190f, 1408f, 790f, 100f, TKeys.Tr("COMMON_BACK"), 14);
        _back.Pressed += Disarm;

        Button close = Hot(Holder, 190f, 1541f, 790f, 100f, TKeys.Tr("DIALOG_CLOSE"), 14);
        close.Pressed += Hide;

        _footer = Text(Holder, string.Empty, 170f, 1675f, 850f, 110f, 12,
            new Color("ffd24a"), HorizontalAlignment.Center);
        _footer.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _footer.ClipText = false;

        // Paired with the unsubscribe in _ExitTree so the static event does not hold a freed
        // window.
        GameSession.ClassBranchChanged += OnClassChanged;
    }

    public override void _ExitTree()
    {
        // Without this the static event keeps calling into a node that has left the tree.
        GameSession.ClassBranchChanged -= OnClassChanged;
    }

    /// <summary>Re-reads the player's class and shows its branches.</summary>
    public void Open()
    {
        _branches = ClassBranches.For(GameSession.Class);

        for (int i = 0; i < _cards.Length; i++)
        {
            // Cards beyond the branch count are hidden, so fewer than two branches leaves the
            // extra card unusable.
            bool used = i < _branches.Count;
            _cards[i].Visible = used;
            _names[i].Visible = used;
            _descriptions[i].Visible = used;
            // Cleared without the signal so reopening does not run OnCardToggled and its re-check
            // guard.
            _cards[i].SetPressedNoSignal(false);

            if (used)
            {
                _names[i].Text = ClassChoiceUi.FullName(_branches[i]);
                _descriptions[i].Text = TKeys.Tr(_branches[i].DescriptionKey);
            }
        }

        // Reset before Disarm, which reads _selected to disable choose until a card is picked.
        _selected = -1;
        Disarm();
        Show();
    }

    /// <summary>
    /// Radio behaviour over two unbounded toggles: clicking one checks it and
    /// clears the other, and re-clicking the selection cannot leave both off.
    /// </summary>
    private void OnCardToggled(int index, bool pressed)
    {
        if (!pressed)
        {
            // Unpressing the selected card is undone, so a selection can be switched but never
            // cleared.
            if (_selected == index) _cards[index].SetPressedNoSignal(true);
            return;
        }

        _selected = index;
        for (int i = 0; i < _cards.Length; i++)
        {
            if (i != index) _cards[i].SetPressedNoSignal(false);
        }

        // Changing the pick drops any pending confirmation, so the second press always confirms
        // the card shown.
        Disarm();
    }

    /// <summary>Back to the plain select state — before any choice, or after one.</summary>
    private void Disarm()
    {
        _armed = false;
        _choose.Disabled = _selected < 0;
        _choose.Text = TKeys.Tr("CLASS_CHOOSE_BUTTON");
        _back.Visible = false;
        _footer.Text = string.Empty;
    }

    /// <summary>
    /// Two presses per pick. The first one only ASKS — the wording becomes a
    /// confirmation question — and the second one is the real, irreversible choice.
    /// </summary>
    private void OnChoosePressed()
    {
        // Guards a stale index after Open swapped in a shorter branch list.
        if (_selected < 0 || _selected >= _branches.Count) return;

        if (!_armed)
        {
            _armed = true;
            _choose.Text = TKeys.Tr("CLASS_CONFIRM_BUTTON");
            _back.Visible = true;
            _footer.Text = TKeys.Tr("CLASS_CONFIRM_TEXT");
            return;
        }

        // A non-null code is an error key; null means the request was accepted.
        string code = GameSession.ClassChoice.Choose(_branches[_selected].Id);
        if (code is not null)
        {
            // Disarm first, since it blanks the footer, then the error is written under the
            // buttons.
            Disarm();
            _footer.Text = ClassChoiceUi.ErrorText(code);
            return;
        }

        // The window closes on acceptance; the class change itself arrives through
        // ClassBranchChanged.
        Hide();
    }

    /// <summary>The server's authoritative answer — never self-applied.</summary>
    private void OnClassChanged()
    {
        // Only hides; the choice is applied from the session event, not by this window.
        if (Visible) Hide();
    }
}
