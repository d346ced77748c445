/*
 * Builds a full-screen picker with one server row, six channel rows, a welcome and load panel and
 * four action buttons, then paints them all from the status held in GameSession. _Ready builds the
 * widgets, restores the last channel from the settings file, paints once from whatever status is
 * already known, and starts an async status fetch that repaints when it finishes. Clicks,
 * double-clicks and the up/down keys all change the channel through Select, which clamps the index
 * and calls Refresh. Refresh works out each row's load colour and whether entering is allowed.
 * Enter stores the one-based channel, raises Entered and frees the screen; logout raises LoggedOut
 * after the server call.
 */
using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Server / channel picker shown between login and character select.
/// Holds the server frame, Server / Channel labels, a glowing enter button
/// leading into character selection, and the logout, refresh and exit
/// buttons. Rows and the right panel are hand-built with the template
/// coordinates.
/// </summary>
public partial class ServerSelectScreen : Control
{
    /// <summary>
    /// The settings file and section that hold the last chosen channel as a one-based number.
    /// </summary>
    private const string SettingsPath = "user://settings.cfg";
    private const string Section = "login";
    /// <summary>
    /// Every coordinate in this class is given in this 2000 by 1116 template space.
    /// </summary>
    private const float TemplateWidth = 2000f;
    private const float TemplateHeight = 1116f;

    // Server row and channel-row geometry in template pixels.
    private const float ServerRowY = 410f;
    /// <summary>
    /// Channel row i is centred at 425 + 72 * i, so the sixth row (i = 5) sits at 785.
    /// </summary>
    private const float ChannelFirstY = 425f;
    private const float ChannelPitch = 72f;

    private TemplateScale _t;
    private readonly List<ChannelRow> _channels = new();
    /// <summary>
    /// Zero-based index of the chosen channel, kept within 0..5 by Select and the clamp in _Ready;
    /// it is shown and stored as _selected + 1.
    /// </summary>
    private int _selected;
    private Label _infoText;
    private Label _loadLabel;
    private ProgressBar _loadBar;
    private Label _hint;
    private Label _serverName;
    private StatusDot _serverDot;
    private Button _enter;

    private static readonly Color Ink = new("3a2a18");
    private static readonly Color Cream = new("f2e2c0");

    /// <summary>
    /// Holds the widgets of one channel so Refresh can swap the normal and lit sprites and rewrite
    /// the texts and dot without searching the tree.
    /// </summary>
    private sealed class ChannelRow
    {
        /// <summary>
        /// The Normal, Selected and shine sprites are added under this holder; the labels, dot and
        /// click button are added to the screen itself.
        /// </summary>
        public Control Holder;
        public TextureRect Normal;
        public TextureRect Selected;
        public Label Name;
        public Label Count;
        public StatusDot Dot;
    }

    /// <summary>
    /// Both events are raised just before the screen queues itself for freeing.
    /// </summary>
    public event Action Entered;
    public event Action LoggedOut;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // The selectors must swallow clicks so the world below cannot be
        // clicked through while one is open.
        MouseFilter = MouseFilterEnum.Stop;
        ZIndex = 90;

        _t = new TemplateScale(GetViewportRect().Size, new Vector2(TemplateWidth, TemplateHeight));

