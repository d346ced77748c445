/*
 * Builds a Godot panel with a row of three toggle cards (mount, pet, bestiary), a grid with one
 * card per mount from MountBook.AllMounts, and a detail area with name, bio, riding time, a
 * progress bar and three action buttons. Two fields carry the view state: _category picks the page
 * and _viewed picks the mount in the detail area. Card presses change these fields and call
 * Refresh, which sets card toggles, visibility and frames and then calls RefreshDetail to fill
 * texts and button states. Refresh runs from _Ready, on GameSession.Mounts.Changed, whenever the
 * window becomes visible and after summon or cage, while _Process calls only RefreshDetail about
 * once a second. Mount pictures are loaded on first use and cached per id in a static dictionary.
 */
using System;
using System.Collections.Generic;
using Godot;
using static DarkStyle;

/// <summary>
/// Dark panel with the three category cards at the top and the mount grid
/// below. Picture, name and summary appear once a mount is unlocked.
/// </summary>
public partial class MountWindow : DarkWindow
{
    /// <summary>
    /// The body's minimum width at _Ready comes from these values: 5 * (68 + 4) - 4 = 356, the
    /// width of five grid cards with gaps between them.
    /// </summary>
    private const int Columns = 5;
    private const float CardWidth = 68;
    private const float CardHeight = 76;
    private const float TopCardWidth = 112;
    private const float TopCardHeight = 118;
    private const float Gap = 4;

    /// <summary>
    /// Frame picture of the mount category card.
    /// </summary>
    private const string CardPicture = "res://assets/ui/mounts/card_mount.png";
    /// <summary>
    /// Index 0 is the mount card, 1 the pet card and 2 the bestiary card, which opens another
    /// window instead of becoming a category.
    /// </summary>
    private readonly Button[] _categories = new Button[3];
    private readonly List<Card> _cards = new();
    private TextureRect _topPicture;
    private Label _topQuestion;
    private Control _mountPage, _detail;
    private Label _petInfo, _name, _bio, _time, _message;
    private ProgressBar _bar;
    private Button _select, _summon, _cage;
    /// <summary>
    /// Only 0 or 1 is ever stored, because a press on card 2 returns before assigning.
    /// </summary>
    private int _category;
    /// <summary>
    /// Id of the mount in the detail area; Refresh replaces it when it is empty or matches no grid
    /// card.
    /// </summary>
    private string _viewed = string.Empty;
    /// <summary>
    /// Seconds collected by _Process; it keeps growing while the window is hidden, so the first
    /// detail update after showing can come at once.
    /// </summary>
    private float _tick;

    /// <summary>
    /// Invoked when the bestiary card is pressed.
    /// </summary>
    public Action OpenBestiary { get; set; }

    /// <summary>
    /// Ties each mount id to its grid button, picture and question mark, so Refresh can toggle them
    /// without walking the grid's children.
    /// </summary>
    private sealed record Card(string Id, Button Button, TextureRect Picture,
            Label Question);

    public override void _Ready()
    {
        VBoxContainer body = BuildDarkLayout(TKeys.Tr("MOUNT_TITLE"),
                Control.LayoutPreset.CenterLeft, false);
        body.CustomMinimumSize = new Vector2(Columns * (CardWidth + Gap) - Gap, 0);
        body.AddChild(BuildCategoryRow());

        _mountPage = new VBoxContainer();
        _mountPage.AddThemeConstantOverride("separation", 6);
        _mountPage.AddChild(BuildMountGrid());
        _detail = BuildDetail();
        _mountPage.AddChild(_detail);
        body.AddChild(_mountPage);

        _petInfo = DarkStyle.Label(TKeys.Tr("MOUNT_NO_PETS"), 13, DarkStyle.Text,
                HorizontalAlignment.Center);
        _petInfo.CustomMinimumSize = new Vector2(0, 120);
        _petInfo.VerticalAlignment = VerticalAlignment.Center;
        body.AddChild(_petInfo);

        _message = DarkStyle.Label(string.Empty, 12, DarkStyle.Gold, HorizontalAlignment.Center);
        _message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        body.AddChild(_message);

        // The matching removal in _ExitTree stops the book from calling Refresh on a window that
        // has left the tree.
        GameSession.Mounts.Changed += Refresh;
        VisibilityChanged += () =>
        {
            // Clearing the message on every show keeps an old cage result from reappearing the
            // next time the window opens.
            if (Visible)
            {
                _message.Text = string.Empty;
                Refresh();
            }
        };
        // Runs only after every field is built; Refresh itself returns early while _name is still
        // null.
        Refresh();
    }

