/*
 * Builds a Godot character panel in _Ready and keeps it in sync with the game session. The frame
 * art, three pages and the window controls all hang off one holder, added in that order so later
 * children draw on top. Every position and size is written in a fixed reference space and mapped
 * through P and Z. Refresh is subscribed to four session change events and unsubscribed in
 * _ExitTree. Each time it runs, it rewrites every status label and rebuilds the bonus list.
 * ShowTab switches which page is visible and which tab button looks pressed.
 */
using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Character window with three tabs:
///   0 Status   - level/points/exp, 4 attributes, HP/SP/attack/reduction and
///                equipment speed traits
///   1 Bonuses  - summed equipment affixes, with (%) for percentage bonuses
///   2 Skills   - SkillPanel
/// </summary>
public partial class CharacterWindow : GameWindow
{
    /// <summary>
    /// Reference-space point that maps to local (0,0). For example, P(625, 40) gives
    /// ((625-604)*1.3, (40-20)*1.3) = (27.3, 26).
    /// </summary>
    private static readonly Vector2 Origin = new Vector2(604f, 20f);
    /// <summary>
    /// Scale applied to every reference-space position and size, so the whole window can be resized
    /// by changing this one value.
    /// </summary>
    private const float Zoom = 1.3f;
    private const float LeftMargin = 90f;

    /// <summary>
    /// Cream is used for values and hovered tab text, and Muted for captions and idle tab text.
    /// </summary>
    private static readonly Color Cream = new Color("f2e2c0");
    private static readonly Color Muted = new Color("b9a57c");

    /// <summary>
    /// The labels below are created by BuildStatusPage and written by Refresh, so Refresh must not
    /// run before the status page exists.
    /// </summary>
    private Label _level;
    private Label _points;
    private Label _expNeeded;
    private Label _exp;
    private Label _expPercent;
    private Label _guildLabel;
    /// <summary>
    /// Points at the character name label; Refresh recolours it by rank tier and sets its tooltip.
    /// </summary>
    private Label _nameRank;
    private Label _classLabel;
    private Label _attack;
    private Label _hp;
    private Label _sp;
    private Label _reduction;
    private Label _moveSpeed;
    private Label _attackSpeed;
    private Label _castSpeed;
    private Label _crit;
    private Label _dodge;
    /// <summary>
    /// For each attribute, this holds the value label, the plus button and the dark overlay shown
    /// when no points remain. SetAttribute indexes it directly, so every attribute it is called
    /// with needs a row here.
    /// </summary>
    private readonly Dictionary<StatAttribute, (Label Value, Button Up, ColorRect Disabled)> _attributeRows =
        new Dictionary<StatAttribute, (Label, Button, ColorRect)>();
    private SkillPanel _skillPanel;
    /// <summary>
    /// Both arrays are indexed by tab number, and ShowTab walks them in parallel, so they must have
    /// the same length and be fully filled before ShowTab runs.
    /// </summary>
    private readonly Control[] _pages = new Control[3];
    private readonly Button[] _tabButtons = new Button[3];
    private VBoxContainer _bonusList;
    /// <summary>
    /// Last index passed to ShowTab; IsTab reads it.
    /// </summary>
    private int _tab;

    /// <summary>
    /// The array order sets the row order top to bottom: row i sits at reference y 209 + i*33.3.
    /// </summary>
    private static readonly (StatAttribute Id, string NameKey)[] Attributes =
    {
        (StatAttribute.Strength, "STAT_STRENGTH"),
        (StatAttribute.Intelligence, "STAT_INTELLIGENCE"),
        (StatAttribute.Defense, "STAT_DEFENSE"),
        (StatAttribute.Vitality, "STAT_VITALITY"),
    };

    /// <summary>
    /// Maps a reference-space point to local coordinates by subtracting Origin and scaling; P(604,
    /// 20) is (0, 0).
    /// </summary>
    public static Vector2 P(float x, float y) => new Vector2((x - Origin.X) * Zoom, (y - Origin.Y) * Zoom);
    /// <summary>
    /// Scales a size only, with no offset. For example, Z(388, 536) is (504.4, 696.8).
    /// </summary>
    public static Vector2 Z(float w, float h) => new Vector2(w * Zoom, h * Zoom);

