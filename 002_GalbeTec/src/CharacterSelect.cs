/*
 * Builds the class-selection and hero-naming screen in code over a 2000x1116 template, after
 * hiding any children the scene already had. The selected class index `_index` is the shared
 * state: carousel moves go through `Move`, which clamps it and calls `Refresh` to redraw the
 * carousel, info panel, stat rows and start-button state. Every start attempt (create button,
 * Enter in the name field, carousel centre, `ui_accept`) goes through `TryStart`. `TryStart`
 * checks `CanStart`, then either creates the hero on the server when `Online.Wanted` is set or
 * starts a local game. `_busy` blocks further starts while a server request is pending.
 */
using System;
using Obverio.Shared.Protocol;
using Godot;

/// <summary>
/// Front-end: pick a class with the class carousel, name the hero,
/// and create. Offline by default; when online play is wanted the
/// hero is created on the server.
/// </summary>
public partial class CharacterSelect : Control
{
    private const string KingdomSelectPath = "res://scenes/KingdomSelect.tscn";

    // Template geometry (2000x1116): the name panel sits at 55,190,
    // 470 wide.
    private const float TemplateWidth = 2000f;
    private const float TemplateHeight = 1116f;
    private const float MinTouch = 48f;
    private const float PanelWidth = 470f;

    /// <summary>
    /// Top-left of the name panel art in template units; `FrameRect` offsets all panel positions
    /// from here.
    /// </summary>
    private static readonly Vector2 PanelOrigin = new Vector2(55f, 190f);
    private static readonly float[] PlateY = new[] { 350f, 655f, 962f, 1270f };
    /// <summary>
    /// Width of the panel art in its own units. `FrameRect` scales by 470/1493 ≈ 0.3148, so a
    /// frame-unit width of 1493 becomes the 470-unit `PanelWidth`.
    /// </summary>
    private const float FrameUnits = 1493f;
    private static readonly Color Cream = new Color("f2e2c0");

    private TemplateScale _t;
    private ClassCarousel _carousel;
    private int _index;

    // Panel widgets.
    private LineEdit _nameEdit;
    private Button _startButton;
    private Label _notice;
    private readonly Label[] _statName = new Label[3];
    private readonly Label[] _statValue = new Label[3];
    private Label _infoHeader;
    private Label _infoKingdom;
    private Label _infoText;
    private TextureRect _infoPortrait;
    private bool _busy;

    /// <summary>
    /// Indexing is valid only while `_index` stays within 0..Length-1, which the clamps in `_Ready`
    /// and `Move` maintain.
    /// </summary>
    private ClassInfo SelectedClass => GameData.Classes[_index];

    public override void _Ready()
    {
        // Hides what the scene brought along, so only the generated UI shows. It runs before any
        // `AddChild` here, so the new nodes are not affected.
        foreach (Node child in GetChildren())
        {
            if (child is CanvasItem canvas)
            {
                canvas.Visible = false;
            }
        }

        _t = new TemplateScale(GetViewportRect().Size, new Vector2(TemplateWidth, TemplateHeight));

        BuildBackdrop();
        BuildTitle();

        _carousel = new ClassCarousel(_t);
        AddChild(_carousel);
        _carousel.MoveRequested += Move;
        _carousel.CenterActivated += TryStart;

        BuildNamePanel();
        BuildInfo();
        BuildButtons();

        // Debug override of the starting class. Out-of-range values are clamped, so -5 selects
        // class 0 and any value past the end selects the last class.
        if (int.TryParse(DebugEnv.Get("OBVERIO_CHARINDEX"), out int charIndex))
        {
            _index = Mathf.Clamp(charIndex, 0, GameData.Classes.Length - 1);
        }

        string createName = DebugEnv.Get("OBVERIO_CREATENAME");
        if (!string.IsNullOrEmpty(createName))
        {
            // Assigning `Text` from code does not raise `TextChanged`, so the start button only
            // reflects this prefilled name through the `Refresh` call below.
            _nameEdit.Text = createName;
        }

        Refresh();
    }

    // ------------------------------------------------------------
    private Rect2 FrameRect(float x, float y, float w, float h)
    {
        // Worked example: `FrameRect(232, 350, 1030, 260)` gives x 55+73.0=128.0, y
        // 190+110.2=300.2, w 324.2, h 81.8 in template units before `_t.R` is applied.
        float scale = PanelWidth / FrameUnits;
        return _t.R(
            PanelOrigin.X + x * scale,
            PanelOrigin.Y + y * scale,
            w * scale,
            h * scale);
    }

    private void BuildBackdrop()
    {
        var backdrop = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/ui/login/background.jpg"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(backdrop);

        var shade = new ColorRect { Color = new Color(0, 0, 0, 0.28f), MouseFilter = MouseFilterEnum.Ignore };
        shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(shade);
    }

