/*
 * Builds a bottom-left chat HUD that shows the shared chat log, takes typed lines and routes them
 * to channels, commands or the network. _Ready builds an expanded panel (log over an input row), a
 * bar holding a preview label, a floating toggle button placed under the parent node, and a
 * compact feed column. It then replays GameSession.Chat.Messages into the log and subscribes to
 * Added for new ones. SetExpanded is the single switch between panel and bar; on PC the panel is
 * forced open unless compact mode is on. Box size and the compact choice are saved to one settings
 * file section and read back on start.
 */
using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Chat box: a log over an edit field, or in compact mode a fading feed of fresh messages above the bar.
/// </summary>
public partial class ChatBox : VBoxContainer
{
    /// <summary>
    /// At most this many feed lines are kept; AddFeed frees the oldest first, so a fifth message
    /// removes the first.
    /// </summary>
    private const int FeedLines = 4;

    /// <summary>
    /// A feed line lives FeedSeconds + FeedFade = 10.5 s; it stays opaque until its last 1.5 s,
    /// then its alpha falls linearly to zero in TickFeed.
    /// </summary>
    private const float FeedSeconds = 9f;
    private const float FeedFade = 1.5f;
    /// <summary>
    /// Key inside the "chat" section of the settings file, next to the "width" and "log_height"
    /// keys.
    /// </summary>
    private const string CompactKey = "compact";

    private VBoxContainer _feed;
    private Button _compactButton;
    private bool _compact;

    /// <summary>
    /// Left inset from the screen edge; the right offset is always Margin + _width.
    /// </summary>
    private const float Margin = 12f;
    private const float BoxWidth = 380f;
    private const float LogHeight = 120f;
    /// <summary>
    /// Width and log height are clamped to these ranges both when loading and when dragging;
    /// dragging is also capped by the viewport.
    /// </summary>
    private const float MinWidth = 260f;
    private const float MaxWidth = 700f;
    private const float MinLogHeight = 70f;
    private const float MaxLogHeight = 400f;
    private const float GripSize = 44f;
    /// <summary>
    /// Shared by the size and compact settings; each save loads the file first so the other keys in
    /// it survive.
    /// </summary>
    private const string SettingsPath = "user://settings.cfg";
    private const string ConfigSection = "chat";
    private const float PreviewSeconds = 3f;
    private const float FadeSeconds = 0.5f;
    private const string IconPath = "res://assets/icons/chat.svg";

    private PanelContainer _full;
    private RichTextLabel _log;
    private LineEdit _input;
    private Label _preview;
    private HBoxContainer _bar;
    private Button _toggle;
    private float _previewTimer;
    private bool _dragging;
    private Vector2 _dragStartMouse;
    private Vector2 _dragStartSize;
    /// <summary>
    /// Frame of the last submit; _Process skips refocusing and auto-collapse in that frame, so a
    /// chat_focus press seen in the submit frame cannot reopen the field that was just released.
    /// </summary>
    private ulong _submitFrame;
    private const float PcInputHeight = 30f;
    private ChatChannelButton _channel;
    private StyleBoxFlat _logBack;

    /// <summary>
    /// Ordered oldest first, matching the order of the labels inside _feed.
    /// </summary>
    private readonly List<FeedEntry> _feedEntries = new();
    /// <summary>
    /// Defaults, replaced by LoadSize when the settings file loads.
    /// </summary>
    private float _width = BoxWidth;
    private float _logHeight = LogHeight;

    /// <summary>
    /// The same StyleBoxFlat instance stays on the log, so the focus handlers recolor the log just
    /// by changing its BgColor.
    /// </summary>
    private static readonly Color LogBackIdle = new Color(0f, 0f, 0f, 0.22f);
    private static readonly Color LogBackFocus = new Color(0f, 0f, 0f, 0.5f);

    public bool Compact => _compact;