    /// <summary>
    /// The build order matters. Pages come before BuildChrome so the chrome draws over them, and
    /// BuildChrome fills _tabButtons before the ShowTab call at the end.
    /// </summary>
    public override void _Ready()
    {
        Place(Control.LayoutPreset.CenterLeft, false, LeftMargin);
        // The window draws its own frame artwork, so the panel style stays empty.
        AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        CustomMinimumSize = Z(388f, 536f);

        // A plain holder lets the frame, pages and chrome overlap freely at absolute positions.
        // The frame uses MouseFilter Stop, so clicks on empty frame areas are consumed instead of
        // passing through.
        var holder = new Control();
        AddChild(holder);
        holder.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/ui/char/frame.png"),
            StretchMode = TextureRect.StretchModeEnum.Keep,
            MouseFilter = Control.MouseFilterEnum.Stop,
        });
        // Page indices match the tab key order in BuildChrome: 0 is status, 1 is bonuses and 2 is
        // skills.
        _pages[0] = BuildStatusPage();
        _pages[1] = BuildBonusPage();
        _skillPanel = new SkillPanel { Size = Z(388f, 536f) };
        _pages[2] = _skillPanel;
        foreach (Control page in _pages) holder.AddChild(page);
        BuildChrome(holder);

        // These four subscriptions must stay matched with the removals in _ExitTree. Otherwise a
        // freed window's Refresh would keep being called.
        GameSession.Stats.Changed += Refresh;
        GameSession.Equipment.Changed += Refresh;
        GameSession.Guild.Changed += Refresh;
        GameSession.ClassBranchChanged += Refresh;
        // Fills every label once before the window is first shown, because no change event may
        // arrive before then.
        Refresh();
        ShowTab(0);
    }

    public override void _ExitTree()
    {
        GameSession.Stats.Changed -= Refresh;
        GameSession.Equipment.Changed -= Refresh;
        GameSession.Guild.Changed -= Refresh;
        GameSession.ClassBranchChanged -= Refresh;
    }

    /// <summary>
    /// The loop never indexes by index itself, so a value outside 0..2 hides every page and
    /// unpresses every button instead of throwing. SetPressedNoSignal updates the toggle look
    /// without emitting signals, so the tab button handlers are not run again.
    /// </summary>
    public void ShowTab(int index)
    {
        _tab = index;
        for (int i = 0; i < _pages.Length; i++)
        {
            _pages[i].Visible = i == index;
            _tabButtons[i].SetPressedNoSignal(i == index);
        }
    }

    /// <summary>
    /// Used to open the window straight onto a given page.
    /// </summary>
    public void OpenTab(int index)
    {
        ShowTab(index);
        Show();
    }

    /// <summary>
    /// Returns true only while the window is visible and the given tab is the one showing. A hidden
    /// window reports false for every tab.
    /// </summary>
    public bool IsTab(int index) => Visible && _tab == index;

    // -- Chrome ------------------------------------------------------------

    private void BuildChrome(Control holder)
    {
        // The drag strip covers the top band starting at local (0,0), scaled to 494 by 41.6.
        var drag = new Control { Position = P(604f, 20f), Size = Z(380f, 32f) };
        holder.AddChild(drag);
        MakeDraggable(drag);
        Label title = Text(TKeys.Tr("HUD_MENU_CHARACTER"), 727f, 25f, 143f, 21f, 15, new Color("e7c98a"),
            HorizontalAlignment.Center);
        holder.AddChild(title);

        // The close button only hides the window. The node and its event subscriptions stay alive.
        var close = new Button { Flat = true, FocusMode = Control.FocusModeEnum.None, Position = P(960f, 29f), Size = Z(25f, 24f) };
        HoverStyle(close, false);
        close.Pressed += Hide;
        holder.AddChild(close);

        // Each band is a reference-space x range. A tab button is inset 4 units on each side; for
        // example, band (618, 705) gives x = 622 and width 79, which scale to 23.4 and 102.7.
        var bands = new[] { (618f, 705f), (710f, 795f), (800f, 887f), (890f, 977f) };
        string[] keys = { "CHAR_TAB_STATUS", "CHAR_TAB_BONUS", "HUD_MENU_SKILLS" };
        for (int i = 0; i < keys.Length; i++)
        {
            // Copies the loop variable, because a C# for-loop variable is shared across iterations
            // and every lambda would otherwise see its final value of 3.
            int index = i;
            var button = new Button
            {
                Text = TKeys.Tr(keys[i]), ToggleMode = true, FocusMode = Control.FocusModeEnum.None,
                ClipText = true, Position = P(bands[i].Item1 + 4f, 510f), Size = Z(bands[i].Item2 - bands[i].Item1 - 8f, 33f),
            };
            button.AddThemeFontSizeOverride("font_size", 13);
            button.AddThemeColorOverride("font_color", Muted);
            button.AddThemeColorOverride("font_hover_color", Cream);
            button.AddThemeColorOverride("font_pressed_color", new Color("ffe6a8"));
            button.AddThemeColorOverride("font_hover_pressed_color", new Color("ffe6a8"));
            button.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
            button.AddThemeConstantOverride("outline_size", 4);
            HoverStyle(button, true);
            button.Pressed += () => ShowTab(index);
            _tabButtons[i] = button;
            holder.AddChild(button);
        }
    }

    /// <summary>Hover feedback: a warm wash on hover and a stronger one while
    /// the button is pressed; tab buttons also get a border when pressed.
    /// </summary>
    private static void HoverStyle(Button button, bool tab)
    {
        // Normal and focus styles are empty, so only hover and pressed draw anything. Tabs get a
        // fainter fill (alpha 0.2) with a 1-pixel border, while plain buttons get alpha 0.3 with
        // no border.
        int radius = 6;
        var hover = new StyleBoxFlat { BgColor = new Color(1f, 0.9f, 0.6f, 0.13f) };
        var pressed = new StyleBoxFlat { BgColor = new Color(1f, 0.85f, 0.45f, tab ? 0.2f : 0.3f), BorderColor = new Color("e7c98a") };
        pressed.SetBorderWidthAll(tab ? 1 : 0);
        hover.SetCornerRadiusAll(radius);
        pressed.SetCornerRadiusAll(radius);
        button.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", pressed);
        button.AddThemeStyleboxOverride("hover_pressed", pressed);
        ClickFlash.Attach(button);
    }

    // -- Status tab --------------------------------------------------------

    private Control BuildStatusPage()
    {
        var page = new Control { Size = Z(388f, 536f) };
        page.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/ui/char/status_page.png"),
            StretchMode = TextureRect.StretchModeEnum.Keep,
            Position = P(620f, 28f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        page.AddChild(Text(TKeys.Tr("HUD_LEVEL"), 625f, 40f, 64f, 14f, 9, Muted, HorizontalAlignment.Center));
        _level = Text("", 625f, 52f, 64f, 40f, 24, Cream, HorizontalAlignment.Center);
        page.AddChild(_level);
        // Falls back to a translated placeholder when the character name is null or empty. The
        // text is set only here, and Refresh never updates it.
        Label nameLabel = Text(string.IsNullOrEmpty(GameSession.CharacterName) ? TKeys.Tr("TEST_HERO") : GameSession.CharacterName,
            697f, 63f, 133f, 25f, 14, Cream, HorizontalAlignment.Center);
        page.AddChild(nameLabel);
        _nameRank = nameLabel;
        // Text() makes labels ignore the mouse. Switching to Stop lets this label receive hover,
        // so the rank tooltip set in Refresh can appear.
        _nameRank.MouseFilter = Control.MouseFilterEnum.Stop;
        _guildLabel = Text("", 836f, 63f, 133f, 25f, 14, Cream, HorizontalAlignment.Center);
        page.AddChild(_guildLabel);
        _classLabel = Text("", 697f, 88f, 272f, 16f, 10, new Color("e7c98a"), HorizontalAlignment.Center);
        page.AddChild(_classLabel);

        page.AddChild(Text(TKeys.Tr("STAT_POINTS"), 627f, 108f, 55f, 14f, 9, Muted, HorizontalAlignment.Center));
        _points = Text("", 627f, 124f, 55f, 32f, 22, new Color("ffb347"), HorizontalAlignment.Center);
        page.AddChild(_points);
        page.AddChild(Text(TKeys.Tr("CHAR_EXP"), 692f, 108f, 134f, 14f, 10, Muted, HorizontalAlignment.Center));
        _exp = Text("", 692f, 122f, 134f, 22f, 17, Cream, HorizontalAlignment.Center);
        page.AddChild(_exp);
        _expPercent = Text("", 692f, 143f, 134f, 16f, 10, Muted, HorizontalAlignment.Center);
        page.AddChild(_expPercent);
        page.AddChild(Text(TKeys.Tr("CHAR_EXP_NEEDED"), 837f, 108f, 133f, 14f, 10, Muted, HorizontalAlignment.Center));
        _expNeeded = Text("", 837f, 122f, 133f, 22f, 17, Cream, HorizontalAlignment.Center);
        page.AddChild(_expNeeded);

        page.AddChild(Text(TKeys.Tr("STAT_SECTION_STATUS"), 632f, 173f, 331f, 25f, 14, new Color("f6e7bd"), HorizontalAlignment.Center));
        for (int i = 0; i < Attributes.Length; i++)
        {
            // Rows are 33.3 units apart, so row 3 sits at 309.9.
            float y = 209f + i * 33.3f;
            var (id, nameKey) = Attributes[i];
            StatIcon(page, AttributeIcon(id), 651f, y, nameKey);
            Label value = Text("", 692f, y, 52f, 26f, 14, Cream, HorizontalAlignment.Right);
            page.AddChild(value);
            // The plus button is 1 unit higher and 2 units taller than the value row so it frames
            // the row.
            var up = new Button { Flat = true, FocusMode = Control.FocusModeEnum.None, Position = P(747f, y - 1f), Size = Z(24f, 28f) };
            HoverStyle(up, false);
            StatAttribute attr = id;
            up.Pressed += () => RebirthClient.SpendPoint(attr);
            // The overlay is added after the button so it draws over it. Its mouse filter is
            // Ignore so it never takes clicks; SetAttribute switches its visibility.
            var disabled = new ColorRect { Color = new Color(0.1f, 0.09f, 0.08f, 0.62f), Position = P(749f, y + 3f), Size = Z(20f, 20f), MouseFilter = Control.MouseFilterEnum.Ignore };
            page.AddChild(up);
            page.AddChild(disabled);
            _attributeRows[id] = (value, up, disabled);
        }
        // Uses the same row formula as the attributes, so HP, SP, attack and reduction line up
        // with Strength through Vitality.
        _hp = RightValue(page, 0, "STAT_HP");
        _sp = RightValue(page, 1, "STAT_SP");
        _attack = RightValue(page, 2, "STAT_ATTACK");
        _reduction = RightValue(page, 3, "STAT_REDUCTION");

        page.AddChild(Text(TKeys.Tr("STAT_SECTION_TRAITS"), 632f, 346f, 331f, 25f, 14, new Color("f6e7bd"), HorizontalAlignment.Center));
        _moveSpeed = TraitValue(page, 716f, 0, "IB_MOVE_SPEED");
        _attackSpeed = TraitValue(page, 716f, 1, "IB_ATTACK_SPEED");
        _castSpeed = TraitValue(page, 716f, 2, "IB_CAST_SPEED");
        _crit = TraitValue(page, 891f, 0, "STAT_CRIT");
        _dodge = TraitValue(page, 891f, 1, "STAT_DODGE");
        return page;
    }

    /// <summary>
    /// The icon sits at x 844, and the right-aligned value label spans from 838 to 959, so the
    /// number ends up at the far right, clear of the icon.
    /// </summary>
    private static Label RightValue(Control page, int row, string nameKey)
    {
        float y = 209f + row * 33.3f;
        StatIcon(page, ValueIcon(nameKey), 844f, y, nameKey);
        Label value = Text("", 838f, y, 121f, 26f, 14, Cream, HorizontalAlignment.Right);
        page.AddChild(value);
        return value;
    }

    /// <summary>
    /// Rows are 34.7 units apart, so row 2 is at 456.7. An empty Control placed left of the value
    /// carries the same tooltip, and both use Pass so hovering either part shows it.
    /// </summary>
    private static Label TraitValue(Control page, float x, int row, string nameKey)
    {
        float y = 387.3f + row * 34.7f;
        Label value = Text("", x, y, 73f, 26f, 14, Cream, HorizontalAlignment.Center);
        value.TooltipText = TKeys.Tr(nameKey);
        value.MouseFilter = Control.MouseFilterEnum.Pass;
        page.AddChild(value);
        var icon = new Control { Position = P(x - 28f, y), Size = Z(28f, 26f), TooltipText = TKeys.Tr(nameKey),
            MouseFilter = Control.MouseFilterEnum.Pass };
        page.AddChild(icon);
        return value;
    }

    // -- Bonus tab ---------------------------------------------------------

    private Control BuildBonusPage()
    {
        var page = new Control { Size = Z(388f, 536f) };
        page.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/ui/char/band.png"),
            StretchMode = TextureRect.StretchModeEnum.Keep,
            Position = P(632f, 40f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        page.AddChild(Text(TKeys.Tr("CHAR_TAB_BONUS"), 632f, 40f, 331f, 26f, 14, new Color("f6e7bd"), HorizontalAlignment.Center));
        // Horizontal scrolling is off and the list is ExpandFill, so rows wrap or clip to the page
        // width instead of scrolling sideways.
        var scroll = new ScrollContainer { Position = P(636f, 76f), Size = Z(326f, 420f), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _bonusList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        scroll.AddChild(_bonusList);
        page.AddChild(scroll);
        return page;
    }

    /// <summary>
    /// Rebuilds the list from scratch in a fixed order: the rebirth button when allowed, rebirth
    /// info lines, prestige rows, equipment bonuses, then a placeholder if no equipment bonus
    /// applies.
    /// </summary>
    private void RefreshBonuses()
    {
        // QueueFree defers deletion to the end of the frame. The old rows stay children until
        // then.
        foreach (Node child in _bonusList.GetChildren()) child.QueueFree();
        if (RebirthClient.CanAsk(GameSession.Stats))
            _bonusList.AddChild(PopupMenuKit.Button(TKeys.Tr("REBIRTH_BUTTON"), RebirthClient.Ask));
        foreach (string line in RebirthClient.InfoLines(GameSession.Stats))
        {
            var label = new Label { Text = line, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            label.AddThemeColorOverride("font_color", new Color("e7c98a"));
            _bonusList.AddChild(label);
        }
        AddPrestigePicker(_bonusList);
        bool any = false;
        // Each entry is a bonus key, a name key and a flag marking percentage bonuses. Totals of
        // zero or below are skipped. For example, 12.5 with the flag set shows "+12.5%", and 7
        // without it shows "+7".
        foreach (var (key, nameKey, percent) in ItemBonusDatabase.All)
        {
            float value = GameSession.Equipment.BonusTotal(key);
            if (value <= 0f) continue;
            any = true;
            var row = new HBoxContainer();
            var name = new Label { Text = TKeys.Tr(nameKey), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, ClipText = true };
            name.AddThemeColorOverride("font_color", Cream);
            row.AddChild(name);
            var amount = new Label { Text = "+" + value.ToString("0.#") + (percent ? "%" : "") };
            amount.AddThemeColorOverride("font_color", new Color("ffb347"));
            row.AddChild(amount);
            _bonusList.AddChild(row);
        }
        // The placeholder depends only on equipment bonuses, not on any rebirth or prestige rows
        // shown above it.
        if (!any)
        {
            var label = new Label { Text = TKeys.Tr("CHAR_BONUS_NONE"), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            label.AddThemeColorOverride("font_color", Muted);
            _bonusList.AddChild(label);
        }
    }

    /// <summary>
    /// Shared label factory. It clips text, centres it vertically, adds a 3-pixel dark outline and
    /// ignores the mouse unless the caller changes that.
    /// </summary>
    private static Label Text(string text, float x, float y, float width, float height, int fontSize, Color color, HorizontalAlignment alignment)
    {
        var label = new Label
        {
            Text = text,
            Position = P(x, y),
            Size = Z(width, height),
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ClipText = true,
        };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", color);
        label.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.85f));
        label.AddThemeConstantOverride("outline_size", 3);
        return label;
    }

    private void Refresh()
    {
        CharacterStats stats = GameSession.Stats;
        Equipment equipment = GameSession.Equipment;
        // Guards against an ExpToNext of zero or below, which yields 0%. For example, Exp 450 with
        // ExpToNext 1200 gives 0.375, shown as "37.50%".
        float ratio = stats.ExpToNext > 0 ? (float)stats.Exp / stats.ExpToNext : 0f;
        _expPercent.Text = $"{ratio * 100f:0.00}%";
        // Runs on every change event, including stat-only ones, so the bonus list is always
        // rebuilt.
        RefreshBonuses();

        _level.Text = stats.Level.ToString();
        _points.Text = stats.StatPoints.ToString();
        _guildLabel.Text = GuildUi.Summary(GameSession.Guild);
        // Shows the class name, or "Class: Neutral" when it is null or empty. Rebirth and rank
        // text are then appended with " | " separators.
        _classLabel.Text = string.IsNullOrEmpty(ClassChoiceUi.CurrentName)
            ? TKeys.Tr("CLASS_LABEL") + ": " + TKeys.Tr("CLASS_NEUTRAL")
            : ClassChoiceUi.CurrentName;
        if (stats.Reborn) _classLabel.Text += " | " + TKeys.Tr("REBIRTH_RANK");
        RankTierDto tier = RankRules.TierOf(stats.RankPoints);
        if (tier != null) _classLabel.Text += " | " + RankClient.NameOf(tier.Id);
        // The tier colour string is parsed with a transparent fallback, and a null string is
        // treated as empty. Missing, unparsable or fully transparent colours therefore all end in
        // Cream.
        Color rankColor = tier is null ? Cream : Color.FromString(tier.Color ?? "", Colors.Transparent);
        _nameRank.AddThemeColorOverride("font_color", rankColor.A > 0f ? rankColor : Cream);
        _nameRank.TooltipText = RankClient.Tooltip(stats);
        // N0 groups thousands using the current culture; for example, 1234567 shows as "1,234,567"
        // under English.
        _exp.Text = stats.Exp.ToString("N0");
        _expNeeded.Text = stats.ExpToNext.ToString("N0");
        SetAttribute(StatAttribute.Strength, stats.Strength, stats);
        SetAttribute(StatAttribute.Intelligence, stats.Intelligence, stats);
        SetAttribute(StatAttribute.Defense, stats.Defense, stats);
        SetAttribute(StatAttribute.Vitality, stats.Vitality, stats);
        _attack.Text = stats.Attack.ToString();
        _hp.Text = $"{stats.Hp}/{stats.MaxHp}";
        _sp.Text = $"{stats.Sp}/{stats.MaxSp}";
        // Reduction is stored as a fraction and shown as a rounded percent; 0.237 shows "24 %".
        // Math.Round rounds midpoints to even, so 22.5 shows "22".
        _reduction.Text = $"{Math.Round(stats.DamageReduction * 100f)} %";
        // Speeds start from a base of 100 plus percentage bonuses; a move_speed total of 15 shows
        // "115". Attack and cast speed also add rebirth bonuses.
        _moveSpeed.Text = Math.Round(100f + equipment.BonusTotal("move_speed")).ToString();
        _attackSpeed.Text = Math.Round(100f + equipment.BonusTotal("attack_speed") + stats.RebirthAttackSpeed).ToString();
        _castSpeed.Text = Math.Round(100f + equipment.BonusTotal("cast_speed") + stats.RebirthCastSpeed).ToString();
        _crit.Text = $"{stats.CritChance:0.#} %";
        _dodge.Text = $"{stats.DodgeChance:0.#} %";
    }

    /// <summary>
    /// Zero and negative point totals are treated alike: the button is disabled and the overlay is
    /// shown. Both flip back as soon as points are above zero.
    /// </summary>
    private void SetAttribute(StatAttribute attribute, int value, CharacterStats stats)
    {
        var row = _attributeRows[attribute];
        row.Value.Text = value.ToString();
        row.Up.Disabled = stats.StatPoints <= 0;
        row.Disabled.Visible = stats.StatPoints <= 0;
    }

    /// <summary>
    /// Any attribute not listed explicitly, not just Vitality, gets the vitality icon.
    /// </summary>
    private static string AttributeIcon(StatAttribute attribute) => attribute switch
    {
        StatAttribute.Strength => "stat_strength.svg",
        StatAttribute.Intelligence => "stat_intelligence.svg",
        StatAttribute.Defense => "stat_defense.svg",
        _ => "stat_vitality.svg",
    };

    /// <summary>
    /// Any other key, including STAT_REDUCTION, falls through to the reduction icon.
    /// </summary>
    private static string ValueIcon(string nameKey) => nameKey switch
    {
        "STAT_HP" => "stat_hp.svg",
        "STAT_SP" => "stat_sp.svg",
        "STAT_ATTACK" => "stat_attack.svg",
        _ => "stat_reduction.svg",
    };

    private const string IconDir = "res://assets/icons/";
    private const float IconSize = 26f;

    // The status icons show their name as an instant tooltip while hovered.
    private static Control StatIcon(Control page, string file, float x, float y, string nameKey)
    {
        // IgnoreSize with KeepAspectCentered scales the texture into the 26-unit box, which
        // becomes 33.8 after Z, without distorting it.
        var icon = new TextureRect
        {
            Texture = GD.Load<Texture2D>(IconDir + file),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Position = P(x, y),
            Size = Z(IconSize, IconSize),
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        // The tooltip text is translated once here, when the page is built, and captured by the
        // handlers.
        string text = TKeys.Tr(nameKey);
        icon.MouseEntered += () => InstantTooltip.Show(icon, text);
        icon.MouseExited += () => InstantTooltip.Hide(icon);
        page.AddChild(icon);
        return icon;
    }

    /// <summary>Prestige rows: the ranks the character earned. Picking one
    /// shows it, picking the shown one again hides it.</summary>
    private void AddPrestigePicker(VBoxContainer list)
    {
        // Ranks whose display name is empty are skipped and not counted in shown.
        CharacterStats stats = GameSession.Stats;
        var header = new Label { Text = TKeys.Tr("PRESTIGE_TITLE") };
        header.AddThemeColorOverride("font_color", new Color("f6e7bd"));
        list.AddChild(header);
        int shown = 0;
        foreach (string rankId in stats.PrestigeRanks)
        {
            string name = PrestigeClient.NameOf(rankId);
            if (name.Length == 0) continue;
            shown++;
            // active is captured per rank. Choosing the rank already shown passes "" to hide it;
            // any other rank passes its own id.
            bool active = stats.ShownPrestigeRank == rankId;
            var button = PopupMenuKit.Button((active ? "> " : "") + name + " (" + PrestigeClient.TierName(rankId) + ")",
                () => PrestigeClient.Choose(active ? "" : rankId));
            button.AddThemeColorOverride("font_color", PrestigeClient.ColorOf(rankId));
            list.AddChild(button);
        }
        // The extra "none" button appears only when at least one rank is listed and a rank is
        // currently shown.
        if (shown == 0)
        {
            var empty = new Label { Text = TKeys.Tr("PRESTIGE_EMPTY"), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            empty.AddThemeColorOverride("font_color", new Color("e7c98a"));
            list.AddChild(empty);
        }
        else if (stats.ShownPrestigeRank.Length > 0)
            list.AddChild(PopupMenuKit.Button(TKeys.Tr("PRESTIGE_NONE"), () => PrestigeClient.Choose("")));
    }
}