    private Label MakeLabel(
        string text, Rect2 rect, int size, Color color,
        HorizontalAlignment align = HorizontalAlignment.Center, bool outline = true)
    {
        // Every label gets the same wrap, clip and centring setup and is added to this control, so
        // callers only keep the returned reference when they need to update it.
        var Label = new Label
        {
            Text = text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            ClipText = true,
            HorizontalAlignment = align,
            VerticalAlignment = VerticalAlignment.Center,
            Position = rect.Position,
            Size = rect.Size,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        Label.AddThemeFontSizeOverride("font_size", size);
        Label.AddThemeColorOverride("font_color", color);
        if (outline)
        {
            Label.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
            Label.AddThemeConstantOverride("outline_size", 3);
        }
        AddChild(Label);
        return Label;
    }

    private void BuildTitle()
    {
        MakeLabel(
            TKeys.Tr("CLASS_SELECT_TITLE"),
            _t.R(500, 40, 1000, 80), 24, GlowButton.Gold);

        // The chosen kingdom, so the only two-step choice (realm,
        // class) stays visible while choosing.
        KingdomInfo kingdom = GameData.GetKingdom(GameSession.Kingdom);
        MakeLabel(
            TKeys.Tr(kingdom.NameKey),
            _t.R(500, 118, 1000, 56), 16,
            kingdom.Color.Lightened(0.25f));
    }

    private void BuildNamePanel()
    {
        // The art height 2000*470/1493 ≈ 629.6 uses the same scale as the width, so the art keeps
        // its proportions.
        AddChild(ClassCarousel.MakeTexture(
            ClassCarousel.Tex("char_list", "png"),
            _t.R(PanelOrigin.X, PanelOrigin.Y, PanelWidth, 2000f * PanelWidth / FrameUnits)));

        MakeLabel(
            TKeys.Tr("NAME_PLACEHOLDER"),
            FrameRect(300f, 95f, 900f, 140f), 11, GlowButton.Gold);

        // Name field on the upper plate.
        Rect2 namePlate = FrameRect(232f, PlateY[0], 1030f, 260f);
        // The field is 80% of the plate height but never under `MinTouch` (48), so it stays
        // tappable on small viewports.
        float fieldH = Mathf.Max(MinTouch, namePlate.Size.Y * 0.8f);
        _nameEdit = new LineEdit
        {
            PlaceholderText = TKeys.Tr("NAME_PLACEHOLDER"),
            MaxLength = GameSession.MaxNameLength,
            Alignment = HorizontalAlignment.Center,
            Position = new Vector2(
                namePlate.Position.X + namePlate.Size.X * 0.06f,
                namePlate.GetCenter().Y - fieldH / 2f),
            Size = new Vector2(namePlate.Size.X * 0.88f, fieldH),
            ContextMenuEnabled = false,
        };
        var focus = new StyleBoxFlat { BgColor = new Color(1f, 0.85f, 0.5f, 0.10f) };
        focus.SetCornerRadiusAll(6);
        // Empty normal and read-only styles let the plate art show through; only focus adds a
        // faint rounded tint.
        _nameEdit.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        _nameEdit.AddThemeStyleboxOverride("read_only", new StyleBoxEmpty());
        _nameEdit.AddThemeStyleboxOverride("focus", focus);
        _nameEdit.AddThemeColorOverride("caret_color", new Color("ffd89a"));
        _nameEdit.AddThemeFontSizeOverride("font_size", 16);
        _nameEdit.AddThemeColorOverride("font_color", Cream);
        _nameEdit.AddThemeColorOverride("font_placeholder_color",
            new Color(0.70f, 0.64f, 0.52f, 0.7f));
        NameInput.Attach(_nameEdit, false);
        // Re-evaluates the start button on every keystroke; pressing Enter tries to start as if
        // the button were pressed.
        _nameEdit.TextChanged += _ => UpdateStartButton();
        _nameEdit.TextSubmitted += _ => TryStart();
        AddChild(_nameEdit);

        // Chosen kingdom in the stat plate.
        KingdomInfo kingdom = GameData.GetKingdom(GameSession.Kingdom);
        MakeLabel(
            TKeys.Tr("CHAR_KINGDOM") + ": " + TKeys.Tr(kingdom.NameKey),
            FrameRect(300f, PlateY[1] + 40f, 900f, 180f), 12,
            kingdom.Color.Lightened(0.25f));

        // The three kingdoms as colored dots under the stat plate,
        // the chosen one lit: the only two-step choice stays visible.
        float[] dotX = { 318f, 628f, 933f };
        // The loop is fixed at three and reads `GameData.Kingdoms[0..2]` and `dotX`. The dot whose
        // index equals the chosen kingdom is fully opaque; the others are drawn at 30% alpha.
        for (int k = 0; k < 3; k++)
        {
            var dot = new StatusDot
            {
                Position = FrameRect(dotX[k] + 70f, 1633f, 100f, 100f).Position,
                Size = FrameRect(0, 0, 100f, 100f).Size,
                DotColor = GameData.Kingdoms[k].Color,
                Modulate = new Color(1f, 1f, 1f, k == (int)GameSession.Kingdom ? 1f : 0.3f),
            };
            AddChild(dot);
        }
    }

    private void BuildInfo()
    {
        AddChild(ClassCarousel.MakeTexture(
            ClassCarousel.Tex("char_info", "png"),
            _t.R(1684f, 300f, 258f, 460f)));
        // The info labels start empty; `Refresh` fills them for the current class.
        _infoHeader = MakeLabel(string.Empty,
            _t.R(1700f, 312f, 226f, 36f), 12, new Color("8fc0ee"), outline: true);
        _infoPortrait = ClassCarousel.MakeTexture(null,
            _t.R(1780f, 352f, 84f, 76f));
        _infoPortrait.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
        AddChild(_infoPortrait);
        _infoKingdom = MakeLabel(string.Empty,
            _t.R(1704f, 430f, 222f, 30f), 11, new Color("d9c48f"),
            HorizontalAlignment.Left, outline: true);
        _infoText = MakeLabel(string.Empty,
            _t.R(1712f, 462f, 206f, 120f), 9, new Color("c9b78d"),
            HorizontalAlignment.Left, outline: false);
        _infoText.VerticalAlignment = VerticalAlignment.Top;

        for (int i = 0; i < _statName.Length; i++)
        {
            // The three rows sit at template y 640, 665 and 690. The stat count is fixed by the
            // size of the `_statName` and `_statValue` arrays.
            float y = 640f + i * 25f;   // template stat rows
            _statName[i] = MakeLabel(string.Empty,
                _t.R(1712f, y, 130f, 24f), 10, new Color("c9b78d"),
                HorizontalAlignment.Left, outline: false);
            _statValue[i] = MakeLabel(string.Empty,
                _t.R(1842f, y, 76f, 24f), 10, Cream,
                HorizontalAlignment.Right, outline: false);
        }
    }

    private Button AddButton(
        string sprite, Rect2 art, Rect2 hit, string text,
        int fontSize, Action pressed)
    {
        Texture2D tex = ClassCarousel.Tex(sprite, "png");
        AddChild(ClassCarousel.MakeTexture(tex, art));

        // Grows a short hit box to `MinTouch` while keeping it centred. A 40-high box grows by 4
        // on each side, moving up 4 and becoming 48 high.
        if (hit.Size.Y < MinTouch)
        {
            float grow = (MinTouch - hit.Size.Y) / 2f;
            hit = new Rect2(hit.Position - new Vector2(0, grow), new Vector2(hit.Size.X, MinTouch));
        }
        // The art texture was added as a child just before this, and the button receives both the
        // art and hit rectangles.
        return GlowButton.Create(this, hit, art, tex, text, fontSize, pressed);
    }

    private void BuildButtons()
    {
        // Template button boxes:
        // back 532 984 762 1046, create 812 958 1192 1052.
        AddButton(
            "btn_red",
            _t.R(532f, 984f, 230f, 62f),
            _t.R(544f, 990f, 205f, 52f),
            TKeys.Tr("COMMON_BACK"), 12,
            () => GetTree().ChangeSceneToFile(KingdomSelectPath));

        // Kept in a field so `UpdateStartButton` can toggle `Disabled`.
        _startButton = AddButton(
            "btn_orange",
            _t.R(812f, 958f, 380f, 94f),
            _t.R(830f, 968f, 345f, 78f),
            TKeys.Tr("CHAR_CREATE"), 14,
            TryStart);

        // Empty until `Notice` writes to it.
        _notice = MakeLabel(string.Empty,
            _t.R(560f, 905f, 880f, 36f), 11,
            new Color("ffb08a"), outline: true);
    }

    private void Refresh()
    {
        // The carousel receives the index, the class count and a lambda that maps a slot index to
        // that class's id.
        _carousel.Refresh(_index, GameData.Classes.Length,
            item => GameData.Classes[item].Id);

        // Info panel.
        ClassInfo classInfo = SelectedClass;
        KingdomInfo kingdom = GameData.GetKingdom(GameSession.Kingdom);
        _infoHeader.Text = TKeys.Tr(classInfo.NameKey);
        _infoPortrait.Texture = ClassCarousel.Portrait(classInfo.Id);
        _infoKingdom.Text = TKeys.Tr("CHAR_KINGDOM") + ": " + TKeys.Tr(kingdom.NameKey);
        _infoKingdom.AddThemeColorOverride("font_color",
            kingdom.Color.Lightened(0.25f));
        _infoText.Text = TKeys.Tr(classInfo.DescriptionKey);

        // A fresh `CharacterStats` is reset for the class to read its starting values. `rows` must
        // not grow beyond the three label slots, or the indexing below overruns the arrays.
        var stats = new CharacterStats();
        stats.Reset(classInfo.Id);
        (string Name, int Value)[] rows =
        {
            ("STAT_HP", stats.MaxHp),
            ("STAT_SP", stats.MaxSp),
            ("STAT_ATTACK", stats.Attack),
        };
        for (int i = 0; i < rows.Length; i++)
        {
            _statName[i].Text = TKeys.Tr(rows[i].Name);
            _statValue[i].Text = rows[i].Value.ToString();
        }

        UpdateStartButton();
    }

    private void Move(int offset)
    {
        // Clamped with no wrap-around, so moving past either end leaves `_index` unchanged and
        // skips the redraw.
        int next = Mathf.Clamp(_index + offset, 0, GameData.Classes.Length - 1);
        if (next != _index)
        {
            _index = next;
            Refresh();
        }
    }

    /// <summary>
    /// `StripEdges` trims surrounding whitespace, so "  Ann " is checked as the 3-character "Ann".
    /// </summary>
    private string CleanName() => _nameEdit.Text.StripEdges();

    private bool CanStart()
    {
        int length = CleanName().Length;
        // Start requires no request in flight, a trimmed length between the session's minimum and
        // maximum, and a name that passes `NameRules.IsAsciiWord`.
        return !_busy && length >= GameSession.MinNameLength && length <= GameSession.MaxNameLength
            && NameRules.IsAsciiWord(CleanName());
    }

    private void UpdateStartButton()
    {
        _startButton.Disabled = !CanStart();
    }

    private void Notice(string text)
    {
        _notice.Text = text;
        _notice.Modulate = Colors.White;
        // `Modulate` is reset to white first so an already faded notice reappears. Each call
        // starts a new tween that holds for 3 seconds and then fades alpha to 0 over 0.6 seconds.
        Tween tween = CreateTween();
        tween.TweenInterval(3.0);
        tween.TweenProperty(_notice, "modulate:a", 0f, 0.6);
    }

    // ------------------------------------------------------------
    private async void StartOnlineAsync()
    {
        // `_busy` is set before the await, so `CanStart` is false and repeated presses or Enter
        // cannot send a second request.
        _busy = true;
        UpdateStartButton();
        Notice(TKeys.Tr("ONLINE_CONNECTING"));
        LoadingOverlay.Show(false, 45f);
        string err = await Online.EnterAsync(new CreateRequest
        {
            Name = CleanName(),
            Class = SelectedClass.Id,
            Kingdom = GameSession.Kingdom,
        });
        // A null result means success and the map loads. Otherwise the overlay is hidden, `_busy`
        // is cleared so the player can retry, and the error text is shown.
        if (err == null)
        {
            GetTree().ChangeSceneToFile(GameSession.MapScenePath);
        }
        else
        {
            LoadingOverlay.Hide();
            _busy = false;
            UpdateStartButton();
            Notice(Online.ErrorText(err));
        }
    }

    /// <summary>
    /// Shared entry point for every start path, so validation is applied only here and in the
    /// button's disabled state.
    /// </summary>
    private void TryStart()
    {
        if (!CanStart())
        {
            return;
        }

        if (Online.Wanted)
        {
            StartOnlineAsync();
            return;
        }

        // The offline session is set up with the class and trimmed name before the scene changes.
        GameSession.NewGame(SelectedClass.Id);
        GameSession.CharacterName = CleanName();
        StartOfflineAsync();
    }

    private async void StartOfflineAsync()
    {
        // Waits for the loading overlay before switching scenes.
        await LoadingOverlay.ShowAndFlush();
        GetTree().ChangeSceneToFile(GameSession.MapScenePath);
    }

    public override void _Input(InputEvent @event)
    {
        // Edge clicks and arrow keys stay free while the name field has
        // focus.
        if (_nameEdit.HasFocus())
        {
            return;
        }

        // The carousel gets the first chance at the input, and a handled event stops here so it is
        // not also treated as accept.
        if (_carousel.HandleInput(@event))
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        // Keyboard accept starts the game, still subject to the `CanStart` checks inside
        // `TryStart`.
        if (@event.IsActionPressed("ui_accept"))
        {
            TryStart();
            GetViewport().SetInputAsHandled();
        }
    }
}