    /// <summary>
    /// A missing or unreadable file leaves _compact at false.
    /// </summary>
    private void LoadCompact()
    {
        var config = new ConfigFile();
        if (config.Load(SettingsPath) == Error.Ok)
            _compact = (bool)config.GetValue(ConfigSection, CompactKey, false);
    }

    /// <summary>
    /// The result of Load is ignored: if the file is missing, a new config holding only this key is
    /// written.
    /// </summary>
    private void SaveCompact()
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        config.SetValue(ConfigSection, CompactKey, _compact);
        config.Save(SettingsPath);
    }

    /// <summary>
    /// Must run after BuildBar, because it reads the bar's index; placing the feed at that index
    /// puts it directly above the bar in this VBox.
    /// </summary>
    private void BuildCompact()
    {
        _feed = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _feed.AddThemeConstantOverride("separation", 2);
        AddChild(_feed);
        MoveChild(_feed, _bar.GetIndex());

        _compactButton = MakeCompactButton("▾");
        _bar.AddChild(_compactButton);
        _bar.MoveChild(_compactButton, 0);
    }

    /// <summary>
    /// Every button made here toggles compact mode; BuildHideButton uses it too, so the input row's
    /// hide button on PC is the same compact switch.
    /// </summary>
    private Button MakeCompactButton(string symbol)
    {
        var button = new Button { Text = symbol, CustomMinimumSize = new Vector2(GripSize, GripSize), FocusMode = Control.FocusModeEnum.None, TooltipText = TKeys.Tr("CHAT_COMPACT_TOGGLE") };
        UiStyle.Slot(button);
        button.Pressed += () => SetCompact(!_compact);
        return button;
    }

    private Button BuildHideButton() => MakeCompactButton("▾");

    /// <summary>
    /// An unchanged value returns early, so nothing is saved again.
    /// </summary>
    public void SetCompact(bool compact)
    {
        if (_compact == compact) return;
        _compact = compact;
        SaveCompact();
        // SetExpanded with the current visibility reapplies PcForcesFull. On PC, turning compact
        // on keeps the panel open, and _Process collapses it once the field has no focus; turning
        // compact off forces the panel open.
        if (_compact) _input.ReleaseFocus();
        SetExpanded(_full.Visible);
    }

    /// <summary>On PC the full log stays open unless the player chose compact mode.</summary>
    private bool PcForcesFull => !TouchUi.Active && !_compact;

    /// <summary>
    /// band is true while the bar shows instead of the panel. The feed only shows in that state and
    /// only with entries; opening the panel clears the feed, so old lines do not come back on
    /// collapse.
    /// </summary>
    private void UpdateCompactVisuals()
    {
        var band = !_full.Visible;
        _feed.Visible = band && _feedEntries.Count > 0;
        _compactButton.Visible = !TouchUi.Active && _compact;
        if (!band) ClearFeed();
    }

    private void ClearFeed()
    {
        // QueueFree frees the labels at the end of the frame; the list is emptied at once.
        foreach (var entry in _feedEntries) entry.Label.QueueFree();
        _feedEntries.Clear();
    }

    private void AddFeed(string text, Color color)
    {
        // While the full log is open the message is already visible there, so no feed line is
        // made.
        if (_full.Visible) return;

        var label = new Label
        {
            Text = text,
            ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(_width - 8, 0),
        };
        label.AddThemeFontSizeOverride("font_size", TouchUi.Active ? Mathf.Max(15, (int)TouchUi.Mm(2.3f)) : 13);
        label.AddThemeColorOverride("font_color", color);
        label.AddThemeColorOverride("font_outline_color", Colors.Black);
        label.AddThemeConstantOverride("outline_size", 5);
        _feed.AddChild(label);

        // If the list grows past FeedLines, the oldest label is freed and its entry removed until
        // FeedLines remain.
        _feedEntries.Add(new FeedEntry { Label = label, Time = FeedSeconds + FeedFade });
        while (_feedEntries.Count > FeedLines)
        {
            _feedEntries[0].Label.QueueFree();
            _feedEntries.RemoveAt(0);
        }

        _feed.Visible = true;
        // The box grows upward from a fixed bottom, so each added line needs a new top offset.
        Relayout();
    }

    private void TickFeed(float delta)
    {
        // Walks backwards so RemoveAt does not skip the entry that follows a removed one.
        if (_feedEntries.Count == 0) return;

        var expired = false;
        for (var i = _feedEntries.Count - 1; i >= 0; i--)
        {
            var entry = _feedEntries[i];
            entry.Time -= delta;
            if (entry.Time <= 0f)
            {
                entry.Label.QueueFree();
                _feedEntries.RemoveAt(i);
                expired = true;
            }
            else
            {
                // Alpha is remaining time over FeedFade, clamped: 0.75 s left gives 0.5, and
                // anything above 1.5 s gives 1.
                entry.Label.Modulate = new Color(1f, 1f, 1f, Mathf.Clamp(entry.Time / FeedFade, 0f, 1f));
            }
        }

        // Visibility and layout are only recomputed when a line expired, not on every frame.
        if (expired)
        {
            _feed.Visible = _feedEntries.Count > 0 && !_full.Visible;
            Relayout();
        }
    }
    /// <summary>
    /// A class rather than a struct, so entry.Time -= delta in TickFeed changes the stored entry
    /// and not a copy.
    /// </summary>
    private sealed class FeedEntry
    {
        public Label Label;
        public float Time;
    }

    /// <summary>How far the touch toggle keeps off the bottom edge.</summary>
    private static float ToggleBottom => TouchUi.Active ? 6 : 64;

    /// <summary>How far the panel keeps off the bottom edge; on touch it sits above the toggle.</summary>
    private static float BottomOffset => TouchUi.Active ? ToggleBottom + ButtonSize + 8 : 64;

    /// <summary>Touch uses a thumb-sized target; PC keeps 48.</summary>
    private static float ButtonSize => TouchUi.Active ? TouchUi.Target : 48;

    /// <summary>
    /// Set in _Ready and cleared in _ExitTree, but only if it still points at this box.
    /// </summary>
    public static ChatBox Instance { get; private set; }

    public void Prefill(string text)
    {
        // The edit field lives inside the panel, so the box is expanded before focusing it; the
        // caret then goes to the end of the prefilled text.
        SetExpanded(true);
        _input.Text = text;
        _input.GrabFocus();
        _input.CaretColumn = text.Length;
    }

    public bool InputFocused => _input.HasFocus();
    /// <summary>
    /// On PC the panel is often forced open, so there "expanded" means the edit field has focus.
    /// </summary>
    public bool IsExpanded => TouchUi.Active ? _full.Visible : _input.HasFocus();

    public override void _Ready()
    {
        Instance = this;
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 6);
        // Anchored bottom-left and growing upward; width is the only user resize (see Relayout()).
        SetAnchorsPreset(LayoutPreset.BottomLeft);
        GrowHorizontal = GrowDirection.End;
        GrowVertical = GrowDirection.Begin;
        OffsetLeft = Margin;
        OffsetTop = -BottomOffset;
        OffsetBottom = -BottomOffset;
        // LoadSize runs before BuildFull, because BuildFull sizes the log from _logHeight.
        LoadSize();
        LoadCompact();

        BuildFull();
        AddChild(BuildBar());
        // Order matters: BuildCompact needs _bar from BuildBar, and ApplyTouchSizes may widen
        // _width before ApplySize uses it.
        BuildCompact();

        ApplyTouchSizes();
        SetExpanded(false);
        ApplySize();

        // History is replayed through Append rather than OnAdded, so old messages reach the log
        // but never the feed.
        foreach (var message in GameSession.Chat.Messages)
            Append(message);
        GameSession.Chat.Added += OnAdded;
    }

    public override void _ExitTree()
    {
        // The chat event source outlives this node, so the handler is removed here.
        GameSession.Chat.Added -= OnAdded;
        GameInput.Blocked = false;                    // never leave movement blocked behind us
        if (Instance == this) Instance = null;
        // The toggle is parented to our parent, not to us — so do not leave it behind when the world goes.
        if (_toggle is not null && GodotObject.IsInstanceValid(_toggle)) _toggle.QueueFree();
    }

    public override void _Process(double delta)
    {
        // Opens and focuses the field on chat_focus, except when it already has focus or a line
        // was submitted in this frame.
        if (Input.IsActionJustPressed("chat_focus") && !_input.HasFocus() && Engine.GetProcessFrames() != _submitFrame)
        {
            SetExpanded(true);
            _input.GrabFocus();
        }

        if (Input.IsActionJustPressed("toggle_chat_compact"))
        {
            // The same action toggles the panel on touch and toggles compact mode on PC.
            if (TouchUi.Active) ToggleExpanded(); else SetCompact(!_compact);
        }

        // In PC compact mode the panel closes as soon as the field loses focus, except in the
        // frame of a submit.
        if (_compact && !TouchUi.Active && _full.Visible && !_input.HasFocus()
            && Engine.GetProcessFrames() != _submitFrame)
            SetExpanded(false);

        TickFeed((float)delta);

        // The grip sets _dragging on press and clears it on release; in between the size follows
        // the mouse every frame.
        if (_dragging) UpdateDrag();

        if (_previewTimer > 0)
        {
            _previewTimer -= (float)delta;
            _preview.Modulate = new Color(1, 1, 1, Mathf.Clamp(_previewTimer / FadeSeconds, 0, 1));
            _preview.Visible = _previewTimer > 0 && !_full.Visible;
        }
    }

    public override void _Input(InputEvent @event)
    {
        // A click outside the edit field releases its focus.
        if (_input.HasFocus() && @event is InputEventMouseButton { Pressed: true } press
            && !_input.GetGlobalRect().HasPoint(press.GlobalPosition))
            _input.ReleaseFocus();
    }

    /// <summary>Let go of the edit box and collapse.</summary>
    public void Unfocus()
    {
        _input.ReleaseFocus();
        SetExpanded(false);
    }

    /// <summary>
    /// Both sizes come from the total mouse movement since the grip was pressed. Height uses
    /// -delta.Y because the box grows upward: starting at 120 and moving up 50 px gives 170. Width
    /// is capped at min(700, 70% of the viewport), for example 560 on an 800 px wide screen.
    /// </summary>
    private void UpdateDrag()
    {
        var viewport = GetViewportRect().Size;
        var delta = GetGlobalMousePosition() - _dragStartMouse;
        _width = Mathf.Clamp(_dragStartSize.X + delta.X, MinWidth, Mathf.Min(MaxWidth, viewport.X * 0.7f));
        _logHeight = Mathf.Clamp(_dragStartSize.Y - delta.Y, MinLogHeight, Mathf.Min(MaxLogHeight, viewport.Y * 0.5f));
        ApplySize();
    }

    private void ApplySize()
    {
        // The minimum width keeps the VBox from shrinking below _width when its content is
        // narrower.
        CustomMinimumSize = new Vector2(_width, 0);
        OffsetRight = Margin + _width;
        _log.CustomMinimumSize = new Vector2(0, _logHeight);
        // The preview shares the bar with the toggle button, so the button width and the 8 px
        // separation are subtracted.
        _preview.CustomMinimumSize = new Vector2(_width - ButtonSize - 8, 0);   // minus the toggle and its spacer
        Relayout();
    }

    /// <summary>Fit the content, growing upward from a fixed bottom edge.</summary>
    private void Relayout()
    {
        // Top offset = -(bottom gap + content height); on PC a 200 px tall content gives top -264
        // and bottom -64.
        var height = GetCombinedMinimumSize().Y;
        OffsetLeft = Margin;
        OffsetRight = Margin + _width;
        OffsetTop = -BottomOffset - height;
        OffsetBottom = -BottomOffset;
    }

    private void LoadSize()
    {
        var config = new ConfigFile();
        // Stored values are clamped only to the fixed limits, not to the current viewport.
        if (config.Load(SettingsPath) != Error.Ok) return;
        _width = Mathf.Clamp((float)config.GetValue(ConfigSection, "width", BoxWidth), MinWidth, MaxWidth);
        _logHeight = Mathf.Clamp((float)config.GetValue(ConfigSection, "log_height", LogHeight), MinLogHeight, MaxLogHeight);
    }

    /// <summary>
    /// Called only when the grip is released, not during the drag.
    /// </summary>
    private void SaveSize()
    {
        var config = new ConfigFile();
        config.Load(SettingsPath);
        config.SetValue(ConfigSection, "width", _width);
        config.SetValue(ConfigSection, "log_height", _logHeight);
        config.Save(SettingsPath);
    }

    private Control BuildBar()
    {
        _bar = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _bar.AddThemeConstantOverride("separation", 8);

        var toggle = new Button
        {
            Icon = GD.Load<Texture2D>(IconPath),
            ExpandIcon = true, IconAlignment = HorizontalAlignment.Center,
            CustomMinimumSize = new Vector2(ButtonSize, ButtonSize),
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = TKeys.Tr("CHAT_PLACEHOLDER"),
        };
        UiStyle.Slot(toggle);
        // Toggles on the panel's current visibility; on PC without compact, SetExpanded keeps it
        // open anyway.
        toggle.Pressed += () => SetExpanded(!_full.Visible);
        toggle.SetAnchorsPreset(LayoutPreset.BottomLeft);       // floats over the world independently of our layout
        toggle.GrowVertical = GrowDirection.Begin;              // grows upward from its bottom edge
        toggle.OffsetLeft = Margin;
        toggle.OffsetRight = Margin + ButtonSize;
        // On touch this puts the toggle 6 px above the bottom, and BottomOffset places the panel
        // above it with an 8 px gap.
        toggle.OffsetTop = -ToggleBottom - ButtonSize;
        toggle.OffsetBottom = -ToggleBottom;
        _toggle = toggle;
        // Parented to our parent rather than to us, so it does not move with the box. Deferred because the
        // parent may still be busy setting up its children.
        Callable.From(() => GetParent().AddChild(_toggle)).CallDeferred();

        // Starts hidden; SetExpanded hides it again on every switch.
        _preview = new Label
        {
            Visible = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _preview.AddThemeFontSizeOverride("font_size", 13);
        _preview.AddThemeColorOverride("font_outline_color", Colors.Black);
        _preview.AddThemeConstantOverride("outline_size", 5);
        _bar.AddChild(_preview);

        return _bar;
    }

    private void SetExpanded(bool expanded)
    {
        // On PC outside compact mode a request to collapse still leaves the panel open.
        expanded |= PcForcesFull;
        _toggle.Visible = TouchUi.Active;           // the floating toggle is touch-only
        _full.Visible = expanded;
        // Panel and bar are never shown together.
        _bar.Visible = !expanded;
        _preview.Visible = false;
        UpdateCompactVisuals();
        Relayout();                                // height hugs the content
    }

    /// <summary>"/port", with or without a name.</summary>
    private static bool IsPortCommand(string text) =>
        text.Equals("/port", StringComparison.OrdinalIgnoreCase)
        || text.StartsWith("/port ", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The command name is the text between the slash and the first space, lowercased: "/GInvite
    /// Bob" gives "ginvite", which matches; a bare "/" gives an empty name, which does not.
    /// </summary>
    private static bool IsServiceCommand(string text)
    {
        if (!text.StartsWith('/')) return false;
        var space = text.IndexOf(' ');
        var name = (space < 0 ? text[1..] : text[1..space]).ToLowerInvariant();
        return Array.IndexOf(ServiceCommands, name) >= 0;
    }

    private void OnSubmitted(string text)
    {
        // The frame, clearing and focus release come first, so even an empty or rejected line
        // closes the field.
        _submitFrame = Engine.GetProcessFrames();
        _input.Clear();
        _input.ReleaseFocus();

        text = text.Trim();
        if (text.Length == 0) return;

        // A channel prefix wins; otherwise a bare line goes to the channel chosen on the chip.
        ChatChannel parsed = default;
        string body = default;
        var hasChannel = ChatParser.Parse(text, out parsed, out body);

        // The chip's channel only applies to lines that have no channel prefix and do not start
        // with '/'.
        if (!hasChannel && !text.StartsWith('/') && _channel is { Channel: not ChatChannel.Normal })
        {
            hasChannel = true;
            parsed = _channel.Channel;
            body = text;
        }
        if (hasChannel)
        {
            // A channel prefix with nothing after it sends nothing.
            if (body.Length == 0) return;
            // Only Party, Guild and Kingdom become the sticky CurrentChannel; other parsed
            // channels apply to this one line.
            if (parsed is ChatChannel.Party or ChatChannel.Guild or ChatChannel.Kingdom)
                CurrentChannel = parsed;
        }
        // A main-line message clears the sticky channel.
        else if (!text.StartsWith('/')) CurrentChannel = ChatChannel.Normal;

        // Transform commands are tried before anything else, online or offline, but only on lines
        // without a channel.
        if (!hasChannel && TransformActions.TryCommand(text)) return;

        if (Online.Active)
        {
            // Online, listed service commands go to ChatCommands first; a line is still sent if
            // TryRun returns false.
            if (!hasChannel && IsServiceCommand(text) && ChatCommands.TryRun(text)) return;
            // Slash commands other than whispers, item links and /port have no server side.
            if (!hasChannel && text.StartsWith('/') && !text.StartsWith("/w ", StringComparison.OrdinalIgnoreCase)
                && !text.StartsWith("/item ", StringComparison.OrdinalIgnoreCase)
                && !IsPortCommand(text))
            {
                GameSession.Chat.AddSystem(TKeys.Tr("ONLINE_NOT_YET"));
                return;
            }
            // With a channel the body without its prefix is sent; otherwise the whole line goes to
            // Normal.
            Online.Send(new ChatSendMsg { Text = hasChannel ? body : text, Channel = hasChannel ? parsed : ChatChannel.Normal });
            return;
        }
        if (!hasChannel && ChatCommands.TryRun(text)) return;
        // Staff-only channels: a private refusal, nothing broadcast.
        if (hasChannel && parsed is ChatChannel.Gm or ChatChannel.King && !GameSession.IsAdmin)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("CHAT_ERR_NOT_STAFF"));
            return;
        }
        // An empty character name falls back to a translated placeholder speaker.
        var speaker = string.IsNullOrEmpty(GameSession.CharacterName) ? TKeys.Tr("TEST_HERO") : GameSession.CharacterName;
        ChatPresenter.Show(new ChatMessage(ChatKind.Normal, speaker, hasChannel ? body : text, null, hasChannel ? parsed : ChatChannel.Normal), 0);
    }

    /// <summary>Where an item link goes: the current channel, or Party while that is General.</summary>
    public static ChatChannel LinkChannel => CurrentChannel == ChatChannel.Normal ? ChatChannel.Party
        : CurrentChannel;

    /// <summary>
    /// Static, so the sticky channel is shared by every ChatBox and by LinkChannel.
    /// </summary>
    public static ChatChannel CurrentChannel { get; private set; } = ChatChannel.Normal;

    private static readonly string[] ServiceCommands = ["invite", "leave", "kick", "party", "gcreate", "ginvite",
        "gaccept", "gdecline", "gleave", "gkick", "grank", "gnotice", "gdisband", "ghelp"];

    /// <summary>
    /// Every message goes to the log; AddFeed then drops the feed line itself when the panel is
    /// open.
    /// </summary>
    private void OnAdded(ChatMessage message)
    {
        Append(message);

        string preview;
        if (message.Link is not null) preview = ChatItemLinks.Preview(message); // "[Broadsword]" not raw BBCode
        else if (message.Kind == ChatKind.System) preview = message.Text;
        else preview = ChatStyle.Plain(message);

        // System lines are yellow, Normal lines light blue, and other channels take their color
        // from ChatStyle.
        var previewColor = message.Kind == ChatKind.System
            ? new Color("ffd966")
            : (message.Channel == ChatChannel.Normal ? new Color("dbe9f5") : ChatStyle.ColorOf(message.Channel));

        AddFeed(preview, previewColor);
    }

    private void Append(ChatMessage message)
    {
        // Three formats: item-link lines, system lines in fixed yellow, and ChatStyle's normal
        // line; each ends with a newline.
        if (message.Link is not null)
        {
            _log.AppendText(ChatItemLinks.Line(message) + "\n");                // "Name: message [Item]"
            return;
        }

        if (message.Kind == ChatKind.System)
        {
            // The text is escaped before being wrapped in color tags, so brackets in it are not
            // read as BBCode.
            _log.AppendText($"[color=#ffd966]{ChatStyle.Escape(message.Text)}[/color]\n");
            return;
        }

        _log.AppendText(ChatStyle.Line(message) + "\n");
    }

    /// <summary>The expanded box: a log over an edit field.</summary>
    private void BuildFull()
    {
        // Starts hidden; SetExpanded in _Ready decides whether it opens.
        _full = new PanelContainer { Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        _full.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        AddChild(_full);

        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 3);
        _full.AddChild(column);

        // Dark behind the lines so they read against the world; darker while the edit field has focus.
        _logBack = new StyleBoxFlat { BgColor = LogBackIdle };
        _logBack.SetCornerRadiusAll(3);
        _logBack.SetContentMarginAll(5);
        _log = new RichTextLabel
        {
            BbcodeEnabled = true,
            ScrollFollowing = true,
            CustomMinimumSize = new Vector2(0, _logHeight),
            MouseFilter = MouseFilterEnum.Pass,
        };
        _log.AddThemeStyleboxOverride("normal", _logBack);
        _log.AddThemeFontSizeOverride("normal_font_size", 13);
        _log.AddThemeColorOverride("default_color", new Color("e8e4da"));
        _log.AddThemeColorOverride("font_outline_color", Colors.Black);
        _log.AddThemeConstantOverride("outline_size", 4);
        // Item chips are clickable meta links.
        _log.MetaClicked += meta => ChatItemLinks.Clicked(meta, this);
        column.AddChild(_log);

        column.AddChild(BuildInputRow());
    }

    private Control BuildInputRow()
    {
        // Row height: the touch target on touch, 30 px on PC; the chip, hide and grip buttons use
        // it too.
        var slot = TouchUi.Active ? TouchUi.Target : PcInputHeight;
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 4);

        // The channel chip beside the edit field.
        _channel = new ChatChannelButton(slot, TouchUi.Active ? Mathf.Max(14, (int)TouchUi.Mm(2.2f)) : 12);
        row.AddChild(_channel);

        _input = new LineEdit
        {
            PlaceholderText = TKeys.Tr("CHAT_HELP"),
            TooltipText = TKeys.Tr("CHAT_HELP"),
            CustomMinimumSize = new Vector2(0, slot),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MaxLength = GameWorld.MaxChatLength,   // a chat line, not a document
        };
        var inputBox = new StyleBoxFlat
        {
            BgColor = new Color(0.02f, 0.02f, 0.025f, 0.72f),
            BorderColor = new Color(0.85f, 0.8f, 0.68f, 0.75f),
        };
        inputBox.SetBorderWidthAll(1);
        inputBox.SetCornerRadiusAll(2);
        inputBox.ContentMarginLeft = 6;
        inputBox.ContentMarginRight = 6;
        _input.AddThemeStyleboxOverride("normal", inputBox);
        // The focus style is a duplicate, so changing its border to gold leaves the normal style
        // untouched.
        var focusBox = (StyleBoxFlat)inputBox.Duplicate();
        focusBox.BorderColor = new Color("ffd24a");
        _input.AddThemeStyleboxOverride("focus", focusBox);
        _input.AddThemeFontSizeOverride("font_size", 13);
        // Game input is blocked only while the field has focus; _ExitTree clears it as well in
        // case the node leaves while focused.
        _input.FocusEntered += () => { GameInput.Blocked = true; _logBack.BgColor = LogBackFocus; };
        _input.FocusExited += () => { GameInput.Blocked = false; _logBack.BgColor = LogBackIdle; };
        _input.TextSubmitted += OnSubmitted;
        row.AddChild(_input);

        // Touch gets a close button that calls Unfocus; PC gets the compact switch.
        if (TouchUi.Active)
        {
            row.AddChild(BuildCloseButton());
        }
        else
        {
            var hide = BuildHideButton();
            hide.CustomMinimumSize = new Vector2(slot, slot);
            row.AddChild(hide);
        }
        var grip = BuildGrip();
        grip.CustomMinimumSize = new Vector2(slot, slot);
        row.AddChild(grip);
        return row;
    }

    /// <summary>Closes the edit field on touch, where there is no Enter or Escape.</summary>
    private Button BuildCloseButton()
    {
        var close = new Button
        {
            Text = "×",
            CustomMinimumSize = new Vector2(GripSize, GripSize),
            FocusMode = Control.FocusModeEnum.None,
        };
        UiStyle.Slot(close);
        // Unfocus releases the field and then collapses the panel, which on PC outside compact
        // mode stays open.
        close.Pressed += Unfocus;
        return close;
    }

    private Button BuildGrip()
    {
        var grip = new Button
        {
            Text = "↗",
            CustomMinimumSize = new Vector2(GripSize, GripSize),
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.Bdiagsize,
        };
        UiStyle.Slot(grip);
        // The start mouse position and start size are captured once, so UpdateDrag works from
        // total movement rather than per-frame steps.
        grip.ButtonDown += () =>
        {
            _dragging = true;
            _dragStartMouse = GetGlobalMousePosition();
            _dragStartSize = new Vector2(_width, _logHeight);
        };
        // Release ends the drag and writes the final size once.
        grip.ButtonUp += () => { _dragging = false; SaveSize(); };
        return grip;
    }

    /// <summary>The box's right edge, for HUD pieces laid out beside it.</summary>
    public float RightEdge => OffsetRight;

    /// <summary>
    /// On PC outside compact mode a collapse request has no effect, because of PcForcesFull.
    /// </summary>
    public void ToggleExpanded() => SetExpanded(!_full.Visible);

    /// <summary>On touch: larger fonts, thumb-sized buttons and a wider box.</summary>
    private void ApplyTouchSizes()
    {
        if (!TouchUi.Active) return;

        var fontSize = Mathf.Max(15, (int)TouchUi.Mm(2.3f));
        _log.AddThemeFontSizeOverride("normal_font_size", fontSize);
        _preview.AddThemeFontSizeOverride("font_size", fontSize);
        _input.CustomMinimumSize = new Vector2(0, TouchUi.Target);
        _input.AddThemeFontSizeOverride("font_size", Mathf.Max(16, (int)TouchUi.Mm(2.6f)));
        // Width is raised to at least 75 mm (capped at 700) and never reduced; LoadSize clamped it
        // before this step.
        _width = Mathf.Max(_width, Mathf.Min(MaxWidth, TouchUi.Mm(75f)));

        // The channel chip is skipped because it was already sized from the row height when it was
        // built.
        foreach (var node in _full.FindChildren("*", "Button", true, false))
        {
            if (node is Button button && button is not ChatChannelButton)
                button.CustomMinimumSize = new Vector2(TouchUi.Target, TouchUi.Target);
        }

        TouchUi.RegisterZone(_toggle);
    }
}