        // Frame background for the whole picker.
        AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/ui/login/server_frame.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            Position = _t.P(0f, 0f),
            Size = _t.Z(TemplateWidth, TemplateHeight),
            MouseFilter = MouseFilterEnum.Ignore,
        });

        BuildServerList();
        BuildChannelList();
        BuildInfoPanels();
        BuildButtons();

        // Restore the last chosen channel.
        var cfg = new ConfigFile();
        // A failed load falls back to 1, and so does a missing key.
        int saved = cfg.Load(SettingsPath) == Error.Ok ? (int)cfg.GetValue(Section, "channel", 1) : 1;
        // OBVERIO_CHANNEL is a screenshot/testing hook, not a user setting.
        int forced = int.TryParse(DebugEnv.Get("OBVERIO_CHANNEL"), out int fc) ? fc : saved;
        // Clamps the one-based number into 1..6 before converting it: a stored 9 becomes index 5,
        // and 0 becomes index 0.
        _selected = Mathf.Clamp(forced, 1, 6) - 1;
        // Paints at once from the current GameSession values; the fetch result is discarded and
        // repaints later through RefreshStatusAsync.
        Refresh();
        _ = RefreshStatusAsync();

        // Testing hooks move on to character selection on their own.
        if (DebugEnv.Get("OBVERIO_CONTINUE") == "1" || DebugEnv.Get("OBVERIO_ONLINE").Length > 0 ||
            DebugEnv.Get("OBVERIO_CHANNEL").Length > 0)
            GetTree().CreateTimer(0.4).Timeout += Enter;
    }

    // --- construction -------------------------------------------------------

    private Label MakeLabel(string text, Rect2 rect, int size, Color color,
        HorizontalAlignment align = HorizontalAlignment.Center, bool outline = true)
    {
        // MakeLabel adds the label to this screen itself and returns it, so callers only keep the
        // ones they rewrite later.
        var label = new Label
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
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        if (outline)
        {
            label.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
            label.AddThemeConstantOverride("outline_size", 3);
        }
        AddChild(label);
        return label;
    }

    /// <summary>
    /// Sprite does not add the rect to the tree; the caller parents it. The top edge is centerY
    /// minus half the height, so the server row at 410 with height 90 starts at 365.
    /// </summary>
    private TextureRect Sprite(string name, float x, float centerY, float width, float height)
    {
        return new TextureRect
        {
            Texture = GD.Load<Texture2D>($"res://assets/ui/login/{name}.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            Position = _t.P(x, centerY - height / 2f),
            Size = _t.Z(width, height),
            MouseFilter = MouseFilterEnum.Ignore,
        };
    }

    private void BuildServerList()
    {
        // "Choose server"
        MakeLabel(TKeys.Tr("SERVER_TITLE"), _t.R(468f, 306f, 367f, 48f), 13,
            GlowButton.Gold, HorizontalAlignment.Center);

        // The single Obverio server row with the green status stamp.
        Control serverHolder = new() { Position = Vector2.Zero, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(serverHolder);
        var rowNormal = Sprite("server_row", 357f, ServerRowY, 415f, 90f);
        // The three server sprites share one position, so the order they are added sets which one
        // draws on top.
        var rowLit = Sprite("server_row_selected", 357f, ServerRowY, 415f, 90f);
        var rowHover = Sprite("server_row_hover", 357f, ServerRowY, 415f, 95f);
        // The hover sprite starts fully transparent and is handed to GlowButton.Shine with the row
        // button.
        rowHover.Modulate = new Color(1f, 1f, 1f, 0f);
        serverHolder.AddChild(rowNormal);
        serverHolder.AddChild(rowHover);
        // Added last, the lit sprite draws over the normal and hover sprites.
        serverHolder.AddChild(rowLit);

        var serverRowButton = new Button
        {
            Flat = true,
            Position = _t.P(372f, 375f),
            Size = _t.Z(385f, 70f),
            FocusMode = FocusModeEnum.None,
        };
        // The same empty style is set for every button state, so the button draws nothing and only
        // the sprites underneath show.
        var empty = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
            serverRowButton.AddThemeStyleboxOverride(state, empty);
        AddChild(serverRowButton);
        GlowButton.Shine(serverRowButton, rowHover, 0.9f, 0f);
        serverRowButton.Pressed += () => { };

        _serverName = MakeLabel(string.Empty, _t.R(422f, 380f, 250f, 60f), 13, Cream,
            HorizontalAlignment.Left);
        _serverDot = new StatusDot { Position = _t.P(692f, 398f), Size = _t.Z(24f, 24f) };
        AddChild(_serverDot);
    }

    private void BuildChannelList()
    {
        // "Choose the channel"
        MakeLabel(TKeys.Tr("CHANNEL_TITLE"), _t.R(1060f, 300f, 330f, 46f), 13,
            GlowButton.Gold, HorizontalAlignment.Center);

        for (int i = 0; i < 6; i++)
        {
            // The for loop shares one variable across iterations, so each closure needs its own
            // copy; capturing i directly would give every row the value 6.
            int index = i;
            float centerY = ChannelFirstY + ChannelPitch * i;

            var row = new ChannelRow { Holder = new Control { MouseFilter = MouseFilterEnum.Ignore } };
            AddChild(row.Holder);

            row.Normal = Sprite("channel_row", 1052f, centerY, 332f, 76f);
            var lit = Sprite("channel_row_selected", 1052f, centerY, 332f, 84f);
            // A second copy of the row sprite, drawn with additive blending and starting fully
            // transparent, serves as the glow handed to GlowButton.Shine.
            var shine = Sprite("channel_row", 1052f, centerY, 332f, 76f);
            shine.Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
            shine.Modulate = new Color(1f, 1f, 1f, 0f);
            row.Holder.AddChild(row.Normal);
            row.Holder.AddChild(row.Selected = lit);
            row.Holder.AddChild(shine);

            // The dot is placed 11 pixels above the row centre, so its 22-pixel height is centred
            // on the row.
            row.Dot = new StatusDot { Position = _t.P(1103f, centerY - 11f), Size = _t.Z(22f, 22f) };
            row.Name = MakeLabel(string.Empty, _t.R(1135f, centerY - 24f, 130f, 48f), 11, Cream,
                HorizontalAlignment.Left);
            row.Count = MakeLabel(string.Empty, _t.R(1255f, centerY - 24f, 105f, 48f), 10,
                new Color("c9b78d"), HorizontalAlignment.Right);
            AddChild(row.Dot);

            var rowButton = new Button
            {
                Flat = true,
                Position = _t.P(1062f, centerY - 30f),
                Size = _t.Z(312f, 60f),
                FocusMode = FocusModeEnum.None,
            };
            var empty = new StyleBoxEmpty();
            foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
                rowButton.AddThemeStyleboxOverride(state, empty);
            // The button is added after the row's sprites, dot and labels, so it draws on top of
            // them and can take the mouse.
            AddChild(rowButton);
            GlowButton.Shine(rowButton, shine, 0.55f, 0.18f);
            rowButton.Pressed += () => Select(index);
            // Double-click picks the channel and moves on in one step.
            rowButton.GuiInput += @event =>
            {
                // A double-click selects the row, but Enter still returns early when entering is
                // disabled.
                if (@event is InputEventMouseButton mb && mb.DoubleClick &&
                    mb.ButtonIndex == MouseButton.Left)
                {
                    Select(index);
                    Enter();
                }
            };

            _channels.Add(row);
        }
    }

    private void BuildInfoPanels()
    {
        // Welcome panel: the text sits plainly over the parchment.
        _infoText = MakeLabel(string.Empty, _t.R(1440f, 332f, 225f, 162f), 11, Ink,
            HorizontalAlignment.Center, outline: false);

        // Load panel.
        _loadLabel = MakeLabel(string.Empty, _t.R(1433f, 514f, 234f, 30f), 10, Cream,
            HorizontalAlignment.Center);
        // Load is shown as a value from 0 to 100, filled from the selected channel's fraction in
        // Refresh.
        _loadBar = new ProgressBar { Position = _t.P(1433f, 551f), Size = _t.Z(234f, 18f) };
        _loadBar.MinValue = 0; _loadBar.MaxValue = 100; _loadBar.ShowPercentage = false;
        _loadBar.MouseFilter = MouseFilterEnum.Ignore;
        var back = new StyleBoxFlat { BgColor = new Color(0.04f, 0.04f, 0.05f), BorderColor = new Color("6b5632") };
        back.SetBorderWidthAll(1);
        _loadBar.AddThemeStyleboxOverride("background", back);
        AddChild(_loadBar);

        _hint = MakeLabel(TKeys.Tr("SERVER_HINT"), _t.R(1440f, 632f, 225f, 186f), 10, Ink,
            HorizontalAlignment.Center, outline: false);
    }

    private void BuildButtons()
    {
        // Each button colour is a separate texture loaded by name.
        Texture2D Glow(string name) => GD.Load<Texture2D>($"res://assets/ui/login/button_{name}.jpg");

        // Logout.
        GlowButton.Create(this, _t.R(545f, 990f, 225f, 52f), _t.R(532f, 984f, 250f, 62f),
            Glow("grey"), TKeys.Tr("LOGIN_LOGOUT"), 11, async () =>
            {
                // The logout call is awaited before LoggedOut fires and the screen frees itself.
                await ServerClient.LogoutAsync();
                LoggedOut?.Invoke();
                QueueFree();
            });

        // Enter character selection — the big glowing enter button.
        _enter = GlowButton.Create(this, _t.R(830f, 968f, 345f, 78f), _t.R(812f, 958f, 380f, 94f),
            Glow("orange"), TKeys.Tr("SERVER_ENTER"), 14, Enter);

        // Refresh server status.
        GlowButton.Create(this, _t.R(1235f, 990f, 225f, 52f), _t.R(1222f, 984f, 250f, 62f),
            Glow("blue"), TKeys.Tr("SERVER_REFRESH"), 11, () => _ = RefreshStatusAsync());

        // Exit.
        GlowButton.Create(this, _t.R(1520f, 990f, 205f, 52f), _t.R(1508f, 984f, 230f, 62f),
            Glow("red"), TKeys.Tr("MENU_QUIT"), 11, () => GetTree().Quit());
    }

    /// <summary>
    /// The await can finish after Enter or logout has freed the screen, so Refresh runs only while
    /// the node is still in the tree.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshStatusAsync()
    {
        await ServerClient.FetchStatusAsync();
        if (IsInsideTree()) Refresh();
    }

    private void Select(int index)
    {
        // Clamping stops at the ends without wrapping, so pressing up on the first channel keeps
        // index 0.
        _selected = Mathf.Clamp(index, 0, 5);
        Refresh();
    }

    public override void _Input(InputEvent @event)
    {
        // Each handled key is marked as handled on the viewport, so it does not pass on to other
        // nodes.
        if (@event.IsActionPressed("ui_down")) { Select(_selected + 1); GetViewport().SetInputAsHandled(); }
        else if (@event.IsActionPressed("ui_up")) { Select(_selected - 1); GetViewport().SetInputAsHandled(); }
        else if (@event.IsActionPressed("ui_accept") ||
                 (@event is InputEventKey key && key.Pressed &&
                  (key.Keycode == Key.Enter || key.Keycode == Key.KpEnter)))
        { Enter(); GetViewport().SetInputAsHandled(); }
    }

    /// <summary>
    /// Maps a load fraction to a colour at 0.4, 0.75 and 1.0: 30 of 100 players is green, 80 of 100
    /// is orange, and 100 or more is red.
    /// </summary>
    private static Color LoadColor(float fraction)
    {
        if (fraction < 0.4f) return new Color("46d246");   // green
        if (fraction < 0.75f) return new Color("f0cf2c");  // yellow
        if (fraction < 1.0f) return new Color("f08a1c");   // orange
        return new Color("e0382c");                        // red
    }

    private void Refresh()
    {
        // Capacity is floored at 1 so the divisions below cannot divide by zero when the session
        // reports 0.
        int capacity = Mathf.Max(1, GameSession.ChannelCapacity);
        // The server counts as reachable only when a server name has been received.
        bool reachable = GameSession.ServerName != null;

        // With no name yet, a fixed fallback name is shown and every dot is grey.
        _serverName.Text = GameSession.ServerName ?? "Obverio";
        _serverDot.DotColor = reachable ? new Color("46d246") : new Color("7a7a7a");

        for (int i = 0; i < _channels.Count; i++)
        {
            var row = _channels[i];
            // Channels beyond the end of the player array count as empty instead of throwing.
            int count = GameSession.ChannelPlayers.Length > i ? GameSession.ChannelPlayers[i] : 0;
            float fraction = (float)count / capacity;
            row.Selected.Visible = i == _selected;
            row.Normal.Visible = i != _selected;
            row.Name.Text = $"{TKeys.Tr("CHANNEL_TITLE")} {i + 1}";
            // The full marker appears once the count reaches capacity, matching the check that
            // disables the enter button.
            row.Count.Text = count >= capacity ? TKeys.Tr("CHANNEL_FULL") : string.Empty;
            row.Dot.DotColor = reachable ? LoadColor(fraction) : new Color("7a7a7a");
        }

        int selCount = GameSession.ChannelPlayers.Length > _selected
            ? GameSession.ChannelPlayers[_selected] : 0;
        float selFraction = (float)selCount / capacity;

        _infoText.Text = reachable
            ? $"{GameSession.ServerName}\n{TKeys.Tr("CHANNEL_TITLE")} {_selected + 1}"
            : TKeys.Tr("SERVER_UNREACHABLE");
        // The percentage is capped at 100 for display, while LoadColor gets the uncapped fraction,
        // which is red either way.
        _loadLabel.Text = $"{TKeys.Tr("SERVER_LOAD")}  {Mathf.RoundToInt(Mathf.Min(selFraction, 1f) * 100f)} %";
        _loadBar.Value = Mathf.Min(selFraction, 1f) * 100f;
        // A new fill style is set on every refresh to recolour the bar.
        var fill = new StyleBoxFlat { BgColor = LoadColor(selFraction) };
        _loadBar.AddThemeStyleboxOverride("fill", fill);
        // Entering is blocked when the server is unreachable or the selected channel is full; with
        // capacity 100 and 100 players the button is disabled.
        _enter.Disabled = !reachable || selCount >= capacity;
    }

    private void Enter()
    {
        // The button, Enter key and double-click all come through here, so the disabled state
        // stops each of them unless OBVERIO_CHANNEL is set.
        if (_enter.Disabled && DebugEnv.Get("OBVERIO_CHANNEL").Length == 0) return;
        // ChannelSwitcher gets the one-based channel number, the same numbering the settings file
        // uses.
        ChannelSwitcher.Remember(_selected + 1);
        Entered?.Invoke();
        QueueFree();
    }
}
