/*
 * A Godot window with two tabs: a grid of monster cards with a detail panel for the chosen
 * monster, and a filterable list of prestige tasks with claim buttons. _Ready builds both pages
 * once, and after that every redraw covers only the active tab, reading from GameSession.Bestiary
 * and GameSession.Prestige. Data changes, finished portraits, filter picks, tab switches and
 * reopening the window all lead into RefreshAll, RefreshBestiary or RefreshTasks. Bestiary cards
 * are reused and only hidden or shown, while task rows are freed and rebuilt on each refresh. Each
 * filter is kept as an int index where 0 means all and higher values point into the lists built
 * alongside the filter boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obverio.Shared;
using Godot;

/// <summary>
/// Monster-Bestiarium und Hohe-Jagd.
/// </summary>
public partial class BestiaryWindow : DarkWindow
{
    /// <summary>
    /// Minimum width of the whole layout; the card grid alone needs 4 × 94 + 3 × 4 = 388.
    /// </summary>
    private const float ContentWidth = 408f;

    /// <summary>
    /// Values double as indices into _tabs and into the key array in BuildTabs, so their order has
    /// to match both.
    /// </summary>
    private enum Tab
    {
        Bestiary,
        Prestige
    }

    /// <summary>
    /// One toggle button per Tab value; its length drives the loops in BuildTabs and SelectTab.
    /// </summary>
    private readonly Button[] _tabs = new Button[2];
    private Tab _tab = Tab.Bestiary;
    private Control _bestiaryPage;
    private Control _prestigePage;
    private Label _message;
    private MonsterPortraits _portraits;

    public override void _Ready()
    {
        var root = BuildDarkLayout(TKeys.Tr("BESTIARY_PRESTIGE_TITLE"), Control.LayoutPreset.CenterLeft);
        root.CustomMinimumSize = new Vector2(ContentWidth, 0f);

        root.AddChild(BuildTabs());

        // The portrait helper joins the tree as a child, and its Rendered event causes the cards
        // to re-fetch their textures.
        _portraits = new MonsterPortraits();
        AddChild(_portraits);
        _portraits.Rendered += OnPortraitRendered;

        _bestiaryPage = BuildBestiaryPage();
        root.AddChild(_bestiaryPage);
        _prestigePage = BuildPrestigePage();
        root.AddChild(_prestigePage);

        // Built after both pages, but the card and claim handlers only touch it when clicked, by
        // which time it exists.
        _message = DarkStyle.Label(string.Empty, 12, DarkStyle.Gold, HorizontalAlignment.Center);
        _message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _message.CustomMinimumSize = new Vector2(0f, 30f);
        root.AddChild(_message);

        // Both subscriptions are removed again in _ExitTree.
        GameSession.Bestiary.Changed += OnDataChanged;
        GameSession.Prestige.Changed += OnDataChanged;
        // OnDataChanged skips hidden windows, so showing the window clears any old message and
        // catches up with missed changes.
        VisibilityChanged += () =>
        {
            if (Visible)
            {
                _message.Text = string.Empty;
                RefreshAll();
            }
        };
        // Runs after all pages exist, so the null guard in SelectTab passes and the first draw
        // happens here.
        SelectTab(Tab.Bestiary);
    }

    public override void _ExitTree()
    {
        // Detaches from the session-wide events so they no longer call into this window once it
        // leaves the tree.
        GameSession.Bestiary.Changed -= OnDataChanged;
        GameSession.Prestige.Changed -= OnDataChanged;
    }

    /// <summary>Öffnet direkt im Bestiarium.</summary>
    public void OpenBestiary()
    {
        // Selecting the tab before Show means the visibility handler's refresh already draws the
        // bestiary.
        SelectTab(Tab.Bestiary);
        Show();
    }

    /// <summary>Die zwei Reiter: Bestiarium und Hohe-Jagd.</summary>
    private Control BuildTabs()
    {
        var band = new PanelContainer();
        band.AddThemeStyleboxOverride("panel", DarkStyle.TabBand());
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 3);
        band.AddChild(row);
        var group = new ButtonGroup();
        // Key order follows the Tab enum, because i is cast to Tab.
        string[] keys = ["BESTIARY_TITLE", "PRESTIGE_TASKS_TITLE"];
        for (var i = 0; i < _tabs.Length; i++)
        {
            // A per-iteration copy, so each Pressed lambda keeps its own tab instead of sharing
            // the loop variable, which ends at 2.
            var tab = (Tab)i;
            var button = new Button
            {
                Text = TKeys.Tr(keys[i]),
                ToggleMode = true,
                ButtonGroup = group,
                FocusMode = FocusModeEnum.None,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(0f, RowHeight)
            };
            DarkStyle.Button(button, 13);
            button.Pressed += () => SelectTab(tab);
            _tabs[i] = button;
            row.AddChild(button);
        }
        return band;
    }

    /// <summary>
    /// Puts the tab group into the pressed state for the chosen tab, shows only its page and
    /// redraws it.
    /// </summary>
    private void SelectTab(Tab tab)
    {
        _tab = tab;
        for (var i = 0; i < _tabs.Length; i++)
        {
            // Sets the pressed state without emitting signals, so no handler runs again.
            _tabs[i].SetPressedNoSignal(i == (int)tab);
        }
        // Page switching and refresh wait until the pages are built.
        if (_bestiaryPage != null)
        {
            _bestiaryPage.Visible = tab == Tab.Bestiary;
            _prestigePage.Visible = tab == Tab.Prestige;
            _message.Text = string.Empty;
            RefreshAll();
        }
    }

    /// <summary>
    /// Hidden windows ignore changes; the visibility handler refreshes when the window is shown
    /// again.
    /// </summary>
    private void OnDataChanged()
    {
        if (Visible)
        {
            RefreshAll();
        }
    }

    /// <summary>
    /// Redraws only the active page; the other page is refreshed through SelectTab when its tab is
    /// picked.
    /// </summary>
    private void RefreshAll()
    {
        if (_bestiaryPage == null)
        {
            return;
        }
        if (_tab == Tab.Bestiary)
        {
            RefreshBestiary();
        }
        else
        {
            RefreshTasks();
        }
    }

    private void ShowMessage(string text)
    {
        // The null check covers calls made before _Ready has created the label.
        if (_message != null)
        {
            _message.Text = text;
        }
    }

    /// <summary>
    /// On touch screens a row is the larger of 48 px and 7 mm as converted by TouchUi.Mm; otherwise
    /// it is 34 px.
    /// </summary>
    private static float RowHeight => TouchUi.Active ? Mathf.Max(48f, TouchUi.Mm(7f)) : 34f;

    /// <summary>Ein Auswahlfeld über der Liste, "Alle" ist immer der erste Eintrag.</summary>
    private static OptionButton FilterBox(string[] items, Action<int> changed)
    {
        var box = new OptionButton
        {
            FocusMode = FocusModeEnum.None,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0f, RowHeight)
        };
        DarkStyle.Button(box, 12);
        // Item order sets the index that changed receives, so entry 0 is the "all" entry.
        foreach (var item in items)
        {
            box.AddItem(item);
        }
        // Godot hands over the index as a long; it is narrowed to int for the filter fields.
        box.ItemSelected += index => changed((int)index);
        return box;
    }

    /// <summary>
    /// Flat box with the given border width and 3 px corners, used for progress bars, selected
    /// tiles and task rows.
    /// </summary>
    private static StyleBoxFlat Frame(Color background, Color border, int width = 1)
    {
        var box = new StyleBoxFlat { BgColor = background, BorderColor = border };
        box.SetBorderWidthAll(width);
        box.SetCornerRadiusAll(3);
        return box;
    }

    // ---------------------------------------------------------------- Bestiarium

    private readonly List<Card> _cards = [];

    /// <summary>
    /// Grid geometry; ContentWidth and the scroll height are derived from these values.
    /// </summary>
    private const int Columns = 4;
    private const float CardWidth = 94f;
    private const float CardHeight = 92f;
    private const float Gap = 4f;

    private OptionButton _filterTier;
    private OptionButton _filterRank;
    private OptionButton _filterMap;
    /// <summary>
    /// Distinct map levels in ascending order; map filter entry n (n ≥ 1) stands for _mapChoices[n
    /// - 1].
    /// </summary>
    private readonly List<int> _mapChoices = [];
    private Label _empty;
    /// <summary>
    /// Id of the monster shown in the detail panel; an empty string means no monster is selected.
    /// </summary>
    private string _viewed = string.Empty;
    /// <summary>
    /// 0 = all, 1 = only stage 0, n ≥ 2 = only stage n - 1.
    /// </summary>
    private int _fTier;
    /// <summary>
    /// 0 = all, otherwise the monster's rank must equal this value (6 is labelled as boss).
    /// </summary>
    private int _fRank;
    /// <summary>
    /// 0 = all, otherwise a 1-based index into _mapChoices.
    /// </summary>
    private int _fMap;

    private Control BuildBestiaryPage()
    {
        var page = new VBoxContainer();
        page.AddThemeConstantOverride("separation", 5);

        // Map levels are gathered only once, when the page is built, so the map filter keeps this
        // list for the window's lifetime.
        var mapIds = new HashSet<int>();
        foreach (var monster in BestiaryRules.AllMonsters())
        {
            foreach (var mapLevel in BestiaryClient.MapsOf(monster.Id))
            {
                mapIds.Add(mapLevel);
            }
        }
        _mapChoices.Clear();
        _mapChoices.AddRange(mapIds.OrderBy(level => level));

        // Die Filter über der Liste, alle drei gleichzeitig.
        var filters = new HBoxContainer();
        filters.AddThemeConstantOverride("separation", 4);
        // Entries are "all", "no tier", then one per tier; picking index 2 sets _fTier to 2, which
        // PassesFilter turns into stage 1.
        var tiers = new List<string> { TKeys.Tr("BESTIARY_FILTER_TIER") + ": " + TKeys.Tr("BESTIARY_ALL"), TKeys.Tr("BESTIARY_NO_TIER") };
        tiers.AddRange(BestiaryRules.Tiers.Select(t => TKeys.Tr(t.NameKey)));
        _filterTier = FilterBox(tiers.ToArray(), index => { _fTier = index; ApplyBestiaryFilter(); });
        filters.AddChild(_filterTier);
        var ranks = new List<string> { TKeys.Tr("BESTIARY_FILTER_RANK") + ": " + TKeys.Tr("BESTIARY_ALL") };
        // Ranks 1 to 6 make the entry index equal the rank, so index 3 keeps rank 3 monsters.
        for (var rank = 1; rank <= 6; rank++)
        {
            ranks.Add(rank == 6 ? TKeys.Tr("BESTIARY_BOSS") : string.Format(TKeys.Tr("BESTIARY_RANK_N"), rank));
        }
        _filterRank = FilterBox(ranks.ToArray(), index => { _fRank = index; ApplyBestiaryFilter(); });
        filters.AddChild(_filterRank);
        var places = new List<string> { TKeys.Tr("BESTIARY_FILTER_MAP") + ": " + TKeys.Tr("BESTIARY_ALL") };
        places.AddRange(_mapChoices.Select(BestiaryClient.MapName));
        _filterMap = FilterBox(places.ToArray(), index => { _fMap = index; ApplyBestiaryFilter(); });
        filters.AddChild(_filterMap);
        page.AddChild(filters);

        // "Alle" soll durch alle Monster blättern, die Liste gehört also in
        // einen Scrollbereich.
        var grid = new ScrollContainer { CustomMinimumSize = new Vector2(0f, CardHeight * 2 + Gap + 10), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        var holder = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var columns = new GridContainer { Columns = Columns };
        columns.AddThemeConstantOverride("h_separation", (int)Gap);
        columns.AddThemeConstantOverride("v_separation", (int)Gap);
        holder.AddChild(columns);
        _empty = DarkStyle.Label(TKeys.Tr("BESTIARY_EMPTY"), 12, DarkStyle.Text, HorizontalAlignment.Center);
        _empty.Visible = false;
        holder.AddChild(_empty);
        grid.AddChild(holder);
        page.AddChild(grid);

        // One persistent card per monster in AllMonsters order; refreshes only change the cards'
        // visibility and content.
        foreach (var monster in BestiaryRules.AllMonsters())
        {
            columns.AddChild(BuildCard(monster));
        }

        // Unter dem blätternden Bereich bleibt die Auswahl als ganze Zeile.
        page.AddChild(BuildDetail());
        return page;
    }

    private Button BuildCard(MonsterInfo info)
    {
        // Copied into a local so the Pressed lambda and the Card record keep this monster's id.
        var id = info.Id;
        var button = new Button
        {
            ToggleMode = true,
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(CardWidth, CardHeight)
        };
        DarkStyle.Slot(button);
        var picture = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore
        };
        picture.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The bottom 18 px of the tile stay free for the count label.
        picture.OffsetLeft = picture.OffsetTop = 3f;
        picture.OffsetRight = -3f;
        picture.OffsetBottom = -18f;
        button.AddChild(picture);

        var question = DarkStyle.Label("?", 40, new Color(1f, 1f, 1f, 0.55f), HorizontalAlignment.Center);
        question.VerticalAlignment = VerticalAlignment.Center;
        question.MouseFilter = MouseFilterEnum.Ignore;
        question.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        question.OffsetBottom = -18f;
        question.AddThemeColorOverride("font_outline_color", Colors.Black);
        question.AddThemeConstantOverride("outline_size", 6);
        button.AddChild(question);
        var count = DarkStyle.Label(string.Empty, 12, DarkStyle.Text, HorizontalAlignment.Center);
        count.MouseFilter = MouseFilterEnum.Ignore;
        count.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide);
        count.OffsetTop = -18f;
        button.AddChild(count);
        // Selects this monster; RefreshBestiary then corrects every card's toggle state without
        // signals.
        button.Pressed += () =>
        {
            _viewed = id;
            _message.Text = string.Empty;
            RefreshBestiary();
        };
        // The card keeps its map list for the map filter and the detail panel's place line.
        _cards.Add(new Card(info, button, picture, question, count, BestiaryClient.MapsOf(id)));
        return button;
    }

    private Control BuildDetail()
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", DarkStyle.EmptySlot());
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        panel.AddChild(row);

        // Fixed 104 px square for the portrait, with the "?" overlay stacked on top of it.
        var left = new Control { CustomMinimumSize = new Vector2(104f, 104f), SizeFlagsVertical = SizeFlags.ShrinkBegin };
        _dPicture = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _dPicture.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        left.AddChild(_dPicture);
        _dQuestion = DarkStyle.Label("?", 64, new Color(1f, 1f, 1f, 0.55f), HorizontalAlignment.Center);
        _dQuestion.VerticalAlignment = VerticalAlignment.Center;
        _dQuestion.MouseFilter = MouseFilterEnum.Ignore;
        _dQuestion.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _dQuestion.AddThemeColorOverride("font_outline_color", Colors.Black);
        _dQuestion.AddThemeConstantOverride("outline_size", 8);
        left.AddChild(_dQuestion);
        row.AddChild(left);

        // Der Textblock bekommt einen eigenen Scrollbereich.
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(0f, 170f), SizeFlagsHorizontal = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        var column = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 3);
        _dName = DarkStyle.Label(string.Empty, 15, DarkStyle.Gold);
        _dName.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(_dName);
        _dKills = DarkStyle.Label(string.Empty, 12, DarkStyle.Text);
        column.AddChild(_dKills);
        // Range 0–100; RefreshDetail converts kills and goal into a percentage.
        _dBar = new ProgressBar { ShowPercentage = false, MaxValue = 100, CustomMinimumSize = new Vector2(0f, 8f), MouseFilter = MouseFilterEnum.Ignore };
        _dBar.AddThemeStyleboxOverride("background", Frame(new Color(0.04f, 0.04f, 0.05f, 1f), new Color(0.20f, 0.19f, 0.18f, 1f)));
        _dBar.AddThemeStyleboxOverride("fill", Frame(new Color("c9a24e"), new Color("c9a24e")));
        column.AddChild(_dBar);
        _dText = DarkStyle.Label(string.Empty, 12, DarkStyle.Text);
        _dText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(_dText);
        _dTeleport = new Button { FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(0f, RowHeight) };
        DarkStyle.Button(_dTeleport, 12);
        ClickFlash.Attach(_dTeleport);
        // Reads _viewed at press time, so it teleports toward whichever monster is currently
        // shown.
        _dTeleport.Pressed += () => BestiaryClient.Teleport(_viewed);
        column.AddChild(_dTeleport);
        _dHint = DarkStyle.Label(string.Empty, 11, new Color(0.70f, 0.68f, 0.62f, 1f));
        _dHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(_dHint);
        scroll.AddChild(column);
        row.AddChild(scroll);
        return panel;
    }

    private void OnPortraitRendered()
    {
        // Portraits can finish after a draw, so visible cards pick up the new textures here.
        if (Visible && _tab == Tab.Bestiary)
        {
            RefreshBestiary();
        }
    }

    private TextureRect _dPicture;
    private Label _dQuestion;
    private Label _dName;
    private Label _dKills;
    private ProgressBar _dBar;
    private Label _dText;
    private Label _dHint;
    private Button _dTeleport;

    private void ApplyBestiaryFilter()
    {
        // Eine Änderung an Liste, Sammelfortschritt oder Spielstand zeichnet
        // das Fenster ganz neu, der Filter läuft also mit.
        RefreshBestiary();
    }

    /// <summary>Passt eine Karte mit ihrer Stufe durch alle Filter?</summary>
    private bool PassesFilter(Card card, int stage)
    {
        var info = card.Info;
        // The "no tier" entry keeps only cards still at stage 0.
        if (_fTier == 1 && stage != 0)
        {
            return false;
        }
        // Shifted by one for the two leading entries, so _fTier 3 keeps stage 2.
        if (_fTier >= 2 && stage != _fTier - 1)
        {
            return false;
        }
        if (_fRank > 0 && info.Rank != _fRank)
        {
            return false;
        }
        // A map index outside _mapChoices counts as "all"; otherwise the card must list that map
        // level.
        return _fMap <= 0 || _fMap > _mapChoices.Count || card.Maps.Contains(_mapChoices[_fMap - 1]);
    }

    private void RefreshBestiary()
    {
        // _dName is created last among the detail labels, so a null value means the page is not
        // built yet.
        if (_dName == null)
        {
            return;
        }
        var book = GameSession.Bestiary;
        var shown = 0;
        Card first = null;
        foreach (var card in _cards)
        {
            var info = card.Info;
            // The monster's points are treated as its kill count and determine both stage and next
            // goal.
            var kills = book.Points(info.Id);
            var stage = BestiaryRules.Stage(kills, info);
            var pass = PassesFilter(card, stage);
            card.Button.Visible = pass;
            if (!pass)
            {
                continue;
            }
            shown++;
            // Remembers the first visible card as the fallback selection.
            first ??= card;
            var goal = BestiaryRules.NextGoal(kills, info);
            // For example "30/50": current kills against the next threshold from
            // BestiaryRules.NextGoal.
            card.Count.Text = $"{kills}/{goal}";
            card.Question.Visible = stage == 0;
            // The flag asks for the locked portrait while the monster is still at stage 0.
            card.Picture.Texture = _portraits.Get(info, stage == 0);
            card.Button.SetPressedNoSignal(info.Id == _viewed);
            TierFrame(card.Button, stage, info.Id == _viewed);
        }
        _empty.Visible = shown == 0;
        // If nothing is selected or the selected card is filtered out, selection moves to the
        // first visible card, or to none when no card is visible.
        if (_viewed.Length == 0 || _cards.All(c => c.Info.Id != _viewed || !c.Button.Visible))
        {
            _viewed = first?.Info.Id ?? string.Empty;
            foreach (var card in _cards)
            {
                card.Button.SetPressedNoSignal(card.Info.Id == _viewed);
            }
        }
        RefreshDetail();
    }

    /// <summary>Die Kachel bekommt die Seltenheitsfarbe der Stufe auf den Rand; eingerahmt wirkt eine Karte gesammelt.</summary>
    private static void TierFrame(Button button, int stage, bool selected)
    {
        DarkStyle.Slot(button);
        if (stage <= 0 && !selected)
        {
            return;
        }
        // Unlocked tiles use the colour of their tier; a selected locked tile gets a gold border
        // instead.
        var border = stage > 0 ? BestiaryClient.TierColor(BestiaryRules.TierOf(stage)) : new Color("ffd24a");
        var box = Frame(
            selected ? new Color(0.16f, 0.14f, 0.09f, 1f) : new Color(0.08f, 0.08f, 0.09f, 1f),
            border,
            selected ? 3 : 2);
        // The same box is used for all four states, so hover and press do not change the look.
        button.AddThemeStyleboxOverride("normal", box);
        button.AddThemeStyleboxOverride("hover", box);
        button.AddThemeStyleboxOverride("pressed", box);
        button.AddThemeStyleboxOverride("hover_pressed", box);
    }

    private void RefreshDetail()
    {
        // Null when _viewed is empty or does not match a card; the panel is then blanked and the
        // bar and teleport button are hidden.
        var card = _cards.FirstOrDefault(c => c.Info.Id == _viewed);
        if (card == null)
        {
            _dName.Text = string.Empty;
            _dKills.Text = string.Empty;
            _dText.Text = string.Empty;
            _dHint.Text = string.Empty;
            _dPicture.Texture = null;
            _dQuestion.Visible = false;
            _dBar.Visible = false;
            _dTeleport.Visible = false;
            return;
        }
        var info = card.Info;
        var book = GameSession.Bestiary;
        var kills = book.Points(info.Id);
        var stage = BestiaryRules.Stage(kills, info);
        var row = BestiaryRules.RowFor(info);
        var goal = BestiaryRules.NextGoal(kills, info);
        var tier = BestiaryRules.TierOf(stage);

        _dPicture.Texture = _portraits.Get(info, stage == 0);
        _dQuestion.Visible = stage == 0;
        _dName.Text = stage >= 1 ? BestiaryClient.MonsterName(info) : "?";
        _dName.AddThemeColorOverride("font_color", stage >= 1 ? BestiaryClient.TierColor(tier) : DarkStyle.Gold);
        _dKills.Text = string.Format(TKeys.Tr("BESTIARY_KILLS"), kills, goal)
            + (stage >= 1 ? "   " + string.Format(TKeys.Tr("BESTIARY_TIER_LINE"), BestiaryClient.TierName(tier)) : string.Empty);
        _dBar.Visible = true;
        // With 30 kills and a goal of 120 the bar shows 25; a goal of 0 fills it completely.
        _dBar.Value = goal > 0 ? Math.Min(100, kills * 100.0 / goal) : 100;

        var lines = new List<string>();
        lines.Add(info.Rank == 6 ? TKeys.Tr("BESTIARY_BOSS") : string.Format(TKeys.Tr("BESTIARY_RANK_N"), info.Rank));
        // Each stage unlocks more: stage 1 the name and image, 2 the places, 3 the drops, 4 the
        // teleport; below each one the row's kill threshold is shown instead.
        if (stage < 1)
        {
            lines.Add(string.Format(TKeys.Tr("BESTIARY_IMAGE_AT"), row.ImageKills));
        }
        if (stage >= 2)
        {
            lines.Add(string.Format(TKeys.Tr("BESTIARY_PLACE"), card.Maps.Count > 0 ? string.Join(", ", card.Maps.Select(BestiaryClient.MapName)) : "-"));
            // Wo genau es steht, sagen die Zonen.
            var zones = MonsterData.Zones.Where(z => z.Monster.Id == info.Id).ToList();
            if (zones.Count > 0)
            {
                lines.Add(string.Format(
                    TKeys.Tr("BESTIARY_PLACE_RING"),
                    Mathf.RoundToInt(zones.Min(z => z.MinDistance)),
                    Mathf.RoundToInt(zones.Max(z => z.MaxDistance))));
            }
        }
        else
        {
            lines.Add(string.Format(TKeys.Tr("BESTIARY_PLACE_AT"), row.PlaceKills));
        }
        if (stage >= 3)
        {
            lines.Add(TKeys.Tr("BESTIARY_DROPS") + ":");
            // Drops of unknown items are skipped, the rest sorted by descending chance; a chance
            // of 0.125 prints as "12.5 %".
            var drops = info.Drops.Where(d => ItemDatabase.Get(d.ItemId) != null).OrderByDescending(d => d.Chance).ToList();
            if (drops.Count == 0)
            {
                lines.Add(TKeys.Tr("BESTIARY_DROPS_NONE"));
            }
            foreach (var drop in drops)
            {
                lines.Add("- " + TKeys.Tr(ItemDatabase.Get(drop.ItemId).NameKey) + " (" + (drop.Chance * 100f).ToString("0.##") + " %)");
            }
        }
        else
        {
            lines.Add(string.Format(TKeys.Tr("BESTIARY_DROPS_AT"), row.DropKills));
        }

        _dText.Text = string.Join("\n", lines);

        var limit = BestiaryRules.Settings.TeleportPerDay;
        // A limit of 0 or less disables the daily cap, so used stays false.
        var used = limit > 0 && book.UsedToday(BestiaryRules.Today()) >= limit;
        _dTeleport.Visible = stage >= 4;
        _dTeleport.Text = TKeys.Tr("BESTIARY_TELEPORT");
        // The button is disabled while offline, when today's uses reach the limit, or when the
        // current map is not one of this monster's maps.
        _dTeleport.Disabled = !Online.Active || used || !card.Maps.Contains(GameSession.MapLevel);

        var hint = new List<string>();
        if (stage < 4)
        {
            hint.Add(string.Format(TKeys.Tr("BESTIARY_TELEPORT_AT"), row.TeleportKills));
        }
        else if (used)
        {
            hint.Add(TKeys.Tr("BESTIARY_TELEPORT_USED"));
        }
        // The card hint appears only when the feature is on, the rank is within CardMaxRank and
        // the row has a positive CardEvery.
        if (BestiaryRules.Settings.Enabled && info.Rank <= BestiaryRules.Settings.CardMaxRank && row.CardEvery > 0)
        {
            hint.Add(string.Format(TKeys.Tr("BESTIARY_CARD_HINT"), row.TeleportKills, row.CardEvery, BestiaryRules.Settings.CardPoints));
        }
        _dHint.Text = string.Join("\n", hint);
    }

    // ------------------------------------------------------------ Hohe-Jagd

    private VBoxContainer _taskList;
    private OptionButton _filterKind;
    private OptionButton _filterTaskTier;
    private OptionButton _filterState;
    /// <summary>
    /// Prestige filters: 0 = all, otherwise _pKind indexes PrestigeRules.Kinds and _pTier indexes
    /// BestiaryRules.Tiers, both shifted by one.
    /// </summary>
    private int _pKind;
    private int _pTier;
    /// <summary>
    /// 0 = all, 1 = open (neither done nor claimed), 2 = done but not claimed, 3 = claimed.
    /// </summary>
    private int _pState;

    private Control BuildPrestigePage()
    {
        var page = new VBoxContainer();
        page.AddThemeConstantOverride("separation", 5);

        var filters = new HBoxContainer();
        filters.AddThemeConstantOverride("separation", 4);
        // Entry n (n ≥ 1) filters by PrestigeRules.Kinds[n - 1], not by the label text.
        _filterKind = FilterBox(
            [TKeys.Tr("BESTIARY_FILTER_KIND") + ": " + TKeys.Tr("BESTIARY_ALL"), TKeys.Tr("PTASK_KIND_CHARACTER"), TKeys.Tr("PTASK_KIND_EVENT"), TKeys.Tr("PTASK_KIND_MONSTER")],
            index => { _pKind = index; RefreshTasks(); });
        filters.AddChild(_filterKind);
        var stages = new List<string> { TKeys.Tr("BESTIARY_FILTER_TIER") + ": " + TKeys.Tr("BESTIARY_ALL") };
        stages.AddRange(BestiaryRules.Tiers.Select(t => TKeys.Tr(t.NameKey)));
        _filterTaskTier = FilterBox(stages.ToArray(), index => { _pTier = index; RefreshTasks(); });
        filters.AddChild(_filterTaskTier);
        _filterState = FilterBox(
            [TKeys.Tr("BESTIARY_FILTER_STATE") + ": " + TKeys.Tr("BESTIARY_ALL"), TKeys.Tr("PTASK_STATE_OPEN"), TKeys.Tr("PTASK_STATE_DONE"), TKeys.Tr("PTASK_STATE_CLAIMED")],
            index => { _pState = index; RefreshTasks(); });
        filters.AddChild(_filterState);
        page.AddChild(filters);

        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(0f, 420f), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _taskList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _taskList.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_taskList);
        page.AddChild(scroll);
        return page;
    }

    /// <summary>
    /// Old rows are freed with QueueFree, then the visible tasks are rebuilt.
    /// </summary>
    private void RefreshTasks()
    {
        if (_taskList == null)
        {
            return;
        }
        foreach (var child in _taskList.GetChildren())
        {
            child.QueueFree();
        }
        var tiers = BestiaryRules.Tiers;
        var book = GameSession.Prestige;
        var shown = 0;
        // Only enabled tasks allowed for the player's class are listed, ordered by tier order,
        // then kind (ordinal), then amount.
        foreach (var task in PrestigeRules.Tasks
            .Where(t => t.Enabled && PrestigeRules.ClassAllowed(t, GameSession.Class))
            .OrderBy(t => TierOrder(t.Tier))
            .ThenBy(t => t.Kind, StringComparer.Ordinal)
            .ThenBy(t => t.Amount)
            .ToList())
        {
            var claimed = book.IsClaimed(task.Id);
            // A task counts as done when its counter reaches the amount, at least 1, so an amount
            // of 0 still needs a counter of 1.
            var done = book.Counter(PrestigeRules.KeyOf(task)) >= Math.Max(1L, task.Amount);
            if (_pKind > 0 && task.Kind != PrestigeRules.Kinds[_pKind - 1])
            {
                continue;
            }
            // Tier ids are compared case-insensitively, as in TierOrder.
            if (_pTier > 0 && !string.Equals(task.Tier, tiers[_pTier - 1].Id, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (_pState == 1 && (done || claimed))
            {
                continue;
            }
            if (_pState == 2 && (!done || claimed))
            {
                continue;
            }
            if (_pState == 3 && !claimed)
            {
                continue;
            }
            _taskList.AddChild(BuildTaskRow(task, done, claimed));
            shown++;
        }
        // Without a placeholder the scroll area would stay blank when the filters match nothing.
        if (shown == 0)
        {
            _taskList.AddChild(DarkStyle.Label(TKeys.Tr("BESTIARY_EMPTY"), 12, DarkStyle.Text, HorizontalAlignment.Center));
        }
    }

    private static int TierOrder(string tierId)
    {
        // A tier id not found in BestiaryRules.Tiers gets 99, which sorts those tasks after the
        // known tiers.
        return BestiaryRules.Tiers.FirstOrDefault(t => string.Equals(t.Id, tierId, StringComparison.OrdinalIgnoreCase))?.Order ?? 99;
    }

    private Control BuildTaskRow(PrestigeTaskDto task, bool done, bool claimed)
    {
        var tier = BestiaryClient.TierColor(task.Tier);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(0f, 70f) };
        // Claimed rows use a grey border and darker background; other rows use their tier's
        // colour.
        panel.AddThemeStyleboxOverride("panel", Frame(claimed ? new Color(0.06f, 0.06f, 0.07f, 1f) : new Color(0.09f, 0.09f, 0.10f, 1f), claimed ? new Color(0.30f, 0.30f, 0.30f, 1f) : tier, 2));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        panel.AddChild(row);

        var column = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 2);
        var title = DarkStyle.Label(BestiaryClient.TaskName(task), 13, claimed ? new Color(0.60f, 0.60f, 0.60f, 1f) : tier);
        title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(title);
        // Any kind other than "character" or "event" is labelled as a monster task.
        var kind = task.Kind switch
        {
            "character" => "PTASK_KIND_CHARACTER",
            "event" => "PTASK_KIND_EVENT",
            _ => "PTASK_KIND_MONSTER"
        };
        // Progress is capped at the amount, so a counter of 1500 with an amount of 1000 shows as
        // 1,000/1,000.
        var progress = Math.Min(task.Amount, GameSession.Prestige.Counter(PrestigeRules.KeyOf(task)));
        column.AddChild(DarkStyle.Label(TKeys.Tr(kind) + " - " + BestiaryClient.TierName(task.Tier) + " - " + progress.ToString("N0") + "/" + task.Amount.ToString("N0"), 11, DarkStyle.Text));
        // An amount of 0 draws a full bar instead of dividing by zero.
        var bar = new ProgressBar { ShowPercentage = false, MaxValue = 100, Value = task.Amount > 0 ? progress * 100.0 / task.Amount : 100, CustomMinimumSize = new Vector2(0f, 7f), MouseFilter = MouseFilterEnum.Ignore };
        bar.AddThemeStyleboxOverride("background", Frame(new Color(0.04f, 0.04f, 0.05f, 1f), new Color(0.20f, 0.19f, 0.18f, 1f)));
        bar.AddThemeStyleboxOverride("fill", Frame(tier, tier));
        column.AddChild(bar);
        var reward = RewardText(task);
        if (reward.Length > 0)
        {
            var rewardLabel = DarkStyle.Label(reward, 11, new Color(0.78f, 0.74f, 0.62f, 1f));
            rewardLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            column.AddChild(rewardLabel);
        }
        row.AddChild(column);

        // Claimed rows get a label, done rows get a claim button, and open rows get no extra
        // control.
        if (claimed)
        {
            row.AddChild(DarkStyle.Label(TKeys.Tr("PTASK_STATE_CLAIMED"), 11, new Color(0.60f, 0.60f, 0.60f, 1f), HorizontalAlignment.Center));
        }
        else if (done)
        {
            var button = new Button
            {
                Text = TKeys.Tr("PTASK_CLAIM"),
                FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(96f, RowHeight),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                // Ohne offene Fernverbindung würde der Anspruch im Leeren laufen.
                Disabled = !Online.Active
            };
            DarkStyle.Button(button, 12);
            ClickFlash.Attach(button);
            // Copied so the lambda keeps this task's id.
            var id = task.Id;
            button.Pressed += () =>
            {
                // Clears the previous message before sending the claim request through
                // BestiaryClient.
                _message.Text = string.Empty;
                BestiaryClient.Claim(id);
            };
            row.AddChild(button);
        }
        return panel;
    }

    /// <summary>
    /// Collects gold, known reward items and a rank title whose name is not empty; unknown items
    /// are skipped, and with no parts the result is empty so BuildTaskRow adds no reward line.
    /// </summary>
    private static string RewardText(PrestigeTaskDto task)
    {
        var parts = new List<string>();
        if (task.RewardGold > 0)
        {
            parts.Add(task.RewardGold.ToString("N0") + " " + TKeys.Tr("ITEM_GOLD"));
        }
        foreach (var reward in task.RewardItems)
        {
            var item = ItemDatabase.Get(reward.Item);
            if (item != null)
            {
                parts.Add(reward.Count + "x " + TKeys.Tr(item.NameKey));
            }
        }
        if (!string.IsNullOrEmpty(task.RewardRank))
        {
            var title = PrestigeClient.NameOf(task.RewardRank);
            if (title != null && title.Length > 0)
            {
                parts.Add(string.Format(TKeys.Tr("PTASK_REWARD_TITLE"), title));
            }
        }
        return parts.Count == 0 ? string.Empty : string.Format(TKeys.Tr("PTASK_REWARD"), string.Join(", ", parts));
    }

    /// <summary>Eine Kachel mit allen Referenzen.</summary>
    private sealed record Card(MonsterInfo Info, Button Button, TextureRect Picture, Label Question, Label Count, List<int> Maps);
}