    public override void _ExitTree()
    {
        GameSession.Mounts.Changed -= Refresh;
    }

    /// <summary>
    /// A tick a second updates the riding time without redrawing the grid.
    /// </summary>
    public override void _Process(double delta)
    {
        _tick += (float)delta;
        if (Visible && _tick >= 1)
        {
            // Resetting to zero drops the leftover fraction, so a tick of 1.016 seconds starts the
            // next count at 0, not 0.016.
            _tick = 0;
            RefreshDetail();
        }
    }

    private Control BuildCategoryRow()
    {
        HBoxContainer row = new();
        row.Alignment = BoxContainer.AlignmentMode.Center;
        row.AddThemeConstantOverride("separation", 8);
        string[] titles = { "MOUNT_CARD_MOUNT", "MOUNT_CARD_PET",
                "BESTIARY_TITLE" };
        for (int i = 0; i < _categories.Length; i++)
        {
            // A per-iteration copy: a C# for variable is shared by all iterations, so lambdas
            // capturing i would all see 3 after the loop.
            int index = i;
            Button card = new()
            {
                ToggleMode = true,
                FocusMode = Control.FocusModeEnum.None,
                CustomMinimumSize = new Vector2(TopCardWidth, TopCardHeight),
            };
            Slot(card);
            Label title = DarkStyle.Label(TKeys.Tr(titles[i]), 12,
                    DarkStyle.TitleText, HorizontalAlignment.Center);
            title.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomWide);
            // The title takes the bottom 20 pixels, which is why each frame below uses
            // OffsetBottom -20.
            title.OffsetTop = -20;
            card.AddChild(title);

            if (i == 0)
            {
                /// The frame leaves out the bottom strip that holds the title.
                TextureRect frame = new()
                {
                    Texture = GD.Load<Texture2D>(CardPicture),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                frame.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
                frame.OffsetLeft = frame.OffsetTop = 3;
                frame.OffsetRight = -3;
                frame.OffsetBottom = -20;
                card.AddChild(frame);
                _topPicture = new TextureRect
                {
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                _topPicture.SetAnchorsAndOffsetsPreset(
                        Control.LayoutPreset.BottomRight);
                // A 44 by 44 square in the bottom-right corner (-46 to -2 across, -66 to -22
                // down), sitting 2 pixels above the title strip.
                _topPicture.OffsetLeft = -46;
                _topPicture.OffsetTop = -66;
                _topPicture.OffsetRight = -2;
                _topPicture.OffsetBottom = -22;
                card.AddChild(_topPicture);
                // Built hidden, and Refresh hides it again every time.
                _topQuestion = QuestionMark(1);
                _topQuestion.Visible = false;
                card.AddChild(_topQuestion);
            }
            else
            {
                TextureRect frame = new()
                {
                    Texture = GD.Load<Texture2D>(i == 1
                            ? "res://assets/ui/mounts/card_pet.png"
                            : "res://assets/ui/mounts/card_bestiary.png"),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                frame.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
                frame.OffsetLeft = frame.OffsetTop = 3;
                frame.OffsetRight = -3;
                frame.OffsetBottom = -20;
                card.AddChild(frame);
            }
            card.Pressed += () =>
            {
                // The bestiary card only invokes the callback, which does nothing while
                // OpenBestiary is null; _category stays as it was.
                if (index == 2)
                {
                    OpenBestiary?.Invoke();
                    return;
                }
                _category = index;
                Refresh();
            };
            _categories[i] = card;
            row.AddChild(card);
        }
        return row;
    }

    /// <summary>
    /// Faint question mark shown over a closed mount.
    /// </summary>
    private static Label QuestionMark(int size)
    {
        // White at 18% alpha so the mark stays faint over the card.
        Label mark = DarkStyle.Label("?", size, new Color(1, 1, 1, 0.18f),
                HorizontalAlignment.Center);
        mark.VerticalAlignment = VerticalAlignment.Center;
        mark.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Leaves the title strip free on top cards; grid cards have no title, so BuildMountGrid
        // sets this back to 0.
        mark.OffsetBottom = -20;
        return mark;
    }

    private Control BuildMountGrid()
    {
        GridContainer grid = new() { Columns = Columns };
        grid.AddThemeConstantOverride("h_separation", (int)Gap);
        grid.AddThemeConstantOverride("v_separation", (int)Gap);
        // The grid is built once here, in the order AllMounts returns, and Refresh never adds or
        // removes cards.
        foreach (ItemInfo creature in MountBook.AllMounts())
        {
            string id = creature.Id;
            Button card = new()
            {
                ToggleMode = true,
                FocusMode = Control.FocusModeEnum.None,
                CustomMinimumSize = new Vector2(CardWidth, CardHeight),
                TooltipText = TKeys.Tr(TKeys.MountName(id)),
            };
            // PictureOf returns null when the file does not exist, and then the card shows no
            // picture even when unlocked.
            TextureRect picture = new()
            {
                Texture = PictureOf(id),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            picture.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            picture.OffsetLeft = picture.OffsetTop = 3;
            picture.OffsetRight = picture.OffsetBottom = -3;
            card.AddChild(picture);
            Label questionMark = QuestionMark(30);
            questionMark.OffsetBottom = 0;
            card.AddChild(questionMark);
            // Works for locked mounts too; the detail then shows "?" and the locked hint in place
            // of name and bio.
            card.Pressed += () => { _viewed = id; _message.Text = string.Empty; Refresh(); };
            _cards.Add(new Card(id, card, picture, questionMark));
            grid.AddChild(card);
        }
        return grid;
    }

    private Control BuildDetail()
    {
        VBoxContainer box = new();
        box.AddThemeConstantOverride("separation", 4);
        _name = DarkStyle.Label(string.Empty, 16, DarkStyle.Gold, HorizontalAlignment.Center);
        box.AddChild(_name);
        _bio = DarkStyle.Label(string.Empty, 12, DarkStyle.Text, HorizontalAlignment.Center);
        _bio.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _bio.CustomMinimumSize = new Vector2(0, 50);
        box.AddChild(_bio);
        _time = DarkStyle.Label(string.Empty, 12, DarkStyle.Text, HorizontalAlignment.Center);
        _time.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(_time);
        // MaxValue 100 matches the percentage of a week that RefreshDetail computes.
        _bar = new ProgressBar { ShowPercentage = false,
                MaxValue = 100, CustomMinimumSize = new Vector2(0, 8),
                MouseFilter = Control.MouseFilterEnum.Ignore };
        _bar.AddThemeStyleboxOverride("background", Flat(
                new Color(0.04f, 0.04f, 0.05f), new Color(0.20f, 0.19f, 0.18f)));
        _bar.AddThemeStyleboxOverride("fill", Flat(
                new Color("c9a24e"), new Color("c9a24e")));
        box.AddChild(_bar);
        HBoxContainer buttons = new();
        buttons.AddThemeConstantOverride("separation", 6);
        // Button texts stay empty here and are filled in by RefreshDetail.
        _select = ActionButton(buttons, OnSelect);
        _summon = ActionButton(buttons, OnSummon);
        _cage = ActionButton(buttons, OnCage);
        box.AddChild(buttons);
        return box;
    }

    private static Button ActionButton(Container parent, Action action)
    {
        Button button = new()
        {
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 36),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        DarkStyle.Button(button, 12);
        ClickFlash.Attach(button);
        button.Pressed += action;
        parent.AddChild(button);
        return button;
    }

    /// <summary>
    /// Unlike OnSummon and OnCage, this handler does not call Refresh after acting.
    /// </summary>
    private void OnSelect() => MountActions.Select(_viewed);

    private void OnSummon()
    {
        Player player = Player.Current;
        // With no current player or a locked mount the press does nothing.
        if (player is null || !GameSession.Mounts.IsUnlocked(_viewed)) return;
        // Works as a toggle: when this mount is already out it is dismissed; otherwise it is first
        // made the chosen mount and then called.
        if (player.MountId == _viewed) player.DismissMount();
        else
        {
            GameSession.Mounts.Choose(_viewed);
            player.CallMount(_viewed);
        }
        Refresh();
    }

    private void OnCage()
    {
        // Cage returns the text to show, so its result stays visible in the gold message line
        // until a card press or the next show clears it.
        _message.Text = MountActions.Cage(_viewed);
        Refresh();
    }

    private void Refresh()
    {
        // Guards calls that arrive before BuildDetail has created the labels.
        if (_name is null) return;
        MountBook book = GameSession.Mounts;
        // SetPressedNoSignal sets the toggle state without emitting the toggle signal, so syncing
        // the cards does not trigger their handlers.
        for (int i = 0; i < _categories.Length; i++)
            _categories[i].SetPressedNoSignal(i == _category);
        /// The chosen mount goes to the top card.
        _topPicture.Texture = book.Selected.Length > 0
                ? PictureOf(book.Selected) : null;
        _topQuestion.Visible = false;
        // Category 0 shows the mount page and category 1 the pet note; these two are the only
        // values _category takes.
        _mountPage.Visible = _category == 0;
        _petInfo.Visible = _category == 1;

        /// The chosen mount, else the first card, is shown until the player
        /// picks a card to look at.
        if (_viewed.Length == 0 || _cards.TrueForAll(card => card.Id != _viewed))
            _viewed = book.Selected.Length > 0 ? book.Selected
                    : _cards.Count > 0 ? _cards[0].Id : string.Empty;

        // For each card: pressed if viewed, picture if unlocked and question mark if not, gold
        // frame if it is the chosen mount.
        foreach (Card card in _cards)
        {
            bool unlocked = book.IsUnlocked(card.Id);
            card.Button.SetPressedNoSignal(card.Id == _viewed);
            card.Picture.Visible = unlocked;
            card.Question.Visible = !unlocked;
            SelectedFrame(card.Button, card.Id == book.Selected);
        }
        RefreshDetail();
    }

    private void RefreshDetail()
    {
        // With no cards and no chosen mount, _viewed stays empty and the detail keeps its last
        // texts.
        if (_name is null || _viewed.Length == 0) return;
        MountBook book = GameSession.Mounts;
        bool unlocked = book.IsUnlocked(_viewed);
        bool chosen = book.Selected == _viewed;
        _name.Text = unlocked ? TKeys.Tr(TKeys.MountName(_viewed)) : "?";
        _bio.Text = unlocked ? TKeys.Tr(TKeys.MountBio(_viewed))
                : TKeys.Tr("MOUNT_LOCKED_HINT");
        // The cast drops fractional seconds; 90061 seconds gives 90061 / 86400 = 1 day, 3661 /
        // 3600 = 1 hour and 61 / 60 = 1 minute.
        long time = (long)book.SecondsLeft(_viewed);
        // Locked mounts get no time text; an unlocked one that CanRide rejects gets the no-time
        // note on a second line.
        _time.Text = unlocked ? string.Format(TKeys.Tr("MOUNT_TIME_FORMAT"),
                time / 86400, time % 86400 / 3600, time % 3600 / 60)
                + (book.CanRide(_viewed) ? string.Empty
                        : "\n" + TKeys.Tr("MOUNT_NO_TIME")) : string.Empty;
        // Value is computed below; 302400 seconds left gives 302400 * 100 / 604800 = 50, and
        // anything above a week is clamped by the bar at 100.
        _bar.Visible = unlocked;
        /// The bar shows the time left, a whole week at full.
        _bar.Value = book.SecondsLeft(_viewed) * 100d / (7 * 24 * 3600);

        Player player = Player.Current;
        // True when the player currently has the viewed mount out.
        bool onHer = player is not null && player.MountId == _viewed;
        _select.Text = TKeys.Tr(chosen ? "MOUNT_DESELECT" : "MOUNT_SELECT");
        _summon.Text = TKeys.Tr(onHer ? "MOUNT_DISMISS" : "MOUNT_SUMMON");
        _cage.Text = TKeys.Tr("MOUNT_CAGE");
        _select.Disabled = !unlocked;
        // While riding, summon is disabled even for the mount being ridden, so dismissing from
        // here is possible only when not riding.
        _summon.Disabled = !unlocked || player is null || player.Riding;
        // Caging is blocked only while the player is riding this very mount; a locked mount also
        // blocks it.
        _cage.Disabled = !unlocked || (player is not null && player.Riding && onHer);
    }

    /// <summary>
    /// Called for every card on each Refresh; a selected card gets one shared gold StyleBoxFlat for
    /// its normal, hover, pressed and hover_pressed states.
    /// </summary>
    private static void SelectedFrame(Button button, bool selected)
    {
        Slot(button);
        if (!selected) return;
        StyleBoxFlat frame = Flat(new Color(0.12f, 0.10f, 0.06f),
                new Color("ffd24a"), 2);
        foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed" })
            button.AddThemeStyleboxOverride(state, frame);
    }

    /// <summary>
    /// Border width defaults to 1 and corners are always rounded by 2 pixels.
    /// </summary>
    private static StyleBoxFlat Flat(Color background, Color border, int width = 1)
    {
        StyleBoxFlat box = new() { BgColor = background, BorderColor = border };
        box.SetBorderWidthAll(width);
        box.SetCornerRadiusAll(2);
        return box;
    }

    /// <summary>
    /// Static, so every MountWindow shares it; ids without a file are stored as null and are not
    /// looked up again.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Pictures = new();

    private static Texture2D PictureOf(string id)
    {
        if (!Pictures.TryGetValue(id, out Texture2D texture))
        {
            string path = "res://assets/ui/mounts/" + id + ".png";
            // Checking Exists first avoids calling GD.Load on a path with no file.
            texture = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
            Pictures[id] = texture;
        }
        return texture;
    }
}
